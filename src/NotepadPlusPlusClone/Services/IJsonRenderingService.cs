namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Renders a JSON document into a read-only HTML document for side-by-side preview.
/// </summary>
public interface IJsonRenderingService
{
    /// <summary>
    /// The theme flag picks the colours used in the returned HTML.
    /// </summary>
    string RenderJsonToHtml(string jsonText, bool isDarkTheme);
}
