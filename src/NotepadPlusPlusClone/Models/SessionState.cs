namespace NotepadPlusPlusClone.Models;

/// <summary>
/// Represents the persisted session state for open tabs, including pane assignments
/// and top-level layout tabs.
/// </summary>
public class SessionState
{
    /// <summary>
    /// Schema version of the persisted session data. Files written before this field
    /// existed deserialize it as 1 via this default initializer.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// Tabs assigned to pane 1 (left pane in a 2-pane vertical layout).
    /// </summary>
    public List<SessionTab> Pane1Tabs { get; set; } = new();

    /// <summary>
    /// Tabs assigned to pane 2 (right pane, or bottom in a 2-pane horizontal layout).
    /// </summary>
    public List<SessionTab> Pane2Tabs { get; set; } = new();

    /// <summary>
    /// Index of the active tab in pane 1.
    /// </summary>
    public int ActivePane1Index { get; set; } = -1;

    /// <summary>
    /// Index of the active tab in pane 2.
    /// </summary>
    public int ActivePane2Index { get; set; } = -1;

    /// <summary>
    /// Which pane has focus: 1 or 2.
    /// </summary>
    public int ActivePane { get; set; } = 1;
}

/// <summary>
/// Represents the persisted state for a single open tab.
/// </summary>
public class SessionTab
{
    /// <summary>
    /// Absolute file path, or null if the tab was never saved to a file.
    /// </summary>
    public string? FilePath { get; set; }

    /// <summary>
    /// Scroll offset (vertical pixels) to restore the scrollbar position.
    /// </summary>
    public double ScrollOffset { get; set; }

    /// <summary>
    /// For tabs without a file on disk (e.g. untitled), the unsaved content to restore.
    /// </summary>
    public string? UnsavedContent { get; set; }

    /// <summary>
    /// Display title of the tab.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// Whether the document had unsaved modifications at session save time.
    /// </summary>
    public bool IsModified { get; set; }

    /// <summary>
    /// Whether word wrap was enabled at session save time.
    /// </summary>
    public bool WordWrap { get; set; }

    /// <summary>
    /// 1-based line number of the caret at session save time.
    /// </summary>
    public int CaretLine { get; set; } = 1;

    /// <summary>
    /// 1-based column number of the caret at session save time.
    /// </summary>
    public int CaretColumn { get; set; } = 1;

    /// <summary>
    /// Current zoom level (e.g. 1.0 = 100%) at session save time.
    /// </summary>
    public double ZoomLevel { get; set; } = 1.0;

    /// <summary>
    /// Encoding display name (e.g. "UTF-8", "ANSI") at session save time.
    /// </summary>
    public string EncodingName { get; set; } = "UTF-8";

    /// <summary>
    /// 1-based line numbers of any bookmarks at session save time.
    /// </summary>
    public List<int> BookmarkedLines { get; set; } = new();

    /// <summary>
    /// Stable per-document identifier, or null in session files written before this field existed.
    /// </summary>
    public int? DocumentId { get; set; }

    /// <summary>
    /// Which view mode this tab's document was displaying.
    /// </summary>
    public DocumentViewMode ViewMode { get; set; }
}
