namespace NotepadPlusPlusClone.Services;

// Test double: the app's code-block highlighter needs WPF, so here every fenced block takes Markdig's plain renderer.
internal static class CodeBlockHtmlHighlighter
{
    /// <summary>
    /// Null means "not highlighted", and every argument is ignored.
    /// </summary>
    internal static string? TryHighlight(string code, string? info, bool isDarkTheme) => null;
}
