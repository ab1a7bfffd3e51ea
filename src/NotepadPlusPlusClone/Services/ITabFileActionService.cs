namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Performs per-tab file actions (copy path, open containing folder) from
/// the tab's right-click context menu.
/// </summary>
public interface ITabFileActionService
{
    /// <summary>Places the full file path on the clipboard.</summary>
    void CopyFullPath(string filePath);

    /// <summary>Opens Explorer in the folder containing <paramref name="filePath"/>.</summary>
    void OpenContainingFolder(string filePath);
}
