/*
 * Three ways a document can be shown: source, split or preview.
 */
namespace NotepadPlusPlusClone.Models;

public enum DocumentViewMode
{
    Source,
    Split,
    Preview
}
