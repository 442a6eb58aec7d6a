/*
 * Loads the launcher settings from a JSON file under the user's local application data, creating
 * the file with defaults on first run. LoadOrCreate either writes a fresh default config to disk
 * and returns it, or returns the deserialized one after Normalize fills in blank URLs and client
 * root. JsonOptions are shared, so reads and writes use the same casing and layout.
 */
using System.IO;
using System.Text.Json;

namespace OTClientLauncher;

public static class LauncherConfigService
{
    public const string ConfigFileName = "launcher_config.json";
    public const string DefaultManifestUrl = "https://203.0.113.10/launcher/manifest.json";
    public const string DefaultLauncherUrl = "https://203.0.113.10/launcher/rennovia-launcher.exe";
    public const string DefaultLauncherHashUrl = "https://203.0.113.10/launcher/rennovia-launcher.exe.sha256";
    public static string DefaultClientRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Rennovia",
        "client");

    /// <summary>
    /// Internal so other launcher code can reuse the same settings. Case-insensitive names let
    /// hand-edited keys in any casing bind.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public static string GetLauncherStateRoot()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rennovia", "launcher");
    }

    public static string GetConfigPath()
    {
        return Path.Combine(GetLauncherStateRoot(), ConfigFileName);
    }

    public static LauncherConfig LoadOrCreate()
    {
        var path = GetConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        if (!File.Exists(path))
        {
            var config = CreateDefaultConfig();
            File.WriteAllText(path, JsonSerializer.Serialize(config, JsonOptions));
            return config;
        }

        // A file holding only the JSON literal null deserializes to null and is rejected below,
        // while malformed JSON throws from the serializer instead.
        var loadedConfig = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), JsonOptions);
        if (loadedConfig is null)
        {
            throw new InvalidDataException("launcher_config.json is empty or invalid.");
        }

        Normalize(loadedConfig);
        return loadedConfig;
    }

    private static LauncherConfig CreateDefaultConfig()
    {
        return new LauncherConfig
        {
            ManifestUrl = DefaultManifestUrl,
            LauncherUrl = DefaultLauncherUrl,
            LauncherHashUrl = DefaultLauncherHashUrl,
            AllowLauncherSelfUpdate = true,
            AllowInsecureHttp = false,
            ClientRoot = DefaultClientRoot,
            AllowManifestRecheckOnPlay = true
        };
    }

    /// <summary>
    /// Defaults filled in here exist only in memory and are not saved to the file. A client root of
    /// exactly "." is treated as unset and replaced by the default folder.
    /// </summary>
    private static void Normalize(LauncherConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.ManifestUrl))
        {
            config.ManifestUrl = DefaultManifestUrl;
        }

        if (string.IsNullOrWhiteSpace(config.LauncherUrl))
        {
            config.LauncherUrl = DefaultLauncherUrl;
        }

        if (string.IsNullOrWhiteSpace(config.LauncherHashUrl))
        {
            config.LauncherHashUrl = DefaultLauncherHashUrl;
        }

        if (string.IsNullOrWhiteSpace(config.ClientRoot) || config.ClientRoot == ".")
        {
            config.ClientRoot = DefaultClientRoot;
        }
    }
}
