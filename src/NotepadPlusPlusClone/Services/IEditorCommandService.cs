using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Handles pure editor command logic that does not require window state access.
/// </summary>
public interface IEditorCommandService
{
    /// <summary>
    /// Determines whether caret context sits at bracket boundary.
    /// </summary>
    bool TryResolveBracketContext(TextDocument document, int caretOffset, out BracketContext bracketContext);

    /// <summary>
    /// Finds matching bracket offset for caret context.
    /// </summary>
    bool TryFindMatchingBracketOffset(TextDocument document, int caretOffset, out int matchingBracketOffset);

    /// <summary>
    /// Creates bracket highlight pair for caret context.
    /// </summary>
    bool TryGetBracketHighlightPair(TextDocument document, int caretOffset, out BracketHighlightPair highlightPair);

    /// <summary>
    /// Resolves source text for opening file from selection or current line.
    /// </summary>
    string GetOpenFileCandidateText(TextDocument document, int selectionLength, string selectedText, int caretLine);

    /// <summary>
    /// Converts escaped newline tokens into editable multiline text.
    /// </summary>
    string ConvertEscapedNewlines(string text);

    /// <summary>
    /// Calculates next zoom level from current value and mouse wheel delta.
    /// </summary>
    double CalculateNextZoomLevel(double currentZoomLevel, int mouseWheelDelta);
}
