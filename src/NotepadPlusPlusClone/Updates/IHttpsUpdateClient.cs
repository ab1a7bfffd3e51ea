using System;
using System.Threading;
using System.Threading.Tasks;

namespace NotepadPlusPlusClone.Updates;

/// <summary>
/// Small HTTPS client contract for signed update manifests and package downloads.
/// </summary>
public interface IHttpsUpdateClient
{
    /// <summary>
    /// Downloads bytes from an HTTPS URL and enforces a maximum payload size.
    /// </summary>
    Task<byte[]> GetBytesAsync(Uri url, int maxBytes, CancellationToken cancellationToken);

    /// <summary>
    /// Downloads text from an HTTPS URL and enforces a maximum payload size.
    /// </summary>
    Task<string> GetStringAsync(Uri url, int maxBytes, CancellationToken cancellationToken);

    /// <summary>
    /// Downloads a file from an HTTPS URL only when the response body size matches expectations.
    /// </summary>
    Task<bool> TryDownloadToFileAsync(
        Uri url,
        string destinationPath,
        long expectedSizeBytes,
        CancellationToken cancellationToken);
}
