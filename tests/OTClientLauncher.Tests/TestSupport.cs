/*
 * Test scaffolding in which each test gets a temporary folder with its own LocalApplicationData,
 * logger and client root. It also gets a folder served over HTTP on a free loopback port. Publish
 * writes files and a manifest into the served folder, and SetFullPackage adds a zip package to a
 * manifest. ServeAsync answers requests from that folder until Dispose closes the listener and
 * deletes the folder.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

// Every test points LocalApplicationData at a folder of its own through one process-wide variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OTClientLauncher.Tests;

/// <summary>
/// Gives each test a temporary folder, LocalApplicationData under it (so the launcher's state root
/// is never the real one), a logger there, and an HTTP server on 127.0.0.1 serving a folder.
/// </summary>
public abstract class LauncherTestBase : IDisposable
{
    private readonly HttpListener _listener = new();

    protected LauncherTestBase()
    {
        Folder = Directory.CreateTempSubdirectory("launcher-tests-").FullName;
        var appData = Directory.CreateDirectory(Path.Combine(Folder, "appdata")).FullName;
        // On Linux LocalApplicationData is $XDG_DATA_HOME, read on every call.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
        // Created after the variable is set, so the log lands in the test's own state root.
        Logger = new LauncherLogger(Path.Combine(LauncherConfigService.GetLauncherStateRoot(), "launcher.log"));
        ClientRoot = Path.Combine(Folder, "client");
        ServedRoot = Directory.CreateDirectory(Path.Combine(Folder, "served")).FullName;

        // Binding port 0 lets the OS pick a free port; the probe is then stopped so the
        // HttpListener can use that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The serving loop runs in the background and ends when Dispose closes the listener.
        _ = Task.Run(ServeAsync);
    }

    protected string Folder { get; }
    protected string ClientRoot { get; }
    protected string ServedRoot { get; }
    protected string BaseUrl { get; }
    protected LauncherLogger Logger { get; }
    protected HttpClient HttpClient { get; } = new();
    protected IProgress<UpdateProgress> Progress { get; } = new Progress<UpdateProgress>();

    public void Dispose()
    {
        // Closing the listener first makes the pending GetContextAsync fail, which ends ServeAsync
        // before the folder goes.
        _listener.Close();
        HttpClient.Dispose();
        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>
    /// Upper-case hex, the same form the services produce.
    /// </summary>
    protected static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    protected static void WriteFile(string root, string relativePath, string text)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    protected UpdateService CreateUpdateService(bool allowInsecureHttp = true)
    {
        var config = new LauncherConfig
        {
            ManifestUrl = BaseUrl + "manifest.json",
            ClientRoot = ClientRoot,
            AllowInsecureHttp = allowInsecureHttp
        };
        // ClientRoot is absolute, so the base directory passed here does not change it.
        return new UpdateService(HttpClient, config, Logger, AppContext.BaseDirectory);
    }

    /// <summary>Serves the files under files/ and a manifest.json that lists them.</summary>
    protected Manifest Publish(Dictionary<string, string> files, Action<Manifest>? edit = null)
    {
        var manifest = new Manifest { Version = "2.0", FilesBaseUrl = BaseUrl + "files/" };
        foreach (var (path, text) in files)
        {
            // Each file is served under files/ and listed with a URL relative to FilesBaseUrl, its
            // UTF-8 byte size and its hash.
            WriteFile(ServedRoot, "files/" + path, text);
            var bytes = Encoding.UTF8.GetBytes(text);
            manifest.Files.Add(new ManifestFile { Path = path, Url = path, Size = bytes.Length, Sha256 = Sha256(bytes) });
        }

        // The edit runs before serializing, so changes such as obsolete paths or a full package
        // appear in the served manifest.
        edit?.Invoke(manifest);
        File.WriteAllBytes(Path.Combine(ServedRoot, "manifest.json"), JsonSerializer.SerializeToUtf8Bytes(manifest));
        return manifest;
    }

    /// <summary>Serves a zip of the given entries and names it as the manifest's full package.</summary>
    protected void SetFullPackage(Manifest manifest, Dictionary<string, string> entries)
    {
        // The fields set here are served only if this runs inside Publish's edit callback, before
        // the manifest is written.
        var path = Path.Combine(ServedRoot, "client.zip");
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        // The archive is disposed above before its bytes are read, so the size and hash cover the
        // finished zip.
        var bytes = File.ReadAllBytes(path);
        manifest.FullPackageUrl = BaseUrl + "client.zip";
        manifest.FullPackageSize = bytes.Length;
        manifest.FullPackageSha256 = Sha256(bytes);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            // The URL path is unescaped and joined to ServedRoot; anything that is not an existing
            // file gets a 404.
            var path = Path.Combine(ServedRoot, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
            if (File.Exists(path))
            {
                var bytes = await File.ReadAllBytesAsync(path);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else
            {
                context.Response.StatusCode = 404;
            }

            // Requests are handled one at a time, each closed before the next is awaited.
            context.Response.Close();
        }
    }
}
