/*
 * Colors Markdown source one line at a time. ColorizeLine takes the line's text, GetHighlightSpans
 * turns it into line-local spans, and each span's kind picks a brush from the palette built once
 * for the theme. GetHighlightSpans first adds at most one block span (heading, blockquote, list
 * marker or horizontal rule), then scans for inline code, strong emphasis, emphasis and links, in
 * that order. Spans may overlap, and ColorizeLine applies them in list order, so a later span's
 * color replaces an earlier one on the characters they share. Every scan looks only at the one
 * line, so constructs spanning several lines are not recognized.
 */
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Applies lightweight Markdown grammar styling directly to the source editor without creating a
/// Markdown document object model.
/// </summary>
public sealed class MarkdownSourceColorizer : DocumentColorizingTransformer
{
    /// <summary>
    /// Lines indented by more than this many spaces get no block span, though inline spans are
    /// still added. IsLikelyListMarker uses the same limit.
    /// </summary>
    private const int MAX_BLOCK_MARKER_INDENT = 3;

    /// <summary>
    /// Chosen once in the constructor and never replaced, so a theme change needs a new colorizer;
    /// IsDarkTheme reports which palette this instance holds.
    /// </summary>
    private readonly MarkdownSourcePalette _palette;

    public MarkdownSourceColorizer(bool isDarkTheme)
    {
        IsDarkTheme = isDarkTheme;
        _palette = MarkdownSourcePalette.Create(isDarkTheme);
    }

    public bool IsDarkTheme { get; }

    /// <summary>
    /// Depends only on the line text, with no document or rendering context. Returned starts are
    /// relative to the beginning of the line.
    /// </summary>
    internal static IReadOnlyList<MarkdownSourceSpan> GetHighlightSpans(string lineText)
    {
        ArgumentNullException.ThrowIfNull(lineText, nameof(lineText));

        var spans = new List<MarkdownSourceSpan>();
        AddBlockSpan(lineText, spans);
        AddInlineSpans(lineText, spans);
        return spans;
    }

    protected override void ColorizeLine(DocumentLine line)
    {
        if (line.Length == 0)
        {
            return;
        }

        // DocumentLine.Length excludes the line delimiter, so the text matches the visible line
        // and span starts can be added directly to line.Offset.
        IReadOnlyList<MarkdownSourceSpan> highlightSpans = GetHighlightSpans(CurrentContext.Document.GetText(line.Offset, line.Length));
        if (highlightSpans.Count == 0)
        {
            return;
        }

        // Each span pins the font sizes to the editor's global values along with its color.
        double renderingSize = CurrentContext.GlobalTextRunProperties.FontRenderingEmSize;
        double hintingSize = CurrentContext.GlobalTextRunProperties.FontHintingEmSize;

        foreach (MarkdownSourceSpan highlightSpan in highlightSpans)
        {
            int startOffset = line.Offset + highlightSpan.Start;
            int endOffset = startOffset + highlightSpan.Length;
            Brush highlightBrush = _palette.GetBrush(highlightSpan.Kind);

            // Spans are applied in list order, so where two overlap the later brush wins; for
            // example, inline code on a heading line keeps the inline code color over the heading
            // color.
            ChangeLinePart(startOffset, endOffset, element =>
            {
                element.TextRunProperties.SetForegroundBrush(highlightBrush);
                element.TextRunProperties.SetFontRenderingEmSize(renderingSize);
                element.TextRunProperties.SetFontHintingEmSize(hintingSize);
            });
        }
    }

    /// <summary>
    /// Adds at most one span, testing heading, blockquote, list marker, then horizontal rule; the
    /// first match returns. Only spaces count as indentation, and a line of nothing but spaces gets
    /// no block span.
    /// </summary>
    private static void AddBlockSpan(string lineText, List<MarkdownSourceSpan> spans)
    {
        int markerStart = CountLeadingSpaces(lineText);
        if (markerStart > MAX_BLOCK_MARKER_INDENT || markerStart >= lineText.Length)
        {
            return;
        }

        char markerCharacter = lineText[markerStart];
        if (markerCharacter == '#')
        {
            // The heading span starts at column 0, so leading spaces also get the heading color,
            // and no space is required after the '#'.
            spans.Add(new MarkdownSourceSpan(0, lineText.Length, MarkdownSourceSpanKind.Heading));
            return;
        }

        if (markerCharacter == '>')
        {
            // A Markdown blockquote can be indented up to three spaces. Keep those
            // leading spaces normal and style the quote marker plus the rest of the block.
            int quoteLength = lineText.Length - markerStart;
            spans.Add(new MarkdownSourceSpan(markerStart, quoteLength, MarkdownSourceSpanKind.BlockQuote));
            return;
        }

        int listMarkerLength = GetListMarkerLength(lineText, markerStart);
        // A line such as "- - -" has a list marker length of 1 but is also a horizontal rule; the
        // rule test wins, so that line falls through to the HorizontalRule span below.
        if (listMarkerLength > 0 && !IsHorizontalRule(lineText, markerStart))
        {
            // Only the marker itself is styled: one character for "-", "*" or "+", or the digits
            // plus the dot for an ordered item, so "12. x" gives length 3.
            spans.Add(new MarkdownSourceSpan(markerStart, listMarkerLength, MarkdownSourceSpanKind.ListMarker));
            return;
        }

        if (IsHorizontalRule(lineText, markerStart))
        {
            spans.Add(new MarkdownSourceSpan(markerStart, lineText.Length - markerStart, MarkdownSourceSpanKind.HorizontalRule));
        }
    }

    private static void AddInlineSpans(string lineText, List<MarkdownSourceSpan> spans)
    {
        // Scans lower in this list add later spans, so their colors win on overlapping characters.
        // Double markers are scanned before single ones, and the single-marker scans skip
        // characters that sit next to the same character.
        AddDelimitedSpans(lineText, spans, '`', '`', MarkdownSourceSpanKind.InlineCode);
        AddPairedMarkerSpans(lineText, spans, "**", MarkdownSourceSpanKind.StrongEmphasis);
        AddPairedMarkerSpans(lineText, spans, "__", MarkdownSourceSpanKind.StrongEmphasis);
        AddPairedMarkerSpans(lineText, spans, "*", MarkdownSourceSpanKind.Emphasis);
        AddPairedMarkerSpans(lineText, spans, "_", MarkdownSourceSpanKind.Emphasis);
        AddLinkSpans(lineText, spans);
    }

    /// <summary>
    /// Pairs markers left to right without overlap, and each span includes both markers. For "a `b`
    /// c" the pair is at 2 and 4, giving span (2, 3). An opener with no closer ends the scan.
    /// </summary>
    private static void AddDelimitedSpans(string lineText, List<MarkdownSourceSpan> spans, char openMarker, char closeMarker, MarkdownSourceSpanKind kind)
    {
        int searchFrom = 0;
        while (searchFrom < lineText.Length)
        {
            int openingIndex = lineText.IndexOf(openMarker, searchFrom);
            if (openingIndex < 0)
            {
                return;
            }

            int closingIndex = lineText.IndexOf(closeMarker, openingIndex + 1);
            if (closingIndex < 0)
            {
                return;
            }

            // An empty pair is skipped, so a later span on the line is still found.
            if (closingIndex > openingIndex + 1)
            {
                spans.Add(new MarkdownSourceSpan(openingIndex, closingIndex - openingIndex + 1, kind));
            }
            searchFrom = closingIndex + 1;
        }
    }

    /// <summary>
    /// Works like AddDelimitedSpans but for string markers, with two extra skips for
    /// single-character markers. For "**bold**" the "**" pass yields span (0, 8). The "*" pass then
    /// skips positions 0, 1, 6 and 7 because each touches another '*', so it adds no Emphasis span.
    /// </summary>
    private static void AddPairedMarkerSpans(string lineText, List<MarkdownSourceSpan> spans, string marker, MarkdownSourceSpanKind kind)
    {
        int searchFrom = 0;
        while (searchFrom < lineText.Length)
        {
            int openingIndex = lineText.IndexOf(marker, searchFrom, StringComparison.Ordinal);
            if (openingIndex < 0)
            {
                return;
            }

            // For "* a *b*" the leading '*' is skipped here, so the scan pairs positions 4 and 6,
            // giving span (4, 3), rather than pairing 0 with 4.
            if (IsLikelyListMarker(lineText, openingIndex, marker))
            {
                // Advance past the list marker only; the following item text is still
                // eligible for inline code or emphasis styling.
                searchFrom = openingIndex + marker.Length;
                continue;
            }

            if (IsPartOfLongerMarker(lineText, openingIndex, marker))
            {
                // Continue after single-marker scans that start inside a double
                // delimiter. This keeps repeated delimiters from creating one-character
                // emphasis and then leaping over a real paired cluster.
                searchFrom = openingIndex + marker.Length;
                continue;
            }

            int contentStart = openingIndex + marker.Length;
            int closingIndex = lineText.IndexOf(marker, contentStart, StringComparison.Ordinal);
            // An opener with no closer ends this marker's scan; spans already added stay.
            if (closingIndex < 0)
            {
                return;
            }

            if (closingIndex == contentStart)
            {
                // An empty delimiter pair is unmatched inline content, not emphasis.
                // Resume at the closing marker so a following real pair can still be found.
                searchFrom = contentStart;
                continue;
            }

            // The span covers both markers: with "**", an opener at 3 and a closer at 8 give
            // length 8 - 3 + 2 = 7.
            spans.Add(new MarkdownSourceSpan(openingIndex, closingIndex - openingIndex + marker.Length, kind));
            searchFrom = closingIndex + marker.Length;
        }
    }

    /// <summary>
    /// Recognizes "[text](target)" only when the text is non-empty, '(' follows ']' directly and
    /// the target is non-empty. For "[a](b)" it adds LinkText (0, 3) for "[a]" and LinkTarget (3,
    /// 3) for "(b)", so brackets and parentheses are colored too.
    /// </summary>
    private static void AddLinkSpans(string lineText, List<MarkdownSourceSpan> spans)
    {
        int searchFrom = 0;
        while (searchFrom < lineText.Length)
        {
            int openBracket = lineText.IndexOf('[', searchFrom);
            if (openBracket < 0)
            {
                return;
            }

            int closeBracket = lineText.IndexOf(']', openBracket + 1);
            // A missing ']' gives -1 and fails the first test. On any failure the scan resumes one
            // past this '[', so a later bracket can still start a link.
            if (closeBracket <= openBracket + 1 || closeBracket + 1 >= lineText.Length || lineText[closeBracket + 1] != '(')
            {
                searchFrom = openBracket + 1;
                continue;
            }

            int closeParenthesis = lineText.IndexOf(')', closeBracket + 2);
            // Also catches a missing ')' (-1) and an empty "()" target.
            if (closeParenthesis <= closeBracket + 2)
            {
                searchFrom = closeBracket + 1;
                continue;
            }

            spans.Add(new MarkdownSourceSpan(openBracket, closeBracket - openBracket + 1, MarkdownSourceSpanKind.LinkText));
            spans.Add(new MarkdownSourceSpan(closeBracket + 1, closeParenthesis - closeBracket, MarkdownSourceSpanKind.LinkTarget));
            searchFrom = closeParenthesis + 1;
        }
    }

    /// <summary>
    /// Counts only the space character. A leading tab stops the count, so a tab-indented line is
    /// tested for a marker at the tab itself and gets no block span.
    /// </summary>
    private static int CountLeadingSpaces(string lineText)
    {
        int spaceCount = 0;
        while (spaceCount < lineText.Length && lineText[spaceCount] == ' ')
        {
            spaceCount++;
        }
        return spaceCount;
    }

    /// <summary>
    /// Returns 0 when there is no marker. A bullet needs whitespace right after it; an ordered
    /// marker needs one or more digits, a '.', then whitespace. So "-x", "1." and "1)" all return
    /// 0.
    /// </summary>
    private static int GetListMarkerLength(string lineText, int markerStart)
    {
        char markerCharacter = lineText[markerStart];
        if (markerCharacter is '-' or '*' or '+')
        {
            return markerStart + 1 < lineText.Length && char.IsWhiteSpace(lineText[markerStart + 1])
                ? 1
                : 0;
        }

        int digitEnd = markerStart;
        while (digitEnd < lineText.Length && char.IsDigit(lineText[digitEnd]))
        {
            digitEnd++;
        }

        return digitEnd > markerStart && digitEnd + 1 < lineText.Length && lineText[digitEnd] == '.' && char.IsWhiteSpace(lineText[digitEnd + 1])
            ? digitEnd - markerStart + 1
            : 0;
    }

    /// <summary>
    /// True when the marker is '*', '-' or '_' and, from markerStart on, the line holds only that
    /// character and whitespace, with at least three of the character. "* * *" passes; "--" and
    /// "---x" do not.
    /// </summary>
    private static bool IsHorizontalRule(string lineText, int markerStart)
    {
        char markerCharacter = lineText[markerStart];
        if (markerCharacter is not ('*' or '-' or '_'))
        {
            return false;
        }

        int markerCount = 0;
        for (int characterIndex = markerStart; characterIndex < lineText.Length; characterIndex++)
        {
            if (lineText[characterIndex] == markerCharacter)
            {
                markerCount++;
                continue;
            }

            if (!char.IsWhiteSpace(lineText[characterIndex]))
            {
                return false;
            }
        }

        return markerCount >= 3;
    }

    /// <summary>
    /// Only single-character markers can match. Of the markers AddInlineSpans passes, only "*" fits
    /// the character test. It must be the first non-space character, sit within the indent limit
    /// and be followed by whitespace.
    /// </summary>
    private static bool IsLikelyListMarker(string lineText, int markerStart, string marker)
    {
        return marker.Length == 1 &&
               markerStart < lineText.Length - 1 &&
               marker[0] is '*' or '+' or '-' &&
               char.IsWhiteSpace(lineText[markerStart + 1]) &&
               markerStart == CountLeadingSpaces(lineText) &&
               markerStart <= MAX_BLOCK_MARKER_INDENT;
    }

    /// <summary>
    /// Only single-character markers are checked, so "**" and "__" are never skipped here. A match
    /// means the character just before or after is the same marker character.
    /// </summary>
    private static bool IsPartOfLongerMarker(string lineText, int markerStart, string marker)
    {
        return marker.Length == 1 &&
               ((markerStart > 0 && lineText[markerStart - 1] == marker[0]) ||
                (markerStart + 1 < lineText.Length && lineText[markerStart + 1] == marker[0]));
    }

    /// <summary>
    /// Holds one frozen brush per span kind, built for the dark or light theme at construction.
    /// Frozen brushes cannot be modified afterward.
    /// </summary>
    private sealed class MarkdownSourcePalette
    {
        private readonly SolidColorBrush _heading;
        private readonly SolidColorBrush _blockQuote;
        private readonly SolidColorBrush _listMarker;
        private readonly SolidColorBrush _horizontalRule;
        private readonly SolidColorBrush _inlineCode;
        private readonly SolidColorBrush _emphasis;
        private readonly SolidColorBrush _strongEmphasis;
        private readonly SolidColorBrush _linkText;
        private readonly SolidColorBrush _linkTarget;

        private MarkdownSourcePalette(bool isDarkTheme)
        {
            _heading = CreateThemeBrush(isDarkTheme, 0xFF, 0x5C, 0x8D, 0xB3, 0x1D, 0x28);
            _blockQuote = CreateThemeBrush(isDarkTheme, 0x6A, 0x99, 0x55, 0x22, 0x86, 0x3A);
            _listMarker = CreateThemeBrush(isDarkTheme, 0xDC, 0xDC, 0xAA, 0x79, 0x5E, 0x26);
            _horizontalRule = CreateThemeBrush(isDarkTheme, 0x85, 0x85, 0x85, 0x6A, 0x73, 0x7D);
            _inlineCode = CreateThemeBrush(isDarkTheme, 0xCE, 0x91, 0x78, 0xA3, 0x15, 0x15);
            _emphasis = CreateThemeBrush(isDarkTheme, 0xC5, 0x86, 0xC0, 0x79, 0x5E, 0xAA);
            _strongEmphasis = CreateThemeBrush(isDarkTheme, 0xD7, 0xBA, 0x7D, 0x79, 0x5E, 0x26);
            _linkText = CreateThemeBrush(isDarkTheme, 0x4F, 0xC1, 0xFF, 0x09, 0x69, 0xDA);
            _linkTarget = CreateThemeBrush(isDarkTheme, 0x9C, 0xDC, 0xFE, 0x05, 0x5A, 0xA5);
        }

        public static MarkdownSourcePalette Create(bool isDarkTheme) => new(isDarkTheme);

        /// <summary>
        /// Any value outside the listed kinds falls back to the heading brush.
        /// </summary>
        public Brush GetBrush(MarkdownSourceSpanKind kind)
        {
            return kind switch
            {
                MarkdownSourceSpanKind.Heading => _heading,
                MarkdownSourceSpanKind.BlockQuote => _blockQuote,
                MarkdownSourceSpanKind.ListMarker => _listMarker,
                MarkdownSourceSpanKind.HorizontalRule => _horizontalRule,
                MarkdownSourceSpanKind.InlineCode => _inlineCode,
                MarkdownSourceSpanKind.Emphasis => _emphasis,
                MarkdownSourceSpanKind.StrongEmphasis => _strongEmphasis,
                MarkdownSourceSpanKind.LinkText => _linkText,
                MarkdownSourceSpanKind.LinkTarget => _linkTarget,
                _ => _heading
            };
        }

        private static SolidColorBrush CreateBrush(byte red, byte green, byte blue)
        {
            var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Takes the dark-theme color first and the light-theme color second, and creates only the
        /// brush that is used.
        /// </summary>
        private static SolidColorBrush CreateThemeBrush(bool isDarkTheme, byte darkRed, byte darkGreen, byte darkBlue, byte lightRed, byte lightGreen, byte lightBlue)
            => isDarkTheme ? CreateBrush(darkRed, darkGreen, darkBlue) : CreateBrush(lightRed, lightGreen, lightBlue);
    }
}

/// <summary>Identifies the Markdown grammar role assigned to a source text range.</summary>
public enum MarkdownSourceSpanKind
{
    Heading,
    BlockQuote,
    ListMarker,
    HorizontalRule,
    InlineCode,
    Emphasis,
    StrongEmphasis,
    LinkText,
    LinkTarget
}

/// <summary>
/// Describes a character range within one line of Markdown source using AvalonEdit's built-in
/// transformer-friendly coordinates: a zero-based line-local start and a character length.
/// </summary>
public readonly record struct MarkdownSourceSpan(int Start, int Length, MarkdownSourceSpanKind Kind);
