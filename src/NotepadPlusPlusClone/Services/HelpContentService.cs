/*
 * Loads a help table of contents and every topic's markdown once, during construction, from either
 * embedded assembly resources or a directory on disk, then answers topic, markdown and search
 * requests from memory. The constructor chooses the source from whether a root path was given.
 * LoadTopics reads and validates Toc.json, then LoadMarkdownByTopic reads each topic's file, so
 * later calls touch only cached data. Both sources go through ReadRequiredHelpText, which maps a
 * relative file name either to a manifest resource name or to a disk path that must stay under the
 * root. Any missing, malformed or duplicate TOC entry throws before the constructor returns.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Loads and searches help topics from embedded help markdown resources.
/// </summary>
public sealed class HelpContentService : IHelpContentService
{
    /// <summary>
    /// Embedded help is read from the assembly that defines this class.
    /// </summary>
    private static readonly Assembly HelpResourceAssembly = typeof(HelpContentService).Assembly;
    private const string TocFileName = "Toc.json";
    /// <summary>
    /// Prefix for manifest resource names: a file name "guides/tabs.md" resolves to
    /// "NotepadPlusPlusClone.Resources.Help.guides.tabs.md".
    /// </summary>
    private const string EmbeddedHelpResourceRoot = "NotepadPlusPlusClone.Resources.Help";
    /// <summary>
    /// Null whenever embedded resources are used; only the file-system branch reads it.
    /// </summary>
    private readonly string? _helpRootPath;
    private readonly bool _loadFromEmbeddedResources;
    private readonly IReadOnlyList<HelpTopic> _topics;
    private readonly Dictionary<string, HelpTopic> _topicById;
    /// <summary>
    /// Keyed case-insensitively, so GetTopicMarkdown("Intro") finds a topic declared as "intro".
    /// </summary>
    private readonly Dictionary<string, string> _markdownById;

    /// <summary>
    /// A null, empty or whitespace path selects embedded resources; any other path must name an
    /// existing directory or construction fails.
    /// </summary>
    public HelpContentService(string? helpRootPath = null)
    {
        _loadFromEmbeddedResources = string.IsNullOrWhiteSpace(helpRootPath);
        _helpRootPath = _loadFromEmbeddedResources ? null : helpRootPath;
        if (!_loadFromEmbeddedResources && !Directory.Exists(_helpRootPath))
        {
            throw new DirectoryNotFoundException($"Help content directory not found: '{_helpRootPath}'.");
        }

        // Topics must load first, because both dictionaries below are built by iterating _topics.
        _topics = LoadTopics();
        // ToDictionary would throw on a case-insensitive duplicate ID, but ValidateTocEntry has
        // already rejected those with a clearer message.
        _topicById = _topics.ToDictionary(topic => topic.Id, StringComparer.OrdinalIgnoreCase);
        _markdownById = LoadMarkdownByTopic();
    }

    /// <summary>
    /// The cached list is already sorted by Order, then Title.
    /// </summary>
    public IReadOnlyList<HelpTopic> GetTopics()
    {
        return _topics;
    }

    public string GetTopicMarkdown(string topicId)
    {
        if (string.IsNullOrWhiteSpace(topicId))
        {
            throw new ArgumentException("Topic ID must be provided.", nameof(topicId));
        }

        if (!_markdownById.TryGetValue(topicId, out var markdown))
        {
            throw new KeyNotFoundException($"Unknown help topic ID: '{topicId}'.");
        }

        return markdown;
    }

    /// <summary>
    /// Splits the query on spaces into distinct lowercase terms. For each term a topic gains 10 if
    /// the title contains it, 4 for the category, 6 if any keyword contains it and 1 for the body,
    /// so "tab" found in a title and body scores 11. Topics scoring zero are dropped, and ties fall
    /// back to Order, then Title. A null or blank query returns every topic unfiltered.
    /// </summary>
    public IReadOnlyList<HelpTopic> SearchTopics(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return _topics;
        }

        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(term => term.ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Falls back to the full list, matching the blank-query behavior.
        if (terms.Count == 0)
        {
            return _topics;
        }

        var matches = new List<(HelpTopic topic, int score)>();
        foreach (var topic in _topics)
        {
            // This lookup cannot miss: LoadMarkdownByTopic stored an entry for each topic or threw
            // during construction.
            var markdown = _markdownById[topic.Id];
            var title = topic.Title.ToLowerInvariant();
            var category = topic.Category.ToLowerInvariant();
            // Lowercasing both sides and then comparing ordinally makes every match
            // case-insensitive; the text is re-lowercased on each search.
            var keywords = topic.Keywords.Select(keyword => keyword.ToLowerInvariant()).ToList();
            var body = markdown.ToLowerInvariant();

            var score = 0;
            foreach (var term in terms)
            {
                if (title.Contains(term, StringComparison.Ordinal))
                {
                    score += 10;
                }

                if (category.Contains(term, StringComparison.Ordinal))
                {
                    score += 4;
                }

                if (keywords.Any(keyword => keyword.Contains(term, StringComparison.Ordinal)))
                {
                    score += 6;
                }

                if (body.Contains(term, StringComparison.Ordinal))
                {
                    score += 1;
                }
            }

            if (score <= 0)
            {
                continue;
            }

            matches.Add((topic, score));
        }

        return matches
            .OrderByDescending(entry => entry.score)
            .ThenBy(entry => entry.topic.Order)
            .ThenBy(entry => entry.topic.Title, StringComparer.OrdinalIgnoreCase)
            .Select(entry => entry.topic)
            .ToList();
    }

    /// <summary>
    /// The topic ID passed for Toc.json only labels error messages. Property names deserialize
    /// case-insensitively, a null or empty array throws, and each entry is validated before
    /// conversion, so one bad entry fails the whole load.
    /// </summary>
    private IReadOnlyList<HelpTopic> LoadTopics()
    {
        var tocJson = ReadRequiredHelpText(TocFileName, topicId: "table-of-contents");
        var jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        var entries = JsonSerializer.Deserialize<TocTopicEntry[]>(tocJson, jsonOptions);
        if (entries is null || entries.Length == 0)
        {
            throw new InvalidOperationException("Help TOC is empty.");
        }

        var idSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var loaded = new List<HelpTopic>();
        foreach (var entry in entries)
        {
            // Validation also checks that the topic's file exists, so a dangling TOC reference
            // fails here rather than during markdown loading.
            ValidateTocEntry(entry, idSet);
            loaded.Add(new HelpTopic
            {
                Id = entry.Id,
                Title = entry.Title,
                Category = entry.Category,
                FileName = entry.FileName,
                Order = entry.Order,
                Keywords = entry.Keywords
            });
        }

        return loaded.OrderBy(topic => topic.Order).ThenBy(topic => topic.Title, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Rejects blank ID, title, category or file name, a negative Order, null keywords, and an ID
    /// already seen in this TOC.
    /// </summary>
    private void ValidateTocEntry(TocTopicEntry entry, HashSet<string> idSet)
    {
        if (string.IsNullOrWhiteSpace(entry.Id))
        {
            throw new InvalidOperationException("Help TOC contains an entry with a missing ID.");
        }

        if (string.IsNullOrWhiteSpace(entry.Title))
        {
            throw new InvalidOperationException($"Help TOC entry '{entry.Id}' is missing a title.");
        }

        if (string.IsNullOrWhiteSpace(entry.Category))
        {
            throw new InvalidOperationException($"Help TOC entry '{entry.Id}' is missing a category.");
        }

        if (string.IsNullOrWhiteSpace(entry.FileName))
        {
            throw new InvalidOperationException($"Help TOC entry '{entry.Id}' is missing a file name.");
        }

        // Equal Order values are allowed; Title then decides the sort order.
        if (entry.Order < 0)
        {
            throw new InvalidOperationException($"Help TOC entry '{entry.Id}' has a negative order.");
        }

        // An explicit "keywords": null in the JSON lands here; an absent property keeps the empty
        // default list and passes.
        if (entry.Keywords is null)
        {
            throw new InvalidOperationException($"Help TOC entry '{entry.Id}' must define keywords.");
        }

        // The set compares case-insensitively, so "Intro" and "intro" count as the same ID.
        if (!idSet.Add(entry.Id))
        {
            throw new InvalidOperationException($"Duplicate help topic ID found: '{entry.Id}'.");
        }

        EnsureHelpFileExists(entry.FileName, entry.Id);
    }

    /// <summary>
    /// GetFullPath collapses ".." segments before the prefix check, and the root gains a trailing
    /// separator so that a sibling such as "/help-extra/x.md" does not pass as lying under "/help".
    /// The comparison ignores case.
    /// </summary>
    private string ResolveSafeHelpPath(string fileName, string topicId)
    {
        if (_helpRootPath is null)
        {
            throw new InvalidOperationException("File-system help root is not configured.");
        }

        // If fileName is rooted, Path.Combine returns it unchanged; the prefix check below then
        // rejects it unless it still lies under the root.
        var path = Path.GetFullPath(Path.Combine(_helpRootPath, fileName));
        var rootPath = Path.GetFullPath(_helpRootPath);
        if (!rootPath.EndsWith(Path.DirectorySeparatorChar))
        {
            rootPath += Path.DirectorySeparatorChar;
        }

        if (!path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Help topic '{topicId}' references file '{fileName}' which resolves outside the help directory.");
        }

        return path;
    }

    /// <summary>
    /// Example: "guides\tabs.md" normalizes to "guides/tabs.md", then slashes become dots after the
    /// resource prefix.
    /// </summary>
    private static string ResolveEmbeddedHelpResourceName(string fileName, string topicId)
    {
        var normalized = NormalizeEmbeddedHelpFileName(fileName, topicId);
        return $"{EmbeddedHelpResourceRoot}.{normalized.Replace('/', '.')}";
    }

    /// <summary>
    /// Backslashes become forward slashes first, so both separators are checked alike. Any empty,
    /// "." or ".." segment is rejected, which rules out "a//b.md", "./a.md" and "../x.md".
    /// </summary>
    private static string NormalizeEmbeddedHelpFileName(string fileName, string topicId)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new InvalidOperationException($"Help topic '{topicId}' references an empty file name.");
        }

        if (Path.IsPathRooted(fileName))
        {
            throw new InvalidOperationException($"Help topic '{topicId}' references rooted file path '{fileName}'.");
        }

        var normalized = fileName.Replace('\\', '/');
        if (normalized
            .Split('/', StringSplitOptions.None)
            .Any(segment => segment.Length == 0 || segment == "." || segment == ".."))
        {
            throw new InvalidOperationException($"Help topic '{topicId}' references invalid file path '{fileName}'.");
        }

        return normalized;
    }

    /// <summary>
    /// Only checks presence: resource metadata for embedded help, or the resolved path on disk.
    /// </summary>
    private void EnsureHelpFileExists(string fileName, string topicId)
    {
        if (_loadFromEmbeddedResources)
        {
            var resourceName = ResolveEmbeddedHelpResourceName(fileName, topicId);
            var info = HelpResourceAssembly.GetManifestResourceInfo(resourceName);
            if (info is null)
            {
                throw new FileNotFoundException($"Embedded help resource not found for topic '{topicId}': '{resourceName}'.", resourceName);
            }

            return;
        }

        var fullPath = ResolveSafeHelpPath(fileName, topicId);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"Help topic markdown file not found for topic '{topicId}': '{fullPath}'.", fullPath);
        }
    }

    /// <summary>
    /// Reads one help file as text from whichever source the constructor selected, throwing
    /// FileNotFoundException when it is absent.
    /// </summary>
    private string ReadRequiredHelpText(string fileName, string topicId)
    {
        if (_loadFromEmbeddedResources)
        {
            var resourceName = ResolveEmbeddedHelpResourceName(fileName, topicId);
            var stream = HelpResourceAssembly.GetManifestResourceStream(resourceName);
            if (stream is null)
            {
                throw new FileNotFoundException($"Embedded help resource not found for topic '{topicId}': '{resourceName}'.", resourceName);
            }

            // The reader detects a byte-order mark and otherwise decodes as UTF-8; disposing it
            // also closes the resource stream.
            using var reader = new StreamReader(stream, Encoding.UTF8, true);
            return reader.ReadToEnd();
        }

        var fullPath = ResolveSafeHelpPath(fileName, topicId);
        if (!File.Exists(fullPath))
        {
            // Toc.json gets its own message because it has no real topic ID to report.
            throw new FileNotFoundException(
                string.Equals(fileName, TocFileName, StringComparison.OrdinalIgnoreCase)
                    ? $"Help TOC file not found: '{fullPath}'."
                    : $"Help topic markdown file not found for topic '{topicId}': '{fullPath}'.",
                fullPath);
        }

        return File.ReadAllText(fullPath, Encoding.UTF8);
    }

    /// <summary>
    /// Each file is read in full here, after ValidateTocEntry already confirmed it exists.
    /// </summary>
    private Dictionary<string, string> LoadMarkdownByTopic()
    {
        var markdown = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var topic in _topics)
        {
            markdown[topic.Id] = ReadRequiredHelpText(topic.FileName, topic.Id);
        }

        return markdown;
    }

    /// <summary>
    /// Matches the shape of Toc.json entries; the initializers supply values for properties missing
    /// from the JSON.
    /// </summary>
    private sealed class TocTopicEntry
    {
        public string Id { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public int Order { get; set; }

        public List<string> Keywords { get; set; } = new();
    }
}
