/*
 * Tests config loading, starting the client, and the path and URL rules. The config test checks
 * that a first load writes defaults with https URLs, and that a second load replaces blank or "."
 * values with defaults while keeping an explicit setting. The play test runs a shell script as the
 * client on Linux and checks the arguments it received. The rule tests list paths and URLs that
 * must be refused.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using Xunit;

namespace OTClientLauncher.Tests;

public sealed class LauncherTests : LauncherTestBase
{
    [Fact]
    public void Config_IsCreatedWithDefaultsAndRepairedOnLoad()
    {
        var first = LauncherConfigService.LoadOrCreate();

        // Reads the file back to show that defaults were written, not only returned.
        var written = JsonDocument.Parse(File.ReadAllText(LauncherConfigService.GetConfigPath())).RootElement;
        Assert.Equal(LauncherConfigService.DefaultManifestUrl, written.GetProperty("manifestUrl").GetString());
        Assert.Equal(LauncherConfigService.DefaultClientRoot, first.ClientRoot);
        // The default client root lies under the test folder because LocalApplicationData was
        // pointed there.
        Assert.StartsWith(Folder, first.ClientRoot);
        foreach (var url in new[] { first.ManifestUrl, first.LauncherUrl, first.LauncherHashUrl })
        {
            Assert.Equal("https", PathSecurity.ValidateDownloadUrl(url, "url", first.AllowInsecureHttp).Scheme);
        }

        // The blank manifestUrl and "." clientRoot should fall back to defaults, the explicit
        // false must stay, and fields left out take their defaults.
        File.WriteAllText(LauncherConfigService.GetConfigPath(), """{ "manifestUrl": " ", "clientRoot": ".", "allowManifestRecheckOnPlay": false }""");
        var later = LauncherConfigService.LoadOrCreate();

        Assert.Equal(LauncherConfigService.DefaultManifestUrl, later.ManifestUrl);
        Assert.Equal(LauncherConfigService.DefaultClientRoot, later.ClientRoot);
        Assert.False(later.AllowManifestRecheckOnPlay);
        Assert.False(later.AllowInsecureHttp);
        Assert.StartsWith("https://", later.LauncherUrl);
    }

    [Fact]
    [SupportedOSPlatform("linux")]
    public async Task Play_StartsTheManifestClientWithItsArguments()
    {
        // A script client that writes the arguments it got into its working folder.
        const string client = "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.txt\n";
        Publish(new() { ["bin/client.sh"] = client }, manifest =>
        {
            manifest.ClientExecutable = "bin/client.sh";
            manifest.LaunchArguments = "--world north --fast";
        });
        // The same script is placed in the client root so the check finds it up to date; it needs
        // the execute bit to run.
        WriteFile(ClientRoot, "bin/client.sh", client);
        File.SetUnixFileMode(Path.Combine(ClientRoot, "bin/client.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var service = CreateUpdateService();

        var plan = await service.CheckAsync(Progress);
        Assert.True(plan.ClientExecutableExists);
        var executable = PathSecurity.ResolveSafeExecutable(service.ClientRoot, plan.Manifest.ClientExecutable);
        using (var process = ClientProcessService.StartClient(executable, plan.Manifest.LaunchArguments, Logger))
        {
            await process.WaitForExitAsync();
        }

        // The argument string is split on spaces, and args.txt lands in bin, the script's working
        // folder.
        Assert.Equal(["--world", "north", "--fast"], File.ReadAllLines(Path.Combine(ClientRoot, "bin/args.txt")));
        Assert.Throws<InvalidDataException>(() => PathSecurity.ResolveSafeExecutable(service.ClientRoot, "bin/../../outside.sh"));
    }

    [Fact]
    public void PathRules_KeepManifestPathsUnderTheClientRoot()
    {
        // Each of these is refused: a parent step, an encoded parent step, a backslash, a drive
        // path, a stream colon and an absolute path.
        foreach (var path in new[] { "../escape.dat", "data/%252e%252e/escape.dat", "data\\file.dat", "C:/file.dat", "file.dat:stream", "/etc/passwd" })
        {
            Assert.Throws<InvalidDataException>(() => PathSecurity.ResolveSafePath(ClientRoot, path));
        }

        Assert.Equal(Path.Combine(ClientRoot, "data", "file.dat"), PathSecurity.ResolveSafePath(ClientRoot, "data/file.dat"));
    }

    [Fact]
    public void DownloadUrls_NeedHttpsUnlessInsecureHttpIsAllowed()
    {
        Assert.Throws<InvalidDataException>(() => PathSecurity.ValidateDownloadUrl("http://localhost/manifest.json", "manifestUrl", false));
        Assert.Equal("http", PathSecurity.ValidateDownloadUrl("http://localhost/manifest.json", "manifestUrl", true).Scheme);
        // ftp is refused even when insecure http is allowed, and so is a file base URL.
        Assert.Throws<InvalidDataException>(() => PathSecurity.ValidateDownloadUrl("ftp://localhost/manifest.json", "manifestUrl", true));
        Assert.Throws<InvalidDataException>(() => PathSecurity.BuildFileUri("file:///tmp/", "data/file.dat", true));
    }
}
