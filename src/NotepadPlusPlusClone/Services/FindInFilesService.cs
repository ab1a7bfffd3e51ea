/*
 * Finds, and optionally replaces, a literal string or regex, either in caller-supplied
 * open-document texts or in files under a directory. The public methods validate the options and
 * pick a worker by scope. Each worker runs on Task.Run and walks its items in order, checking the
 * token and reporting progress between items. Directory work reads files through a private
 * FileService, so encoding detection matches normal opening, and replace writes changed files back
 * with the encoding and BOM found on read. Open-document replace touches no files; it returns the
 * new texts instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NotepadPlusPlusClone.Models;

namespace NotepadPlusPlusClone.Services
{
    /// <summary>
    /// Production service for Find in Files functionality.
    /// Handles both open-document and directory scanning with async support.
    /// </summary>
    public sealed class FindInFilesService : IFindInFilesService
    {
        private readonly IAppLogger _logger;
        /// <summary>
        /// A concrete FileService built around the given detector, used both to read files and to
        /// write replaced content.
        /// </summary>
        private readonly FileService _fileService;
        /// <summary>
        /// Limits every regex match and replace run; a timeout throws RegexMatchTimeoutException,
        /// which the I/O catch blocks below do not handle.
        /// </summary>
        private static readonly TimeSpan REGEX_TIMEOUT = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Lower than FileService's 1 GB limit. ReadFileContentWithEncoding checks it first, so
        /// larger files are logged and skipped.
        /// </summary>
        private const long MAX_SCAN_FILE_SIZE_BYTES = 268435456L; // 256MB

        /// <summary>Parameterless constructor delegates to the full constructor.</summary>
        public FindInFilesService() : this(new AppLogger(), new EncodingDetectionService()) { }

        public FindInFilesService(IAppLogger logger, IEncodingDetectionService encodingDetection)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _fileService = new FileService(encodingDetection ?? throw new ArgumentNullException(nameof(encodingDetection)));
        }

        /// <summary>
        /// Null options or empty SearchText throw before any work. Any scope other than
        /// OpenDocuments is treated as a directory search.
        /// </summary>
        public async Task<IReadOnlyList<FindInFilesMatch>> SearchAsync(
            FindInFilesSearchOptions options,
            IProgress<FindInFilesProgressInfo>? progress,
            CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentException.ThrowIfNullOrEmpty(options.SearchText);

            if (options.Scope == FindInFilesScope.OpenDocuments)
            {
                return await SearchOpenDocumentsAsync(options, progress, ct).ConfigureAwait(false);
            }

            return await SearchDirectoryAsync(options, progress, ct).ConfigureAwait(false);
        }

        public async Task<FindInFilesReplaceResult> ReplaceAllAsync(
            FindInFilesSearchOptions options,
            string replaceText,
            IProgress<FindInFilesProgressInfo>? progress,
            CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(options);
            ArgumentException.ThrowIfNullOrEmpty(options.SearchText);
            ArgumentNullException.ThrowIfNull(replaceText);

            if (options.Scope == FindInFilesScope.OpenDocuments)
            {
                return await ReplaceOpenDocumentsAsync(options, replaceText, progress, ct).ConfigureAwait(false);
            }

            return await ReplaceDirectoryAsync(options, replaceText, progress, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Documents without a file path are labelled by tab id. Cancellation stops between
        /// documents and then throws OperationCanceledException, so partial results are discarded.
        /// </summary>
        private Task<IReadOnlyList<FindInFilesMatch>> SearchOpenDocumentsAsync(
            FindInFilesSearchOptions options,
            IProgress<FindInFilesProgressInfo>? progress,
            CancellationToken ct)
        {
            return Task.Run<IReadOnlyList<FindInFilesMatch>>(() =>
            {
                var results = new List<FindInFilesMatch>();
                var openDocs = options.OpenDocuments ?? Array.Empty<(string, string?, string)>();

                // The first report, with zero processed, tells the listener the total before any
                // document is searched.
                ReportProgress(progress, string.Empty, 0, openDocs.Count, 0);

                var i = 0;
                foreach (var (tabId, filePath, text) in openDocs)
                {
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    var displayPath = filePath ?? tabId;
                    SearchTextContent(text, displayPath, isOpenDocument: true, options, results);
                    i++;
                    ReportProgress(progress, tabId, i, openDocs.Count, results.Count);
                }

                ct.ThrowIfCancellationRequested();
                return results;
            });
        }

        /// <summary>
        /// Works in memory only. DocumentReplacements maps the file path, or the tab id when there
        /// is none, to the new text, and FilesModified counts those entries.
        /// </summary>
        private Task<FindInFilesReplaceResult> ReplaceOpenDocumentsAsync(
            FindInFilesSearchOptions options,
            string replaceText,
            IProgress<FindInFilesProgressInfo>? progress,
            CancellationToken ct)
        {
            return Task.Run(() =>
            {
                var modifiedDocuments = new Dictionary<string, string>();
                var totalReplacements = 0;
                var openDocs = options.OpenDocuments ?? Array.Empty<(string, string?, string)>();

                ReportProgress(progress, string.Empty, 0, openDocs.Count, 0);

                var i = 0;
                foreach (var (tabId, filePath, text) in openDocs)
                {
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    var displayPath = filePath ?? tabId;
                    var (replacedContent, count) = ReplaceInText(text, options, replaceText);
                    if (count > 0)
                    {
                        // Documents with no match are left out, so callers only get texts that
                        // changed.
                        modifiedDocuments[displayPath] = replacedContent;
                        totalReplacements += count;
                    }

                    i++;
                    ReportProgress(progress, tabId, i, openDocs.Count, totalReplacements);
                }

                ct.ThrowIfCancellationRequested();
                return new FindInFilesReplaceResult
                {
                    TotalReplacements = totalReplacements,
                    FilesModified = modifiedDocuments.Count,
                    DocumentReplacements = modifiedDocuments
                };
            });
        }

        /// <summary>
        /// The result list is filled inside Task.Run and returned only after the await. On
        /// cancellation the lambda returns early and the check after the await throws. A file that
        /// fails with an I/O or access error, including one too large, is logged and skipped but
        /// still counted as processed.
        /// </summary>
        private async Task<IReadOnlyList<FindInFilesMatch>> SearchDirectoryAsync(
            FindInFilesSearchOptions options,
            IProgress<FindInFilesProgressInfo>? progress,
            CancellationToken ct)
        {
            ArgumentException.ThrowIfNullOrEmpty(options.SearchDirectory);

            var results = new List<FindInFilesMatch>();

            await Task.Run(() =>
            {
                // ToList enumerates the whole tree before the first report, so TotalItems is
                // known; the enumeration runs off the calling thread.
                var files = EnumerateFiles(options).ToList();
                ReportProgress(progress, string.Empty, 0, files.Count, 0);

                var processed = 0;
                foreach (var filePath in files)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        var (content, _, _) = ReadFileContentWithEncoding(filePath);
                        SearchTextContent(content, filePath, isOpenDocument: false, options, results);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        _logger.LogWarning($"Skipped file during search (I/O error): '{filePath}' — {ex.Message}");
                    }

                    processed++;
                    ReportProgress(progress, filePath, processed, files.Count, results.Count);
                }
            }).ConfigureAwait(false);

            ct.ThrowIfCancellationRequested();
            return results;
        }

        /// <summary>
        /// Each file with at least one replacement is written to disk at once. Cancellation only
        /// stops before the next file, so files already written stay changed while the throw after
        /// the await discards the totals.
        /// </summary>
        private async Task<FindInFilesReplaceResult> ReplaceDirectoryAsync(
            FindInFilesSearchOptions options,
            string replaceText,
            IProgress<FindInFilesProgressInfo>? progress,
            CancellationToken ct)
        {
            ArgumentException.ThrowIfNullOrEmpty(options.SearchDirectory);

            var totalReplacements = 0;
            var filesModified = 0;

            await Task.Run(() =>
            {
                var files = EnumerateFiles(options).ToList();
                ReportProgress(progress, string.Empty, 0, files.Count, 0);

                var processed = 0;
                foreach (var filePath in files)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        var (content, encoding, hasBom) = ReadFileContentWithEncoding(filePath);
                        var (replacedContent, replacementCount) = ReplaceInText(content, options, replaceText);

                        if (replacementCount > 0)
                        {
                            // Reusing the encoding and BOM from the read keeps the file's format;
                            // a file read through the ANSI fallback is written back as ANSI.
                            _fileService.WriteFile(filePath, replacedContent, encoding, hasBom);
                            totalReplacements += replacementCount;
                            filesModified++;
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        _logger.LogWarning($"Skipped file during replace (I/O error): '{filePath}' — {ex.Message}");
                    }

                    processed++;
                    ReportProgress(progress, filePath, processed, files.Count, totalReplacements);
                }
            }).ConfigureAwait(false);

            ct.ThrowIfCancellationRequested();

            return new FindInFilesReplaceResult
            {
                TotalReplacements = totalReplacements,
                FilesModified = filesModified
            };
        }

        /// <summary>
        /// Does nothing when progress is null. matchCount is the running match count for search and
        /// the running replacement total for replace.
        /// </summary>
        private static void ReportProgress(IProgress<FindInFilesProgressInfo>? progress, string currentItem, int processedItems, int totalItems, int matchCount)
        {
            progress?.Report(new FindInFilesProgressInfo
            {
                CurrentItem = currentItem,
                ProcessedItems = processedItems,
                TotalItems = totalItems,
                MatchCount = matchCount
            });
        }

        /// <summary>
        /// Splitting on '\n' and trimming a trailing '\r' gives the same line text for LF and CRLF
        /// files; lone '\r' endings are not split. Line and column are 1-based, and the column is
        /// measured before LineText is trimmed for display. Example: "  foo" searched for "foo"
        /// gives column 3 and LineText "foo".
        /// </summary>
        private static void SearchTextContent(string content, string filePath, bool isOpenDocument, FindInFilesSearchOptions options, List<FindInFilesMatch> results)
        {
            var lines = content.Split('\n');
            for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                var lineText = lines[lineIndex].TrimEnd('\r');
                var matches = FindMatchesInLine(lineText, options);

                foreach (var (matchIndex, matchLength) in matches)
                {
                    results.Add(new FindInFilesMatch
                    {
                        FilePath = filePath,
                        LineNumber = lineIndex + 1,
                        ColumnNumber = matchIndex + 1,
                        LineText = lineText.Trim(),
                        MatchLength = matchLength,
                        IsOpenDocument = isOpenDocument
                    });
                }
            }
        }

        /// <summary>
        /// The Regex is built again for every line, so an invalid pattern throws ArgumentException
        /// out of the search. Whole word wraps the pattern in a group so alternation stays inside
        /// the boundaries: "a|b" becomes \b(?:a|b)\b.
        /// </summary>
        private static List<(int startIndex, int length)> FindMatchesInLine(string line, FindInFilesSearchOptions options)
        {
            var matches = new List<(int, int)>();

            if (options.UseRegex)
            {
                var regexOptions = RegexOptions.None;
                if (!options.MatchCase)
                {
                    regexOptions |= RegexOptions.IgnoreCase;
                }

                var pattern = options.WholeWord ? $@"\b(?:{options.SearchText})\b" : options.SearchText;
                var regex = new Regex(pattern, regexOptions, REGEX_TIMEOUT);
                foreach (Match match in regex.Matches(line))
                {
                    matches.Add((match.Index, match.Length));
                }
                return matches;
            }

            // The literal scan is left to right and non-overlapping: it resumes after the whole
            // hit even when whole word rejects it. Example: "aaaa" searched for "aa" gives columns
            // 1 and 3.
            var comparison = options.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var index = 0;
            while (index < line.Length)
            {
                var foundIndex = line.IndexOf(options.SearchText, index, comparison);
                if (foundIndex < 0)
                {
                    break;
                }

                if (!options.WholeWord || IsWholeWord(line, foundIndex, options.SearchText.Length))
                {
                    matches.Add((foundIndex, options.SearchText.Length));
                }

                index = foundIndex + Math.Max(1, options.SearchText.Length);
            }

            return matches;
        }

        /// <summary>
        /// Word edges are judged by char.IsLetterOrDigit, so an underscore counts as a boundary
        /// here, unlike regex \b. Example: whole word "foo" matches inside "foo_bar" in literal
        /// mode but not in regex mode.
        /// </summary>
        private static bool IsWholeWord(string text, int index, int length)
        {
            if (index > 0 && char.IsLetterOrDigit(text[index - 1]))
            {
                return false;
            }

            var endIndex = index + length;
            if (endIndex < text.Length && char.IsLetterOrDigit(text[endIndex]))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the original string and 0 when nothing matched, which lets the directory path
        /// skip writing the file.
        /// </summary>
        private static (string content, int replacements) ReplaceInText(string content, FindInFilesSearchOptions options, string replaceText)
        {
            if (options.UseRegex)
            {
                var regexOptions = RegexOptions.None;
                if (!options.MatchCase)
                {
                    regexOptions |= RegexOptions.IgnoreCase;
                }

                var pattern = options.WholeWord ? $@"\b(?:{options.SearchText})\b" : options.SearchText;
                var regex = new Regex(pattern, regexOptions, REGEX_TIMEOUT);
                // Line by line, as search matches, so replace takes the occurrences that search reported.
                var lines = content.Split('\n');
                var count = 0;
                for (var i = 0; i < lines.Length; i++)
                {
                    // The '\r' is stripped before matching and then put back through the slice,
                    // which is "\r" or empty. Joining on '\n' restores the original line endings.
                    // Regex.Replace treats replaceText as a substitution pattern, so "$1" inserts
                    // group 1.
                    var lineText = lines[i].TrimEnd('\r');
                    count += regex.Matches(lineText).Count;
                    lines[i] = regex.Replace(lineText, replaceText) + lines[i][lineText.Length..];
                }
                return count > 0 ? (string.Join('\n', lines), count) : (content, 0);
            }

            // Plain text replacement must match the same occurrences reported by search.
            var comparison = options.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // Start indexes are collected first, so each match is found in the unchanged text.
            var matchIndexes = new List<int>();
            var index = 0;

            while (index < content.Length)
            {
                var foundIndex = content.IndexOf(options.SearchText, index, comparison);
                if (foundIndex < 0)
                {
                    break;
                }

                if (!options.WholeWord || IsWholeWord(content, foundIndex, options.SearchText.Length))
                {
                    matchIndexes.Add(foundIndex);
                }

                index = foundIndex + Math.Max(1, options.SearchText.Length);
            }

            if (matchIndexes.Count == 0)
            {
                return (content, 0);
            }

            var replacedContent = new StringBuilder(content);
            // Editing from the last match backwards keeps earlier indexes valid as lengths change.
            // Example: "a-a" with "a" replaced by "bbb" has indexes 0 and 2; replacing at 2 and
            // then at 0 gives "bbb-bbb".
            for (var i = matchIndexes.Count - 1; i >= 0; i--)
            {
                replacedContent.Remove(matchIndexes[i], options.SearchText.Length);
                replacedContent.Insert(matchIndexes[i], replaceText);
            }

            return (replacedContent.ToString(), matchIndexes.Count);
        }

        /// <summary>
        /// The size limit and a missing file (FileNotFoundException from FileInfo.Length) both
        /// surface as IOException, which the callers log and skip.
        /// </summary>
        private (string content, Encoding encoding, bool hasBom) ReadFileContentWithEncoding(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            if (fileInfo.Length > MAX_SCAN_FILE_SIZE_BYTES)
            {
                throw new IOException(
                    $"File is too large for Find in Files ({fileInfo.Length / 1_048_576} MB). " +
                    $"Maximum supported size is {MAX_SCAN_FILE_SIZE_BYTES / 1_048_576} MB.");
            }

            // Reuse FileService's detector so search/replace reads match normal open/edit behavior.
            var (content, encoding, hasBom, _, _) = _fileService.ReadFile(filePath);
            return (content, encoding, hasBom);
        }

        /// <summary>
        /// A lazy iterator that enumerates once per ';'-separated pattern. A blank filter such as "
        /// ; " falls back to "*.*". Paths are de-duplicated case-insensitively, since "*.cs;*.*"
        /// would otherwise yield each .cs file twice. AttributesToSkip 0 also includes hidden and
        /// system files, and Win32 matching keeps the classic wildcard behaviour.
        /// </summary>
        private IEnumerable<string> EnumerateFiles(FindInFilesSearchOptions options)
        {
            var directory = options.SearchDirectory;
            var searchOption = options.IncludeSubDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var filterPatterns = (options.FileFilter ?? "*.*").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            if (filterPatterns.Length == 0)
            {
                filterPatterns = new[] { "*.*" };
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pattern in filterPatterns)
            {
                IEnumerable<string> enumeratedFiles;
                try
                {
                    // Skips subfolders that cannot be read, instead of failing the whole scan while enumerating.
                    enumeratedFiles = Directory.EnumerateFiles(directory, pattern, new EnumerationOptions
                    {
                        RecurseSubdirectories = searchOption == SearchOption.AllDirectories,
                        IgnoreInaccessible = true,
                        AttributesToSkip = 0,
                        MatchType = MatchType.Win32
                    });
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Only errors raised by the EnumerateFiles call are caught here; the scan logs
                    // them and moves on to the next pattern.
                    _logger.LogWarning($"Failed to enumerate files for pattern '{pattern}' in '{directory}': {ex.Message}");
                    continue;
                }

                foreach (var filePath in enumeratedFiles)
                {
                    if (seen.Add(filePath))
                    {
                        yield return filePath;
                    }
                }
            }
        }
    }
}
