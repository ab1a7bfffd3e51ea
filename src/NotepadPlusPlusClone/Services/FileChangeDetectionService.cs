/*
 * Reads a file's last write time in UTC, returning false instead of throwing when the file is
 * missing or an I/O or access error occurs.
 */
namespace NotepadPlusPlusClone.Services;

public sealed class FileChangeDetectionService : IFileChangeDetectionService
{
    private readonly IAppLogger _logger = new AppLogger();

    public bool TryGetLastWriteTimeUtc(string filePath, out DateTime lastWriteTimeUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        try
        {
            // File.GetLastWriteTimeUtc gives a placeholder time for missing files rather than
            // failing, so the existence check is what reports them as absent.
            if (!File.Exists(filePath))
            {
                lastWriteTimeUtc = default;
                return false;
            }

            lastWriteTimeUtc = File.GetLastWriteTimeUtc(filePath);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning($"Failed to get last write time for '{filePath}': {ex.Message}");
            lastWriteTimeUtc = default;
            return false;
        }
    }
}
