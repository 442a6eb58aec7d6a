/*
 * Tests the launcher self-update check against the local HTTP server. A matching digest means no
 * download, a differing one downloads the new file into the state root, and a bad download or
 * malformed hash file throws InvalidDataException. Each test serves a launcher file and its hash
 * file from the served folder.
 */
using System.Text;
using Xunit;

namespace OTClientLauncher.Tests;

public sealed class LauncherSelfUpdateServiceTests : LauncherTestBase
{
    private LauncherSelfUpdateService CreateService()
    {
        var config = new LauncherConfig
        {
            LauncherUrl = BaseUrl + "rennovia-launcher.exe",
            LauncherHashUrl = BaseUrl + "rennovia-launcher.exe.sha256",
            AllowInsecureHttp = true
        };
        return new LauncherSelfUpdateService(HttpClient, config, Logger);
    }

    private void Serve(byte[] launcher, string hashFile)
    {
        File.WriteAllBytes(Path.Combine(ServedRoot, "rennovia-launcher.exe"), launcher);
        File.WriteAllText(Path.Combine(ServedRoot, "rennovia-launcher.exe.sha256"), hashFile);
    }

    /// <summary>
    /// The update is saved as an .exe in the state root, so this lists what a check left there.
    /// </summary>
    private string[] DownloadsInStateRoot() => Directory.GetFiles(LauncherConfigService.GetLauncherStateRoot(), "*.exe");

    [Fact]
    public async Task Check_FindsTheRunningLauncherUpToDate()
    {
        // The digest is that of the running test host, written in lower case to exercise the
        // case-insensitive comparison. The served launcher is empty because it is never fetched.
        Serve([], $"{Sha256(File.ReadAllBytes(Environment.ProcessPath!)).ToLowerInvariant()}  rennovia-launcher.exe\n");

        var check = await CreateService().CheckAsync(CancellationToken.None);

        Assert.False(check.UpdateAvailable);
        Assert.Empty(DownloadsInStateRoot());
    }

    [Fact]
    public async Task Check_DownloadsANewerLauncher()
    {
        var newLauncher = Encoding.UTF8.GetBytes("newer launcher build");
        Serve(newLauncher, $"{Sha256(newLauncher)}  rennovia-launcher.exe\n");

        var check = await CreateService().CheckAsync(CancellationToken.None);

        Assert.True(check.UpdateAvailable);
        Assert.Equal(newLauncher, File.ReadAllBytes(Assert.Single(DownloadsInStateRoot())));
    }

    [Fact]
    public async Task Check_RefusesABadDownloadOrHashFile()
    {
        // The digest belongs to other bytes, so the download fails its hash check and is deleted.
        Serve(Encoding.UTF8.GetBytes("tampered build"), $"{Sha256(Encoding.UTF8.GetBytes("newer launcher build"))}  rennovia-launcher.exe\n");
        await Assert.ThrowsAsync<InvalidDataException>(() => CreateService().CheckAsync(CancellationToken.None));
        Assert.Empty(DownloadsInStateRoot());

        // A first token that is not 64 hex digits is refused before anything is downloaded.
        Serve([], "not-a-sha256  rennovia-launcher.exe\n");
        await Assert.ThrowsAsync<InvalidDataException>(() => CreateService().CheckAsync(CancellationToken.None));
    }
}
