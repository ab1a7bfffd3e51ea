namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Launches external processes (e.g. opening Explorer to a folder) behind an interface
/// so callers can be unit-tested without spawning a real shell process.
/// </summary>
public interface IProcessLauncher
{
    /// <summary>
    /// Kept behind an interface so tests can avoid spawning a real shell process.
    /// </summary>
    void OpenFolder(string folderPath);
}
