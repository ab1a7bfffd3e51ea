using System.Collections.Generic;
using System.Text;

namespace NotepadPlusPlusClone.Models
{
    /// <summary>
    /// Editable metadata about a single document.
    /// </summary>
    public class DocumentModel
    {
        /// <summary>Full path on disk; null for unsaved Untitled documents.</summary>
        public string? FilePath { get; set; }

        /// <summary>Tracks which encoding the buffer was read in.</summary>
        public Encoding Encoding { get; set; } = new UTF8Encoding(false);

        /// <summary>True if the file was read with a byte order mark.</summary>
        public bool HasBom { get; set; } = false;

        /// <summary>The friendly language name shown in the status bar.</summary>
        public string LanguageName { get; set; } = "Plain Text";
    }

    /// <summary>
    /// Persisted bookmark metadata for one file path.
    /// Bookmarks are editor context and should not depend on word wrap being enabled.
    /// </summary>
    public sealed class FileBookmarkEntry
    {
        /// <summary>
        /// Looked up case-insensitively by AppSettings.
        /// </summary>
        public string FilePath { get; set; } = string.Empty;

        /// <summary>
        /// When written through RememberBookmarksForFile: positive, distinct, ascending, at most
        /// MaxBookmarkedLinesPerFile lines.
        /// </summary>
        public List<int> BookmarkedLines { get; set; } = new();
    }
}
