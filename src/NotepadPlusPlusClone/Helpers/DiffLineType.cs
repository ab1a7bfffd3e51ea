/*
 * Lists the kinds of line a diff comparison can produce.
 */
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace NotepadPlusPlusClone.Helpers;

public enum DiffLineType
{
    Unchanged,
    Deleted,
    Inserted,
    Modified,
    Imaginary
}
