using ICSharpCode.AvalonEdit;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Applies a document's word-wrap choice to its editor.
/// </summary>
public static class WordWrapEditorHelper
{
    /// <summary>
    /// Sets only the editor's wrapping; nothing else is touched.
    /// </summary>
    public static void ApplyWordWrap(TextEditor editor, bool wordWrap) => editor.WordWrap = wordWrap;
}
