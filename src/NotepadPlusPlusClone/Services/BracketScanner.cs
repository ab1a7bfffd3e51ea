/*
 * Finds bracket characters in code text and pairs openers with closers, skipping anything inside
 * line comments, block comments and quoted strings. ReadTokens walks the reader one character at a
 * time with a small state machine and records each bracket with its character offset and
 * zero-based line. ScanPairs feeds those tokens through one stack per bracket kind to produce
 * opening/closing offset pairs. The remaining helpers classify single characters.
 */
using System.Diagnostics.CodeAnalysis;

namespace NotepadPlusPlusClone.Services;

public static class BracketScanner
{
    /// <summary>
    /// Must stay a power of two so the mask test below works: with 65536, cancellation is checked
    /// at offsets 0, 65536, 131072 and so on.
    /// </summary>
    private const int CancellationCheckInterval = 1 << 16;

    public readonly record struct BracketToken(int Offset, char Bracket, int Line);

    public readonly record struct BracketPair(int OpeningOffset, int ClosingOffset, bool IsMultiLine);

    public static List<BracketToken> ReadTokens(
        TextReader reader, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reader);

        var tokens = new List<BracketToken>();
        bool inString = false;
        bool isLineComment = false;
        bool isBlockComment = false;
        char stringQuote = '\0';
        // Starts at -1 so the first increment gives offset 0; characters consumed by Peek/Read
        // pairs below also advance it, keeping offsets aligned with the text.
        int charOffset = -1;
        int line = 0;
        int charValue;

        while ((charValue = reader.Read()) >= 0)
        {
            charOffset++;
            if ((charOffset & (CancellationCheckInterval - 1)) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            char c = (char)charValue;

            // Handled before every other state, so lines are counted inside comments and strings
            // too, and a newline ends a line comment but not a block comment or string.
            if (c == '\n')
            {
                line++;
                isLineComment = false;
                continue;
            }

            if (isLineComment)
            {
                continue;
            }

            if (isBlockComment)
            {
                if (c == '*' && reader.Peek() == '/')
                {
                    reader.Read();
                    charOffset++;
                    isBlockComment = false;
                }
                continue;
            }

            if (inString)
            {
                // A backslash inside a string consumes the following character, so an escaped
                // quote does not close the string.
                if (c == '\\' && reader.Peek() >= 0)
                {
                    reader.Read();
                    charOffset++;
                    continue;
                }

                // Only the quote kind that opened the string closes it, so an apostrophe inside a
                // double-quoted string is ignored.
                if (c == stringQuote)
                {
                    inString = false;
                }
                continue;
            }

            // A lone slash falls through and is not a bracket, so it is simply skipped.
            if (c == '/')
            {
                int next = reader.Peek();
                if (next == '/' || next == '*')
                {
                    reader.Read();
                    charOffset++;
                    isLineComment = next == '/';
                    isBlockComment = next == '*';
                    continue;
                }
            }

            if (c is '"' or '\'')
            {
                inString = true;
                stringQuote = c;
                continue;
            }

            if (!IsBracket(c))
            {
                continue;
            }

            tokens.Add(new BracketToken(charOffset, c, line));
        }

        return tokens;
    }

    public static List<BracketPair> ScanPairs(
        TextReader reader, CancellationToken cancellationToken)
    {
        // Separate stacks mean kinds never block each other: "([)]" still pairs the parentheses
        // and the square brackets.
        var pairs = new List<BracketPair>();
        var parentheses = new Stack<BracketToken>();
        var brackets = new Stack<BracketToken>();
        var braces = new Stack<BracketToken>();

        foreach (BracketToken token in ReadTokens(reader, cancellationToken))
        {
            // Tokens are only bracket characters, so the default arm receives just '{' and '}'.
            Stack<BracketToken> stack = token.Bracket switch
            {
                '(' or ')' => parentheses,
                '[' or ']' => brackets,
                _ => braces
            };

            if (IsOpening(token.Bracket))
            {
                stack.Push(token);
                continue;
            }

            // A closer with no pending opener of its kind is dropped; openers still on a stack at
            // the end produce no pair.
            if (stack.Count == 0)
            {
                continue;
            }

            BracketToken opening = stack.Pop();
            pairs.Add(new BracketPair(
                opening.Offset,
                token.Offset,
                opening.Line != token.Line));
        }

        return pairs;
    }

    public static bool IsBracket(char value) =>
        value is '(' or ')' or '[' or ']' or '{' or '}';

    public static bool IsOpening(char value) =>
        value is '(' or '[' or '{';

    public static bool IsMatchingPair(char opening, char closing) =>
        opening switch
        {
            '(' => closing == ')',
            '[' => closing == ']',
            '{' => closing == '}',
            _ => false
        };
}
