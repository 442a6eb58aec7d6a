/*
 * Defines the JSON shapes the launcher reads and writes and the plain result objects passed
 * between the update code and the window. LauncherConfig holds user settings, with defaults taken
 * from LauncherConfigService. ClientState and ClientStateFile record a verified install per file.
 * Manifest, ManifestPackage and ManifestFile describe what the server says the client should
 * contain. UpdateProgress, UpdateResult, LauncherSelfUpdateCheck and UpdatePlanResult carry
 * progress and outcomes back to the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OTClientLauncher
{
    /// <summary>
    /// Every property has an initializer, so a config JSON that omits a key leaves that key at its
    /// default when deserialized into a new instance.
    /// </summary>
    public sealed class LauncherConfig
    {
        [JsonPropertyName("manifestUrl")]
        public string ManifestUrl { get; set; } = LauncherConfigService.DefaultManifestUrl;

        [JsonPropertyName("launcherUrl")]
        public string LauncherUrl { get; set; } = LauncherConfigService.DefaultLauncherUrl;

        [JsonPropertyName("launcherHashUrl")]
        public string LauncherHashUrl { get; set; } = LauncherConfigService.DefaultLauncherHashUrl;

        [JsonPropertyName("allowLauncherSelfUpdate")]
        public bool AllowLauncherSelfUpdate { get; set; } = true;

        /// <summary>
        /// Off by default, so plain-HTTP sources are not opted into unless the config file sets
        /// this to true.
        /// </summary>
        [JsonPropertyName("allowInsecureHttp")]
        public bool AllowInsecureHttp { get; set; } = false;

        [JsonPropertyName("clientRoot")]
        public string ClientRoot { get; set; } = LauncherConfigService.DefaultClientRoot;

        /// <summary>
        /// When true, MainWindow runs a second update check right before launching the client.
        /// </summary>
        [JsonPropertyName("allowManifestRecheckOnPlay")]
        public bool AllowManifestRecheckOnPlay { get; set; } = true;
    }
    /// <summary>
    /// Snapshot of a client folder as last verified, keyed by manifest fingerprint and version.
    /// </summary>
    public sealed class ClientState
    {
        [JsonPropertyName("verifiedAtUtc")]
        public DateTime VerifiedAtUtc { get; set; }

        [JsonPropertyName("clientRoot")]
        public string ClientRoot { get; set; } = "";

        [JsonPropertyName("manifestFingerprint")]
        public string ManifestFingerprint { get; set; } = "";

        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        /// <summary>
        /// A newly constructed state compares its file keys ignoring case, so the same relative
        /// path in different casing maps to one entry.
        /// </summary>
        [JsonPropertyName("files")]
        public Dictionary<string, ClientStateFile> Files { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class ClientStateFile
    {
        [JsonPropertyName("size")]
        public long Size { get; set; }

        /// <summary>
        /// Stored as raw UTC ticks rather than a DateTime, presumably compared against the file's
        /// current write time together with Size.
        /// </summary>
        [JsonPropertyName("lastWriteTimeUtcTicks")]
        public long LastWriteTimeUtcTicks { get; set; }

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";
    }
    public sealed class Manifest
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        /// <summary>
        /// This default name is the same one MainWindow falls back to when no manifest has been
        /// verified yet.
        /// </summary>
        [JsonPropertyName("clientExecutable")]
        public string ClientExecutable { get; set; } = "rennovia-client.exe";

        [JsonPropertyName("launchArguments")]
        public string LaunchArguments { get; set; } = "";

        [JsonPropertyName("filesBaseUrl")]
        public string FilesBaseUrl { get; set; } = "";

        [JsonPropertyName("fullPackageUrl")]
        public string FullPackageUrl { get; set; } = "";

        [JsonPropertyName("fullPackageSize")]
        public long FullPackageSize { get; set; }

        [JsonPropertyName("fullPackageSha256")]
        public string FullPackageSha256 { get; set; } = "";

        [JsonPropertyName("bootstrapPackages")]
        public List<ManifestPackage> BootstrapPackages { get; set; } = new();

        [JsonPropertyName("files")]
        public List<ManifestFile> Files { get; set; } = new();

        [JsonPropertyName("obsoletePaths")]
        public List<string> ObsoletePaths { get; set; } = new();
    }

    public sealed class ManifestPackage
    {
        [JsonPropertyName("url")]
        public string Url { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";
    }

    public sealed class ManifestFile
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [JsonPropertyName("url")]
        public string Url { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";
    }
    /// <summary>
    /// Built by the update service and delivered through IProgress. The window clamps TotalPercent
    /// to 0..100 and treats any value of 100 or more as finished, which forces a redraw.
    /// </summary>
    public sealed class UpdateProgress
    {
        public string Status { get; init; } = "";
        public string CurrentFile { get; init; } = "";
        public double FilePercent { get; init; }
        public double TotalPercent { get; init; }
        public string SpeedText { get; init; } = "";
    }
    public sealed class UpdateResult
    {
        /// <summary>
        /// Required, so every successful update or install hands back the manifest it applied.
        /// </summary>
        public required Manifest Manifest { get; init; }
        public int DownloadedFiles { get; init; }
        public int CheckedFiles { get; init; }
        public int DeletedObsoletePaths { get; init; }
        public bool InstalledFromPackage { get; init; }
    }

    /// <summary>
    /// Returned by the self-update check and passed back unchanged to StartUpdateAndRestart.
    /// </summary>
    public sealed class LauncherSelfUpdateCheck
    {
        public bool UpdateAvailable { get; init; }
        public string DownloadedPath { get; init; } = "";
        public string LauncherPath { get; init; } = "";
    }

    /// <summary>
    /// The window reads this without downloading anything. ClientExecutableExists false selects
    /// Install; otherwise a MissingOrChangedFiles count above zero selects Update.
    /// </summary>
    public sealed class UpdatePlanResult
    {
        public required Manifest Manifest { get; init; }
        public int CheckedFiles { get; init; }
        public int MissingOrChangedFiles { get; init; }
        public bool ClientExecutableExists { get; init; }
    }
}
