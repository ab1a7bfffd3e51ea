/*
 * Preview formats a document can have, with None for no preview.
 */
namespace NotepadPlusPlusClone.Models;

public enum PreviewKind
{
    None,
    Markdown,
    Csv,
    Svg,
    Json
}
