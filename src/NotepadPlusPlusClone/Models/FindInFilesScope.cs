/*
 * Chooses whether find-in-files searches open documents or a directory.
 */
namespace NotepadPlusPlusClone.Models;

public enum FindInFilesScope
{
    OpenDocuments,
    Directory
}
