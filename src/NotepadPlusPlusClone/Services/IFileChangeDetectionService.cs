using System;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Reads last-write timestamps from the file system, abstracted for testability.
/// </summary>
public interface IFileChangeDetectionService
{
    /// <summary>
    /// Attempts to read the UTC last-write timestamp for the specified file.
    /// </summary>
    /// <param name="filePath">Absolute path of the file to query.</param>
    /// <param name="lastWriteTimeUtc">UTC timestamp when the call succeeds; <see cref="DateTime.MinValue"/> on failure.</param>
    /// <returns><c>true</c> when the file exists and its timestamp was read; <c>false</c> on any IO error.</returns>
    bool TryGetLastWriteTimeUtc(string filePath, out DateTime lastWriteTimeUtc);
}
