using ICSharpCode.AvalonEdit;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Manages AvalonEdit code folding lifecycle and foldable region detection.
/// </summary>
public interface IFoldingService
{
    /// <summary>
    /// Installs a folding manager on the given editor and computes initial foldings.
    /// </summary>
    /// <param name="editor">The editor to install folding on.</param>
    void InstallFolding(TextEditor editor);

    /// <summary>
    /// Removes the folding manager from the editor.
    /// </summary>
    /// <param name="editor">The editor to remove folding from.</param>
    void UninstallFolding(TextEditor editor);

    /// <summary>
    /// Recomputes foldable regions for the given language syntax.
    /// </summary>
    /// <param name="editor">The editor whose document to fold.</param>
    /// <param name="languageName">The active language syntax name.</param>
    void UpdateFoldings(TextEditor editor, string languageName);
}
