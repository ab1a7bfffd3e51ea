using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.ViewModels;

/// <summary>
/// Represents a single open document / editor tab.
/// </summary>
public partial class DocumentViewModel : ObservableObject
{
    // ── Observable properties ─────────────────────────────────────────

    [ObservableProperty]
    private string _title = "new 1.txt";

    internal double? VerticalScrollOffset { get; set; }

    /// <summary>1-based top source line visible in the MarkDown preview, for preserving scroll across theme
    /// changes. Deliberately not observable: writing it must not re-render the preview (which would reset scroll).</summary>
    public int PreviewScrollLine { get; set; }

    /// <summary>
    /// Raised whenever the <see cref="BookmarkedLines"/> set changes (toggled, shifted by edits, cleared, replaced)
    /// so open search panels can refresh their bookmark-overlay highlights.
    /// </summary>
    public event Action? BookmarksChanged;

    /// <summary>Raises <see cref="BookmarksChanged"/>.</summary>
    public void RaiseBookmarksChanged() => BookmarksChanged?.Invoke();

    /// <summary>
    /// Replaces the bookmarked-lines set wholesale, discarding any positions outside the current document.
    /// </summary>
    public void RestoreBookmarks(IEnumerable<int> lines)
    {
        // Cleared first, so a null sequence or a document without lines leaves no bookmarks at
        // all.
        BookmarkedLines.Clear();
        var lineCount = Document!.LineCount;
        if (lineCount >= 1 && lines is not null)
        {
            foreach (var line in lines)
            {
                // Out-of-range lines are dropped and duplicates collapse in the set.
                if (line >= 1 && line <= lineCount)
                    BookmarkedLines.Add(line);
            }
        }

        // Raised even when the set ends up unchanged, so listeners always resync after a restore.
        RaiseBookmarksChanged();
    }

    /// <summary>
    /// Raised for each editable text change (not while loading a document). The parameter describes the change.
    /// </summary>
    public event EventHandler<MacroAction>? MacroTextChanged;

    /// <summary>
    /// Lines with a bookmark (1-based); shifted when edits add or remove line breaks.
    /// </summary>
    public SortedSet<int> BookmarkedLines { get; } = new();

    [ObservableProperty]
    private bool _isModified;

    [ObservableProperty]
    private string? _filePath;

    /// <summary>Last timestamp we observed on disk or saved ourselves, for detecting external changes.</summary>
    [ObservableProperty]
    private DateTime? _lastKnownFileWriteTimeUtc;

    /// <summary>
    /// Suppresses repeat prompts for a newer file time until another distinct disk fingerprint arrives (still
    /// earlier than <see cref="LastKnownFileWriteTimeUtc"/>, or any other condition still satisfied).
    /// </summary>
    [ObservableProperty]
    private DateTime? _lastIgnoredExternalWriteTimeUtc;

    /// <summary>The AvalonEdit document holding the text.</summary>
    [ObservableProperty]
    private TextDocument? _document;

    [ObservableProperty]
    private int _caretLine = 1;

    [ObservableProperty]
    private int _caretColumn = 1;

    /// <summary>Syntax highlighting definition (null = plain text).</summary>
    [ObservableProperty]
    private IHighlightingDefinition? _syntaxHighlighting;

    [ObservableProperty]
    private double _zoomLevel = 1.0;

    [ObservableProperty]
    private bool _showLineNumbers = true;

    [ObservableProperty]
    private bool _wordWrap;

    [ObservableProperty]
    private string _fontFamily = "Consolas";

    [ObservableProperty]
    private double _baseFontSize = 14.0;

    /// <summary>
    /// Encoding detected when the file was opened (or the last chosen encoding for "Encode in…").
    /// </summary>
    [ObservableProperty]
    private Encoding? _encoding;

    /// <summary>Whether the original file had a byte-order mark.</summary>
    [ObservableProperty]
    private bool _hasBom;

    /// <summary>File size in bytes at load (0 for unsaved documents).</summary>
    [ObservableProperty]
    private long _fileSizeBytes;

    /// <summary>True when the file exceeded the large-file threshold at load.</summary>
    [ObservableProperty]
    private bool _isLargeFileMode;

    /// <summary>Whether the view shows the editor alone, the live preview alone, or both side by side.</summary>
    [ObservableProperty]
    private DocumentViewMode _viewMode;

    /// <summary>Full rendered preview HTML for MarkDown documents; null for other document types.</summary>
    [ObservableProperty]
    private string? _previewHtml;

    /// <summary>Incremented each time a fresh write timestamp should pulse the accent.</summary>
    [ObservableProperty]
    private int _pulseToken;

    // ── Construction ──────────────────────────────────────────────────

    /// <summary>True while we are programmatically setting text (loading a file) so we don't flag modified.</summary>
    private bool _suppressModifiedTracking;

    public DocumentViewModel()
    {
        _document = new TextDocument();
        // New documents default to UTF-8 without a byte-order mark.
        _encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        _document.Changed += OnDocumentChanged;
    }

    /// <summary>Raised when the editor content changes while the preview is visible, so the live view can re-render.</summary>
    public event EventHandler? PreviewContentChanged;

    private void OnDocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        // Raised for every change while a preview is shown, including programmatic loads.
        if (ShowsPreview)
            PreviewContentChanged?.Invoke(this, EventArgs.Empty);

        // Loading text skips macro recording, the modified flag and bookmark shifting. The preview
        // notification above still fires during loading.
        if (!_suppressModifiedTracking)
        {
            var macro = new MacroAction
            {
                ActionType = MacroActionType.TextChange,
                DocumentPath = FilePath,
                Offset = e.Offset,
                RemovedText = e.RemovedText?.Text,
                RemovalLength = e.RemovalLength,
                InsertedText = e.InsertedText?.Text
            };
            MacroTextChanged?.Invoke(this, macro);

            IsModified = true;
            ShiftBookmarks(e);
        }
    }

    private void ShiftBookmarks(DocumentChangeEventArgs e)
    {
        var removedBreaks = CountLineBreaks(e.RemovedText?.Text);
        var insertedBreaks = CountLineBreaks(e.InsertedText?.Text);
        // Edits inside a single line leave every line number unchanged, so there is no renumbering
        // and no BookmarksChanged event.
        if (BookmarkedLines.Count == 0 || (removedBreaks == 0 && insertedBreaks == 0))
            return;

        var start = Document!.GetLineByOffset(e.Offset);
        var startLineNo = start.LineNumber;
        var atLineStart = start.Offset == e.Offset;
        var mergedLineNo = atLineStart ? startLineNo + insertedBreaks : startLineNo;

        var shifted = new List<int>(BookmarkedLines.Count);
        foreach (var line in BookmarkedLines)
        {
            // Three bands: lines above the edit stay, lines swallowed by removed breaks collapse
            // onto the merged line, and lines below shift by the net break count.
            if (line < startLineNo)
                shifted.Add(line);
            else if (line <= startLineNo + removedBreaks)
                shifted.Add(mergedLineNo);
            else
                shifted.Add(line + insertedBreaks - removedBreaks);
        }

        // The set is rebuilt from a list because it cannot be changed while it is being
        // enumerated. Several bookmarks collapsed onto one line become a single entry.
        BookmarkedLines.Clear();
        BookmarkedLines.UnionWith(shifted);
        RaiseBookmarksChanged();
    }

    private static int CountLineBreaks(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var count = 0;
        for (var i = 0; i < text.Length; i++)
        {
            // Counts "\n" and any lone "\r". A "\r\n" pair counts once, through its "\n". Example:
            // "a\r\nb\rc\n" gives 3.
            if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')))
                count++;
        }
        return count;
    }

    // ── Computed properties ───────────────────────────────────────────

    /// <summary>Display title shown on the tab (asterisk when modified).</summary>
    public string DisplayTitle => IsModified ? $"{Title} *" : Title;

    /// <summary>Tooltip shown on the tab header — the full path when saved, otherwise the tab title.</summary>
    public string TabToolTip => string.IsNullOrEmpty(FilePath) ? Title : FilePath;

    /// <summary>True when the document has (at least partially) been saved to disk.</summary>
    public bool HasFilePath => !string.IsNullOrWhiteSpace(FilePath);

    /// <summary>Friendly name of the active syntax highlighting language.</summary>
    public string LanguageName => SyntaxHighlighting?.Name ?? "Plain Text";

    /// <summary>Human-readable age of <see cref="LastKnownFileWriteTimeUtc"/> for the status bar.</summary>
    public string LastModifiedDisplay => FormatLastModifiedDisplay(LastKnownFileWriteTimeUtc, DateTime.UtcNow);

    internal static string FormatLastModifiedDisplay(DateTime? lastKnownFileWriteTimeUtc, DateTime nowUtc)
    {
        if (lastKnownFileWriteTimeUtc is null)
            return "";

        var elapsed = nowUtc - lastKnownFileWriteTimeUtc.Value;
        // A write time in the future is treated as just now, giving "Modified: 0 minutes ago"
        // instead of negative parts.
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;

        var units = new List<string>(3);

        if (elapsed.Days > 0)
            units.Add(FormatElapsedUnit(elapsed.Days, "day"));
        if (elapsed.Hours > 0)
            units.Add(FormatElapsedUnit(elapsed.Hours, "hour"));
        // Minutes are always shown when no larger unit applied, so anything under a minute reads
        // "0 minutes". Seconds are never shown. Zero-valued parts are skipped: 1 day 0 hours 5
        // minutes gives "Modified: 1 day, 5 minutes ago".
        if (elapsed.Minutes > 0 || units.Count == 0)
            units.Add(FormatElapsedUnit(elapsed.Minutes, "minute"));

        return "Modified: " + string.Join(", ", units) + " ago";
    }

    /// <summary>True when the write time lies less than a minute before <paramref name="nowUtc"/>.</summary>
    internal static bool ShouldPulseForFreshTimestamp(DateTime? lastWriteUtc, DateTime nowUtc)
    {
        if (lastWriteUtc is null)
            return false;

        var elapsed = nowUtc - lastWriteUtc.Value;
        // A future write time also counts as fresh, so it pulses.
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;

        return elapsed < TimeSpan.FromMinutes(1);
    }

    /// <summary>
    /// Raised when a fresh <see cref="LastKnownFileWriteTimeUtc"/> (less than a minute old) should pulse the accent.
    /// Not raised on background age refresh.
    /// </summary>
    public event Action? LastModifiedPulseRequested;

    /// <summary>
    /// Re-raises <see cref="LastModifiedDisplay"/> without changing underlying write time (used as time passes).
    /// </summary>
    public void RefreshLastModifiedDisplay() => OnPropertyChanged(nameof(LastModifiedDisplay));

    private static string FormatElapsedUnit(int value, string unitName)
    {
        var unit = value == 1 ? unitName : unitName + "s";
        return $"{value} {unit}";
    }

    /// <summary>Whether the source editor is shown (hidden in <see cref="DocumentViewMode.Preview"/>).</summary>
    public bool ShowsEditor => ViewMode != DocumentViewMode.Preview;

    /// <summary>Whether any non-source view (preview or split) is shown for this document.</summary>
    public bool ShowsPreview => ViewMode != DocumentViewMode.Source;

    /// <summary>Which preview, if any, this document supports.</summary>
    public PreviewKind PreviewKind
    {
        get
        {
            // Markdown is checked first, so a document highlighted as MarkDown gets the Markdown
            // preview whatever its extension.
            if (IsMarkdownDocument) return PreviewKind.Markdown;
            if (IsCsvDocument) return PreviewKind.Csv;

            return FileNameExtension switch
            {
                ".svg" => PreviewKind.Svg,
                ".json" or ".jsonc" => PreviewKind.Json,
                _ => PreviewKind.None,
            };
        }
    }

    /// <summary>True when a preview is available for this document; never for large-file documents.</summary>
    public bool SupportsPreview => PreviewKind != PreviewKind.None && !IsLargeFileMode;

    /// <summary>True when the MarkDown preview is shown for this document.</summary>
    public bool ShowsMarkdownPreview => ShowsPreview && PreviewKind == PreviewKind.Markdown;

    /// <summary>
    /// Directory of the saved file, used to resolve MarkDown image links relative to it. Null until the
    /// document has been saved once.
    /// </summary>
    public string? PreviewBaseDirectory =>
        string.IsNullOrEmpty(FilePath) ? null : Path.GetDirectoryName(FilePath);

    private string FileNameExtension
    {
        get
        {
            // Unsaved documents use the tab title, so "new 1.txt" yields ".txt" and a title ending
            // in ".md" already enables the Markdown preview.
            var name = string.IsNullOrEmpty(FilePath) ? Title : FilePath;
            name ??= string.Empty;
            // Lower-cased so ".MD" or ".Json" match the lists below.
            return Path.GetExtension(name).ToLowerInvariant();
        }
    }

    /// <summary>Cycles Source → Split → Preview → Source (wraps around).</summary>
    internal static DocumentViewMode NextViewMode(DocumentViewMode mode) => mode switch
    {
        DocumentViewMode.Source => DocumentViewMode.Split,
        DocumentViewMode.Split => DocumentViewMode.Preview,
        _ => DocumentViewMode.Source,
    };

    /// <summary>True when this document is recognised as Markdown (by syntax highlighting or file extension).</summary>
    public bool IsMarkdownDocument
    {
        get
        {
            if (string.Equals(SyntaxHighlighting?.Name, "MarkDown", StringComparison.OrdinalIgnoreCase))
                return true;

            var ext = FileNameExtension;
            return ext is ".md" or ".markdown" or ".mdown" or ".mkdn" or ".mkd";
        }
    }

    /// <summary>True when this document is a CSV or TSV file (by file extension).</summary>
    public bool IsCsvDocument
    {
        get
        {
            var ext = FileNameExtension;
            return ext is ".csv" or ".tsv";
        }
    }

    // Recompute/cascade the preview-relevant derived properties whenever one of the properties
    // they depend on changes, falling back to the source view when no preview is supported.
    private void OnPreviewKindInputsChanged()
    {
        OnPropertyChanged(nameof(IsMarkdownDocument));
        OnPropertyChanged(nameof(IsCsvDocument));
        OnPropertyChanged(nameof(PreviewKind));
        OnPropertyChanged(nameof(SupportsPreview));
        OnPropertyChanged(nameof(ShowsMarkdownPreview));

        // Drops out of Split or Preview when the new inputs remove preview support, for example on
        // entering large-file mode or renaming to an unsupported extension.
        if (!SupportsPreview)
            ViewMode = DocumentViewMode.Source;
    }

    /// <summary>Friendly encoding name plus a BOM marker when applicable — shown in the status bar.</summary>
    public string EncodingDisplayName
        => SupportedEncodings.GetDisplayName(Encoding, HasBom);

    public void LoadContent(string text)
    {
        // The flag must be set before Text is assigned, because the assignment raises Changed
        // synchronously. Clearing the undo stack stops undo from reverting to the pre-load text.
        _suppressModifiedTracking = true;
        Document!.Text = text;
        Document.UndoStack.ClearAll();
        _suppressModifiedTracking = false;
        // Reset after loading, so a document that was modified before the reload is reported
        // clean.
        IsModified = false;
    }

    /// <summary>Current effective font size with zoom applied.</summary>
    public double ZoomFontSize => BaseFontSize * ZoomLevel;

    // ── Property change hooks ─────────────────────────────────────────

    partial void OnTitleChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayTitle));
        OnPropertyChanged(nameof(TabToolTip));
        OnPreviewKindInputsChanged();
    }

    partial void OnIsModifiedChanged(bool value)
    {
        OnPropertyChanged(nameof(DisplayTitle));
    }

    partial void OnFilePathChanged(string? value)
    {
        // Runs first, so listeners notified below see the ViewMode already forced back to Source.
        OnPreviewKindInputsChanged();
        OnPropertyChanged(nameof(TabToolTip));
        OnPropertyChanged(nameof(HasFilePath));
        OnPropertyChanged(nameof(PreviewBaseDirectory));
    }

    partial void OnLastKnownFileWriteTimeUtcChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(LastModifiedDisplay));
        // The pulse happens only when the timestamp property changes. RefreshLastModifiedDisplay
        // never reaches this code.
        if (ShouldPulseForFreshTimestamp(value, DateTime.UtcNow))
        {
            PulseToken++;
            LastModifiedPulseRequested?.Invoke();
        }
    }

    partial void OnSyntaxHighlightingChanged(IHighlightingDefinition? value)
    {
        OnPropertyChanged(nameof(LanguageName));
        OnPreviewKindInputsChanged();
    }

    partial void OnEncodingChanged(Encoding? value)
    {
        OnPropertyChanged(nameof(EncodingDisplayName));
    }

    partial void OnHasBomChanged(bool value)
    {
        OnPropertyChanged(nameof(EncodingDisplayName));
    }

    partial void OnIsLargeFileModeChanged(bool value)
    {
        OnPreviewKindInputsChanged();
    }

    partial void OnZoomLevelChanged(double value)
    {
        OnPropertyChanged(nameof(ZoomFontSize));
    }

    partial void OnBaseFontSizeChanged(double value)
    {
        OnPropertyChanged(nameof(ZoomFontSize));
    }

    partial void OnViewModeChanged(DocumentViewMode value)
    {
        OnPropertyChanged(nameof(ShowsEditor));
        OnPropertyChanged(nameof(ShowsPreview));
        OnPropertyChanged(nameof(ShowsMarkdownPreview));
    }
}
