/*
 * Checks manifest-supplied relative paths and URLs before the launcher uses them on disk or over
 * the network. Relative paths first pass ValidateManifestRelativePath, which tests both the raw
 * and the percent-decoded text. ResolveUnderRoot then maps the path beneath the client root and
 * rejects any result that lands outside it. URLs must be absolute and HTTPS, with plain HTTP
 * accepted only when allowInsecureHttp is true. Every rejection throws InvalidDataException.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace OTClientLauncher;

public static partial class PathSecurity
{
    /// <summary>
    /// Backslash is added so that forward slash is the only separator a manifest path may use.
    /// </summary>
    private static readonly char[] InvalidRelativePathChars = Path.GetInvalidPathChars()
        .Concat(['\\'])
        .Distinct()
        .ToArray();

    public static string ResolveSafePath(string clientRoot, string manifestPath)
    {
        ValidateManifestRelativePath(manifestPath, "file.path");
        return ResolveUnderRoot(clientRoot, manifestPath);
    }

    public static string ResolveSafeExecutable(string clientRoot, string executablePath)
    {
        ValidateManifestRelativePath(executablePath, "clientExecutable");
        return ResolveUnderRoot(clientRoot, executablePath);
    }

    public static void ValidateManifestRelativePath(string value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidDataException($"{fieldName} is empty.");

        if (value.IndexOfAny(InvalidRelativePathChars) >= 0)
            throw new InvalidDataException($"{fieldName} contains invalid characters or backslashes: {value}");

        // Encoded forms such as "%2e%2e" pass the raw checks, so every later test also runs on the
        // decoded text.
        var decoded = DecodeRepeatedly(value);
        if (decoded.Contains('\\') || decoded.Contains("..", StringComparison.Ordinal))
            throw new InvalidDataException($"{fieldName} contains traversal: {value}");

        if (value.Contains(':') || decoded.Contains(':'))
            throw new InvalidDataException($"{fieldName} must not contain a drive letter or stream separator: {value}");

        if (value.StartsWith('/') || value.StartsWith('\\') || decoded.StartsWith('/') || decoded.StartsWith('\\'))
            throw new InvalidDataException($"{fieldName} must be relative: {value}");

        if (DriveLetterRegex().IsMatch(value) || DriveLetterRegex().IsMatch(decoded))
            throw new InvalidDataException($"{fieldName} must not contain a drive letter: {value}");

        // Empty entries are dropped, so "a//b" passes, while "/" alone would give zero segments.
        var segments = decoded.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments.Any(part => part == "." || part == ".."))
            throw new InvalidDataException($"{fieldName} contains an invalid path segment: {value}");
    }

    public static Uri BuildFileUri(string filesBaseUrl, string fileUrl, bool allowInsecureHttp = false)
    {
        ValidateManifestRelativePath(fileUrl, "file.url");
        return new Uri(ValidateDownloadUrl(filesBaseUrl, nameof(filesBaseUrl), allowInsecureHttp), fileUrl);
    }

    public static Uri ValidateHttpsUrl(string value, string fieldName)
    {
        return ValidateDownloadUrl(value, fieldName, false);
    }

    public static Uri ValidateDownloadUrl(string value, string fieldName, bool allowInsecureHttp)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            throw new InvalidDataException($"{fieldName} is not a valid absolute URL: {value}");

        if (uri.Scheme != Uri.UriSchemeHttps && !(allowInsecureHttp && uri.Scheme == Uri.UriSchemeHttp))
            throw new InvalidDataException($"{fieldName} must use HTTPS: {value}");

        return uri;
    }

    private static string ResolveUnderRoot(string clientRoot, string relativePath)
    {
        var root = Path.GetFullPath(clientRoot);
        var combined = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops a root such as "C:\client" from matching a sibling such as
        // "C:\client2".
        var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;

        // The second clause accepts a path that resolves to the root itself.
        if (!combined.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(combined, root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Resolved path escapes client root: {relativePath}");
        }

        return combined;
    }

    /// <summary>
    /// Unescapes up to three times and stops early once a pass changes nothing. For example,
    /// "%252e" becomes "%2e" and then ".". A UriFormatException raised during a pass is rethrown as
    /// InvalidDataException.
    /// </summary>
    private static string DecodeRepeatedly(string value)
    {
        var current = value;
        for (int i = 0; i < 3; i++)
        {
            string decoded;
            try
            {
                decoded = Uri.UnescapeDataString(current);
            }
            catch (UriFormatException ex)
            {
                throw new InvalidDataException($"Path contains invalid URL encoding: {value}", ex);
            }

            if (string.Equals(decoded, current, StringComparison.Ordinal))
                break;

            current = decoded;
        }

        return current;
    }

    /// <summary>
    /// Matches a letter followed by a colon at the start of the text, as in "C:".
    /// </summary>
    [GeneratedRegex("^[A-Za-z]:")]
    private static partial Regex DriveLetterRegex();
}
