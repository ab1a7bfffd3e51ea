using System;
using System.IO;
using System.Linq;
using System.Text;

namespace NotepadPlusPlusClone.Updates;

/// <summary>
/// Holds a verified download until close, with the version, signed manifest and signature it was
/// verified against, so a later start can verify the staged file again before applying it.
/// </summary>
public sealed class PendingUpdateStore
{
    /// <summary>
    /// No byte order mark is written, so the text files hold exactly the bytes of the strings
    /// given.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    public PendingUpdateStore(string appDataRoot)
    {
        PendingDirectory = Path.Combine(appDataRoot, "PendingUpdate");
        PendingExecutablePath = Path.Combine(PendingDirectory, "NotepadPlusPlusClone.exe");
    }

    public string PendingDirectory { get; }

    public string PendingExecutablePath { get; }

    private string VersionPath => Path.Combine(PendingDirectory, "version.txt");

    private string ManifestPath => Path.Combine(PendingDirectory, "manifest.json");

    private string SignaturePath => Path.Combine(PendingDirectory, "manifest.json.sig");

    /// <summary>True when anything is left in the pending directory.</summary>
    public bool HasPendingUpdate() =>
        Directory.Exists(PendingDirectory) && Directory.EnumerateFileSystemEntries(PendingDirectory).Any();

    /// <summary>True when the staged file and every trust artifact needed to verify it again are present and readable.</summary>
    public bool HasTrustedPendingUpdate() =>
        File.Exists(PendingExecutablePath)
        && TryReadStagedTrustArtifacts(out _, out _)
        && TryReadStagedVersion(out _);

    public void ClearPending()
    {
        try
        {
            if (Directory.Exists(PendingDirectory))
            {
                // A recursive delete also removes a partly written stage.
                Directory.Delete(PendingDirectory, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: the next check clears what is left.
        }
    }

    /// <summary>
    /// The trust files are written first and the executable is moved in last. Once a run gets that
    /// far, the executable sits next to the artifacts it was verified with. The move replaces an
    /// earlier staged file and consumes the download. Exceptions propagate to the caller.
    /// </summary>
    public void StageVerifiedDownload(string downloadedFilePath, string version, byte[] manifestBytes, string signatureJson)
    {
        Directory.CreateDirectory(PendingDirectory);
        File.WriteAllBytes(ManifestPath, manifestBytes);
        File.WriteAllText(SignaturePath, signatureJson, Utf8NoBom);
        File.WriteAllText(VersionPath, version, Utf8NoBom);
        File.Move(downloadedFilePath, PendingExecutablePath, overwrite: true);
    }

    public bool TryReadStagedTrustArtifacts(out byte[] manifestBytes, out string signatureJson)
    {
        signatureJson = string.Empty;
        if (!TryReadBounded(ManifestPath, UpdateManifestTrustConstants.MaxManifestBytes, out manifestBytes)
            || !TryReadBounded(SignaturePath, UpdateManifestTrustConstants.MaxSignatureEnvelopeBytes, out var signatureBytes))
        {
            return false;
        }

        signatureJson = Utf8NoBom.GetString(signatureBytes);
        return true;
    }

    public bool TryReadStagedVersion(out string version)
    {
        // The version file shares the manifest size limit. On failure the decoded text comes from
        // an empty array, so callers must check the return value.
        var read = TryReadBounded(VersionPath, UpdateManifestTrustConstants.MaxManifestBytes, out var bytes);
        version = Utf8NoBom.GetString(bytes);
        return read;
    }

    private static bool TryReadBounded(string path, int maxBytes, out byte[] bytes)
    {
        bytes = [];
        try
        {
            using var stream = File.OpenRead(path);
            // Empty and oversized files both count as unreadable. The length is checked before
            // allocating, so a huge file is never loaded.
            if (stream.Length == 0 || stream.Length > maxBytes)
            {
                return false;
            }

            bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so a
            // missing file also returns false.
            return false;
        }
    }
}
