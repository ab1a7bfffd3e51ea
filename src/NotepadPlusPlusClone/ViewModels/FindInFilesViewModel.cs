/*
 * Runs a Find in Files search or replace-all through the injected service and exposes the results,
 * status and progress for a dialog to bind to. Each run reads a snapshot of the bound options
 * through BuildSearchOptions. While the service works, its progress reports drive the progress
 * properties. Afterwards the flat Results list is filled and regrouped per file into
 * GroupedResults. The host wires the delegate properties to supply open documents, apply replaced
 * text, navigate to a match and close the dialog. Search and replace share one cancellation
 * source, so starting either one cancels whatever run is still going.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NotepadPlusPlusClone.Helpers;
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.ViewModels;

public partial class FindInFilesViewModel : ObservableObject
{
    /// <summary>
    /// The logger is built here rather than passed in like the two services, so the constructor
    /// cannot replace it.
    /// </summary>
    private readonly IAppLogger _logger = new AppLogger();
    private readonly IFindInFilesService _findInFilesService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Each search or replace swaps in a new source, and a finishing run compares its own token
    /// with the current one to learn whether a newer run has taken over.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _replaceText = "";
    [ObservableProperty] private FindInFilesScope _scope;
    [ObservableProperty] private string _searchDirectory = "";
    [ObservableProperty] private string _fileFilter = "*.*";
    [ObservableProperty] private bool _includeSubDirectories = true;
    [ObservableProperty] private bool _matchCase;
    [ObservableProperty] private bool _wholeWord;
    [ObservableProperty] private bool _useRegex;
    [ObservableProperty] private bool _isReplaceMode;
    [ObservableProperty] private bool _isSearching;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string _progressSummaryText = "";
    [ObservableProperty] private double _progressValue;
    /// <summary>
    /// Kept at 1 rather than 0 whenever the total is unknown, the same as ResetProgressState and
    /// UpdateProgressState do.
    /// </summary>
    [ObservableProperty] private double _progressMaximum = 1;
    [ObservableProperty] private bool _isProgressIndeterminate = true;
    [ObservableProperty] private bool _isResultsPanelVisible;

    /// <summary>
    /// Picks the wording of the progress summary ("replacement(s)" or "hit(s)"). Only
    /// ReplaceAllAsync sets it; a new search and the finally block of the latest run clear it.
    /// </summary>
    private bool _isReplaceOperationInProgress;

    public ObservableRangeCollection<FindInFilesMatch> Results { get; } = new();
    /// <summary>
    /// Always rebuilt from Results by BuildGroupedResults, so every path that clears one list
    /// clears the other too.
    /// </summary>
    public ObservableRangeCollection<FindInFilesFileGroup> GroupedResults { get; } = new();
    public IReadOnlyList<FindInFilesScope> AvailableScopes { get; } = new[]
        { FindInFilesScope.OpenDocuments, FindInFilesScope.Directory };

    public Action<FindInFilesMatch>? NavigateToResult { get; set; }
    /// <summary>
    /// Called only when the options are built for OpenDocuments scope, so the documents are read
    /// once, at the start of each run; a null return is passed on as-is.
    /// </summary>
    public Func<IReadOnlyList<(string FilePath, string Content, string HeaderPath)>?>? GetOpenDocuments { get; set; }
    /// <summary>
    /// Receives the key and value of each entry in the service's DocumentReplacements.
    /// </summary>
    public Action<string, string>? ApplyOpenDocumentReplace { get; set; }
    public Action? RequestClose { get; set; }

    public bool IsDirectoryScope => Scope == FindInFilesScope.Directory;

    public FindInFilesViewModel(IFindInFilesService findInFilesService, IDialogService dialogService)
    {
        _findInFilesService = findInFilesService ?? throw new ArgumentNullException(nameof(findInFilesService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // IsNullOrEmpty lets whitespace-only search text through, while the directory check below
        // uses IsNullOrWhiteSpace.
        if (string.IsNullOrEmpty(SearchText))
        {
            StatusText = "Enter search text.";
            return;
        }
        
        if (Scope == FindInFilesScope.Directory && string.IsNullOrWhiteSpace(SearchDirectory))
        {
            StatusText = "Select a search directory.";
            return;
        }

        IsSearching = true;
        StatusText = "";
        ResetProgressState();
        Results.Clear();
        GroupedResults.Clear();
        // A search clears the replace flag so its progress summaries say "hit(s)".
        _isReplaceOperationInProgress = false;

        // Cancels any earlier run before creating its replacement; that run's catch then sees a
        // different current token and exits without touching the status.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            var options = BuildSearchOptions();
            // Progress<T> captures the synchronization context at construction and calls
            // UpdateProgressState there, not on the service's worker threads.
            var progress = new Progress<FindInFilesProgressInfo>(UpdateProgressState);

            // ConfigureAwait(true) resumes on the captured context, so the collection and property
            // updates below run where the command was started.
            var matches = await _findInFilesService.SearchAsync(options, progress, token).ConfigureAwait(true);

            Results.ReplaceAll(matches);
            BuildGroupedResults();
            // Counted case-insensitively to match the grouping; matches in "A.txt" and "a.txt"
            // count as one file.
            var fileCount = matches.Select(m => m.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            StatusText = matches.Count == 0 ? "No matches found." : $"{matches.Count} match(es) in {fileCount} file(s).";
            IsResultsPanelVisible = matches.Count > 0;
        }
        catch (OperationCanceledException) when (_cts?.Token != token)
        {
            // Superseded by a newer search or replace, which now owns the status.
        }
        catch (OperationCanceledException)
        {
            StatusText = "Search cancelled.";
            // Log cancellation
            _logger.LogInformation("Find in Files search cancelled by user.");
        }
        catch (RegexMatchTimeoutException ex)
        {
            StatusText = "Search timed out — the regex pattern may be too complex.";
            // Log timeouts
            _logger.LogWarning("Find in Files search timed out (regex: '" + SearchText + "'): " + ex.Message);
        }
        catch (ArgumentException ex) when (UseRegex)
        {
            StatusText = "Invalid regex: " + ex.Message;
            // Log invalid regex
            _logger.LogWarning("Find in Files invalid regex pattern '" + SearchText + "': " + ex.Message);
        }
        catch (Exception ex)
        {
            StatusText = "Search failed: " + ex.Message;
            // Log unexpected errors at Error level
            _logger.LogError(ex, "Find in Files search failed unexpectedly.");
        }
        finally
        {
            // Only the run that still owns the current token clears the busy state; a superseded
            // run leaves IsSearching true for the newer one.
            if (_cts?.Token == token)
            {
                IsSearching = false;
                ClearProgressDisplay();
                _isReplaceOperationInProgress = false;
            }
        }
    }

    [RelayCommand]
    private async Task ReplaceAllAsync()
    {
        if (string.IsNullOrEmpty(SearchText))
        {
            StatusText = "Enter search text.";
            return;
        }

        if (Scope == FindInFilesScope.Directory && string.IsNullOrWhiteSpace(SearchDirectory))
        {
            StatusText = "Select a search directory.";
            return;
        }

        IsSearching = true;
        StatusText = "";
        ResetProgressState();
        // Set before the service starts reporting so the first summary already says
        // "replacement(s)".
        _isReplaceOperationInProgress = true;

        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            var options = BuildSearchOptions();
            var progress = new Progress<FindInFilesProgressInfo>(UpdateProgressState);

            var result = await _findInFilesService.ReplaceAllAsync(options, ReplaceText, progress, token).ConfigureAwait(true);

            // Edits reach open documents only through the host delegate and only in OpenDocuments
            // scope; in Directory scope any DocumentReplacements entries are ignored here.
            if (Scope == FindInFilesScope.OpenDocuments && result.DocumentReplacements != null)
            {
                foreach (var kvp in result.DocumentReplacements)
                {
                    ApplyOpenDocumentReplace?.Invoke(kvp.Key, kvp.Value);
                }
            }

            StatusText = result.TotalReplacements == 0
                ? "No matches found."
                : $"Replaced {result.TotalReplacements} occurrence(s) in {result.FilesModified} file(s).";
            
            // Clear search results after replacement
            Results.Clear();
            GroupedResults.Clear();
            IsResultsPanelVisible = false;
        }
        catch (OperationCanceledException) when (_cts?.Token != token)
        {
            // Superseded by a newer search or replace, which now owns the status.
        }
        catch (OperationCanceledException)
        {
            StatusText = "Replace cancelled.";
            _logger.LogInformation("Find in Files replace cancelled by user.");
        }
        catch (RegexMatchTimeoutException ex)
        {
            StatusText = "Replace timed out — the regex pattern may be too complex.";
            _logger.LogWarning("Find in Files replace timed out (regex: '" + SearchText + "'): " + ex.Message);
        }
        catch (ArgumentException ex) when (UseRegex)
        {
            StatusText = "Invalid regex: " + ex.Message;
            _logger.LogWarning("Find in Files invalid regex for replace '" + SearchText + "': " + ex.Message);
        }
        catch (Exception ex)
        {
            StatusText = "Replace failed: " + ex.Message;
            _logger.LogError(ex, "Find in Files replace failed unexpectedly.");
        }
        finally
        {
            if (_cts?.Token == token)
            {
                IsSearching = false;
                ClearProgressDisplay();
                _isReplaceOperationInProgress = false;
            }
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Only signals the token; the running operation's own catch sets the "cancelled" status,
        // and its finally resets the state because its token is still current. With no run in
        // progress, this does nothing.
        _cts?.Cancel();
    }

    [RelayCommand]
    private void BrowseFolder()
    {
        // A blank directory is passed as null, so the dialog gets no starting folder.
        var initial = string.IsNullOrWhiteSpace(SearchDirectory) ? null : SearchDirectory;
        var dir = _dialogService.ShowFolderBrowserDialog(initial);
        // A null result, as when the dialog is dismissed, leaves the current directory unchanged.
        if (dir != null) SearchDirectory = dir;
    }

    [RelayCommand]
    private void GoToResult(FindInFilesMatch? match)
    {
        if (match != null)
            NavigateToResult?.Invoke(match);
    }

    [RelayCommand]
    private void ClearResults()
    {
        Results.Clear();
        GroupedResults.Clear();
        StatusText = "";
        IsResultsPanelVisible = false;
    }

    [RelayCommand]
    private void ExpandAll()
    {
        foreach (var g in GroupedResults) g.IsExpanded = true;
    }

    [RelayCommand]
    private void CollapseAll()
    {
        foreach (var g in GroupedResults) g.IsExpanded = false;
    }

    [RelayCommand]
    private void Close()
    {
        RequestClose?.Invoke();
    }

    private void BuildGroupedResults()
    {
        // GroupBy keeps groups in the order each path first appears and keeps match order within a
        // group; the key is the first spelling of the path seen.
        var grouped = Results
            .GroupBy(m => m.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var groups = new List<FindInFilesFileGroup>();
        
        foreach (var g in grouped)
        {
            var group = new FindInFilesFileGroup { FilePath = g.Key };
            group.Matches.AddRange(g);
            groups.Add(group);
        }
        
        GroupedResults.ReplaceAll(groups);
    }

    /// <summary>
    /// Toolkit hook called when Scope changes; it raises the notification for the computed
    /// IsDirectoryScope.
    /// </summary>
    partial void OnScopeChanged(FindInFilesScope value)
    {
        OnPropertyChanged(nameof(IsDirectoryScope));
    }

    private void ResetProgressState()
    {
        ProgressText = string.Empty;
        ProgressSummaryText = string.Empty;
        ProgressValue = 0;
        ProgressMaximum = 1;
        IsProgressIndeterminate = true;
    }

    /// <summary>
    /// Unlike ResetProgressState, this clears only the texts and leaves the bar's value and maximum
    /// as the last report set them.
    /// </summary>
    private void ClearProgressDisplay()
    {
        ProgressText = string.Empty;
        ProgressSummaryText = string.Empty;
    }

    private void UpdateProgressState(FindInFilesProgressInfo? progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        // Called on every report, whether or not a total is known.
        ProgressText = progress.CurrentItem;

        // With TotalItems 40 and ProcessedItems 45, the bar value is clamped to 40, but the
        // summary still shows the raw "45/40 scanned - 3 hit(s) so far".
        if (progress.TotalItems > 0)
        {
            ProgressMaximum = progress.TotalItems;
            ProgressValue = Math.Min(progress.ProcessedItems, progress.TotalItems);
            IsProgressIndeterminate = false;
            ProgressSummaryText = _isReplaceOperationInProgress
                ? $"{progress.ProcessedItems}/{progress.TotalItems} scanned - {progress.MatchCount} replacement(s) so far"
                : $"{progress.ProcessedItems}/{progress.TotalItems} scanned - {progress.MatchCount} hit(s) so far";
        }
        else
        {
            // A total of zero or less means the count is unknown, so the bar goes indeterminate
            // and the summary shows only the running match count.
            ProgressMaximum = 1;
            ProgressValue = 0;
            IsProgressIndeterminate = true;
            ProgressSummaryText = _isReplaceOperationInProgress
                ? $"{progress.MatchCount} replacement(s) so far"
                : $"{progress.MatchCount} hit(s) so far";
        }
    }

    /// <summary>
    /// Directory is sent only in Directory scope and open documents only in OpenDocuments scope;
    /// the other is always null.
    /// </summary>
    private FindInFilesSearchOptions BuildSearchOptions() => new()
    {
        SearchText = SearchText,
        Scope = Scope,
        SearchDirectory = Scope == FindInFilesScope.Directory ? SearchDirectory : null,
        FileFilter = FileFilter,
        IncludeSubDirectories = IncludeSubDirectories,
        MatchCase = MatchCase,
        WholeWord = WholeWord,
        UseRegex = UseRegex,
        OpenDocuments = Scope == FindInFilesScope.OpenDocuments ? GetOpenDocuments?.Invoke() : null
    };
}
