using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace NotepadPlusPlusClone.Updates;

public sealed record UpdateManifest(
    string Version,
    string FileName,
    Uri DownloadUrl,
    long FileSizeBytes,
    string Sha256,
    string MinimumWindowsVersion);

public static class UpdateManifestParser
{
    /// <summary>
    /// The names must match this set exactly, with none missing and none extra. Both sides are
    /// sorted ordinally, so key order does not matter. A duplicate key adds a name and fails the
    /// match.
    /// </summary>
    private static readonly string[] AllowedPropertyNames =
        ["version", "fileName", "downloadUrl", "fileSizeBytes", "sha256", "minimumWindowsVersion"];

    /// <summary>
    /// Rejects anything that could make fileName more than a bare file name.
    /// </summary>
    private static readonly char[] PathChars = [.. Path.GetInvalidFileNameChars(), '/', '\\', ':'];

    /// <summary>Parses the manifest and refuses it unless its version is strictly newer than the installed one.</summary>
    public static bool TryParse(string? json, string installedVersion, out UpdateManifest? manifest)
    {
        // If the manifest parses but is not strictly newer, manifest is reset to null.
        if (TryParseWithoutVersionGate(json, out manifest)
            && SemVerThreePart.IsStrictlyNewer(manifest!.Version, installedVersion))
        {
            return true;
        }

        manifest = null;
        return false;
    }

    public static bool TryParseWithoutVersionGate(string? json, out UpdateManifest? manifest)
    {
        manifest = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return false;
        }

        using (document)
        {
            var root = document.RootElement;
            // The checks short-circuit in order. GetProperty cannot throw here because the key set
            // was already verified. Trim('.') rejects ".", ".." and names made only of dots. A
            // 64-character hex sha256 is 32 bytes.
            if (root.ValueKind != JsonValueKind.Object
                || !root.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal)
                    .SequenceEqual(AllowedPropertyNames.Order(StringComparer.Ordinal))
                || !UpdateManifestSignatureParser.TryReadString(root, "version", out var version)
                || !SemVerThreePart.TryParse(version, out _)
                || !UpdateManifestSignatureParser.TryReadString(root, "fileName", out var fileName)
                || fileName.IndexOfAny(PathChars) >= 0
                || fileName.Trim('.').Length == 0
                || !UpdateManifestSignatureParser.TryReadString(root, "downloadUrl", out var downloadUrl)
                || !Uri.TryCreate(downloadUrl, UriKind.Absolute, out var downloadUri)
                || downloadUri.Scheme != Uri.UriSchemeHttps
                || root.GetProperty("fileSizeBytes") is not { ValueKind: JsonValueKind.Number } size
                || !size.TryGetInt64(out var fileSizeBytes)
                || fileSizeBytes <= 0
                || !UpdateManifestSignatureParser.TryReadString(root, "sha256", out var sha256)
                || sha256.Length != 64
                || !sha256.All(char.IsAsciiHexDigit)
                || !UpdateManifestSignatureParser.TryReadString(root, "minimumWindowsVersion", out var minimumWindowsVersion))
            {
                return false;
            }

            manifest = new UpdateManifest(version, fileName, downloadUri, fileSizeBytes, sha256, minimumWindowsVersion);
            return true;
        }
    }

    public static bool IsWindowsVersionCompatible(string minimumWindowsVersion) =>
        Version.TryParse(minimumWindowsVersion, out var minimum)
        && OperatingSystem.IsWindowsVersionAtLeast(
            minimum.Major, minimum.Minor, Math.Max(minimum.Build, 0), Math.Max(minimum.Revision, 0));

    public static bool HashMatchesFile(string sha256, string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            // ToHexString produces uppercase, so the case-insensitive comparison accepts a
            // lowercase manifest hash.
            return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file is reported as a mismatch instead of throwing.
            return false;
        }
    }
}
