namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Converts delimited plain text into styled HTML tables for the preview panel.
/// </summary>
public interface ICsvRenderingService
{
    /// <summary>
    /// The delimiter defaults to a comma; pass another character for other separated formats.
    /// </summary>
    string RenderCsvToHtml(string csvText, bool isDarkTheme, char delimiter = ',');
}
