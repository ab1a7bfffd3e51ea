using System;
using System.Collections.Generic;
using System.Linq;

namespace NotepadPlusPlusClone.Models
{
    /// <summary>
    /// Persisted user preferences.
    /// </summary>
    public class AppSettings
    {
        public bool ConvertTabsToSpaces { get; set; } = false;
        public string FontFamily { get; set; } = "Consolas";
        public double FontSize { get; set; } = 14;
        public int TabSize { get; set; } = 4;
        public WordWrapMode WordWrapMode { get; set; } = WordWrapMode.Off;
        public bool LastWordWrap { get; set; } = false;
        /// <summary>
        /// Kept most-recent-first and capped at MaxFileWordWrapPreferences by SetWordWrapForFile.
        /// </summary>
        public List<FileWordWrapPreference> FileWordWrapPreferences { get; set; } = new();
        public const int MaxFileWordWrapPreferences = 50;
        public const int MaxFileBookmarks = 50;
        public const int MaxBookmarkedLinesPerFile = 500;
        public List<FileBookmarkEntry> FileBookmarks { get; set; } = new();

        /// <summary>
        /// Returns the persisted word-wrap preference for <paramref name="filePath"/> when
        /// one is remembered, otherwise <c>false</c> and <c>wordWrap</c> set to <c>false</c>.
        /// Returning <c>false</c> lets the caller fall back to the global default.
        /// </summary>
        public bool TryGetWordWrapForFile(string? filePath, out bool wordWrap)
        {
            wordWrap = false;
            if (string.IsNullOrWhiteSpace(filePath)) return false;

            // The public setter or a deserialized null can leave this list null, so it is
            // recreated before any lookup.
            FileWordWrapPreferences ??= new List<FileWordWrapPreference>();
            // Paths match ordinal and case-insensitively, so "C:\A.txt" and "c:\a.txt" share one
            // entry.
            var entry = FileWordWrapPreferences.FirstOrDefault(
                item => string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (entry is null) return false;

            wordWrap = entry.WordWrap;
            return true;
        }

        /// <summary>
        /// Records that <paramref name="filePath"/> should be word-wrapped (or not) the
        /// next time it is opened. Moves the entry to the front of the MRU list and prunes
        /// the list down to <see cref="MaxFileWordWrapPreferences"/>.
        /// </summary>
        public void SetWordWrapForFile(string filePath, bool wordWrap)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

            FileWordWrapPreferences ??= new List<FileWordWrapPreference>();
            // Drop duplicates first so the same path is never tracked twice.
            FileWordWrapPreferences.RemoveAll(item => string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            // The newest entry goes to index 0, so trimming from the end drops the least recently
            // set path; a 51st path evicts the oldest.
            FileWordWrapPreferences.Insert(0, new FileWordWrapPreference { FilePath = filePath, WordWrap = wordWrap });
            while (FileWordWrapPreferences.Count > MaxFileWordWrapPreferences)
                FileWordWrapPreferences.RemoveAt(FileWordWrapPreferences.Count - 1);
        }

        public bool TryGetBookmarksForFile(string? filePath, out IReadOnlyList<int> bookmarkedLines)
        {
            bookmarkedLines = Array.Empty<int>();
            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            // Recreated for the same reason as FileWordWrapPreferences: the list may be null after
            // assignment or load.
            FileBookmarks ??= new List<FileBookmarkEntry>();
            var entry = FileBookmarks.FirstOrDefault(
                item => string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
                return false;

            // Stored lines are sanitized again on read because persisted data may hold zero,
            // negative, duplicate or unsorted values. An entry that sanitizes to nothing reports
            // false, as if absent.
            var sanitizedLines = SanitizeBookmarkedLines(entry.BookmarkedLines);
            if (sanitizedLines.Count == 0)
                return false;

            bookmarkedLines = sanitizedLines;
            return true;
        }

        public void RememberBookmarksForFile(string filePath, IEnumerable<int> lines)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
            ArgumentNullException.ThrowIfNull(lines);

            FileBookmarks ??= new List<FileBookmarkEntry>();
            // The old entry is removed before the empty check, so passing no valid lines clears
            // the file's bookmarks instead of keeping stale ones.
            FileBookmarks.RemoveAll(item => string.Equals(item.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

            var sanitizedLines = SanitizeBookmarkedLines(lines);
            if (sanitizedLines.Count == 0)
                return;

            FileBookmarks.Insert(0, new FileBookmarkEntry
            {
                FilePath = filePath,
                BookmarkedLines = sanitizedLines
            });

            // Evicts the least recently remembered file once more than MaxFileBookmarks are
            // stored.
            while (FileBookmarks.Count > MaxFileBookmarks)
                FileBookmarks.RemoveAt(FileBookmarks.Count - 1);
        }

        /// <summary>
        /// Keeps only lines above zero, removes duplicates, sorts ascending, then takes the first
        /// MaxBookmarkedLinesPerFile. Sorting before Take keeps the lowest line numbers. Example:
        /// {5, 0, 3, 5, -2} gives [3, 5]. Null gives an empty list.
        /// </summary>
        private static List<int> SanitizeBookmarkedLines(IEnumerable<int>? lines)
        {
            if (lines is null)
                return new List<int>();

            return lines
                .Where(line => line > 0)
                .Distinct()
                .OrderBy(line => line)
                .Take(MaxBookmarkedLinesPerFile)
                .ToList();
        }

        /// <summary>Show whitespace/tab markers in the text editor.</summary>
        public bool ShowWhitespace { get; set; } = false;

        /// <summary>Show line numbers in the text editor.</summary>
        public bool ShowLineNumbers { get; set; } = true;

        // ---- Application behavior ----

        /// <summary>Route launches through one window instance.</summary>
        public bool SingleInstanceMode { get; set; }

        /// <summary>Enable diagnostic file logging. Off by default.</summary>
        public bool EnableFileLogging { get; set; }

        /// <summary>Automatically reload clean documents when a file changes on disk outside the app.</summary>
        public bool AutoReloadOnExternalChange { get; set; }

        // ---- Appearance ----

        /// <summary>
        /// Persisted view-mode preference; <see cref="DocumentViewMode.Source"/> when this
        /// setting has never been saved.
        /// </summary>
        public DocumentViewMode LastViewMode { get; set; } = DocumentViewMode.Source;

        /// <summary>
        /// Per-preview-kind persisted view mode.
        /// </summary>
        public Dictionary<PreviewKind, DocumentViewMode> LastViewModes { get; set; } = new();

        /// <summary>Theme name: "Dark", "Light", or "System" (follows the Windows app theme).</summary>
        public string Theme { get; set; } = "System";

        /// <summary>Show a document outline map panel alongside the editor.</summary>
        public bool ShowDocumentMap { get; set; } = false;

        // ---- Start Page ----

        /// <summary>
        /// When true, the previous session is reopened on launch.
        /// </summary>
        public bool AutoRestorePreviousSession { get; set; } = false;

        /// <summary>
        /// Session state from the last run, so the app can restore open tabs on the next launch.
        /// </summary>
        public SessionState? LastSession { get; set; }

        // ---- Custom file extensions ----

        /// <summary>
        /// User-configured custom file extensions.
        /// </summary>
        public List<string> CustomFileExtensions { get; set; } = new();

        /// <summary>
        /// The last captured macro, persisted across sessions so it can be
        /// replayed on a later launch.
        /// </summary>
        public SavedMacro? SavedMacro { get; set; } = new SavedMacro();

        /// <summary>When true the app checks for updates on close and, if available, downloads and applies them.</summary>
        public bool AutoUpdateOnClose { get; set; } = true;

        /// <summary>
        /// Tab bar size state, persisted so the tab grid resumes at the size the user last set.
        /// </summary>
        public int TabRowsState { get; set; } = 1;
    }
}
