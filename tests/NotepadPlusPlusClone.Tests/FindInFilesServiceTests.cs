/*
 * Tests FindInFilesService in two scopes. One is a temporary folder searched with its subfolders
 * through a semicolon-separated file filter; the other is open documents given as (title, path,
 * text) tuples. SearchAsync returns one match per occurrence, with line, column and line text.
 * ReplaceAllAsync rewrites folder files in place and returns new text for open documents, keyed by
 * path or by title. Empty search text and bad regex patterns throw, and a missing folder finds
 * nothing.
 */
using System.Text;
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class FindInFilesServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("npp-fif-").FullName;
    private readonly FindInFilesService _service = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Every folder search here is whole-word and limited to .txt and .cs files, so c.md is never
    /// searched.
    /// </summary>
    private FindInFilesSearchOptions InFolder(string text, bool useRegex = false) => new()
    {
        SearchText = text,
        Scope = FindInFilesScope.Directory,
        SearchDirectory = _dir,
        FileFilter = "*.txt;*.cs",
        WholeWord = true,
        UseRegex = useRegex
    };

    [Fact]
    public async Task Folder_FindsAndReplacesWholeWords_KeepingEncoding()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "sub"));
        File.WriteAllText(Path.Combine(_dir, "a.txt"), "cat catalog\r\nCat", new UTF8Encoding(true));
        File.WriteAllText(Path.Combine(_dir, "sub", "b.cs"), "// cat");
        File.WriteAllText(Path.Combine(_dir, "c.md"), "cat");

        // Whole-word matching without case finds "cat" and "Cat" in a.txt and "cat" in sub/b.cs.
        // It skips "catalog" and c.md, giving 3.
        var matches = await _service.SearchAsync(InFolder("cat"), null, CancellationToken.None);
        Assert.Equal(3, matches.Count);
        Assert.Contains(matches, m => m.FilePath.EndsWith("a.txt") && m.LineNumber == 2 && m.ColumnNumber == 1 && m.LineText == "Cat");

        var result = await _service.ReplaceAllAsync(InFolder("cat"), "dog", null, CancellationToken.None);
        // Three replacements land in two files: two in a.txt and one in b.cs. a.txt keeps its BOM
        // and CRLF, and c.md is untouched.
        Assert.Equal(3, result.TotalReplacements);
        Assert.Equal(2, result.FilesModified);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(Path.Combine(_dir, "a.txt"))[..3]);
        Assert.Equal("dog catalog\r\ndog", File.ReadAllText(Path.Combine(_dir, "a.txt")));
        Assert.Equal("cat", File.ReadAllText(Path.Combine(_dir, "c.md")));
    }

    [Fact]
    public async Task OpenDocuments_ReplaceReturnsNewTextByPathOrTitle()
    {
        // As the main window hands them on: (title, file path or null when untitled, text).
        var options = new FindInFilesSearchOptions
        {
            SearchText = @"(\d+)",
            UseRegex = true,
            Scope = FindInFilesScope.OpenDocuments,
            OpenDocuments = [("new 1", null!, "a 1 b 22"), ("b.txt", "/docs/b.txt", "3"), ("c.txt", "/docs/c.txt", "none")]
        };

        var matches = await _service.SearchAsync(options, null, CancellationToken.None);
        Assert.Equal(3, matches.Count);
        Assert.All(matches, m => Assert.True(m.IsOpenDocument));

        // With $1 substitution, "a 1 b 22" gets two replacements and b.txt one. c.txt has no
        // digits and is absent from DocumentReplacements. The untitled document is keyed by its
        // title "new 1", the saved one by its path.
        var result = await _service.ReplaceAllAsync(options, "<$1>", null, CancellationToken.None);
        Assert.Equal(3, result.TotalReplacements);
        Assert.Equal(new Dictionary<string, string> { ["new 1"] = "a <1> b <22>", ["/docs/b.txt"] = "<3>" }, result.DocumentReplacements);

        // Replace takes the same per-line occurrences that search reports.
        var anchored = new FindInFilesSearchOptions { SearchText = @"^(\d+)$", UseRegex = true, Scope = FindInFilesScope.OpenDocuments, OpenDocuments = [("new 1", null!, "1 a\r\n22\r\n3")] };
        // ^ and $ apply per line, so in "1 a\r\n22\r\n3" only "22" and "3" match, and "1 a" fails
        // the $ anchor.
        Assert.Equal(2, (await _service.SearchAsync(anchored, null, CancellationToken.None)).Count);
        Assert.Equal("1 a\r\n<22>\r\n<3>", (await _service.ReplaceAllAsync(anchored, "<$1>", null, CancellationToken.None)).DocumentReplacements!["new 1"]);
    }

    [Fact]
    public async Task ErrorPaths_EmptyTextAndBadRegexThrow_MissingFolderFindsNothing()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => _service.SearchAsync(InFolder(""), null, CancellationToken.None));

        File.WriteAllText(Path.Combine(_dir, "a.txt"), "text");
        // ThrowsAnyAsync also accepts subclasses, since an unbalanced "(" pattern can surface as
        // RegexParseException, which derives from ArgumentException.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => _service.SearchAsync(InFolder("(", useRegex: true), null, CancellationToken.None));
        await Assert.ThrowsAnyAsync<ArgumentException>(() => _service.ReplaceAllAsync(InFolder("(", useRegex: true), "x", null, CancellationToken.None));

        // A folder that does not exist yields an empty result rather than an exception.
        var missing = new FindInFilesSearchOptions { SearchText = "x", Scope = FindInFilesScope.Directory, SearchDirectory = Path.Combine(_dir, "missing") };
        Assert.Empty(await _service.SearchAsync(missing, null, CancellationToken.None));
    }
}
