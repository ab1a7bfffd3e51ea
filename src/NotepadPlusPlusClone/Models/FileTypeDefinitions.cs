namespace NotepadPlusPlusClone.Models;

/// <summary>
/// Canonical list of supported file extensions, grouped by category, each paired with its
/// descriptive type name.
/// </summary>
public static class FileTypeDefinitions
{
    /// <summary>
    /// Every supported file-extension group, in display order. Each tuple's <c>FilterLabel</c> is the
    /// category name; each extension carries its own descriptive type name.
    /// </summary>
    public static readonly IReadOnlyList<(string FilterLabel, (string Extension, string TypeName)[] Extensions)> Groups =
    [
        ("Text Files",       [(".txt", "Text File"), (".log", "Log File"), (".nfo", "NFO File")]),
        ("C / C++",          [(".c", "C Source"), (".cpp", "C++ Source"), (".h", "C/C++ Header"), (".hpp", "C++ Header"), (".cc", "C++ Source"), (".cxx", "C++ Source")]),
        ("C#",               [(".cs", "C# Source"), (".csx", "C# Script")]),
        ("Java",             [(".java", "Java Source")]),
        ("Python",           [(".py", "Python Script"), (".pyw", "Python GUI Script"), (".pyi", "Python Type Stub")]),
        ("JavaScript",       [(".js", "JavaScript"), (".mjs", "ES Module"), (".jsx", "JSX Source")]),
        ("TypeScript",       [(".ts", "TypeScript"), (".tsx", "TSX Source")]),
        ("Web",              [(".html", "HTML Document"), (".htm", "HTML Document"), (".css", "CSS Stylesheet")]),
        ("XML / XAML",       [(".xml", "XML Document"), (".xaml", "XAML Document"), (".xsl", "XSL Stylesheet"), (".xslt", "XSLT Stylesheet"), (".xshd", "Syntax Definition"), (".svg", "SVG Image")]),
        ("JSON",             [(".json", "JSON Document")]),
        ("SQL",              [(".sql", "SQL Script")]),
        ("Markdown",         [(".md", "Markdown Document"), (".markdown", "Markdown Document")]),
        ("PHP",              [(".php", "PHP Script")]),
        ("PowerShell",       [(".ps1", "PowerShell Script"), (".psm1", "PowerShell Module"), (".psd1", "PowerShell Data")]),
        ("Shell / Batch",    [(".sh", "Shell Script"), (".bash", "Bash Script"), (".bat", "Batch File"), (".cmd", "Command Script")]),
        ("Config / INI",     [(".ini", "INI File"), (".cfg", "Configuration"), (".conf", "Configuration"), (".config", ".NET Configuration"), (".properties", "Properties File")]),
        ("YAML",             [(".yml", "YAML Document"), (".yaml", "YAML Document")]),
        ("Data Files",       [(".csv", "CSV File"), (".tsv", "TSV File")]),
        ("Diff / Patch",     [(".diff", "Diff File"), (".patch", "Patch File")]),
    ];

    /// <summary>All supported file extensions (e.g. <c>.cs</c>) across every group, in display-filter order.</summary>
    public static IReadOnlyList<string> GetAllExtensions() =>
        Groups.SelectMany(g => g.Extensions.Select(e => e.Extension)).ToList();
}
