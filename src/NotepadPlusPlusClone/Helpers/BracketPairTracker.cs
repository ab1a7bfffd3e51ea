using ICSharpCode.AvalonEdit.Document;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Keeps a document's structural bracket pairs current through tracked offsets and, for large
/// files, an immutable index from a background scan. Consumers stay responsive while the
/// authoritative document scanner verifies or replaces that index.
/// </summary>
public sealed class BracketPairTracker
{
    /// <summary>Largest document whose full text is scanned structurally.</summary>
    private const int MaxScannedLength = 100 * 1024 * 1024;

    private readonly TextDocument _document;
    private readonly Action<Action> _postToOwnerThread;
    private BracketPairIndex _index = BracketPairIndex.Empty;
    private ITextSourceVersion? _indexVersion;
    private CancellationTokenSource? _scanCancellation;

    /// <summary>
    /// Completed scans are posted to the dispatcher of the thread that constructs the tracker.
    /// </summary>
    public BracketPairTracker(TextDocument document)
        : this(document, PostToCurrentDispatcher())
    {
    }

    private static Action<Action> PostToCurrentDispatcher()
    {
        var owner = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        return action => owner.BeginInvoke(action);
    }

    /// <param name="postToOwnerThread">
    /// Delivery mechanism for completed scans. Injected so the tracker does not assume a
    /// dispatcher lives on the thread that constructs it.
    /// </param>
    internal BracketPairTracker(TextDocument document, Action<Action> postToOwnerThread)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(postToOwnerThread);

        _document = document;
        _postToOwnerThread = postToOwnerThread;
        // Every edit cancels any in-flight scan and starts a new one.
        _document.Changed += (_, _) => RequestRescan();
        // Until the first scan is applied, the index is Empty and every lookup returns nothing.
        RequestRescan();
    }

    /// <summary>Fires after the authoritative index is replaced by a background scan.</summary>
    public event Action? PairsChanged;

    /// <summary>
    /// The authoritative background scan when one is in flight, so verification and tests can
    /// observe its completion instead of guessing with timer delays.
    /// </summary>
    internal Task? PendingScan { get; private set; }

    /// <summary>
    /// Returns the pair whose opening or closing bracket is at <paramref name="bracketOffset"/> — and
    /// which is still intact — or null.
    /// </summary>
    public (int Opening, int Closing)? FindPairAt(int bracketOffset)
    {
        // The current offset is mapped back into the scanned snapshot, looked up there, and the
        // result is mapped forward again. Edits since the scan can shift or break the pair, so one
        // end must still land on the requested offset and the characters must still match.
        int indexedOffset = ToIndexed(bracketOffset, AnchorMovementType.AfterInsertion);
        if (_index.FindPairAt(indexedOffset) is not var (opening, closing))
        {
            return null;
        }

        (int currentOpening, int currentClosing) = ToCurrent((opening, closing));
        return (currentOpening == bracketOffset || currentClosing == bracketOffset)
               && IsIntact(currentOpening, currentClosing)
            ? (currentOpening, currentClosing)
            : null;
    }

    /// <summary>
    /// Yields every intact pair whose opening line precedes <paramref name="offset"/> and whose
    /// closing line is at or after it — bounded by the indexed structure, no text scan.
    /// </summary>
    public IEnumerable<(int Opening, int Closing)> FindPairsOverlapping(int offset, int length)
    {
        var candidates = new List<(int Opening, int Closing)>();
        // BeforeInsertion on the start and AfterInsertion on the end keep text inserted at either
        // boundary inside the mapped range.
        int indexedStart = ToIndexed(offset, AnchorMovementType.BeforeInsertion);
        int indexedEnd = ToIndexed(offset + length, AnchorMovementType.AfterInsertion);
        _index.CollectMultiLinePairsOverlapping(indexedStart, indexedEnd, candidates);

        foreach ((int indexedOpening, int indexedClosing) in candidates)
        {
            (int opening, int closing) = ToCurrent((indexedOpening, indexedClosing));
            if (IsIntact(opening, closing))
            {
                yield return (opening, closing);
            }
        }
    }

    /// <summary>True when the index was built from a snapshot of the current document content.</summary>
    private bool IsUpToDate =>
        _indexVersion is null || (_document.Version is { } current
                                  && _indexVersion.BelongsToSameDocumentAs(current)
                                  && _indexVersion.CompareAge(current) == 0);

    private int ToIndexed(int offset, AnchorMovementType movement) =>
        IsUpToDate ? offset : _document.Version!.MoveOffsetTo(_indexVersion!, offset, movement);

    private (int Opening, int Closing) ToCurrent((int Opening, int Closing) pair)
    {
        if (IsUpToDate)
        {
            return pair;
        }

        var currentVersion = _document.Version!;
        return (_indexVersion!.MoveOffsetTo(currentVersion, pair.Opening, AnchorMovementType.AfterInsertion),
                _indexVersion.MoveOffsetTo(currentVersion, pair.Closing, AnchorMovementType.AfterInsertion));
    }

    /// <summary>
    /// Bounds are checked before GetCharAt. The characters are re-read because mapped offsets may
    /// now point at edited text.
    /// </summary>
    private bool IsIntact(int opening, int closing) =>
        opening >= 0
        && closing > opening
        && closing < _document.TextLength
        && BracketScanner.IsMatchingPair(_document.GetCharAt(opening), _document.GetCharAt(closing));

    private void RequestRescan()
    {
        // A superseded scan's posted callback sees its cancelled token and discards its result.
        _scanCancellation?.Cancel();
        _scanCancellation?.Dispose();
        _scanCancellation = null;

        // 100 * 1024 * 1024 = 104,857,600 characters. Longer documents get an empty index, and
        // PendingScan is completed so waiters don't hang.
        if (_document.TextLength > MaxScannedLength)
        {
            Apply(BracketPairIndex.Empty, _document.Version);
            PendingScan = Task.CompletedTask;
            return;
        }

        var cancellation = new CancellationTokenSource();
        _scanCancellation = cancellation;
        CancellationToken token = cancellation.Token;

        // An immutable snapshot keeps the O(length) scan off the hot path without exposing an
        // unsupported concurrent-read guarantee of the mutable document. The version captured
        // with it lets consumers resolve indexed offsets onto the current document.
        var snapshot = _document.CreateSnapshot();
        var version = _document.Version;
        PendingScan = Task.Run(
            () => new BracketPairIndex(BracketScanner.ScanPairs(snapshot.CreateReader(), token)),
            token)
            .ContinueWith(scan =>
            {
                // Faulted or cancelled scans leave the previous index in place.
                if (scan.IsCompletedSuccessfully)
                {
                    _postToOwnerThread(() =>
                    {
                        // This is checked on the owner thread, the same thread RequestRescan
                        // cancels from, so a result superseded before delivery is dropped.
                        if (!token.IsCancellationRequested)
                        {
                            Apply(scan.Result, version);
                        }
                    });
                }
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs on the owner thread, so PairsChanged handlers fire there.
    /// </summary>
    private void Apply(BracketPairIndex index, ITextSourceVersion? version)
    {
        _index = index;
        _indexVersion = version;
        PairsChanged?.Invoke();
    }
}
