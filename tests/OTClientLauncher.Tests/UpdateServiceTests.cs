/*
 * Tests UpdateService end to end against the local server. A check counts differences without
 * writing, an update downloads them and removes obsolete paths, and repair finds a change the
 * saved state hides. A package install leaves nothing to download. Bad downloads, manifest paths,
 * package entries and http URLs throw InvalidDataException while the client stays as it was.
 */
using Xunit;

namespace OTClientLauncher.Tests;

public sealed class UpdateServiceTests : LauncherTestBase
{
    /// <summary>
    /// Four files; WriteOutdatedClient makes two of them match, leaves one missing and gives one
    /// other bytes.
    /// </summary>
    private static readonly Dictionary<string, string> ServedFiles = new()
    {
        ["rennovia-client.exe"] = "client v2",
        ["data/kept.dat"] = "kept",
        ["data/missing.dat"] = "missing",
        ["data/changed.dat"] = "changed v2"
    };

    /// <summary>Client files where one is missing and one differs from the manifest.</summary>
    private void WriteOutdatedClient()
    {
        WriteFile(ClientRoot, "rennovia-client.exe", "client v2");
        WriteFile(ClientRoot, "data/kept.dat", "kept");
        WriteFile(ClientRoot, "data/changed.dat", "changed v1");
    }

    private string ReadClientFile(string relativePath) => File.ReadAllText(Path.Combine(ClientRoot, relativePath));

    [Fact]
    public async Task Check_CountsMissingAndChangedFilesAndDownloadsNothing()
    {
        Publish(ServedFiles);
        WriteOutdatedClient();

        var plan = await CreateUpdateService().CheckAsync(Progress);

        Assert.Equal("2.0", plan.Manifest.Version);
        Assert.Equal(4, plan.CheckedFiles);
        Assert.Equal(2, plan.MissingOrChangedFiles);
        Assert.True(plan.ClientExecutableExists);
        // A check must neither fetch the missing file nor replace the changed one.
        Assert.False(File.Exists(Path.Combine(ClientRoot, "data/missing.dat")));
        Assert.Equal("changed v1", ReadClientFile("data/changed.dat"));
    }

    [Fact]
    public async Task Update_DownloadsWhatDiffersAndRemovesObsoletePaths()
    {
        // old is a folder and stale.txt a file that both exist, while never-there.txt does not, so
        // two deletions are expected.
        Publish(ServedFiles, manifest => manifest.ObsoletePaths.AddRange(["old", "stale.txt", "never-there.txt"]));
        WriteOutdatedClient();
        WriteFile(ClientRoot, "old/legacy.dat", "legacy");
        WriteFile(ClientRoot, "stale.txt", "stale");
        var service = CreateUpdateService();

        var result = await service.CheckAndUpdateAsync(Progress);

        Assert.Equal(4, result.CheckedFiles);
        Assert.Equal(2, result.DownloadedFiles);
        Assert.Equal(2, result.DeletedObsoletePaths);
        Assert.Equal("missing", ReadClientFile("data/missing.dat"));
        Assert.Equal("changed v2", ReadClientFile("data/changed.dat"));
        Assert.False(Directory.Exists(Path.Combine(ClientRoot, "old")));
        Assert.False(File.Exists(Path.Combine(ClientRoot, "stale.txt")));
        // A second check finds nothing, reusing the state the update saved.
        Assert.Equal(0, (await service.CheckAsync(Progress)).MissingOrChangedFiles);
    }

    [Fact]
    public async Task Repair_FindsAChangeThatTheSavedStateHides()
    {
        Publish(new() { ["rennovia-client.exe"] = "client v2", ["data/kept.dat"] = "kept" });
        WriteFile(ClientRoot, "rennovia-client.exe", "client v2");
        WriteFile(ClientRoot, "data/kept.dat", "kept");
        var service = CreateUpdateService();
        // This check saves the state that the later check trusts.
        Assert.Equal(0, (await service.CheckAsync(Progress)).MissingOrChangedFiles);

        // Same size and last-write time, other bytes: only hashing can see it.
        var path = Path.Combine(ClientRoot, "data/kept.dat");
        var writtenAt = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "KEPT");
        File.SetLastWriteTimeUtc(path, writtenAt);

        // Without repair the saved hash stands because size and write time match, so the change
        // goes unseen.
        Assert.Equal(0, (await service.CheckAsync(Progress)).MissingOrChangedFiles);
        // Repair hashes every file and downloads the one whose bytes differ.
        var result = await service.CheckAndUpdateAsync(Progress, repair: true);

        Assert.Equal(1, result.DownloadedFiles);
        Assert.Equal("kept", ReadClientFile("data/kept.dat"));
    }

    [Fact]
    public async Task Install_ExtractsTheFullPackageAndVerifiesIt()
    {
        Publish(ServedFiles, manifest => SetFullPackage(manifest, ServedFiles));
        Directory.CreateDirectory(ClientRoot);

        var result = await CreateUpdateService().InstallFromPackageAndVerifyAsync(Progress);

        Assert.True(result.InstalledFromPackage);
        // The package holds every file, so verification after extraction has nothing to download.
        Assert.Equal(0, result.DownloadedFiles);
        Assert.All(ServedFiles, file => Assert.Equal(file.Value, ReadClientFile(file.Key)));
        // No temp package or download file is left in the client root.
        Assert.Empty(Directory.GetFiles(ClientRoot, "*.download"));
    }

    [Fact]
    public async Task BadDownloadsAndManifests_ThrowWithoutHarmingTheClient()
    {
        var service = CreateUpdateService();
        WriteFile(ClientRoot, "data/kept.dat", "old bytes");
        WriteFile(ClientRoot, "stale.txt", "stale");

        // A served file whose SHA-256 is not the manifest's: the old file stays.
        Publish(new() { ["data/kept.dat"] = "new bytes" });
        // These bytes have the same length as the manifest's, so the size check passes and only
        // the hash fails; the temp file is deleted and the old file kept.
        WriteFile(ServedRoot, "files/data/kept.dat", "bad bytes");
        await Assert.ThrowsAsync<InvalidDataException>(() => service.CheckAndUpdateAsync(Progress));
        Assert.Equal("old bytes", ReadClientFile("data/kept.dat"));
        Assert.Empty(Directory.GetFiles(ClientRoot, "*.download"));

        // Traversal in a manifest path: refused before the obsolete path is deleted.
        Publish(new() { ["../escape.dat"] = "escape" }, manifest => manifest.ObsoletePaths.Add("stale.txt"));
        // The bad path fails while the plan is built, before the obsolete stale.txt could be
        // deleted.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.CheckAndUpdateAsync(Progress));
        Assert.False(File.Exists(Path.Combine(Folder, "escape.dat")));
        Assert.True(File.Exists(Path.Combine(ClientRoot, "stale.txt")));

        // A package entry that escapes the client root.
        Publish([], manifest => SetFullPackage(manifest, new() { ["../evil.txt"] = "evil" }));
        // All entries are resolved before any is written, so nothing is extracted at all.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallFromPackageAndVerifyAsync(Progress));
        Assert.False(File.Exists(Path.Combine(Folder, "evil.txt")));

        // An http manifest URL when insecure http is not allowed.
        await Assert.ThrowsAsync<InvalidDataException>(() => CreateUpdateService(allowInsecureHttp: false).CheckAsync(Progress));
    }
}
