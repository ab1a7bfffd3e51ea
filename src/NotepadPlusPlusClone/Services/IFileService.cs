using System.Text;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Handles file I/O operations including encoding detection and atomic saves.
/// </summary>
public interface IFileService
{
    /// <summary>
    /// Reads the file at the specified path, auto-detecting encoding and preserving line endings.
    /// </summary>
    /// <param name="filePath">Absolute path to the file.</param>
    /// <returns>Tuple of (content, encoding, hasBom, fileSizeBytes, isLargeFileMode).</returns>
    (string content, Encoding encoding, bool hasBom, long fileSizeBytes, bool isLargeFileMode) ReadFile(string filePath);

    /// <summary>
    /// Writes content to the specified path using an atomic write pattern.
    /// Uses a temp file + File.Replace() to prevent corruption.
    /// </summary>
    /// <param name="filePath">Absolute destination path.</param>
    /// <param name="content">Text content to write.</param>
    /// <param name="encoding">Encoding to use.</param>
    /// <param name="hasBom">Whether to include a BOM.</param>
    void WriteFile(string filePath, string content, Encoding encoding, bool hasBom);
}
