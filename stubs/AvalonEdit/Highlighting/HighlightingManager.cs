// Stand-in for AvalonEdit's highlighting registry and HTML export (the AvalonEdit package can't be had here),
// written from the project's callers. Definitions carry only their name: nothing is coloured.
using System.Collections.ObjectModel;
using System.Net;
using System.Text;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Highlighting;

internal sealed record HighlightingDefinition(string Name) : IHighlightingDefinition;

/// <summary>The named definitions and the file extensions that select them.</summary>
public sealed class HighlightingManager
{
    private readonly object _lock = new();
    private readonly List<IHighlightingDefinition> _definitions = new();
    private readonly Dictionary<string, IHighlightingDefinition> _byName = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IHighlightingDefinition> _byExtension = new(StringComparer.OrdinalIgnoreCase);

    public static HighlightingManager Instance { get; } = new();

    private HighlightingManager()
    {
        foreach (var (name, extensions) in new[]
        {
            ("C#", ".cs"), ("JavaScript", ".js .mjs .cjs"), ("HTML", ".htm .html"), ("ASP/XHTML", ".asp .aspx .asax .asmx .ascx .master .xhtml"),
            ("CSS", ".css"), ("C++", ".c .h .cc .cpp .cxx .hpp .hxx"), ("Java", ".java"), ("Patch", ".patch .diff"),
            ("PowerShell", ".ps1 .psm1 .psd1"), ("PHP", ".php"), ("Python", ".py .pyw"), ("TeX", ".tex"), ("TSQL", ".sql"),
            ("VB", ".vb"), ("XML", ".xml .xsl .xslt .xsd .xaml .config .csproj .vbproj .props .targets .resx .nuspec .svg .xshd"),
            ("MarkDown", ".md .markdown"), ("Json", ".json .jsonc"),
        })
        {
            RegisterHighlighting(name, extensions.Split(' '), new HighlightingDefinition(name));
        }
    }

    public ReadOnlyCollection<IHighlightingDefinition> HighlightingDefinitions
    {
        get { lock (_lock) return _definitions.ToList().AsReadOnly(); }
    }

    /// <summary>Exact, case-sensitive name match; null when missing.</summary>
    public IHighlightingDefinition? GetDefinition(string name)
    {
        lock (_lock) return _byName.GetValueOrDefault(name);
    }

    /// <summary>Extension with its leading dot, case-insensitive; null when missing.</summary>
    public IHighlightingDefinition? GetDefinitionByExtension(string extension)
    {
        lock (_lock) return _byExtension.GetValueOrDefault(extension);
    }

    public void RegisterHighlighting(string name, string[] extensions, IHighlightingDefinition highlighting)
    {
        ArgumentNullException.ThrowIfNull(highlighting);
        lock (_lock)
        {
            _definitions.Add(highlighting);
            _byName[name] = highlighting;
            foreach (var extension in extensions ?? []) _byExtension[extension] = highlighting;
        }
    }
}

public class DocumentHighlighter(TextDocument document, IHighlightingDefinition definition)
{
    public TextDocument Document => document;
    public IHighlightingDefinition Definition => definition;
}

public class HtmlOptions
{
    public int TabSize { get; set; } = 4;
}

public static class HtmlClipboard
{
    /// <summary>The segment's text, HTML-encoded, one line per &lt;br&gt;, spaces as &amp;nbsp; and tabs as
    /// <see cref="HtmlOptions.TabSize"/> of them. The stand-in colours nothing, so it writes no spans.</summary>
    public static string CreateHtmlFragment(TextDocument document, DocumentHighlighter highlighter, TextSegment segment, HtmlOptions options)
    {
        var html = new StringBuilder();
        var tab = string.Concat(Enumerable.Repeat("&nbsp;", options.TabSize));
        for (var line = document.GetLineByOffset(segment.StartOffset); ; line = document.GetLineByNumber(line.LineNumber + 1))
        {
            int start = Math.Max(line.Offset, segment.StartOffset), end = Math.Min(line.EndOffset, segment.EndOffset);
            html.Append(WebUtility.HtmlEncode(document.GetText(start, Math.Max(0, end - start))).Replace(" ", "&nbsp;").Replace("\t", tab));
            if (line.LineNumber == document.LineCount || document.GetLineByNumber(line.LineNumber + 1).Offset > segment.EndOffset) break;
            html.Append("<br>").Append(Environment.NewLine);
        }
        return html.ToString();
    }
}
