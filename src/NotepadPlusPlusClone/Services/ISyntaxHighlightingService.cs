using System.Collections.Generic;
using ICSharpCode.AvalonEdit.Highlighting;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Manages AvalonEdit syntax highlighting definitions and language detection.
/// </summary>
public interface ISyntaxHighlightingService
{
    /// <summary>
    /// Gets the syntax highlighting definition for the specified file path.
    /// </summary>
    /// <param name="filePath">File path used to determine the language.</param>
    /// <returns>The matching highlighting definition, or null.</returns>
    IHighlightingDefinition? GetHighlightingForFile(string filePath);

    /// <summary>
    /// Gets the highlighting definition by language name.
    /// </summary>
    /// <param name="name">Language name (e.g., "C#", "Python", "JavaScript").</param>
    /// <returns>The matching highlighting definition, or null.</returns>
    IHighlightingDefinition? GetHighlightingByName(string name);

    /// <summary>
    /// Gets the list of available languages.
    /// </summary>
    IReadOnlyList<IHighlightingDefinition> GetAvailableLanguages();
}
