/*
 * Backs a find/replace panel for an AvalonEdit TextEditor that is attached through SetEditor;
 * until then every command returns without doing anything. Find Next and Find Previous start from
 * the current selection and call FindMatch, which searches with a regex or with plain ordinal
 * matching, and retry from the document edge when WrapAround is set. Replace swaps the selection
 * only when GetReplacementForSelection confirms that it is exactly a current match, then moves to
 * the next match, while ReplaceAll rewrites every occurrence. Edits to SearchText restart a
 * debounce timer whose tick calls RefreshHighlights, which gathers matches through GetAllMatches
 * and installs a SearchHighlightTransformer on the editor. Invalid or timed-out patterns set
 * HasRegexError and RegexError and are logged instead of being thrown.
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
using NotepadPlusPlusClone.Helpers;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.ViewModels;

public partial class FindReplaceViewModel : ObservableObject
{
    /// <summary>
    /// The logger receives a warning for each invalid or timed-out regex caught by the commands and
    /// by the highlight scan.
    /// </summary>
    private readonly IAppLogger _logger = new AppLogger();

    [ObservableProperty]
    private string _searchText = "";

    /// <summary>
    /// This is the generated hook that runs when SearchText changes; the timer is created lazily on
    /// first use and is reused afterwards.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        // Debounce the highlight refresh — it scans the entire document and
        // should not run on every keystroke for large files.
        if (_highlightDebounceTimer == null)
        {
            _highlightDebounceTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = HIGHLIGHT_DEBOUNCE_INTERVAL
            };
        }
        // The flag makes sure the Tick handler is attached once; without it each keystroke would
        // add another handler and RefreshHighlights would run several times per tick.
        if (!_highlightDebounceTimerSubscribed)
        {
            _highlightDebounceTimer.Tick += HighlightDebounceTimer_Tick;
            _highlightDebounceTimerSubscribed = true;
        }
        // Stopping before starting resets the countdown, so typing a key every 100 ms keeps
        // postponing the refresh until 400 ms pass with no change.
        _highlightDebounceTimer.Stop();
        _highlightDebounceTimer.Interval = HIGHLIGHT_DEBOUNCE_INTERVAL;
        _highlightDebounceTimer.Start();
    }

    private void HighlightDebounceTimer_Tick(object? sender, EventArgs e)
    {
        // A DispatcherTimer keeps ticking until stopped, so it is stopped here to give one refresh
        // per pause in typing.
        _highlightDebounceTimer?.Stop();
        RefreshHighlights();
    }

    /// <summary>
    /// Stops any pending highlight debounce timer so that it does not fire
    /// after the find/replace window is closed.
    /// </summary>
    public void StopHighlightDebounceTimer()
    {
        // The Tick handler stays attached, so a later SearchText change can still restart the
        // timer.
        _highlightDebounceTimer?.Stop();
    }

    /// <summary>
    /// Binds the view model to an editor, first detaching the search highlight
    /// transformer from the previously bound editor (e.g. after a tab switch).
    /// </summary>
    public void SetEditor(TextEditor editor)
    {
        // Detach the previous editor's highlight transformer so that a stale
        // transformer is not left on the old editor after the user switches tabs.
        if (_editor != null && _highlightTransformer != null)
        {
            // Clearing the field lets the next RefreshHighlights add a fresh transformer to the
            // new editor rather than trying to remove one from the wrong TextView.
            _editor.TextArea.TextView.LineTransformers.Remove(_highlightTransformer);
            _highlightTransformer = null;
        }
        _editor = editor;
    }

    /// <summary>Removes all search match highlights from the current editor.</summary>
    public void ClearHighlight()
    {
        // Does nothing when no highlight is installed; Redraw is needed so that lines already
        // rendered lose their colouring.
        if (_editor == null || _highlightTransformer == null) return;
        _editor.TextArea.TextView.LineTransformers.Remove(_highlightTransformer);
        _highlightTransformer = null;
        _editor.TextArea.TextView.Redraw();
    }

    [ObservableProperty]
    private string _replaceText = "";

    [ObservableProperty]
    private bool _matchCase;

    [ObservableProperty]
    private bool _wholeWord;

    [ObservableProperty]
    private bool _useRegex;

    [ObservableProperty]
    private bool _wrapAround = true;

    [ObservableProperty]
    private bool _isReplaceMode;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private string _regexError = "";

    [ObservableProperty]
    private bool _hasRegexError;

    /// <summary>Timeout applied to every regex match so that a pathological pattern cannot block the UI thread indefinitely.</summary>
    private static readonly TimeSpan REGEX_TIMEOUT = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Null until SetEditor is called; every command and the highlight refresh check it first.
    /// </summary>
    private TextEditor? _editor;
    /// <summary>
    /// When non-null this transformer is registered in the LineTransformers of the current _editor,
    /// and it is removed there before being replaced or cleared.
    /// </summary>
    private SearchHighlightTransformer? _highlightTransformer;

    // Debounce timer used to defer RefreshHighlights while the user is still typing.
    private System.Windows.Threading.DispatcherTimer? _highlightDebounceTimer;
    private bool _highlightDebounceTimerSubscribed;
    private static readonly TimeSpan HIGHLIGHT_DEBOUNCE_INTERVAL = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// The view assigns this callback; Close invokes it only if it has been set.
    /// </summary>
    public Action? RequestClose { get; set; }

    [RelayCommand]
    private void FindNext() => Find(false);

    [RelayCommand]
    private void FindPrevious() => Find(true);

    /// <summary>
    /// Both the plain and regex paths go through FindMatch, and an error clears nothing but the
    /// status text it sets.
    /// </summary>
    private void Find(bool searchBackward)
    {
        if (_editor == null || string.IsNullOrEmpty(SearchText)) 
        { 
            StatusText = "Nothing to search for."; 
            return; 
        }
        
        HasRegexError = false;
        RegexError = "";
        
        try
        {
            var doc = _editor.Document;
            string text = doc.Text;
            int start;

            // Determine the starting position for the search.
            // For forward searches, start at the end of the current selection
            // so that Find Next advances past the current match.
            // For backward searches, start at the beginning of the selection.
            if (searchBackward)
            {
                // When there is an active selection the caret is at SelectionStart+SelectionLength
                // (end of selection).  Searching backward should start BEFORE the selection.
                start = _editor.SelectionStart > 0 ? _editor.SelectionStart : text.Length;
            }
            else
            {
                // Always advance past the entire current selection for forward search.
                start = _editor.SelectionStart + _editor.SelectionLength;
            }

            var match = FindMatch(text, start, searchBackward);

            if (!match.HasValue && WrapAround)
            {
                // The retry starts from the opposite edge: 0 when going forward, the text length
                // when going backward.
                int wrapStart = searchBackward ? text.Length : 0;
                match = FindMatch(text, wrapStart, searchBackward);
            }

            if (match.HasValue)
            {
                _editor.Select(match.Value.Index, match.Value.Length);
                // Select sets the selection and BringCaretToView scrolls so the match is visible.
                _editor.TextArea.Caret.BringCaretToView();
                StatusText = "";
            }
            else
            {
                StatusText = "No matches found.";
            }
        }
        catch (ArgumentException ex) when (UseRegex)
        {
            HasRegexError = true;
            RegexError = $"Invalid regex: {ex.Message}";
            _logger.LogWarning($"Find: invalid regex pattern '{SearchText}': {ex.Message}");
        }
        catch (RegexMatchTimeoutException ex)
        {
            HasRegexError = true;
            RegexError = "Search timed out — the regex pattern may be too complex.";
            _logger.LogWarning($"Find: regex timed out for pattern '{SearchText}': {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the first match at or after startPos going forward, or the last one ending at or
    /// before startPos going backward, as an index and length, or null when none qualifies.
    /// </summary>
    private (int Index, int Length)? FindMatch(string text, int startPos, bool searchBackward)
    {
        if (UseRegex)
        {
            var regex = CreateRegex(searchBackward ? RegexOptions.RightToLeft : RegexOptions.None);
            // Starting at startPos (leftwards when backward) keeps anchors, boundaries and lookarounds on the whole text.
            var match = regex.Match(text, startPos);
            if (match.Success)
                return (match.Index, match.Length);
        }
        else
        {
            var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            string query = SearchText;

            if (searchBackward)
            {
                // startPos - 1 is the last index a match may end on, so a match touching startPos
                // is excluded; Math.Max keeps the index from going negative.
                int idx = text.LastIndexOf(query, Math.Max(0, startPos - 1), comparison);
                if (idx >= 0)
                {
                    if (!WholeWord || IsWholeWord(text, idx, query.Length))
                        return (idx, query.Length);
                }
                // Continue searching backward if whole word fails
                if (WholeWord && idx >= 0)
                {
                    while (idx >= 0)
                    {
                        // Each retry looks at occurrences ending before the previous one's start,
                        // continuing until one passes the whole-word test or none are left.
                        idx = idx > 0 ? text.LastIndexOf(query, idx - 1, comparison) : -1;
                        if (idx >= 0 && IsWholeWord(text, idx, query.Length))
                            return (idx, query.Length);
                    }
                }
            }
            else
            {
                int idx = text.IndexOf(query, startPos, comparison);
                if (idx >= 0)
                {
                    if (!WholeWord || IsWholeWord(text, idx, query.Length))
                        return (idx, query.Length);
                }
                // Continue searching forward if whole word fails
                if (WholeWord && idx >= 0)
                {
                    while (idx >= 0 && idx < text.Length)
                    {
                        // Stepping by one allows overlapping candidates; for "ab" in "xab ab",
                        // index 1 fails because of the "x" before it, and the next search from 2
                        // finds 4, which passes.
                        idx = text.IndexOf(query, idx + 1, comparison);
                        if (idx >= 0 && IsWholeWord(text, idx, query.Length))
                            return (idx, query.Length);
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Only letters and digits count as word characters, so an underscore next to the match still
    /// counts as a boundary; this differs from the regex \b used in CreateRegex.
    /// </summary>
    private static bool IsWholeWord(string text, int index, int length)
    {
        if (index > 0 && char.IsLetterOrDigit(text[index - 1])) return false;
        int end = index + length;
        if (end < text.Length && char.IsLetterOrDigit(text[end])) return false;
        return true;
    }

    /// <summary>
    /// When the selection is not a current match nothing is replaced, and the command only moves on
    /// to the next match.
    /// </summary>
    [RelayCommand]
    private void Replace()
    {
        if (_editor == null || string.IsNullOrEmpty(SearchText)) return;
        
        HasRegexError = false;
        RegexError = "";
        
        try
        {
            var replacement = GetReplacementForSelection(_editor);
            if (replacement != null)
            {
                _editor.Document.Replace(_editor.SelectionStart, _editor.SelectionLength, replacement);
            }
        }
        catch (ArgumentException ex) when (UseRegex)
        {
            HasRegexError = true;
            RegexError = $"Invalid regex: {ex.Message}";
            _logger.LogWarning($"Replace: invalid regex pattern '{SearchText}': {ex.Message}");
            // Returning skips FindNext, which would run the same failing pattern again and log a
            // second warning.
            return; // Don't navigate if regex is invalid
        }
        catch (RegexMatchTimeoutException ex)
        {
            HasRegexError = true;
            RegexError = "Replace timed out — the regex pattern may be too complex.";
            _logger.LogWarning($"Replace: regex timed out for pattern '{SearchText}': {ex.Message}");
            return;
        }

        FindNext();
    }

    /// <summary>
    /// Returns the text that should replace the selection, or null when the selection is empty or
    /// is not exactly a match under the current options.
    /// </summary>
    private string? GetReplacementForSelection(TextEditor editor)
    {
        int selectionStart = editor.SelectionStart;
        int selectionLength = editor.SelectionLength;

        if (selectionLength == 0)
            return null;

        if (UseRegex)
        {
            var regex = CreateRegex(RegexOptions.None);
            // Matching against the whole text from selectionStart lets anchors and lookarounds see
            // the surrounding context; Match can return a later match, which the index and length
            // checks reject.
            var match = regex.Match(editor.Document.Text, selectionStart);
            if (!match.Success || match.Index != selectionStart || match.Length != selectionLength)
                return null;

            // Result expands substitutions such as $1 in ReplaceText using this match's groups.
            return match.Result(ReplaceText);
        }

        var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        if (selectionLength != SearchText.Length ||
            !string.Equals(editor.Document.GetText(selectionStart, selectionLength), SearchText, comparison))
        {
            return null;
        }

        if (WholeWord && !IsWholeWord(editor.Document, selectionStart, selectionLength))
            return null;

        return ReplaceText;
    }

    private Regex CreateRegex(RegexOptions options)
    {
        if (!MatchCase) options |= RegexOptions.IgnoreCase;
        // The non-capturing group makes the boundaries apply to every alternative; "cat|dog"
        // becomes \b(?:cat|dog)\b rather than \bcat|dog\b.
        string pattern = WholeWord ? $@"\b(?:{SearchText})\b" : SearchText;
        return new Regex(pattern, options, REGEX_TIMEOUT);
    }

    /// <summary>
    /// Applies the same letter-or-digit boundary rule as the string overload, but reads characters
    /// from the TextDocument.
    /// </summary>
    private static bool IsWholeWord(ICSharpCode.AvalonEdit.Document.TextDocument document, int index, int length)
    {
        if (index > 0 && char.IsLetterOrDigit(document.GetCharAt(index - 1)))
            return false;

        int end = index + length;
        return end >= document.TextLength || !char.IsLetterOrDigit(document.GetCharAt(end));
    }

    [RelayCommand]
    private void ReplaceAll()
    {
        if (_editor == null || string.IsNullOrEmpty(SearchText)) return;
        
        HasRegexError = false;
        RegexError = "";
        
        try
        {
            var doc = _editor.Document;
            string text = doc.Text;
            int count = 0;

            if (UseRegex)
            {
                // The count comes from Matches on the original text, and Replace then substitutes
                // every match in one pass before the document text is swapped in a single update.
                var regex = CreateRegex(RegexOptions.None);
                var matches = regex.Matches(text);
                count = matches.Count;
                if (count > 0)
                {
                    string newText = regex.Replace(text, ReplaceText);
                    doc.BeginUpdate();
                    try { doc.Text = newText; }
                    finally { doc.EndUpdate(); }
                }
            }
            else
            {
                var comparison = MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                // Replacements are applied in reverse document order to keep indices valid.
                var matchPositions = new List<int>();
                int searchPos = 0;
                // Advancing by the query length after each hit skips overlapping occurrences; "aa"
                // in "aaaa" is found at 0 and 2.
                while ((searchPos = text.IndexOf(SearchText, searchPos, comparison)) >= 0)
                {
                    if (!WholeWord || IsWholeWord(text, searchPos, SearchText.Length))
                        matchPositions.Add(searchPos);
                    searchPos += SearchText.Length;
                }
                count = matchPositions.Count;
                if (count > 0)
                {
                    doc.BeginUpdate();
                    try
                    {
                        // Replacing from the end keeps earlier positions valid; with hits at 0 and
                        // 5 and "ab" replaced by "xyz", doing 0 first would shift the second hit
                        // to 6.
                        for (int i = matchPositions.Count - 1; i >= 0; i--)
                            doc.Replace(matchPositions[i], SearchText.Length, ReplaceText);
                    }
                    finally { doc.EndUpdate(); }
                }
            }
            StatusText = $"Replaced {count} occurrence(s).";
        }
        catch (ArgumentException ex) when (UseRegex)
        {
            HasRegexError = true;
            RegexError = $"Invalid regex: {ex.Message}";
            _logger.LogWarning($"Replace All: invalid regex pattern '{SearchText}': {ex.Message}");
        }
        catch (RegexMatchTimeoutException ex)
        {
            HasRegexError = true;
            RegexError = "Replace timed out — the regex pattern may be too complex.";
            _logger.LogWarning($"Replace All: regex timed out for pattern '{SearchText}': {ex.Message}");
        }
    }

    /// <summary>
    /// Collects all match positions in the current document without changing
    /// the editor selection, so highlighting can be applied independently of
    /// the find navigation.
    /// </summary>
    private List<(int Index, int Length)> GetAllMatches()
    {
        // The error state is reset here because this scan runs from the debounce timer as well as
        // from commands.
        var matches = new List<(int, int)>();
        if (_editor == null || string.IsNullOrEmpty(SearchText))
            return matches;

        HasRegexError = false;
        RegexError = "";

        try
        {
            string text = _editor.Document.Text;
            int pos = 0;
            // The condition allows a match at the very end of the text; the loop ends as soon as
            // FindMatch returns null.
            while (pos <= text.Length)
            {
                var match = FindMatch(text, pos, false);
                if (!match.HasValue)
                    break;
                // Guard against zero-length regex matches (e.g. \r? at EOF) causing infinite loop
                if (match.Value.Length > 0)
                    matches.Add((match.Value.Index, match.Value.Length));
                // The next search starts after the match; for "ab" in "abab" the loop finds 0,
                // then 2, then nothing from 4.
                pos = match.Value.Index + Math.Max(1, match.Value.Length);
            }
        }
        catch (ArgumentException ex) when (UseRegex)
        {
            HasRegexError = true;
            RegexError = $"Invalid regex: {ex.Message}";
            _logger.LogWarning($"Highlight All: invalid regex '{SearchText}': {ex.Message}");
        }
        catch (RegexMatchTimeoutException ex)
        {
            HasRegexError = true;
            RegexError = "Search timed out — the regex pattern may be too complex.";
            _logger.LogWarning($"Highlight All: regex timed out for '{SearchText}': {ex.Message}");
        }
        // On a timeout the matches collected before it are still returned.
        return matches;
    }

    /// <summary>
    /// Scans the entire document and installs a search-highlight transformer
    /// that highlights every match.  The editor selection is not
    /// modified, so the user keeps their cursor position while scanning.
    /// </summary>
    internal void RefreshHighlights()
    {
        // With no editor there is nothing to scan, so the status text is left unchanged.
        if (_editor == null) return;

        if (string.IsNullOrEmpty(SearchText))
        {
            ClearHighlight();
            StatusText = "";
            return;
        }

        var matches = GetAllMatches();
        if (matches.Count == 0)
        {
            ClearHighlight();
            StatusText = "No matches found.";
            return;
        }

        // The old transformer is removed before the new one is added, so only one set of
        // highlights is registered at a time.
        if (_highlightTransformer != null)
            _editor.TextArea.TextView.LineTransformers.Remove(_highlightTransformer);

        _highlightTransformer = new SearchHighlightTransformer { Segments = matches };
        _editor.TextArea.TextView.LineTransformers.Add(_highlightTransformer);
        // Redraw makes lines that are already visible pick up the new highlight segments.
        _editor.TextArea.TextView.Redraw();
        StatusText = $"Highlighted {matches.Count} match(es).";
    }

    [RelayCommand]
    private void SwitchToReplaceMode() => IsReplaceMode = true;

    /// <summary>
    /// Closing only invokes the callback; stopping the debounce timer and clearing highlights are
    /// separate calls.
    /// </summary>
    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}
