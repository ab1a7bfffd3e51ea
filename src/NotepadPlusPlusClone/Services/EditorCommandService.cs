/*
 * Performs editor computations: zoom steps, escaped-newline expansion, picking text for an
 * open-file command, and bracket matching. The three public bracket methods share one path. They
 * validate the caret, take a bracket at or just before it, and map it to its partner character.
 * They then tokenise the whole document with BracketScanner, find the token at the bracket's
 * offset, and walk the tokens while counting nesting depth. A bracket character that
 * BracketScanner does not emit as a token gives no context. Every bracket call rescans the full
 * document.
 */
using ICSharpCode.AvalonEdit.Document;

namespace NotepadPlusPlusClone.Services;

public sealed class EditorCommandService : IEditorCommandService
{
    /// <summary>
    /// Only the sign of the delta matters: positive adds 0.1, zero or negative subtracts 0.1, and
    /// the result is clamped to 0.3..5.0, so 4.95 plus a step gives 5.0.
    /// </summary>
    public double CalculateNextZoomLevel(double currentZoomLevel, int mouseWheelDelta)
    {
        var zoomStep = mouseWheelDelta > 0 ? 0.1 : -0.1;
        return Math.Clamp(currentZoomLevel + zoomStep, 0.3, 5.0);
    }

    /// <summary>
    /// Turns the two-character escape text into real line breaks; "\r\n" must be replaced first,
    /// because replacing "\n" first would turn it into a literal backslash-r followed by a newline.
    /// A lone literal "\r" is left as is.
    /// </summary>
    public string ConvertEscapedNewlines(string text)
    {
        if (text == null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        return text
            .Replace(@"\r\n", "\r\n")
            .Replace(@"\n", "\n");
    }

    /// <summary>
    /// With a selection, the selected text is returned unchanged; otherwise the whole 1-based caret
    /// line is returned without its line delimiter. selectedText must be non-null even when it is
    /// not used.
    /// </summary>
    public string GetOpenFileCandidateText(TextDocument document, int selectionLength, string selectedText, int caretLine)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        if (selectedText == null)
        {
            throw new ArgumentNullException(nameof(selectedText));
        }

        if (selectionLength > 0)
        {
            return selectedText;
        }

        if (caretLine < 1 || caretLine > document.LineCount)
        {
            throw new ArgumentOutOfRangeException(nameof(caretLine), "Caret line is outside document bounds.");
        }

        var line = document.GetLineByNumber(caretLine);
        return document.GetText(line.Offset, line.Length);
    }

    /// <summary>
    /// True as soon as a tokenised bracket is found at or before the caret, even if it has no
    /// matching partner.
    /// </summary>
    public bool TryResolveBracketContext(TextDocument document, int caretOffset, out BracketContext bracketContext)
    {
        ValidateDocumentAndCaretOffset(document, caretOffset);

        return TryResolveBracketContextCore(
            document,
            caretOffset,
            out bracketContext,
            out _,
            out _);
    }

    /// <summary>
    /// Yields -1 and false when there is no bracket context or no partner.
    /// </summary>
    public bool TryFindMatchingBracketOffset(TextDocument document, int caretOffset, out int matchingBracketOffset)
    {
        ValidateDocumentAndCaretOffset(document, caretOffset);

        if (!TryResolveBracketContextCore(
            document,
            caretOffset,
            out var bracketContext,
            out var tokens,
            out var tokenIndex))
        {
            matchingBracketOffset = -1;
            return false;
        }

        return TryFindMatchingBracketOffsetFromTokens(tokens, tokenIndex, bracketContext, out matchingBracketOffset);
    }

    /// <summary>
    /// Orders the pair so the opening offset always holds the open bracket: a caret just after ')'
    /// at 9 that matches '(' at 2 gives (2, 9, false).
    /// </summary>
    public bool TryGetBracketHighlightPair(TextDocument document, int caretOffset, out BracketHighlightPair highlightPair)
    {
        ValidateDocumentAndCaretOffset(document, caretOffset);

        if (!TryResolveBracketContextCore(
                document,
                caretOffset,
                out var bracketContext,
                out var tokens,
                out var tokenIndex) ||
            !TryFindMatchingBracketOffsetFromTokens(tokens, tokenIndex, bracketContext, out var matchingBracketOffset))
        {
            highlightPair = default;
            return false;
        }

        var openingOffset = bracketContext.IsOpeningBracket
            ? bracketContext.BracketOffset
            : matchingBracketOffset;
        var closingOffset = bracketContext.IsOpeningBracket
            ? matchingBracketOffset
            : bracketContext.BracketOffset;

        highlightPair = new BracketHighlightPair(
            openingOffset,
            closingOffset,
            bracketContext.IsCaretOnBracket);
        return true;
    }

    private static void ValidateDocumentAndCaretOffset(TextDocument document, int caretOffset)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // An offset equal to TextLength is allowed, which is the caret at the end of the document.
        if (caretOffset < 0 || caretOffset > document.TextLength)
        {
            throw new ArgumentOutOfRangeException(nameof(caretOffset), "Caret offset must be inside document bounds.");
        }
    }

    private static bool TryResolveBracketContextCore(
        TextDocument document,
        int caretOffset,
        out BracketContext bracketContext,
        out List<BracketScanner.BracketToken> tokens,
        out int tokenIndex)
    {
        // The out values are set first, so every false return leaves them empty, -1 and default.
        tokens = [];
        tokenIndex = -1;
        bracketContext = default;

        if (!TryGetBracketCandidate(document, caretOffset, out var candidateOffset, out var isCaretOnBracket))
        {
            return false;
        }

        var bracket = document.GetCharAt(candidateOffset);
        if (!TryGetMatchingBracketCharacter(bracket, out var matchingBracket, out var isOpeningBracket))
        {
            return false;
        }

        // The whole document is scanned on each call, so the cost grows with document length.
        tokens = BracketScanner.ReadTokens(document.CreateReader(), CancellationToken.None);
        // Matches by offset, so the candidate character must be a token the scanner emitted.
        tokenIndex = tokens.FindIndex(token => token.Offset == candidateOffset);
        if (tokenIndex < 0)
        {
            return false;
        }

        bracketContext = new BracketContext(
            candidateOffset,
            bracket,
            matchingBracket,
            isOpeningBracket,
            isCaretOnBracket);
        return true;
    }

    /// <summary>
    /// Depth counts unclosed brackets of the same kind met on the way, and brackets of other kinds
    /// are ignored. For "(a(b)c)" from offset 0, '(' at 2 raises depth to 1, ')' at 4 lowers it to
    /// 0, and ')' at 6 is found at depth 0, so the result is 6.
    /// </summary>
    private static bool TryFindMatchingBracketOffsetFromTokens(
        IReadOnlyList<BracketScanner.BracketToken> tokens,
        int tokenIndex,
        BracketContext bracketContext,
        out int matchingBracketOffset)
    {
        if (tokenIndex < 0 || tokenIndex >= tokens.Count)
        {
            matchingBracketOffset = -1;
            return false;
        }

        var depth = 0;

        if (bracketContext.IsOpeningBracket)
        {
            for (var i = tokenIndex + 1; i < tokens.Count; i++)
            {
                var currentBracket = tokens[i].Bracket;

                if (currentBracket == bracketContext.BracketCharacter)
                {
                    depth++;
                    continue;
                }

                if (currentBracket == bracketContext.MatchingBracketCharacter)
                {
                    if (depth == 0)
                    {
                        matchingBracketOffset = tokens[i].Offset;
                        return true;
                    }

                    depth--;
                }
            }
        }
        else
        {
            // Mirror of the forward walk: going left, further closing brackets of the same kind
            // deepen the nesting.
            for (var i = tokenIndex - 1; i >= 0; i--)
            {
                var currentBracket = tokens[i].Bracket;

                if (currentBracket == bracketContext.BracketCharacter)
                {
                    depth++;
                    continue;
                }

                if (currentBracket == bracketContext.MatchingBracketCharacter)
                {
                    if (depth == 0)
                    {
                        matchingBracketOffset = tokens[i].Offset;
                        return true;
                    }

                    depth--;
                }
            }
        }

        // The list ran out without a partner at depth 0, so the bracket is unbalanced.
        matchingBracketOffset = -1;
        return false;
    }

    /// <summary>
    /// Maps each of the three bracket pairs in both directions; any other character fails with
    /// '\0'.
    /// </summary>
    private static bool TryGetMatchingBracketCharacter(char bracket, out char matchingBracket, out bool isOpeningBracket)
    {
        switch (bracket)
        {
            case '(':
                matchingBracket = ')';
                isOpeningBracket = true;
                return true;
            case '[':
                matchingBracket = ']';
                isOpeningBracket = true;
                return true;
            case '{':
                matchingBracket = '}';
                isOpeningBracket = true;
                return true;
            case ')':
                matchingBracket = '(';
                isOpeningBracket = false;
                return true;
            case ']':
                matchingBracket = '[';
                isOpeningBracket = false;
                return true;
            case '}':
                matchingBracket = '{';
                isOpeningBracket = false;
                return true;
            default:
                matchingBracket = '\0';
                isOpeningBracket = false;
                return false;
        }
    }

    /// <summary>
    /// The character at the caret wins over the one before it: in ")(" with the caret at 1, '(' at
    /// 1 is chosen and isCaretOnBracket is true.
    /// </summary>
    internal static bool TryGetBracketCandidate(TextDocument document, int caretOffset, out int bracketOffset, out bool isCaretOnBracket)
    {
        if (caretOffset < document.TextLength && BracketScanner.IsBracket(document.GetCharAt(caretOffset)))
        {
            bracketOffset = caretOffset;
            isCaretOnBracket = true;
            return true;
        }

        if (caretOffset > 0 && BracketScanner.IsBracket(document.GetCharAt(caretOffset - 1)))
        {
            bracketOffset = caretOffset - 1;
            isCaretOnBracket = false;
            return true;
        }

        bracketOffset = -1;
        isCaretOnBracket = false;
        return false;
    }
}
