using System.Diagnostics;
using System.IO;
using System.Text;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Writes files atomically by first writing to a temp file in the same directory then
/// renaming over the target. This prevents data loss if the process crashes or loses power
/// mid-write.
/// </summary>
public static class AtomicFileHelper
{
    /// <summary>
    /// Writes the given text content to <paramref name="filePath"/> atomically.
    /// A temp file is written alongside the target, then renamed over it. If any step fails,
    /// the temp file is cleaned up and the exception propagates.
    /// </summary>
    public static void WriteAllTextAtomic(string filePath, string content)
    {
        ArgumentNullException.ThrowIfNull(content);

        WriteAtomic(filePath, stream =>
        {
            var utf8NoBom = new UTF8Encoding(false);
            var bytes = utf8NoBom.GetBytes(content);
            stream.Write(bytes, 0, bytes.Length);
        });
    }

    /// <summary>
    /// Writes file content via a <paramref name="writeContent"/> action to
    /// <paramref name="filePath"/> atomically.
    /// </summary>
    public static void WriteAtomic(string filePath, Action<FileStream> writeContent)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(writeContent);

        // The temp file sits in the target's own directory so the final rename stays on one
        // volume, and a fresh GUID per call keeps concurrent writers from sharing a temp file.
        var tempPath = $"{filePath}.{Guid.NewGuid():N}.tmp";

        try
        {
            // CreateNew throws if a file already exists at the temp path instead of writing into
            // it.
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write))
            {
                writeContent(stream);
                // Forces the bytes to disk before the rename makes them the target's content.
                stream.Flush(flushToDisk: true);
            }

            File.Move(tempPath, filePath, overwrite: true);
        }
        catch
        {
            try
            {
                File.Delete(tempPath);
            }
            catch (Exception cleanup)
            {
                Trace.TraceWarning($"AtomicFileHelper: failed to clean up temp file '{tempPath}': {cleanup.Message}");
            }
            // A failed cleanup is only traced; the bare throw rethrows the original write or move
            // exception.
            throw;
        }
    }
}
