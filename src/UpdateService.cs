/*
 * Brings a client folder in line with a downloaded manifest. LoadManifestAsync fetches the
 * manifest and resolves every local path and download URL into a plan before anything is touched.
 * VerifyFilesAsync then finds files that are missing or whose hash differs, and UpdateFilesAsync
 * downloads those to temporary files, moves them into place and removes obsolete paths. A package
 * install first extracts zip packages into the client root and then runs the same verification
 * with every file rehashed. Each run builds a fresh state of size, write time and hash per
 * verified file and saves it to the launcher state root, where the next non-repair check reuses it
 * to skip hashing.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace OTClientLauncher;

public sealed class UpdateService
{
    private const string StateFileName = "client_state.json";

    private readonly HttpClient _httpClient;
    private readonly LauncherConfig _config;
    private readonly LauncherLogger _logger;

    public UpdateService(HttpClient httpClient, LauncherConfig config, LauncherLogger logger, string baseDirectory)
    {
        _httpClient = httpClient;
        _config = config;
        _logger = logger;
        // Path.GetFullPath with a base resolves a relative ClientRoot against baseDirectory; an
        // absolute one is kept as it is.
        ClientRoot = Path.GetFullPath(config.ClientRoot, baseDirectory);
    }

    public string ClientRoot { get; }

    public async Task<UpdatePlanResult> CheckAsync(IProgress<UpdateProgress> progress, CancellationToken cancellationToken = default)
    {
        var plan = await LoadManifestAsync(progress, cancellationToken);
        // A check only reports: changed files are counted but not downloaded, and only files that
        // already match are recorded in the saved state.
        var changed = await VerifyFilesAsync(plan, repair: false, progress, 0, 100, cancellationToken);
        SaveState(plan);
        progress.Report(new UpdateProgress { Status = "Check complete.", TotalPercent = 100 });
        return new UpdatePlanResult
        {
            Manifest = plan.Manifest,
            CheckedFiles = plan.Files.Count,
            MissingOrChangedFiles = changed.Count,
            ClientExecutableExists = File.Exists(plan.ExecutablePath)
        };
    }

    public async Task<UpdateResult> CheckAndUpdateAsync(IProgress<UpdateProgress> progress, CancellationToken cancellationToken = default, bool repair = false)
    {
        var plan = await LoadManifestAsync(progress, cancellationToken);
        return await UpdateFilesAsync(plan, repair, installedFromPackage: false, progress, 0, cancellationToken);
    }

    public async Task<UpdateResult> InstallFromPackageAndVerifyAsync(IProgress<UpdateProgress> progress, CancellationToken cancellationToken = default)
    {
        var plan = await LoadManifestAsync(progress, cancellationToken);
        if (plan.Packages.Count == 0)
        {
            _logger.Info("Manifest lists no package: installing through file update.");
            return await UpdateFilesAsync(plan, repair: false, installedFromPackage: false, progress, 0, cancellationToken);
        }

        // Package progress fills 0 to 50 percent by bytes, and Math.Max(1, …) keeps the division
        // defined when all sizes are zero. Example: with packages of 30 and 70 bytes, after the
        // first and 35 bytes of the second the bar shows 50 × 65 / 100 = 32.5 percent.
        var totalBytes = Math.Max(1, plan.Packages.Sum(package => package.Package.Size));
        long doneBytes = 0;
        foreach (var (package, uri) in plan.Packages)
        {
            // Each package goes to its own temp file in the client root, deleted in the finally
            // whether extraction works or throws.
            var packagePath = CreateTempPath();
            try
            {
                _logger.Info($"Downloading package: {uri}");
                // The callback reads doneBytes when it runs, so it counts the bytes of packages
                // already finished.
                await DownloadVerifiedAsync(_httpClient, uri, packagePath, package.Size, package.Sha256, (received, speedText) => progress.Report(new UpdateProgress
                {
                    Status = "Downloading package...",
                    CurrentFile = uri.ToString(),
                    FilePercent = 100.0 * received / Math.Max(1, package.Size),
                    TotalPercent = 50.0 * (doneBytes + received) / totalBytes,
                    SpeedText = speedText
                }), cancellationToken);
                progress.Report(new UpdateProgress { Status = "Extracting package...", CurrentFile = uri.ToString(), TotalPercent = 50.0 * (doneBytes + package.Size) / totalBytes });
                ExtractPackage(packagePath);
                _logger.Info($"Package extracted: {uri}");
            }
            finally
            {
                File.Delete(packagePath);
            }

            doneBytes += package.Size;
        }

        // Repair forces every file to be hashed, since extraction rewrote files the saved state
        // describes. From 50, verification fills 50 to 75 percent and any remaining downloads 75
        // to 100.
        return await UpdateFilesAsync(plan, repair: true, installedFromPackage: true, progress, 50, cancellationToken);
    }

    /// <summary>
    /// Hashes the file as a stream and returns upper-case hex, which is why callers compare digests
    /// ignoring case.
    /// </summary>
    internal static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }

    /// <summary>
    /// Downloads uri to destination and checks its size (when given) and SHA-256; on any failure
    /// the destination is deleted and the exception rethrown.
    /// </summary>
    internal static async Task DownloadVerifiedAsync(HttpClient httpClient, Uri uri, string destination, long? expectedSize, string expectedSha256, Action<long, string>? report, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk and
            // hashed chunk by chunk rather than buffered whole.
            using var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(destination))
            {
                var buffer = new byte[81920];
                var stopwatch = Stopwatch.StartNew();
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    sha256.AppendData(buffer, 0, read);
                    received += read;
                    // Speed is the average since the first read, in MiB per second, with at least
                    // 1 ms elapsed to avoid dividing by zero. For example, 5 MiB after 2 s reports
                    // "2.50 MB/s".
                    report?.Invoke(received, $"{received / 1048576.0 / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001):0.00} MB/s");
                }
            }

            var actualSha256 = Convert.ToHexString(sha256.GetHashAndReset());
            // The size is checked only when expectedSize has a value; the hash is always checked.
            if ((expectedSize is { } size && received != size) ||
                !string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Downloaded file does not match its expected size or SHA-256: {uri}");
            }
        }
        catch
        {
            // This also runs on cancellation, so a half-written file does not stay behind.
            File.Delete(destination);
            throw;
        }
    }

    private async Task<ManifestPlan> LoadManifestAsync(IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
    {
        progress.Report(new UpdateProgress { Status = "Downloading manifest..." });
        // The manifest URL passes the scheme rule before any request is made.
        var manifestUri = PathSecurity.ValidateDownloadUrl(_config.ManifestUrl, "manifestUrl", _config.AllowInsecureHttp);
        var bytes = await _httpClient.GetByteArrayAsync(manifestUri, cancellationToken);
        var manifest = JsonSerializer.Deserialize<Manifest>(bytes, LauncherConfigService.JsonOptions)
            ?? throw new InvalidDataException("manifest.json is empty or invalid.");

        // ToList makes a new list, so adding the full package leaves the manifest's list
        // unchanged. The full package, when one is named, comes after every bootstrap package.
        var packages = manifest.BootstrapPackages.ToList();
        if (!string.IsNullOrWhiteSpace(manifest.FullPackageUrl))
        {
            packages.Add(new ManifestPackage { Url = manifest.FullPackageUrl, Size = manifest.FullPackageSize, Sha256 = manifest.FullPackageSha256 });
        }

        // Every path and URL is checked here, before anything is downloaded, written or deleted.
        var fingerprint = Convert.ToHexString(SHA256.HashData(bytes));
        // Each path and URL check throws on a bad entry, so one bad entry fails the whole plan.
        // The new state starts with no files; Remember adds them as they are verified or
        // downloaded.
        var plan = new ManifestPlan(
            manifest,
            PathSecurity.ResolveSafeExecutable(ClientRoot, manifest.ClientExecutable),
            manifest.Files
                .Select(file => new PlannedFile(
                    file,
                    PathSecurity.ResolveSafePath(ClientRoot, file.Path),
                    PathSecurity.BuildFileUri(manifest.FilesBaseUrl, file.Url, _config.AllowInsecureHttp)))
                .ToList(),
            manifest.ObsoletePaths.Select(path => PathSecurity.ResolveSafePath(ClientRoot, path)).ToList(),
            packages.Select(package => (package, PathSecurity.ValidateDownloadUrl(package.Url, "package.url", _config.AllowInsecureHttp))).ToList(),
            new ClientState { ClientRoot = ClientRoot, Version = manifest.Version, ManifestFingerprint = fingerprint });

        _logger.Info($"Manifest version: {manifest.Version}");
        return plan;
    }

    private async Task<List<PlannedFile>> VerifyFilesAsync(ManifestPlan plan, bool repair, IProgress<UpdateProgress> progress, double startPercent, double endPercent, CancellationToken cancellationToken)
    {
        // Repair hashes every file; otherwise a saved hash stands while the file's size and time do.
        var saved = repair ? null : LoadState();
        var changed = new List<PlannedFile>();
        for (var index = 0; index < plan.Files.Count; index++)
        {
            var file = plan.Files[index];
            // Progress is spread evenly by file count: with 4 files from 0 to 50, the third file
            // reports 0 + 50 × 3 / 4 = 37.5. An empty list skips the loop, so there is no division
            // by zero.
            var totalPercent = startPercent + (endPercent - startPercent) * (index + 1) / plan.Files.Count;
            progress.Report(new UpdateProgress { Status = "Checking files...", CurrentFile = file.File.Path, TotalPercent = totalPercent });

            var info = new FileInfo(file.LocalPath);
            string? sha256 = null;
            // A missing file or one of the wrong size is never hashed; its sha256 stays null, so
            // it counts as changed.
            if (info.Exists && info.Length == file.File.Size)
            {
                // The saved hash is used only when that path's entry has the same size and
                // last-write ticks; otherwise the file is read and hashed.
                sha256 = saved is not null &&
                    saved.Files.TryGetValue(file.File.Path, out var known) &&
                    known.Size == info.Length &&
                    known.LastWriteTimeUtcTicks == info.LastWriteTimeUtc.Ticks
                        ? known.Sha256
                        : await HashFileAsync(file.LocalPath, cancellationToken);
            }

            if (!string.Equals(sha256, file.File.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                changed.Add(file);
                continue;
            }

            Remember(plan, file, info);
            progress.Report(new UpdateProgress { Status = "File is up to date.", CurrentFile = file.File.Path, FilePercent = 100, TotalPercent = totalPercent });
        }

        return changed;
    }

    private async Task<UpdateResult> UpdateFilesAsync(ManifestPlan plan, bool repair, bool installedFromPackage, IProgress<UpdateProgress> progress, double startPercent, CancellationToken cancellationToken)
    {
        // Verification takes the first half of the remaining range and downloads take the second.
        // From 0 that is 0–50 and then 50–100; from 50 it is 50–75 and then 75–100.
        var downloadStartPercent = (startPercent + 100) / 2;
        var changed = await VerifyFilesAsync(plan, repair, progress, startPercent, downloadStartPercent, cancellationToken);
        var totalBytes = Math.Max(1, changed.Sum(file => file.File.Size));
        long doneBytes = 0;
        foreach (var file in changed)
        {
            // The download lands in a temp file, and the client's file is replaced only after the
            // size and hash check passes. A failed download throws out of the loop; files moved so
            // far stay, obsolete paths are left and the state is not saved.
            var tempPath = CreateTempPath();
            await DownloadVerifiedAsync(_httpClient, file.Uri, tempPath, file.File.Size, file.File.Sha256, (received, speedText) => progress.Report(new UpdateProgress
            {
                Status = "Downloading file...",
                CurrentFile = file.File.Path,
                FilePercent = 100.0 * received / Math.Max(1, file.File.Size),
                TotalPercent = downloadStartPercent + (100 - downloadStartPercent) * (doneBytes + received) / totalBytes,
                SpeedText = speedText
            }), cancellationToken);
            Directory.CreateDirectory(Path.GetDirectoryName(file.LocalPath)!);
            // Moving with overwrite replaces the old file; Remember then records the new file's
            // size and write time with the manifest hash.
            File.Move(tempPath, file.LocalPath, overwrite: true);
            Remember(plan, file, new FileInfo(file.LocalPath));
            doneBytes += file.File.Size;
            _logger.Info($"Downloaded file: {file.File.Path}");
        }

        progress.Report(new UpdateProgress { Status = "Removing obsolete files...", TotalPercent = 100 });
        var deleted = 0;
        // Obsolete paths were resolved under the client root when the plan was built. A directory
        // is deleted with its contents, and a path that does not exist is skipped and not counted.
        foreach (var path in plan.ObsoletePaths)
        {
            if (File.Exists(path))
                File.Delete(path);
            else if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
            else
                continue;

            deleted++;
            _logger.Info($"Removed obsolete path: {path}");
        }

        // The state file is rewritten whole, so it holds only the files verified or downloaded in
        // this run.
        SaveState(plan);
        progress.Report(new UpdateProgress { Status = "Update complete.", TotalPercent = 100 });
        return new UpdateResult
        {
            Manifest = plan.Manifest,
            CheckedFiles = plan.Files.Count,
            DownloadedFiles = changed.Count,
            DeletedObsoletePaths = deleted,
            InstalledFromPackage = installedFromPackage
        };
    }

    private void ExtractPackage(string packagePath)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        // All entries are resolved first, so a package with one escaping entry writes nothing.
        var entries = archive.Entries
            .Select(entry => (Entry: entry, Path: PathSecurity.ResolveSafePath(ClientRoot, entry.FullName)))
            .ToList();
        foreach (var (entry, path) in entries)
        {
            // Zip directory entries end in '/' and carry no data, so only the folder is created.
            if (entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(path);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            entry.ExtractToFile(path, overwrite: true);
        }
    }

    private static void Remember(ManifestPlan plan, PlannedFile file, FileInfo info)
    {
        // Keyed by manifest path, matching the lookup in VerifyFilesAsync; a duplicate path keeps
        // the last value written.
        plan.State.Files[file.File.Path] = new ClientStateFile
        {
            Size = info.Length,
            LastWriteTimeUtcTicks = info.LastWriteTimeUtc.Ticks,
            Sha256 = file.File.Sha256
        };
    }

    private ClientState? LoadState()
    {
        var path = Path.Combine(LauncherConfigService.GetLauncherStateRoot(), StateFileName);
        if (!File.Exists(path))
            return null;

        try
        {
            var state = JsonSerializer.Deserialize<ClientState>(File.ReadAllText(path), LauncherConfigService.JsonOptions);
            // State saved for another client root is ignored, with the roots compared ignoring
            // case. A JSON null also yields null here. Only JSON errors are caught; other read
            // errors propagate.
            return string.Equals(state?.ClientRoot, ClientRoot, StringComparison.OrdinalIgnoreCase) ? state : null;
        }
        catch (JsonException ex)
        {
            _logger.Warning($"{StateFileName} is unreadable and is ignored: {ex.Message}");
            return null;
        }
    }

    private static void SaveState(ManifestPlan plan)
    {
        var root = LauncherConfigService.GetLauncherStateRoot();
        Directory.CreateDirectory(root);
        plan.State.VerifiedAtUtc = DateTime.UtcNow;
        File.WriteAllText(Path.Combine(root, StateFileName), JsonSerializer.Serialize(plan.State, LauncherConfigService.JsonOptions));
    }

    private string CreateTempPath()
    {
        // A dot-prefixed random name inside the client root; leftovers can be found by the
        // .download extension.
        return Path.Combine(ClientRoot, $".{Guid.NewGuid():N}.download");
    }

    /// <summary>
    /// A manifest file with its resolved local path and download URI.
    /// </summary>
    private sealed record PlannedFile(ManifestFile File, string LocalPath, Uri Uri);

    /// <summary>
    /// Everything a run needs, resolved once from the manifest; State is filled during the run and
    /// saved at its end.
    /// </summary>
    private sealed record ManifestPlan(
        Manifest Manifest,
        string ExecutablePath,
        List<PlannedFile> Files,
        List<string> ObsoletePaths,
        List<(ManifestPackage Package, Uri Uri)> Packages,
        ClientState State);
}
