using System.Text.Json.Serialization;

namespace NotepadPlusPlusClone.Models;

/// <summary>
/// A single per-file word-wrap preference entry for serialization.
/// </summary>
public sealed class FileWordWrapPreference
{
    /// <summary>
    /// The empty default keeps the path non-null when a serialized entry omits it.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;

    public bool WordWrap { get; set; }
}
