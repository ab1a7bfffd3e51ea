/*
 * Shows two texts side by side with line-level and character-level diff highlighting, jumps
 * between blocks of changed lines, keeps the two panes scrolled together, and draws a clickable
 * marker bar. Compare builds a DiffPlex side-by-side model and fills each editor one document line
 * per model line, recording each side's non-unchanged line types in that side's background
 * renderer. It then adds character ranges for lines marked Modified on both sides, builds a sorted
 * index of differing line numbers, redraws the marker bar and updates the summary. The
 * side-by-side model pads each pane with imaginary lines, so line N on the left sits beside line N
 * on the right. Navigation, scroll syncing and the marker bar all use one line number for both
 * panes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using DiffPlex.Chunkers;
using DiffPlex.Model;
using NotepadPlusPlusClone.Helpers;
using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.Views
{
    public partial class CompareWindow : Window
    {
        /// <summary>
        /// Threshold handed to HasMeaningfulOffsetDifference when comparing a target pane's
        /// vertical or horizontal offset with the wanted one; the target is scrolled only when the
        /// service reports a meaningful difference.
        /// </summary>
        private const double SCROLL_SYNC_MINIMUM_DELTA = 0.5;
        /// <summary>
        /// Window in milliseconds passed to ShouldSkipSync along with the time of the last sync in
        /// the opposite direction, letting the service suppress an echo from the pane that was just
        /// scrolled.
        /// </summary>
        private const double SCROLL_SYNC_GUARD_WINDOW_MS = 75d;

        /// <summary>
        /// Set for the duration of a sync, so any scroll event raised while it is set returns at
        /// once instead of syncing back into the source pane.
        /// </summary>
        private bool _isSyncingScroll;
        private readonly DiffLineBackgroundRenderer _leftRenderer = new DiffLineBackgroundRenderer();
        private readonly DiffLineBackgroundRenderer _rightRenderer = new DiffLineBackgroundRenderer();
        private readonly DiffInlineHighlighter _leftInlineHighlighter = new DiffInlineHighlighter();
        private readonly DiffInlineHighlighter _rightInlineHighlighter = new DiffInlineHighlighter();
        /// <summary>
        /// Distinct line numbers, ascending and 1-based, that differ on either side, including
        /// imaginary padding lines; rebuilt by BuildDiffIndex and read by navigation and
        /// CountDiffBlocks.
        /// </summary>
        private readonly List<int> _diffLineNumbers = new List<int>();
        /// <summary>
        /// Position in _diffLineNumbers reached by navigation; -1 means nothing has been visited
        /// since the last Compare, and the status bar then shows "Ready".
        /// </summary>
        private int _currentDiffIndex = -1;
        /// <summary>
        /// Larger of the two documents' line counts, used to scale marker positions and to map
        /// clicks on the marker bar back to lines.
        /// </summary>
        private int _totalLines = 0;
        private readonly NotepadPlusPlusClone.Services.IScrollSyncService _scrollSyncService;
        /// <summary>
        /// Each timestamp is written only when a sync in that direction actually moved the target,
        /// and is read by the opposite pane's handler.
        /// </summary>
        private DateTime _lastLeftToRightSyncUtc = DateTime.MinValue;
        private DateTime _lastRightToLeftSyncUtc = DateTime.MinValue;

        /// <summary>
        /// Uses the default ScrollSyncService.
        /// </summary>
        public CompareWindow()
            : this(new NotepadPlusPlusClone.Services.ScrollSyncService())
        {
        }

        /// <summary>
        /// A null service throws before InitializeComponent runs, so no controls are built or
        /// wired.
        /// </summary>
        internal CompareWindow(NotepadPlusPlusClone.Services.IScrollSyncService scrollSyncService)
        {
            _scrollSyncService = scrollSyncService ?? throw new ArgumentNullException(nameof(scrollSyncService));
            InitializeComponent();
            SetupEditors();
        }

        /// <summary>
        /// Can be called again on the same window: the highlighters are cleared here,
        /// PopulateEditor clears each renderer, and BuildDiffIndex resets the navigation position.
        /// The order matters because BuildDiffIndex reads the renderers and the editors' line
        /// counts filled in just before it, BuildNavBar needs _totalLines from it, and the summary
        /// needs the index.
        /// </summary>
        public void Compare(string leftText, string rightText, string leftName, string rightName)
        {
            leftTitle.Text = leftName;
            rightTitle.Text = rightName;

            var differ = new Differ();
            var diffBuilder = new SideBySideDiffBuilder(differ);
            var model = diffBuilder.BuildDiffModel(leftText, rightText);

            // BuildInlineChangesFromDiff only adds entries for lines with changes, so ranges from
            // a previous comparison would otherwise stay attached to their old line numbers.
            _leftInlineHighlighter.Clear();
            _rightInlineHighlighter.Clear();

            PopulateEditor(leftEditor, _leftRenderer, model.OldText, isLeftSide: true);
            PopulateEditor(rightEditor, _rightRenderer, model.NewText, isLeftSide: false);

            // The same Differ is reused for the per-character diffs of modified lines.
            ComputeInlineDiffs(differ, model.OldText, model.NewText);
            BuildDiffIndex();
            BuildNavBar();
            UpdateDiffSummary();
        }

        private void SetupEditors()
        {
            // Add background renderers for line-level diff highlighting
            leftEditor.TextArea.TextView.BackgroundRenderers.Add(_leftRenderer);
            rightEditor.TextArea.TextView.BackgroundRenderers.Add(_rightRenderer);

            // Add line transformers for inline (character-level) diff highlighting
            leftEditor.TextArea.TextView.LineTransformers.Add(_leftInlineHighlighter);
            rightEditor.TextArea.TextView.LineTransformers.Add(_rightInlineHighlighter);

            // Synchronized scrolling
            leftEditor.TextArea.TextView.ScrollOffsetChanged += LeftEditor_ScrollChanged;
            rightEditor.TextArea.TextView.ScrollOffsetChanged += RightEditor_ScrollChanged;
        }

        /// <summary>
        /// Builds one output line per model piece and maps DiffPlex change types per side: a
        /// Deleted piece is shown as Deleted on the left and Imaginary on the right, and an
        /// Inserted piece the other way round. Only lines whose type isn't Unchanged are stored, so
        /// a left pane of [Unchanged, Deleted, Unchanged] leaves the renderer with just {2:
        /// Deleted}.
        /// </summary>
        private static void PopulateEditor(TextEditor editor, DiffLineBackgroundRenderer renderer,
            DiffPaneModel pane, bool isLeftSide)
        {
            renderer.LineDiffTypes.Clear();
            var outputLines = new List<string>();
            int lineNumber = 1;

            foreach (var piece in pane.Lines)
            {
                // A null text, as on padding lines, still produces an empty line, so document line
                // numbers stay in step with piece positions.
                outputLines.Add(piece.Text ?? string.Empty);

                var diffType = piece.Type switch
                {
                    DiffPlex.DiffBuilder.Model.ChangeType.Unchanged => DiffLineType.Unchanged,
                    DiffPlex.DiffBuilder.Model.ChangeType.Deleted => isLeftSide ? DiffLineType.Deleted : DiffLineType.Imaginary,
                    DiffPlex.DiffBuilder.Model.ChangeType.Inserted => isLeftSide ? DiffLineType.Imaginary : DiffLineType.Inserted,
                    DiffPlex.DiffBuilder.Model.ChangeType.Modified => DiffLineType.Modified,
                    DiffPlex.DiffBuilder.Model.ChangeType.Imaginary => DiffLineType.Imaginary,
                    _ => DiffLineType.Unchanged
                };

                if (diffType != DiffLineType.Unchanged)
                {
                    // The key is the 1-based position in the pane, which equals the AvalonEdit
                    // line number because every piece becomes exactly one document line.
                    renderer.LineDiffTypes[lineNumber] = diffType;
                }

                lineNumber++;
            }

            // Joining n lines yields n document lines; the renderer is filled before the text is
            // set, so the first render already has the line types.
            editor.Document.Text = string.Join(Environment.NewLine, outputLines);
        }

        /// <summary>
        /// Compute character-level differences between modified lines using DiffPlex.
        /// </summary>
        private void ComputeInlineDiffs(Differ differ, DiffPaneModel oldPane, DiffPaneModel newPane)
        {
            // Pieces at the same index are paired; taking the minimum keeps the loop inside both
            // lists if their lengths ever differ.
            int maxLines = Math.Min(oldPane.Lines.Count, newPane.Lines.Count);
            var charChunker = CharacterChunker.Instance;

            for (int i = 0; i < maxLines; i++)
            {
                var leftPiece = oldPane.Lines[i];
                var rightPiece = newPane.Lines[i];

                // Only compute inline diff for Modified lines (both sides have content)
                if (leftPiece.Type != DiffPlex.DiffBuilder.Model.ChangeType.Modified ||
                    rightPiece.Type != DiffPlex.DiffBuilder.Model.ChangeType.Modified)
                    continue;

                var leftText = leftPiece.Text ?? string.Empty;
                var rightText = rightPiece.Text ?? string.Empty;

                if (leftText.Length == 0 && rightText.Length == 0)
                    continue;

                int lineNumber = i + 1;

                // Use character-level diff for precise highlighting
                var charDiff = differ.CreateDiffs(leftText, rightText, ignoreWhiteSpace: false, ignoreCase: false, charChunker);

                BuildInlineChangesFromDiff(charDiff, leftText, rightText, lineNumber);
            }
        }

        /// <summary>
        /// Convert DiffPlex DiffResult into inline change ranges for the highlighter.
        /// </summary>
        private void BuildInlineChangesFromDiff(
            DiffResult charDiff, string oldText, string newText, int lineNumber)
        {
            // Walks the blocks in order, keeping a cursor in each string. For old "cat" and new
            // "cut", the single block has DeleteStartA 1, DeleteCountA 1, InsertStartB 1 and
            // InsertCountB 1, giving a left Deleted range at column 1 of length 1 and a right
            // Inserted range at column 1 of length 1. Columns are 0-based offsets into the line
            // text.
            var leftChanges = new List<InlineChange>();
            var rightChanges = new List<InlineChange>();

            int oldPos = 0;
            int newPos = 0;

            foreach (var block in charDiff.DiffBlocks)
            {
                // Gap between blocks = unchanged
                int deleteGap = block.DeleteStartA - oldPos;
                int insertGap = block.InsertStartB - newPos;

                // Adding the gap moves each cursor to the block's start, skipping the unchanged
                // characters before it.
                oldPos += deleteGap;
                newPos += insertGap;

                // Deleted chars (left side)
                if (block.DeleteCountA > 0)
                {
                    leftChanges.Add(new InlineChange
                    {
                        StartColumn = oldPos,
                        Length = block.DeleteCountA,
                        Type = DiffLineType.Deleted
                    });
                    oldPos += block.DeleteCountA;
                }

                // Inserted chars (right side)
                if (block.InsertCountB > 0)
                {
                    rightChanges.Add(new InlineChange
                    {
                        StartColumn = newPos,
                        Length = block.InsertCountB,
                        Type = DiffLineType.Inserted
                    });
                    newPos += block.InsertCountB;
                }
            }

            // A side gets an entry only if it has ranges, so a line with only insertions has no
            // left-side entry.
            if (leftChanges.Count > 0)
                _leftInlineHighlighter.InlineChanges[lineNumber] = leftChanges;

            if (rightChanges.Count > 0)
                _rightInlineHighlighter.InlineChanges[lineNumber] = rightChanges;
        }

        /// <summary>
        /// Build a sorted index of all line numbers containing diffs for fast navigation.
        /// </summary>
        private void BuildDiffIndex()
        {
            _diffLineNumbers.Clear();
            // A line that differs on both sides, such as a Modified line, appears in both
            // renderers; the set keeps it once.
            var allDiffLines = new HashSet<int>();

            foreach (var kvp in _leftRenderer.LineDiffTypes)
                allDiffLines.Add(kvp.Key);

            foreach (var kvp in _rightRenderer.LineDiffTypes)
                allDiffLines.Add(kvp.Key);

            _diffLineNumbers.AddRange(allDiffLines.OrderBy(n => n));
            _totalLines = Math.Max(leftEditor.Document.LineCount, rightEditor.Document.LineCount);
            // Each Compare starts navigation from scratch, so the next Next goes to the first
            // block and the next Previous goes to the last.
            _currentDiffIndex = -1;
        }

        /// <summary>
        /// Update the diff summary and status bar text.
        /// </summary>
        private void UpdateDiffSummary()
        {
            int blockCount = CountDiffBlocks();
            diffSummaryText.Text = blockCount > 0
                ? $"{blockCount} difference{(blockCount == 1 ? "" : "s")} found"
                : "Files are identical";

            statusText.Text = _currentDiffIndex >= 0
                ? $"Difference {_currentDiffIndex + 1} of {_diffLineNumbers.Count} changed lines"
                : "Ready";
        }

        /// <summary>
        /// Counts runs of consecutive line numbers; [3,4,5,9,10] gives 2, since only the step from
        /// 5 to 9 breaks a run.
        /// </summary>
        private int CountDiffBlocks()
        {
            if (_diffLineNumbers.Count == 0) return 0;

            int count = 1;
            for (int i = 1; i < _diffLineNumbers.Count; i++)
            {
                if (_diffLineNumbers[i] > _diffLineNumbers[i - 1] + 1)
                    count++;
            }
            return count;
        }

        private void NextDiff_Click(object sender, RoutedEventArgs e)
        {
            NavigateToDiff(forward: true);
        }

        private void PrevDiff_Click(object sender, RoutedEventArgs e)
        {
            NavigateToDiff(forward: false);
        }

        /// <summary>
        /// Navigate to the next/previous diff block (jump by contiguous block, not every line).
        /// </summary>
        private void NavigateToDiff(bool forward)
        {
            if (_diffLineNumbers.Count == 0) return;

            if (forward)
            {
                int searchFrom = _currentDiffIndex + 1;
                // If we're inside a block, skip to its end first
                if (_currentDiffIndex >= 0)
                {
                    while (searchFrom < _diffLineNumbers.Count &&
                           searchFrom > 0 && _diffLineNumbers[searchFrom] == _diffLineNumbers[searchFrom - 1] + 1)
                        searchFrom++;
                }

                _currentDiffIndex = searchFrom < _diffLineNumbers.Count ? searchFrom : 0;
            }
            else
            {
                int searchFrom = _currentDiffIndex - 1;

                // Skip backward through current block
                if (searchFrom >= 0)
                {
                    while (searchFrom > 0 &&
                           _diffLineNumbers[searchFrom] == _diffLineNumbers[searchFrom - 1] + 1)
                        searchFrom--;
                }
                else
                {
                    searchFrom = _diffLineNumbers.Count - 1;
                    // Move to start of last block
                    while (searchFrom > 0 &&
                           _diffLineNumbers[searchFrom] == _diffLineNumbers[searchFrom - 1] + 1)
                        searchFrom--;
                }

                _currentDiffIndex = searchFrom;
            }

            // The same line number is used for both panes because the padded panes are aligned
            // line for line.
            int lineNumber = _diffLineNumbers[_currentDiffIndex];
            ScrollToLine(lineNumber);
            UpdateDiffSummary();
        }

        private void ScrollToLine(int lineNumber)
        {
            // Both editors are scrolled directly, and the carets are moved to column 1 of that
            // line.
            leftEditor.ScrollToLine(lineNumber);
            rightEditor.ScrollToLine(lineNumber);

            // Place caret at the line
            leftEditor.TextArea.Caret.Line = lineNumber;
            leftEditor.TextArea.Caret.Column = 1;
            rightEditor.TextArea.Caret.Line = lineNumber;
            rightEditor.TextArea.Caret.Column = 1;
        }

        private void LeftEditor_ScrollChanged(object sender, EventArgs e)
        {
            // Ignores the event raised while this window is itself scrolling a pane during a sync.
            if (_isSyncingScroll) return;

            var nowUtc = DateTime.UtcNow;
            // The service is given the last time the right pane scrolled this one, so it can
            // decide to skip this event.
            if (_scrollSyncService.ShouldSkipSync(_lastRightToLeftSyncUtc, nowUtc, SCROLL_SYNC_GUARD_WINDOW_MS))
                return;

            _isSyncingScroll = true;
            try
            {
                bool scrolled = SyncScroll(leftEditor, rightEditor);
                if (scrolled)
                {
                    // The time is recorded only when the target really moved, so a no-op sync
                    // doesn't shut off syncing from the other pane.
                    _lastLeftToRightSyncUtc = nowUtc;
                }
            }
            catch (Exception ex)
            {
                // A failed sync is logged and swallowed, so the scroll event never throws out of
                // the handler.
                Trace.TraceWarning($"Compare scroll sync (left→right) failed: {ex.Message}");
            }
            finally
            {
                // Cleared even after an exception, so a single failure doesn't disable syncing.
                _isSyncingScroll = false;
            }
        }

        private void RightEditor_ScrollChanged(object sender, EventArgs e)
        {
            if (_isSyncingScroll) return;

            var nowUtc = DateTime.UtcNow;
            if (_scrollSyncService.ShouldSkipSync(_lastLeftToRightSyncUtc, nowUtc, SCROLL_SYNC_GUARD_WINDOW_MS))
                return;

            _isSyncingScroll = true;
            try
            {
                bool scrolled = SyncScroll(rightEditor, leftEditor);
                if (scrolled)
                {
                    _lastRightToLeftSyncUtc = nowUtc;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"Compare scroll sync (right→left) failed: {ex.Message}");
            }
            finally
            {
                _isSyncingScroll = false;
            }
        }

        private bool SyncScroll(TextEditor source, TextEditor target)
        {
            bool scrolled = false;

            // Vertical and horizontal offsets are checked independently; the sync counts as a
            // scroll if either one moved the target.
            if (SyncVerticalScroll(source, target))
            {
                scrolled = true;
            }

            if (_scrollSyncService.HasMeaningfulOffsetDifference(source.HorizontalOffset, target.HorizontalOffset, SCROLL_SYNC_MINIMUM_DELTA))
            {
                target.ScrollToHorizontalOffset(source.HorizontalOffset);
                scrolled = true;
            }

            return scrolled;
        }

        private bool SyncVerticalScroll(TextEditor source, TextEditor target)
        {
            // Takes the document line shown at the top of the source viewport; if none is found,
            // nothing is scrolled.
            var sourceFirstLine = source.TextArea.TextView.GetDocumentLineByVisualTop(source.TextArea.TextView.ScrollOffset.Y);
            if (sourceFirstLine == null)
            {
                return false;
            }

            int targetLineNumber = Math.Clamp(sourceFirstLine.LineNumber, 1, Math.Max(1, target.Document.LineCount));
            double sourceVisualTop = source.TextArea.TextView.GetVisualTopByDocumentLine(sourceFirstLine.LineNumber);
            double targetVisualTop = target.TextArea.TextView.GetVisualTopByDocumentLine(targetLineNumber);
            // The service receives the source offset, both panes' visual tops for that line, and
            // the target's extent and viewport heights; a null result means no offset is applied.
            double? alignedOffset = _scrollSyncService.CalculateLineAlignedOffset(
                source.TextArea.TextView.ScrollOffset.Y,
                sourceVisualTop,
                targetVisualTop,
                target.ExtentHeight,
                target.ViewportHeight);

            if (alignedOffset is not null
                && _scrollSyncService.HasMeaningfulOffsetDifference(alignedOffset.Value, target.VerticalOffset, SCROLL_SYNC_MINIMUM_DELTA))
            {
                target.ScrollToVerticalOffset(alignedOffset.Value);
                return true;
            }

            return false;
        }

        // Bottom navigation bar mini-map
        private void BuildNavBar()
        {
            navBarCanvas.Children.Clear();

            if (_totalLines == 0) return;

            // Unsubscribing first keeps exactly one SizeChanged handler, however many times
            // Compare runs.
            navBarCanvas.SizeChanged -= NavBarCanvas_SizeChanged;
            navBarCanvas.SizeChanged += NavBarCanvas_SizeChanged;

            DrawNavBarMarkers();
        }

        private void NavBarCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawNavBarMarkers();
        }

        private void DrawNavBarMarkers()
        {
            navBarCanvas.Children.Clear();

            double canvasHeight = navBarCanvas.ActualHeight;
            double canvasWidth = navBarCanvas.ActualWidth;

            // Before layout the canvas size is zero; drawing is skipped then and happens later
            // from the SizeChanged handler.
            if (canvasHeight <= 0 || canvasWidth <= 0 || _totalLines == 0) return;

            var combinedDiffLines = new Dictionary<int, DiffLineType>();

            // Left-side types come first and win; the right side only fills lines the left lacks.
            // Imaginary lines are left out, so a deleted line shows as Deleted from the left and
            // an inserted line as Inserted from the right.
            foreach (var kvp in _leftRenderer.LineDiffTypes)
            {
                if (kvp.Value != DiffLineType.Imaginary)
                    combinedDiffLines[kvp.Key] = kvp.Value;
            }
            foreach (var kvp in _rightRenderer.LineDiffTypes)
            {
                if (kvp.Value != DiffLineType.Imaginary && !combinedDiffLines.ContainsKey(kvp.Key))
                    combinedDiffLines[kvp.Key] = kvp.Value;
            }

            // Each line gets an equal share of the height, but never less than 2 units: 500 lines
            // on a 100-high canvas gives 0.2, raised to 2.
            double markerHeight = Math.Max(2d, canvasHeight / _totalLines);

            foreach (var kvp in combinedDiffLines)
            {
                int lineNumber = kvp.Key;
                double yPos = ((lineNumber - 1d) / _totalLines) * canvasHeight;

                Color markerColor = kvp.Value switch
                {
                    DiffLineType.Inserted => Color.FromRgb(0, 180, 0),
                    DiffLineType.Deleted => Color.FromRgb(255, 50, 50),
                    DiffLineType.Modified => Color.FromRgb(220, 180, 0),
                    _ => Color.FromRgb(128, 128, 128)
                };

                var rect = new System.Windows.Shapes.Rectangle
                {
                    Width = canvasWidth,
                    Height = markerHeight,
                    Fill = new SolidColorBrush(markerColor),
                    Opacity = 0.8
                };

                Canvas.SetTop(rect, yPos);
                Canvas.SetLeft(rect, 0);
                navBarCanvas.Children.Add(rect);
            }
        }

        private void NavBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            double canvasHeight = navBarCanvas.ActualHeight;
            if (canvasHeight <= 0 || _totalLines == 0) return;

            double clickY = e.GetPosition(navBarCanvas).Y;
            // Reverses the marker mapping: a click at y 50 on a 100-high canvas with 500 lines
            // gives (0.5 * 500) + 1 = 251.
            int lineNumber = (int)((clickY / canvasHeight) * _totalLines) + 1;
            // A click on the bottom edge gives _totalLines + 1 (501 in that example), so it is
            // clamped back into range.
            lineNumber = Math.Clamp(lineNumber, 1, _totalLines);
            ScrollToLine(lineNumber);
        }
    }
}
