using System.Windows.Controls;
using ICSharpCode.AvalonEdit;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Applies a document's word-wrap choice to its editor: wrapped text needs no horizontal scroll bar.
/// </summary>
public static class WordWrapEditorHelper
{
    public static void ApplyWordWrap(TextEditor editor, bool wordWrap)
    {
        editor.WordWrap = wordWrap;
        editor.HorizontalScrollBarVisibility = wordWrap ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
    }
}
