/*
 * Fetches update resources over HTTPS. GetAsync rejects any URL that is not absolute https, and it
 * turns a non-success status into null. GetBytesAsync maps that null to an empty array, and
 * TryDownloadToFileAsync maps it to false. Both methods stream the body through CopyBoundedAsync,
 * which stops at a byte ceiling. A body too large for memory throws InvalidDataException, and a
 * download whose length differs from the expected size is deleted. GetStringAsync decodes
 * GetBytesAsync's result as UTF-8, and one HttpClient serves every call until Dispose.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NotepadPlusPlusClone.Updates;

/// <summary>
/// HTTPS-only client for the update manifest, its signature and the package download; bodies are
/// read with a size ceiling, and a missing resource reads as empty (or false for a download).
/// </summary>
public sealed class HttpsUpdateClient : IHttpsUpdateClient, IDisposable
{
    // The caller's cancellation token bounds each request.
    private readonly HttpClient _client = new() { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<byte[]> GetBytesAsync(Uri url, int maxBytes, CancellationToken cancellationToken)
    {
        // GetAsync has already disposed a failed response, so null here means a non-success
        // status, which is read as an empty body.
        using var response = await GetAsync(url, cancellationToken).ConfigureAwait(false);
        if (response is null)
        {
            return [];
        }

        await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        // A negative count means the body passed maxBytes; whatever was buffered so far is dropped
        // along with the MemoryStream.
        if (await CopyBoundedAsync(body, buffer, maxBytes, cancellationToken).ConfigureAwait(false) < 0)
        {
            throw new InvalidDataException($"Response from {url} exceeds {maxBytes} bytes.");
        }

        return buffer.ToArray();
    }

    public async Task<string> GetStringAsync(Uri url, int maxBytes, CancellationToken cancellationToken) =>
        Encoding.UTF8.GetString(await GetBytesAsync(url, maxBytes, cancellationToken).ConfigureAwait(false));

    public async Task<bool> TryDownloadToFileAsync(
        Uri url,
        string destinationPath,
        long expectedSizeBytes,
        CancellationToken cancellationToken)
    {
        using var response = await GetAsync(url, cancellationToken).ConfigureAwait(false);
        if (response is null)
        {
            return false;
        }

        long written;
        await using (var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
        await using (var file = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // expectedSizeBytes doubles as the ceiling. A longer body yields -1 and a shorter one
            // yields its own length, so both fail the equality check below.
            written = await CopyBoundedAsync(body, file, expectedSizeBytes, cancellationToken).ConfigureAwait(false);
        }

        if (written == expectedSizeBytes)
        {
            return true;
        }

        // The using block above has already closed the file, which lets File.Delete remove the
        // partial download.
        File.Delete(destinationPath);
        return false;
    }

    public void Dispose() => _client.Dispose();

    private async Task<HttpResponseMessage?> GetAsync(Uri url, CancellationToken cancellationToken)
    {
        if (url is not { IsAbsoluteUri: true, Scheme: "https" })
        {
            throw new ArgumentException($"Update URL must use HTTPS: {url}", nameof(url));
        }

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed and the
        // ceiling can stop reading before the whole body is received.
        var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        response.Dispose();
        return null;
    }

    /// <summary>Copies the body and returns its length, or -1 as soon as it passes maxBytes.</summary>
    private static async Task<long> CopyBoundedAsync(Stream source, Stream destination, long maxBytes, CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            // The check runs before the write, so no chunk past the limit reaches the destination.
            // With maxBytes 1000, a first read of 4096 bytes returns -1 having written nothing.
            if (total > maxBytes)
            {
                return -1;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        return total;
    }
}
