namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Renders SVG text into a read-only HTML document for the side-by-side preview.
/// </summary>
public interface ISvgRenderingService
{
    /// <summary>
    /// The theme flag selects colours for the HTML wrapped around the SVG.
    /// </summary>
    string RenderSvgToHtml(string svgText, bool isDarkTheme);
}
