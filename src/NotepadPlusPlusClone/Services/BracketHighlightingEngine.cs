/*
 * Holds fixed lookups over one snapshot of bracket pairs, so repeated highlight queries need no
 * rescanning. The constructor copies the pairs into three sets of parallel arrays. The first keeps
 * the input order by closing offset. The second is re-sorted by opening offset. The third holds
 * only multi-line pairs sorted by opening offset, with a max segment tree over their closing
 * offsets. FindPairAt maps a bracket offset to its pair by binary search.
 * CollectMultiLinePairsOverlapping descends that tree to find the multi-line pairs that intersect
 * a range.
 */
namespace NotepadPlusPlusClone.Services;

public readonly record struct BracketContext(
    int BracketOffset,
    char BracketCharacter,
    char MatchingBracketCharacter,
    bool IsOpeningBracket,
    bool IsCaretOnBracket);

public readonly record struct BracketHighlightPair(
    int OpeningBracketOffset,
    int ClosingBracketOffset,
    bool IsCaretOnBracket);

/// <summary>Prebuilt indexes over a snapshot of pairs for repeated highlight queries in one pass.</summary>
public sealed class BracketPairIndex
{
    /// <summary>
    /// Shared instance with no pairs. FindPairAt returns null on it, and the collect method adds
    /// nothing.
    /// </summary>
    public static readonly BracketPairIndex Empty = new(Array.Empty<BracketScanner.BracketPair>());

    private readonly int[] _byOpeningOpen;
    private readonly int[] _byOpeningClose;
    private readonly int[] _byClosingOpen;
    private readonly int[] _byClosingClose;
    private readonly int[] _multiLineOpen;
    private readonly int[] _multiLineClose;
    // Static segment tree storing the maximum ClosingOffset of any multi-line pair per node.
    private readonly int[] _multiLineMaxClose;

    /// <summary>
    /// Precondition: the pairs arrive sorted by ClosingOffset. FindPairAt binary-searches the
    /// closing-order arrays as given, without sorting them again.
    /// </summary>
    public BracketPairIndex(IReadOnlyList<BracketScanner.BracketPair> pairsInClosingOrder)
    {
        ArgumentNullException.ThrowIfNull(pairsInClosingOrder);
        var count = pairsInClosingOrder.Count;
        _byClosingOpen = new int[count];
        _byClosingClose = new int[count];
        var multiLineCount = 0;
        for (var i = 0; i < count; i++)
        {
            _byClosingOpen[i] = pairsInClosingOrder[i].OpeningOffset;
            _byClosingClose[i] = pairsInClosingOrder[i].ClosingOffset;
            if (pairsInClosingOrder[i].IsMultiLine)
            {
                multiLineCount++;
            }
        }

        _byOpeningOpen = (int[])_byClosingOpen.Clone();
        _byOpeningClose = (int[])_byClosingClose.Clone();
        // Sorts the opening offsets and carries each pair's closing offset along, so the two
        // arrays stay aligned by index.
        Array.Sort(_byOpeningOpen, _byOpeningClose);

        _multiLineOpen = new int[multiLineCount];
        _multiLineClose = new int[multiLineCount];
        var multiLineIndex = 0;
        foreach (var pair in pairsInClosingOrder)
        {
            if (!pair.IsMultiLine)
            {
                continue;
            }

            _multiLineOpen[multiLineIndex] = pair.OpeningOffset;
            _multiLineClose[multiLineIndex] = pair.ClosingOffset;
            multiLineIndex++;
        }

        Array.Sort(_multiLineOpen, _multiLineClose);
        _multiLineMaxClose = BuildMaxTree(_multiLineClose);
    }

    public int Count => _byOpeningOpen.Length;

    public (int OpeningOffset, int ClosingOffset)? FindPairAt(int bracketOffset)
    {
        // The offset is tried first as an opening bracket, then as a closing one. Null means no
        // pair starts or ends there.
        var openingIndex = Array.BinarySearch(_byOpeningOpen, bracketOffset);
        if (openingIndex >= 0)
        {
            return (bracketOffset, _byOpeningClose[openingIndex]);
        }

        var closingIndex = Array.BinarySearch(_byClosingClose, bracketOffset);
        return closingIndex >= 0
            ? (_byClosingOpen[closingIndex], bracketOffset)
            : default((int, int)?);
    }

    /// <summary>
    /// Collects multi-line pairs whose range intersects [start, end].
    /// Uses a max-segment-tree descent over opening offsets, so only matching subtrees are visited.
    /// </summary>
    public void CollectMultiLinePairsOverlapping(int start, int end, List<(int OpeningOffset, int ClosingOffset)> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        // A pair whose opening offset lies after end cannot overlap the range, so only indices 0
        // to lastCandidate are considered. A value of -1 means there are none, which includes the
        // case with no multi-line pairs at all.
        var lastCandidate = UpperBound(_multiLineOpen, end) - 1;
        if (lastCandidate < 0)
        {
            return;
        }

        Collect(node: 1, nodeStart: 0, nodeEnd: _multiLineOpen.Length - 1, lastCandidate, start, results);
    }

    private void Collect(int node, int nodeStart, int nodeEnd, int lastCandidate, int start, List<(int OpeningOffset, int ClosingOffset)> results)
    {
        // A subtree is pruned when it lies wholly past lastCandidate or when even its largest
        // closing offset is before start. Example: opens [2, 10, 20], closes [50, 15, 30] and
        // range [18, 25] give lastCandidate 2. The search collects (2, 50) and (20, 30) and skips
        // (10, 15) because 15 < 18.
        if (nodeStart > lastCandidate || _multiLineMaxClose[node] < start)
        {
            return;
        }

        if (nodeStart == nodeEnd)
        {
            results.Add((_multiLineOpen[nodeStart], _multiLineClose[nodeStart]));
            return;
        }

        var mid = (nodeStart + nodeEnd) / 2;
        Collect(node * 2, nodeStart, mid, lastCandidate, start, results);
        Collect(node * 2 + 1, mid + 1, nodeEnd, lastCandidate, start, results);
    }

    private static int[] BuildMaxTree(int[] values)
    {
        if (values.Length == 0)
        {
            return Array.Empty<int>();
        }

        // The tree is 1-based: the children of node n are 2n and 2n+1. Using 4n slots is enough
        // for any length n.
        var tree = new int[4 * values.Length];
        int Build(int node, int start, int end)
        {
            if (start == end)
            {
                tree[node] = values[start];
                return tree[node];
            }

            var mid = (start + end) / 2;
            tree[node] = Math.Max(Build(node * 2, start, mid), Build(node * 2 + 1, mid + 1, end));
            return tree[node];
        }

        Build(1, 0, values.Length - 1);
        return tree;
    }

    /// <summary>
    /// Returns the index of the first element greater than value, or the array length if there is
    /// none. For [2, 10, 20] and 10, it returns 2.
    /// </summary>
    private static int UpperBound(int[] sorted, int value)
    {
        var low = 0;
        var high = sorted.Length;
        while (low < high)
        {
            var mid = (low + high) / 2;
            if (sorted[mid] <= value)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }
}
