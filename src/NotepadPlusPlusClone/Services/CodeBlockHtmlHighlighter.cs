/*
 * Turns a fenced code block into syntax-coloured HTML using AvalonEdit's highlighting definitions.
 * ResolveLanguage maps the fence's info string to a definition through an alias table, then by
 * file extension, then by definition name. TryHighlight caches results keyed on definition name,
 * theme and code under a lock, while Highlight renders the HTML fragment, replaces line breaks and
 * non-breaking spaces, and in dark mode rewrites inline colours through DarkModeColorTransformer.
 */
using System.Text.RegularExpressions;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using NotepadPlusPlusClone.Helpers;

namespace NotepadPlusPlusClone.Services;

internal static partial class CodeBlockHtmlHighlighter
{
    // Fenced blocks beyond this size are not highlighted.
    internal const int MAX_HIGHLIGHTED_LINES = 5000;

    /// <summary>
    /// When the cache reaches this many entries it is emptied entirely rather than trimmed.
    /// </summary>
    private const int MAX_CACHED_BLOCKS = 256;

    /// <summary>
    /// The key holds the full code text, so identical blocks share one entry only when every
    /// character matches.
    /// </summary>
    private static readonly Dictionary<(string Definition, bool IsDarkTheme, string Code), string> Cache = [];
    private static readonly object CacheLock = new();

    private static readonly Dictionary<string, string> LanguageAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["c#"] = "C#",
        ["csharp"] = "C#",
        ["javascript"] = "JavaScript",
        ["jsx"] = "JavaScript",
        ["typescript"] = "JavaScript",
        ["ts"] = "JavaScript",
        ["tsx"] = "JavaScript",
        ["python"] = "Python",
        ["powershell"] = "PowerShell",
        ["pwsh"] = "PowerShell",
        ["ps"] = "PowerShell",
        ["sql"] = "TSQL",
        ["tsql"] = "TSQL",
        ["c"] = "C++",
        ["h"] = "C++",
        ["c++"] = "C++",
        ["markdown"] = "MarkDown",
        ["latex"] = "TeX",
        ["diff"] = "Patch",
        ["vbnet"] = "VB",
        ["batch"] = "Batch",
        ["jsonc"] = "Json",
        ["xaml"] = "XML",
        ["svg"] = "XML",
    };

    [GeneratedRegex(@"style=""color: #(?<hex>[0-9a-fA-F]{6}); ")]
    private static partial Regex InlineColorRegex();

    internal static IHighlightingDefinition? ResolveLanguage(string? info)
    {
        if (string.IsNullOrWhiteSpace(info))
        {
            return null;
        }

        string name = info.Trim();
        HighlightingManager manager = HighlightingManager.Instance;
        if (LanguageAliases.TryGetValue(name, out string? canonical))
        {
            return manager.GetDefinition(canonical);
        }

        // Unknown names are tried as an extension first, e.g. "py" becomes ".py", before an exact
        // definition name lookup.
        return manager.GetDefinitionByExtension("." + name) ?? manager.GetDefinition(name);
    }

    internal static string? TryHighlight(string code, string? info, bool isDarkTheme)
    {
        IHighlightingDefinition? definition = ResolveLanguage(info);
        if (definition == null)
        {
            return null;
        }

        var cacheKey = (definition.Name, isDarkTheme, code);
        // Lookup and insert take the lock separately, so highlighting runs outside it and two
        // callers may render the same block; the later write replaces the earlier one.
        lock (CacheLock)
        {
            if (Cache.TryGetValue(cacheKey, out string? cached))
            {
                return cached;
            }
        }

        string? produced = Highlight(code, definition, isDarkTheme);
        // A null result (block too long) is never cached, so such blocks are re-checked on every
        // call.
        if (produced != null)
        {
            lock (CacheLock)
            {
                if (Cache.Count >= MAX_CACHED_BLOCKS)
                {
                    Cache.Clear();
                }

                Cache[cacheKey] = produced;
            }
        }

        return produced;
    }

    private static string? Highlight(
        string code, IHighlightingDefinition definition, bool isDarkTheme)
    {
        var document = new TextDocument(code);
        // Counted after building the document, so the whole text is still loaded before the size
        // check rejects it.
        if (document.LineCount > MAX_HIGHLIGHTED_LINES)
        {
            return null;
        }

        var highlighter = new DocumentHighlighter(document, definition);
        string html = HtmlClipboard.CreateHtmlFragment(
            document,
            highlighter,
            new TextSegment { Length = document.TextLength },
            new HtmlOptions());

        // Emit the code with \n instead of <br> so the block stays a valid
        // <pre><code> element with ordinary text line breaks.
        html = html.Replace("<br>\r\n", "\n")
            .Replace("<br>\n", "\n")
            .Replace("<br>", "\n")
            .Replace("&nbsp;", " ");

        // The regex only matches a six-digit colour followed by "; " inside a style attribute;
        // other styling is left as produced.
        return isDarkTheme ? InlineColorRegex().Replace(html, LightenInlineColor) : html;
    }

    private static string LightenInlineColor(Match match)
    {
        // Example: "ff8000" gives 0xFF8000; shifting by 16 and 8 and casting to byte keeps the low
        // eight bits each time, giving R=255, G=128, B=0.
        uint value = Convert.ToUInt32(match.Groups["hex"].Value, 16);
        var color = Color.FromRgb(
            (byte)(value >> 16),
            (byte)(value >> 8),
            (byte)value);
        Color adjusted = DarkModeColorTransformer.AdjustForDarkBackground(color);
        return $"style=\"color: #{adjusted.R:x2}{adjusted.G:x2}{adjusted.B:x2}; ";
    }
}
