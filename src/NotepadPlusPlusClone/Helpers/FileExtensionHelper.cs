namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Static helper class for file extension to language mapping.
/// </summary>
public static class FileExtensionHelper
{
    /// <summary>
    /// Maps a file extension to its syntax highlighting language.
    /// </summary>
    /// <param name="extension">The file extension (e.g. ".cs", ".py")</param>
    /// <returns>The language name, or "Plain Text" if unknown</returns>
    public static string GetLanguageFromExtension(string extension)
    {
        // A null or empty extension falls back to plain text rather than throwing.
        if (string.IsNullOrEmpty(extension)) return "Plain Text";

        // Invariant lowercasing makes matching case-insensitive, so ".PY" maps to Python. The
        // leading dot is required: "cs" falls through to Plain Text.
        return extension.ToLowerInvariant() switch
        {
            ".cs" => "C#",
            ".py" or ".pyw" => "Python",
            ".js" => "JavaScript",
            ".html" or ".htm" => "HTML",
            ".css" => "CSS",
            ".xml" or ".sln" or ".xaml" or ".xshd" or ".config" or ".csproj" => "XML",
            ".json" => "Json",
            ".yml" or ".yaml" => "YAML",
            ".sql" => "TSQL",
            ".cpp" or ".hpp" or ".cc" or ".c" or ".h" => "C++",
            ".java" => "Java",
            ".bat" or ".cmd" => "Batch",
            _ => "Plain Text"
        };
    }
}
