namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Renders markdown into a read-only HTML document for side-by-side preview.
/// </summary>
public interface IMarkdownRenderingService
{
    /// <summary>
    /// isDarkTheme chooses the colour scheme of the generated page.
    /// </summary>
    string RenderMarkdownToHtml(string markdownText, bool isDarkTheme);
}
