/*
 * Connects the main window's two tab panes of AvalonEdit editors to a MainViewModel and a set of
 * services, and handles the work the view model does not: per-editor subscriptions, folding,
 * bracket and bookmark rendering, preview rendering and scroll sync, the document map, the find
 * dialogs, macro playback, theme refresh and shell settings. The constructor builds the services
 * and the view model, registers command bindings and starts three timers. The Loaded handler then
 * opens startup files or restores the session. Per-editor state lives in dictionaries keyed by
 * TextEditor; TextEditor_Loaded fills them and TextEditor_Unloaded empties them, so every delegate
 * can be detached. Most handlers find their target by walking the visual tree of the selected tab
 * in pane 1 or pane 2, chosen by ActivePane.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using NotepadPlusPlusClone.ViewModels;
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.Services;
using NotepadPlusPlusClone.Helpers;

namespace NotepadPlusPlusClone.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Assigned once in the constructor and never reassigned in this class. Handlers that run after
    /// construction use the null-forgiving operator on it, and a few still null-check it.
    /// </summary>
    private MainViewModel? _viewModel;
    private readonly IWindowsThemeSource _windowsTheme;
    /// <summary>
    /// Theme preference shown by the Preferences dialog's live preview, or null when the dialog is
    /// closed. Preferences_Click sets it to the saved theme when the dialog opens and back to null
    /// after it returns. OnWindowsThemeChanged passes it to ThemePreference.FollowsWindows and
    /// prefers it over the saved value.
    /// </summary>
    private string? _previewPreference;
    /// <summary>
    /// One find/replace view model for the window's lifetime. Every FindReplaceDialog created in
    /// ShowFindReplace gets this object as its DataContext, and DoFindNext and DoFindPrevious read
    /// its SearchText even while no dialog is open.
    /// </summary>
    private FindReplaceViewModel _findReplaceVm = new();
    private FindReplaceDialog? _findReplaceDialog;
    private readonly IMarkdownRenderingService _markdownRenderingService;
    private readonly ICsvRenderingService _csvRenderingService;
    private readonly IEditorCommandService _editorCommandService;
    private readonly IContextMenuService _contextMenuService;
    private readonly IFileAssociationService _fileAssociationService;
    private FoldingService _foldingService = new();
    private FindInFilesDialog? _findInFilesDialog;
    private FindInFilesViewModel? _findInFilesVm;
    /// <summary>
    /// Last height of the find-in-files results row. It is kept while the row is collapsed so
    /// UpdateFindInFilesPanelLayout can give the panel the same height when it is shown again; it
    /// starts at the helper's default height.
    /// </summary>
    private GridLength _findInFilesPanelHeight = new(Helpers.FindInFilesPanelLayoutHelper.DEFAULT_PANEL_HEIGHT);
    private DispatcherTimer? _foldingTimer;
    /// <summary>
    /// Debounce timer for preview rendering. The coordinator calls RestartPreviewRefreshTimer,
    /// which stops and restarts this 400 ms timer, so a burst of changes produces a single tick;
    /// the tick stops the timer and flushes stale previews.
    /// </summary>
    private readonly DispatcherTimer _previewRefreshTimer;
    /// <summary>
    /// Renders markdown, CSV, SVG and JSON previews. It is built in the constructor with the
    /// rendering services, a theme query and the refresh-timer restart callback.
    /// </summary>
    private readonly DocumentPreviewCoordinator _previewCoordinator;
    /// <summary>
    /// Created lazily by SchedulePreviewScrollRestore and null until the first restore is
    /// requested, which is why Window_Closing stops it with a null-conditional call.
    /// </summary>
    private DispatcherTimer? _previewScrollRestoreTimer;
    private readonly DispatcherTimer _externalChangeMonitorTimer;
    private readonly DispatcherTimer _lastModifiedStatusTimer;
    /// <summary>
    /// The one document whose LastModifiedPulseRequested event this window listens to.
    /// SubscribeLastModifiedPulse moves the subscription so it follows pane 1's ActiveDocument.
    /// </summary>
    private DocumentViewModel? _lastModifiedPulseSubscribedDoc;
    /// <summary>
    /// Documents whose preview toolbar button has already been pulsed. Each document object pulses
    /// the button at most once while it stays in a pane collection, and entries are dropped when a
    /// Remove notification arrives.
    /// </summary>
    private readonly HashSet<DocumentViewModel> _previewPulseShownDocs = new();
    /// <summary>
    /// True while SyncWordWrapUi sets IsChecked on the word-wrap menu item and toggle button, so
    /// WordWrapUi_Changed ignores the change events caused by that update.
    /// </summary>
    private bool _isSyncingWordWrapUi;

    // External-change auto-reload baseline: which docs the next reload pass covers and whether each
    // was at the bottom before reloading (refreshed in ExternalChangeMonitorTimer_Tick).
    private DocumentViewModel? _reloadScrollDoc1;
    private DocumentViewModel? _reloadScrollDoc2;
    private bool _reloadWasAtBottom1;
    private bool _reloadWasAtBottom2;
    private readonly IAppLogger _logger = new AppLogger();
    /// <summary>
    /// The handler dictionaries hold the exact delegate instances attached to each editor. A lambda
    /// can only be detached with the same instance, so UnsubscribeEditorHandlers removes both the
    /// subscription and its entry.
    /// </summary>
    private readonly Dictionary<TextEditor, EventHandler> _editorCaretHandlers = new();
    /// <summary>
    /// For each editor, the document whose PropertyChanged is observed and the handler attached to
    /// it. Keeping the document lets the handler be removed from the old document after the
    /// editor's DataContext has already moved on.
    /// </summary>
    private readonly Dictionary<TextEditor, (DocumentViewModel Doc, PropertyChangedEventHandler Handler)> _editorPropertyChangedSubscriptions = new();
    private readonly Dictionary<TextEditor, ScrollChangedEventHandler> _editorScrollHandlers = new();
    /// <summary>
    /// Bracket trackers keyed weakly by TextDocument. A tracker is created on first use and lives
    /// as long as its document, and two editors showing the same TextDocument share one tracker.
    /// Entries are never removed explicitly; the table releases them together with the document.
    /// </summary>
    private readonly ConditionalWeakTable<TextDocument, BracketPairTracker> _bracketTrackers = new();
    private readonly Dictionary<TextEditor, BracketHighlightRenderer> _editorBracketRenderers = new();
    private readonly IScrollSyncService _scrollSyncService = new ScrollSyncService();
    private readonly IUpdateService _updateService;
    private readonly IBookmarkService _bookmarkService;
    private readonly ITabFileActionService _tabFileActionService;
    /// <summary>
    /// Per-editor timestamps of the last scroll sync in each direction between a source editor and
    /// its split-view preview. Each direction checks the other direction's timestamp against the
    /// guard, so a scroll caused by a sync is not pushed back. Both timestamps start at
    /// DateTime.MinValue, as far in the past as possible.
    /// </summary>
    private sealed class PaneScrollSync
    {
        public DateTime LastEditorToPreviewUtc { get; set; } = DateTime.MinValue;
        public DateTime LastPreviewToEditorUtc { get; set; } = DateTime.MinValue;
    }

    /// <summary>
    /// A weak table, so an editor's sync state goes away with the editor. GetOrCreateValue adds an
    /// entry on the first scroll.
    /// </summary>
    private readonly ConditionalWeakTable<TextEditor, PaneScrollSync> _paneScrollSync = new();
    /// <summary>
    /// Guard window in milliseconds. It is passed to IScrollSyncService.ShouldSkipSync together
    /// with the opposite direction's last sync time.
    /// </summary>
    private const double PREVIEW_SCROLL_SYNC_GUARD_MS = 150;
    private readonly Dictionary<TextEditor, BookmarkMarginRenderer> _editorBookmarkRenderers = new();
    /// <summary>
    /// For each editor, the document whose BookmarksChanged event is observed and the handler.
    /// UnsubscribeEditorFromBookmarkChanges detaches the handler again.
    /// </summary>
    private readonly Dictionary<TextEditor, (DocumentViewModel Doc, Action Handler)> _editorBookmarkChangedSubscriptions = new();
    /// <summary>
    /// Set by a mouse-down on the document map and cleared on mouse-up. While it is set, mouse
    /// moves keep scrolling the main editor.
    /// </summary>
    private bool _documentMapDragging;
    private CompareWindow? _compareWindow;
    private HelpWindow? _helpWindow;

    /// <summary>
    /// Parameterless constructor that delegates with a new WindowsThemeSource. The internal
    /// overload accepts any IWindowsThemeSource.
    /// </summary>
    public MainWindow()
        : this(new WindowsThemeSource())
    {
    }

    internal MainWindow(IWindowsThemeSource windowsTheme)
    {
        // A null theme source throws ArgumentNullException before InitializeComponent, so no part
        // of the window gets built.
        ArgumentNullException.ThrowIfNull(windowsTheme);

        _windowsTheme = windowsTheme;
        // InitializeComponent creates the named XAML elements. It must run before the code below
        // touches findInFilesPanel, documentMapBorder, pane2Column or goToLineBinding.
        InitializeComponent();

        _markdownRenderingService = new MarkdownRenderingService();
        _csvRenderingService = new CsvRenderingService();
        _previewRefreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        _previewRefreshTimer.Tick += PreviewRefreshTimer_Tick;
        // The coordinator receives the rendering services and a function that reads
        // App.IsDarkTheme at render time instead of a fixed flag. It also gets
        // RestartPreviewRefreshTimer as its debounce hook and a scheduler that runs each render
        // delegate on the thread pool through Task.Run.
        _previewCoordinator = new DocumentPreviewCoordinator(
            _markdownRenderingService,
            _csvRenderingService,
            new SvgRenderingService(),
            new JsonRenderingService(),
            _logger,
            () => App.IsDarkTheme,
            RestartPreviewRefreshTimer,
            render => Task.Run(render));

        _editorCommandService = new EditorCommandService();
        _bookmarkService = new BookmarkService();
        _tabFileActionService = new TabFileActionService();
        _contextMenuService = new Services.ContextMenuService();
        _fileAssociationService = new FileAssociationService();
        var macroService = new MacroService();
        _updateService = new UpdateService(_logger);
        // When command-line paths exist, the view model is built with createInitialDocument set to
        // false. MainWindow_Loaded later adds a new document only if both panes are still empty,
        // for example when every given path was missing.
        bool hasCmdLineArgs = App.StartupFilePaths.Length > 0;
        _viewModel = new MainViewModel(
            new FileService(new EncodingDetectionService()),
            new DialogService(),
            new SyntaxHighlightingService(),
            new RecentFilesService(),
            new SettingsService(),
            new FileChangeDetectionService(),
            macroService,
            _updateService,
            createInitialDocument: !hasCmdLineArgs);
        // The whole window binds to the view model; the find-in-files panel gets its own
        // DataContext below.
        DataContext = _viewModel;

        _findInFilesVm = new FindInFilesViewModel(new FindInFilesService(), new DialogService());
        // The find-in-files view model calls back into this window through three delegates: a
        // snapshot of the open documents' text, a writer that replaces an open document's text by
        // identifier, and navigation to a chosen result.
        _findInFilesVm.GetOpenDocuments = SnapshotOpenDocuments;
        _findInFilesVm.ApplyOpenDocumentReplace = ApplyOpenDocumentReplacement;
        _findInFilesVm.NavigateToResult = NavigateToFindInFilesResult;
        _findInFilesVm.PropertyChanged += FindInFilesVm_PropertyChanged;
        findInFilesPanel.DataContext = _findInFilesVm;
        // Called once here so the results rows match the view model's initial
        // IsResultsPanelVisible before the first layout.
        UpdateFindInFilesPanelLayout();

        // Defer startup-file loading and the RestoreSession/NewDocument fallback until after the window
        // has loaded.
        Loaded += MainWindow_Loaded;
        Activated += MainWindow_Activated;

        // The routed commands are bound in code. Preview and RestoreSession also get CanExecute
        // handlers, so their menu items and shortcuts are disabled when no preview-capable
        // document is focused or no previous session exists.
        goToLineBinding.Command = MainWindowCommands.GoToLine;
        CommandBindings.Add(new CommandBinding(MainWindowCommands.GoToLine, GoToLine_Executed));
        CommandBindings.Add(new CommandBinding(MainWindowCommands.FindNext, FindNext_Executed));
        CommandBindings.Add(new CommandBinding(MainWindowCommands.FindPrevious, FindPrevious_Executed));
        CommandBindings.Add(new CommandBinding(MainWindowCommands.JumpToMatchingBracket, JumpToMatchingBracket_Executed));
        CommandBindings.Add(new CommandBinding(MainWindowCommands.ToggleBookmark, ToggleBookmark_Executed));
        CommandBindings.Add(new CommandBinding(MainWindowCommands.NextBookmark, NextBookmark_Executed));
        CommandBindings.Add(new CommandBinding(MainWindowCommands.PreviousBookmark, PreviousBookmark_Executed));
        CommandBindings.Add(new CommandBinding(MainWindowCommands.ClearAllBookmarks, ClearAllBookmarks_Executed));
        compareBinding.Command = MainWindowCommands.CompareFiles;
        CommandBindings.Add(new CommandBinding(MainWindowCommands.CompareFiles, CompareFiles_Executed));
        CommandBindings.Add(new CommandBinding(MainWindowCommands.CloseActiveTab, CloseActiveTab_Executed));
        CommandBindings.Add(new CommandBinding(
            MainWindowCommands.Preview,
            Preview_Executed,
            Preview_CanExecute));
        CommandBindings.Add(new CommandBinding(MainWindowCommands.PlayMacro, PlayMacro_Executed));
        CommandBindings.Add(new CommandBinding(
            MainWindowCommands.RestoreSession,
            RestoreSession_Executed,
            RestoreSession_CanExecute));

        // Re-runs folding every 2 seconds for the selected editor in each pane. The timer runs for
        // the window's lifetime and is stopped in Window_Closing.
        _foldingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _foldingTimer.Tick += FoldingTimer_Tick;
        _foldingTimer.Start();

        // Polls every second for external file changes, but each tick does nothing unless
        // AutoReloadOnExternalChange is on.
        _externalChangeMonitorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _externalChangeMonitorTimer.Tick += ExternalChangeMonitorTimer_Tick;
        _externalChangeMonitorTimer.Start();

        // Once a minute, refreshes the age-based last-modified text of both panes' active
        // documents.
        _lastModifiedStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _lastModifiedStatusTimer.Tick += LastModifiedStatusTimer_Tick;
        _lastModifiedStatusTimer.Start();

        // Theme setup must happen before MainWindow_Loaded runs (RenderAllPreviews keys off
        // App.IsDarkTheme), so it stays in the constructor rather than joining the deferral target.
        Closed += (_, _) =>
        {
            // On close, the handler is detached and the theme source disposed, so it no longer
            // calls back into a closed window.
            _windowsTheme.Changed -= OnWindowsThemeChanged;
            _windowsTheme.Dispose();
        };
        _windowsTheme.Changed += OnWindowsThemeChanged;
        // Applies the saved theme preference before the window is shown. Inside ApplyAndRefresh,
        // any editor lookup that finds no editor yet is skipped.
        ApplyAndRefresh(_viewModel.Settings.Theme);

        // Shows the map if the saved setting asks for it. UpdateActiveEditorState collapses it
        // again when the focused document cannot use the map.
        if (_viewModel.Settings.ShowDocumentMap)
        {
            documentMapBorder.Visibility = Visibility.Visible;
        }

        SyncDocumentMapUi();
        SyncAutoRefreshUi();

        // Both pane collections share one handler, which tells them apart by sender.
        _viewModel.Documents.CollectionChanged += Documents_CollectionChanged;
        _viewModel.DocumentsPane2.CollectionChanged += Documents_CollectionChanged;
        _viewModel.DocumentReloadedFromDisk += OnDocumentReloadedFromDisk;
        _viewModel.PreviewViewModeChanged += OnPreviewViewModeChanged;
        WebView2Helper.PreviewScrolled += OnPreviewScrolled;

        // Content changes only mark previews stale here. The re-render happens when the debounce
        // timer ticks and calls FlushStale.
        _viewModel.PreviewContentChanged += _previewCoordinator.MarkStale;
        _viewModel.CloseRequested += () =>
        {
            // BeginInvoke defers Close until the view model's event has finished being raised, so
            // the window does not close in the middle of it.
            Dispatcher.BeginInvoke(Close);
        };
        // Watches ActiveDocument so the last-modified pulse subscription follows pane 1's active
        // tab.
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        SubscribeLastModifiedPulse(_viewModel.ActiveDocument);

        // Pane 2's column starts collapsed unless pane 2 already holds documents.
        UpdatePane2ColumnWidth();
        // The recent and pinned lists share one handler because both feed the same rebuilt menu
        // section.
        _viewModel.RecentFiles.CollectionChanged += RecentFiles_CollectionChanged;
        _viewModel.PinnedFiles.CollectionChanged += RecentFiles_CollectionChanged;
        RefreshRecentFilesMenuItems();
    }

    /// <summary>
    /// Keeps pane 2's column width and the pulse bookkeeping in step with both document
    /// collections. Only Add and Remove notifications are inspected; other actions, such as Reset,
    /// leave the pulse set untouched.
    /// </summary>
    private void Documents_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only pane 2's collection affects the column width; pane 1 always keeps its space.
        if (sender == _viewModel.DocumentsPane2)
        {
            UpdatePane2ColumnWidth();
        }

        // Dropping removed documents lets the set release them, and the same object can pulse
        // again if it is added back later.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && e.OldItems is not null)
        {
            foreach (var item in e.OldItems)
            {
                if (item is DocumentViewModel doc)
                    _previewPulseShownDocs.Remove(doc);
            }
        }

        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Add || e.NewItems is null)
            return;

        foreach (var item in e.NewItems)
        {
            // Pulses only for a document that supports preview, is in Source view and has not
            // pulsed before. Documents added in preview or split mode are skipped.
            if (item is DocumentViewModel newDoc && !_previewPulseShownDocs.Contains(newDoc) && newDoc.SupportsPreview && newDoc.ViewMode == DocumentViewMode.Source)
            {
                _previewPulseShownDocs.Add(newDoc);
                _logger.LogInformation($"UI: opened preview-capable document '{newDoc.FilePath ?? newDoc.Title}'");
                PulsePreviewToolbarButton();
            }
        }
    }

    private void LogUiAction(string action)
    {
        _logger.LogInformation($"UI: {action}");
    }

    /// <summary>
    /// Grows the preview toolbar button to 118% and back, 250 ms each way. AutoReverse makes one
    /// iteration 500 ms and RepeatBehavior(4) runs four of them, about 2 seconds in all. Both axes
    /// use the same animation, so the button scales evenly.
    /// </summary>
    private void PulsePreviewToolbarButton()
    {
        var anim = new DoubleAnimation
        {
            From = 1.0,
            To = 1.18,
            AutoReverse = true,
            Duration = TimeSpan.FromMilliseconds(250),
            RepeatBehavior = new RepeatBehavior(4),
        };
        previewToolbarButtonScale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        previewToolbarButtonScale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    /// <summary>
    /// Reacts only to pane 1's ActiveDocument; pane 2's active document never gets the
    /// last-modified pulse subscription.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.ActiveDocument))
        {
            SubscribeLastModifiedPulse(_viewModel.ActiveDocument);
        }
    }

    /// <summary>
    /// Keeps at most one LastModifiedPulseRequested subscription. The same document is a no-op, a
    /// different document moves the handler from the old one to the new one, and null only
    /// unsubscribes, which Window_Closing relies on.
    /// </summary>
    private void SubscribeLastModifiedPulse(DocumentViewModel? doc)
    {
        if (ReferenceEquals(_lastModifiedPulseSubscribedDoc, doc))
            return;

        if (_lastModifiedPulseSubscribedDoc is not null)
            _lastModifiedPulseSubscribedDoc.LastModifiedPulseRequested -= OnLastModifiedPulseRequested;

        _lastModifiedPulseSubscribedDoc = doc;

        if (doc is not null)
            doc.LastModifiedPulseRequested += OnLastModifiedPulseRequested;
    }

    /// <summary>
    /// The event may be raised off the UI thread. CheckAccess runs the animation directly on the UI
    /// thread and otherwise queues it on the dispatcher.
    /// </summary>
    private void OnLastModifiedPulseRequested()
    {
        if (Dispatcher.CheckAccess())
        {
            PulseLastModifiedStatusText();
            return;
        }

        Dispatcher.BeginInvoke(PulseLastModifiedStatusText);
    }

    /// <summary>
    /// Fades the last-modified text to 25% opacity and back, 400 ms each way, four times (3.2
    /// seconds in all), and plays the shared pulse behavior on its border. Each control is
    /// null-checked on its own.
    /// </summary>
    private void PulseLastModifiedStatusText()
    {
        if (lastModifiedStatusText is not null)
        {
            var anim = new DoubleAnimation
            {
                From = 1.0,
                To = 0.25,
                AutoReverse = true,
                Duration = TimeSpan.FromMilliseconds(400),
                RepeatBehavior = new RepeatBehavior(4),
            };
            lastModifiedStatusText.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        // Also pulse the colored container border, not just the inner text.
        if (lastModifiedStatusBorder is not null)
            NotepadPlusPlusClone.Behaviors.PulseHighlight.PlayPulse(lastModifiedStatusBorder);
    }

    /// <summary>
    /// Opens the command-line files if there are any. Otherwise it restores the previous session
    /// when that setting is on and a session exists. It then adds a new empty document if both
    /// panes are still empty, and starts the background cleanup, shell menu refresh and update
    /// check after the documents are in place.
    /// </summary>
    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // FileLogSink.Instance may be null, in which case the saved logging setting is not applied
        // here.
        FileLogSink.Instance?.SetEnabled(_viewModel.Settings.EnableFileLogging);

        if (App.StartupFilePaths.Length > 0)
        {
            // Paths that do not exist are skipped without any message.
            foreach (var path in App.StartupFilePaths)
            {
                if (File.Exists(path))
                {
                    _viewModel.OpenSpecificFile(path);
                }
            }
        }
        else if (_viewModel.Settings.AutoRestorePreviousSession && _viewModel.HasPreviousSession)
        {
            _viewModel.RestoreSessionState();
            // A restored session may fill pane 2, so the column width is recalculated.
            UpdatePane2ColumnWidth();
        }

        if (_viewModel.Documents.Count == 0 && _viewModel.DocumentsPane2.Count == 0)
        {
            _viewModel.NewDocument();
        }

        StartRecentFilesCleanupInBackground();
        RefreshContextMenuRegistrationInBackground();

        // Start the background update check now so MainViewModel can initialize synchronously on the
        // UI thread without blocking window construction (or the first paint) on network latency.
        _viewModel.BeginUpdateCheckAsync();

        // Sets the word-wrap controls from whichever document is now active.
        SyncWordWrapUi();
    }

    /// <summary>
    /// This is async void, so the try/catch keeps a failed refresh from surfacing as an unhandled
    /// exception on the dispatcher; failures are only logged. The IsRegistered check runs on the UI
    /// thread and Register runs on the thread pool.
    /// </summary>
    private async void RefreshContextMenuRegistrationInBackground()
    {
        try
        {
            // Only refresh a registration that already exists.
            if (!_contextMenuService.IsRegistered())
                return;

            await Task.Run(() => _contextMenuService.Register());
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Background context menu refresh failed (non-blocking): {ex}");
        }
    }

    /// <summary>
    /// Async void with every failure logged. The path snapshot comes from the view model on the UI
    /// thread and the existence checks run on the thread pool. The await resumes on the UI thread's
    /// context, so RemoveMissingRecentFileEntries runs there, and an empty result leaves the lists
    /// untouched.
    /// </summary>
    private async void StartRecentFilesCleanupInBackground()
    {
        try
        {
            // Take the snapshot on the UI thread before handing it to the background task.
            var snapshot = _viewModel!.GetAllKnownRecentFilePaths();
            var missing = await Task.Run(() => FindMissingRecentFilePaths(snapshot));
            if (missing.Count == 0)
                return;

            _viewModel.RemoveMissingRecentFileEntries(missing);
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Background recent files cleanup failed (non-blocking): {ex}");
        }
    }

    /// <summary>
    /// Each time the window is activated, the view model checks the active document for changes on
    /// disk.
    /// </summary>
    private void MainWindow_Activated(object? sender, EventArgs e)
    {
        _viewModel!.CheckForExternalFileChangesOnActiveDocument();
    }

    /// <summary>
    /// Skipped unless auto reload is on. A null view model also skips, because the comparison with
    /// true is then false.
    /// </summary>
    private void ExternalChangeMonitorTimer_Tick(object? sender, EventArgs e)
    {
        if (_viewModel?.Settings.AutoReloadOnExternalChange != true)
        {
            return;
        }

        // An editor is looked up only for a pane whose tab control has a selected item. Otherwise
        // it stays null, and that pane counts as not at the bottom.
        var editor1 = tabControl.SelectedItem is not null ? FindVisualChild<TextEditor>(tabControl) : null;
        var editor2 = tabControl2.SelectedItem is not null ? FindVisualChild<TextEditor>(tabControl2) : null;

        // Capture before CheckForExternalFileChangesForOpenDocuments modifies ActiveDocument
        _reloadScrollDoc1 = _viewModel.ActiveDocument;
        _reloadScrollDoc2 = _viewModel.ActiveDocumentPane2;
        _reloadWasAtBottom1 = _reloadScrollDoc1 is not null && IsEditorAtBottom(editor1);
        _reloadWasAtBottom2 = _reloadScrollDoc2 is not null && IsEditorAtBottom(editor2);

        _viewModel.CheckForExternalFileChangesForOpenDocuments(false);
    }

    private void LastModifiedStatusTimer_Tick(object? sender, EventArgs e)
    {
        // Lightweight refresh so the age-based display progresses on its own without needing a
        // file change or save to trigger a re-evaluation.
        _viewModel?.ActiveDocument?.RefreshLastModifiedDisplay();
        _viewModel?.ActiveDocumentPane2?.RefreshLastModifiedDisplay();
    }

    /// <summary>
    /// Called when a document is reloaded from disk. Only the documents captured at the last
    /// monitor tick are scrolled to the new bottom, and only if their pane's editor was at the
    /// bottom then, so a view that followed the end of the file keeps following appended text.
    /// </summary>
    private void OnDocumentReloadedFromDisk(DocumentViewModel doc)
    {
        bool wasAtBottom = (ReferenceEquals(doc, _reloadScrollDoc1) && _reloadWasAtBottom1)
                        || (ReferenceEquals(doc, _reloadScrollDoc2) && _reloadWasAtBottom2);

        if (!wasAtBottom)
            return;

        var editor = FindEditorForDocument(doc);
        if (editor is null)
            return;

        // Loaded priority so TextView re-measures document heights first
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                ScrollEditorToBottom(editor);
                var tv = editor.TextArea.TextView;
                // The bottom offset is also stored on the document, so later offset restores
                // return to the new end. Example: document height 3000 and viewport 600 store
                // 2400.
                doc.VerticalScrollOffset = Math.Max(0, tv.DocumentHeight - tv.ActualHeight);
            }));
    }

    /// <summary>
    /// Treats the view as at the bottom when its top offset plus the viewport height comes within 1
    /// pixel of the document height. Example: height 1000 and viewport 200; offset 799 gives
    /// 799+200+1 = 1000, at the bottom, while offset 798 gives 999, not at the bottom. A view or
    /// document with no height yet counts as at the bottom; a null editor, or one without a
    /// document, does not.
    /// </summary>
    private static bool IsEditorAtBottom(TextEditor? editor)
    {
        if (editor?.Document == null) return false;
        var tv = editor.TextArea.TextView;
        double docH = tv.DocumentHeight;
        double viewH = tv.ActualHeight;
        if (viewH <= 0 || docH <= 0) return true;
        return tv.ScrollOffset.Y + viewH + 1 >= docH;
    }

    /// <summary>
    /// Scrolls to the last line; an editor without a document is ignored.
    /// </summary>
    private static void ScrollEditorToBottom(TextEditor editor)
    {
        if (editor?.Document == null) return;
        int lineCount = editor.Document.LineCount;
        if (lineCount > 0) editor.ScrollToLine(lineCount);
    }

    /// <summary>
    /// Returns the entries to drop from the recent-file lists: blank entries, and paths whose
    /// existence check returns false or throws an I/O or access exception. It runs on the thread
    /// pool and touches no view-model state.
    /// </summary>
    private static List<string> FindMissingRecentFilePaths(IReadOnlyList<string> paths)
    {
        List<string> missing = new();

        foreach (string p in paths)
        {
            if (string.IsNullOrWhiteSpace(p))
            {
                // Never a real file; clear such entries.
                missing.Add(p);
                continue;
            }

            try
            {
                if (!File.Exists(p))
                    missing.Add(p);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Drive unavailable, path too long, permission denied, or reserved name — remove stale entry.
                missing.Add(p);
            }
        }

        return missing;
    }

    /// <summary>
    /// Public entry point that opens a file through the view model. A null or blank path throws an
    /// ArgumentException, and a path that does not exist is ignored without a message.
    /// </summary>
    public void OpenFileAndActivate(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            return;
        }

        _viewModel!.OpenSpecificFile(filePath);
    }

    /// <summary>
    /// Pane 2 gets a star-sized column while it holds documents and zero width otherwise, so the
    /// split disappears when the last pane-2 tab closes.
    /// </summary>
    private void UpdatePane2ColumnWidth()
    {
        if (_viewModel!.DocumentsPane2.Count > 0)
        {
            pane2Column.Width = new GridLength(1, GridUnitType.Star);
        }
        else
        {
            pane2Column.Width = new GridLength(0);
        }
    }

    private void RecentFiles_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RefreshRecentFilesMenuItems();
    }

    /// <summary>Rebuild the dynamic MenuItems between the two recentFiles separators.</summary>
    private void RefreshRecentFilesMenuItems()
    {
        // The dynamic items sit between two separators declared in the menu. If either separator
        // is missing, or they are out of order, the menu is left as it is.
        int startSeparatorIndex = fileMenu.Items.IndexOf(recentFilesStartSeparator);
        int endSeparatorIndex = fileMenu.Items.IndexOf(recentFilesEndSeparator);

        if (startSeparatorIndex < 0 || endSeparatorIndex < 0 || endSeparatorIndex <= startSeparatorIndex)
        {
            return;
        }

        // Remove all existing dynamically-added items between the separators
        int removeCount = endSeparatorIndex - startSeparatorIndex - 1;
        // Removing at the same index repeatedly shifts the next item down into that slot. Example:
        // start separator at 5 and end separator at 9 give 3 removals, each at index 6, after
        // which the end separator sits at 6.
        for (int i = 0; i < removeCount; i++)
        {
            fileMenu.Items.RemoveAt(startSeparatorIndex + 1);
        }

        var recentFiles = _viewModel!.GetRecentFilesForDisplay();

        // With no recent files, a single disabled placeholder fills the section.
        if (recentFiles.Count == 0)
        {
            var emptyItem = new MenuItem
            {
                Header = "(No recent files)",
                IsEnabled = false,
                Tag = "RecentFileDynamic"
            };
            fileMenu.Items.Insert(startSeparatorIndex + 1, emptyItem);
            return;
        }

        int insertIndex = startSeparatorIndex + 1;
        int displayNumber = 1;
        // Items are numbered from 1 in display order. Each one opens its path through
        // OpenRecentFileCommand, shows the full path as its tooltip, and gets a context menu whose
        // single item pins or unpins depending on the current state.
        foreach (var filePath in recentFiles)
        {
            bool isPinned = _viewModel.IsRecentFilePinned(filePath);
            var menuItem = new MenuItem
            {
                Header = BuildRecentFileMenuHeader(filePath, displayNumber, isPinned),
                ToolTip = filePath,
                Command = _viewModel.OpenRecentFileCommand,
                CommandParameter = filePath,
                Tag = "RecentFileDynamic"
            };
            // Right-click context menu with a single Pin/Unpin item, alongside the inline pin button
            // rendered by BuildRecentFileMenuHeader.
            menuItem.ContextMenu = new System.Windows.Controls.ContextMenu();
            var pinSubMenu = new MenuItem
            {
                Header = isPinned ? "Unpin from list" : "Pin to top",
                Command = isPinned ? _viewModel.UnpinRecentFileCommand : _viewModel.PinRecentFileCommand,
                CommandParameter = filePath
            };
            menuItem.ContextMenu.Items.Add(pinSubMenu);
            fileMenu.Items.Insert(insertIndex, menuItem);
            insertIndex++;
            displayNumber++;
        }

    }

    /// <summary>
    /// Build the visual header for a recent-files menu item: the numbered path plus a pin button
    /// docked on the right. The pin glyph is shown at 35% opacity when un-pinned and 100% when
    /// pinned. The button handles its own click, so clicking the pin toggles pinning without also
    /// opening the file through the parent MenuItem.
    /// </summary>
    private FrameworkElement BuildRecentFileMenuHeader(string path, int displayNumber, bool isPinned)
    {
        // DockPanel lays out its children in the order they are added, so the button docked right
        // must come before the filling path text.
        var panel = new DockPanel { LastChildFill = true };

        // The button carries the file path in Tag for RecentFilePinButton_Click. It is not
        // focusable, so clicking it does not move keyboard focus inside the open menu.
        var pinButton = new Button
        {
            Width = 16,
            Height = 16,
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Focusable = false,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = isPinned ? "Unpin from list" : "Pin to top",
            Tag = path
        };
        DockPanel.SetDock(pinButton, Dock.Right);
        pinButton.Click += RecentFilePinButton_Click;

        var pinGlyph = new System.Windows.Controls.TextBlock
        {
            // Segoe MDL2 Assets pin glyph
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            Text = "\uE718",
            Opacity = isPinned ? 1.0 : 0.35,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        pinButton.Content = pinGlyph;

        // Numbered path text — sits to the LEFT, fills available space
        var pathText = new System.Windows.Controls.TextBlock
        {
            Text = $"{displayNumber}. {path}",
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };

        panel.Children.Add(pinButton); // Right (added first so DockPanel docks it right)
        panel.Children.Add(pathText); // Fill (fill last so it occupies remaining space)

        return panel;
    }

    /// <summary>
    /// Ignores senders that are not elements or whose Tag is not a string. Otherwise it toggles
    /// pinning through the view model command and marks the routed event handled.
    /// </summary>
    private void RecentFilePinButton_Click(object sender, RoutedEventArgs e)
    {
        // Tag was set to the file path when we built the button.
        if (sender is not FrameworkElement button || button.Tag is not string path) return;

        _viewModel!.ToggleRecentFilePinCommand.Execute(path);
        e.Handled = true;
    }

    /// <summary>Sets up per-editor event handlers when a TextEditor is loaded.</summary>
    private void TextEditor_Loaded(object sender, RoutedEventArgs e)
    {
        // Also wires DocumentChanged, Unloaded, LostFocus and DataContextChanged, attaches
        // renderers and folding, applies options, theme transformers and word wrap, and restores
        // the saved caret and scroll position. WPF can raise Loaded again for an editor that was
        // unloaded and added back, so every step here must tolerate repeats.
        if (sender is not TextEditor editor) return;

        // The caret handler closes over this editor. Storing it lets UnsubscribeEditorHandlers
        // detach exactly this delegate.
        EventHandler caretHandler = (_, _) =>
        {
            // Keep ViewModel in sync: CaretLine/CaretColumn drive the status bar Ln/Col display and the Go-to-Line default,
            // so this must track wherever the caret actually lands.
            if (editor.DataContext is DocumentViewModel d)
            {
                d.CaretLine = editor.TextArea.Caret.Line;
                d.CaretColumn = editor.TextArea.Caret.Column;
            }

            InvalidateBracketHighlight(editor);
        };
        _editorCaretHandlers[editor] = caretHandler;
        editor.TextArea.Caret.PositionChanged += caretHandler;

        // Removing before adding keeps one subscription of each handler when Loaded fires more
        // than once for the same editor.
        editor.DocumentChanged -= TextEditor_DocumentChanged;
        editor.DocumentChanged += TextEditor_DocumentChanged;
        editor.Unloaded -= TextEditor_Unloaded;
        editor.Unloaded += TextEditor_Unloaded;
        editor.LostFocus -= TextEditor_LostFocus;
        editor.LostFocus += TextEditor_LostFocus;
        editor.DataContextChanged -= TextEditor_DataContextChanged;
        editor.DataContextChanged += TextEditor_DataContextChanged;

        // The zoom and word-wrap watcher is subscribed here only if the editor is already bound to
        // a document; otherwise TextEditor_DataContextChanged subscribes it later.
        if (editor.DataContext is DocumentViewModel docForZoom)
            SubscribeEditorToDocumentZoom(editor, docForZoom);

        // ScrollChanged is a routed event raised by the editor's inner ScrollViewer, so it is
        // attached with AddHandler; the delegate is kept for RemoveHandler.
        ScrollChangedEventHandler scrollHandler = (_, scrollArgs) => OnEditorScrollChanged(editor, scrollArgs);
        _editorScrollHandlers[editor] = scrollHandler;
        editor.AddHandler(ScrollViewer.ScrollChangedEvent, scrollHandler);

        AttachBracketRenderer(editor);
        AttachBookmarkRenderer(editor);

        // Large-file documents get no folding, and any folding left from a previous document is
        // removed.
        if (editor.DataContext is DocumentViewModel foldingDoc && !foldingDoc.IsLargeFileMode)
        {
            _foldingService.InstallFolding(editor);
            _foldingService.UpdateFoldings(editor, foldingDoc.LanguageName);
            UpdateZoomStatus(foldingDoc.ZoomLevel);
        }
        else
        {
            _foldingService.UninstallFolding(editor);
        }
        // These are applied on every load because theme and settings refreshes only reach editors
        // that are in the visual tree at the time.
        ApplyEditorOptions(editor);
        ApplyDarkModeTransformer(editor);
        ApplyMarkdownSourceColorizer(editor);
        ApplyWordWrapToEditor(editor);
        if (editor.DataContext is DocumentViewModel scrollDoc)
        {
            // Put back the caret saved with the session; the caret handler above writes it back, so read both first.
            var (caretLine, caretColumn) = (scrollDoc.CaretLine, scrollDoc.CaretColumn);
            editor.TextArea.Caret.Line = caretLine;
            editor.TextArea.Caret.Column = caretColumn;
            RestoreEditorScrollOffset(editor, scrollDoc);
        }

        // The find view model follows the most recently loaded editor. BindBracketTracker comes
        // last because it needs the renderer attached above.
        _findReplaceVm.SetEditor(editor);
        BindBracketTracker(editor);
    }

    /// <summary>
    /// Restores a document's saved vertical offset after layout. It is skipped when the document is
    /// not showing its editor or has no saved offset. The work is queued at Loaded priority, checks
    /// that the editor still shows the same document, and clamps to the current maximum. Example:
    /// document height 5000, viewport 800 and saved offset 4800 give a maximum of 4200, so the view
    /// scrolls to 4200.
    /// </summary>
    private void RestoreEditorScrollOffset(TextEditor editor, DocumentViewModel doc)
    {
        if (!doc.ShowsEditor || doc.VerticalScrollOffset is not { } offset)
        {
            return;
        }

        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (!ReferenceEquals(editor.DataContext, doc))
            {
                return;
            }

            var tv = editor.TextArea.TextView;
            double maxOffset = Math.Max(0, tv.DocumentHeight - tv.ActualHeight);
            editor.ScrollToVerticalOffset(Math.Min(offset, maxOffset));
        });
    }

    /// <summary>
    /// Drops any earlier subscription of this editor, then watches the document for ZoomLevel and
    /// WordWrap changes. The handler reads the editor's current DataContext when it fires and
    /// ignores the event if the editor no longer shows a DocumentViewModel.
    /// </summary>
    private void SubscribeEditorToDocumentZoom(TextEditor editor, DocumentViewModel doc)
    {
        UnsubscribeEditorFromDocument(editor);
        PropertyChangedEventHandler handler = (_, args) =>
        {
            if (editor.DataContext is not DocumentViewModel current)
                return;

            if (args.PropertyName == nameof(DocumentViewModel.ZoomLevel))
            {
                UpdateZoomStatus(current.ZoomLevel);
                return;
            }

            if (args.PropertyName == nameof(DocumentViewModel.WordWrap))
                ApplyWordWrapToEditor(editor);
        };
        doc.PropertyChanged += handler;
        _editorPropertyChangedSubscriptions[editor] = (doc, handler);
    }

    /// <summary>
    /// Detaches from the stored document, which may differ from the editor's current DataContext.
    /// </summary>
    private void UnsubscribeEditorFromDocument(TextEditor editor)
    {
        if (!_editorPropertyChangedSubscriptions.TryGetValue(editor, out var sub))
            return;
        sub.Doc.PropertyChanged -= sub.Handler;
        _editorPropertyChangedSubscriptions.Remove(editor);
    }

    /// <summary>
    /// Undoes what TextEditor_Loaded attached through the handler dictionaries and renderers. Each
    /// step is skipped when its entry is missing, so a second call does nothing.
    /// </summary>
    private void UnsubscribeEditorHandlers(TextEditor editor)
    {
        if (_editorCaretHandlers.TryGetValue(editor, out var caretHandler))
        {
            editor.TextArea.Caret.PositionChanged -= caretHandler;
            _editorCaretHandlers.Remove(editor);
        }

        UnsubscribeEditorFromDocument(editor);

        if (_editorScrollHandlers.TryGetValue(editor, out var scrollHandler))
        {
            editor.RemoveHandler(ScrollViewer.ScrollChangedEvent, scrollHandler);
            _editorScrollHandlers.Remove(editor);
        }

        DetachBracketRenderer(editor);
        DetachBookmarkRenderer(editor);
    }

    /// <summary>
    /// One renderer per editor, created on first attach and reused. The Contains check keeps it
    /// from being added to BackgroundRenderers twice.
    /// </summary>
    private void AttachBracketRenderer(TextEditor editor)
    {
        if (!_editorBracketRenderers.TryGetValue(editor, out var renderer))
        {
            renderer = new BracketHighlightRenderer(editor.TextArea);
            _editorBracketRenderers[editor] = renderer;
        }

        if (!editor.TextArea.TextView.BackgroundRenderers.Contains(renderer))
            editor.TextArea.TextView.BackgroundRenderers.Add(renderer);
    }

    /// <summary>
    /// Clears the renderer's tracker before removing the renderer, so it no longer holds on to the
    /// document's tracker.
    /// </summary>
    private void DetachBracketRenderer(TextEditor editor)
    {
        if (!_editorBracketRenderers.TryGetValue(editor, out var renderer))
            return;

        renderer.Tracker = null;
        editor.TextArea.TextView.BackgroundRenderers.Remove(renderer);
        _editorBracketRenderers.Remove(editor);
    }

    /// <summary>
    /// Gives the editor's renderer the document's shared tracker, created on first use through the
    /// weak table. Large-file documents, unbound editors and editors without a document get no
    /// tracker, and an editor with no attached renderer is left alone.
    /// </summary>
    private void BindBracketTracker(TextEditor editor)
    {
        if (!_editorBracketRenderers.TryGetValue(editor, out var renderer))
            return;

        bool useTracker = editor.Document != null
            && editor.DataContext is DocumentViewModel doc
            && !doc.IsLargeFileMode;
        renderer.Tracker = useTracker
            ? _bracketTrackers.GetValue(editor.Document!, d => new BracketPairTracker(d))
            : null;
    }

    private void InvalidateBracketHighlight(TextEditor editor)
    {
        if (_editorBracketRenderers.TryGetValue(editor, out var renderer))
            renderer.Invalidate();
    }

    /// <summary>
    /// Runs whenever the editor's Document property changes to another TextDocument. Folding, the
    /// document watcher, zoom text, word wrap, saved scroll, bracket tracker and bookmark margin
    /// are all rebound to the new document.
    /// </summary>
    private void TextEditor_DocumentChanged(object? sender, EventArgs e)
    {
        if (sender is not TextEditor editor) return;
        if (editor.DataContext is DocumentViewModel doc)
        {
            if (!doc.IsLargeFileMode)
            {
                _foldingService.InstallFolding(editor);
                _foldingService.UpdateFoldings(editor, doc.LanguageName);
            }
            else
            {
                _foldingService.UninstallFolding(editor);
            }

            SubscribeEditorToDocumentZoom(editor, doc);
            UpdateZoomStatus(doc.ZoomLevel);

            // Restore the new document's saved scroll offset once layout has measured its text.
            ApplyWordWrapToEditor(editor);
            RestoreEditorScrollOffset(editor, doc);
        }
        BindBracketTracker(editor);

        if (editor.DataContext is DocumentViewModel bookmarkDoc)
        {
            if (_editorBookmarkRenderers.TryGetValue(editor, out var bookmarkRenderer))
                bookmarkRenderer.BookmarkedLines = bookmarkDoc.BookmarkedLines;
            SubscribeEditorToBookmarkChanges(editor, bookmarkDoc);
            RefreshBookmarkRenderer(editor);
        }
    }

    /// <summary>
    /// Saves the scroll offset first, while the editor still shows its document, then removes
    /// folding and every tracked subscription and renderer. DocumentChanged, LostFocus and Unloaded
    /// stay attached, and the next Loaded re-adds them without duplicates.
    /// </summary>
    private void TextEditor_Unloaded(object? sender, RoutedEventArgs e)
    {
        if (sender is TextEditor ed)
        {
            ed.DataContextChanged -= TextEditor_DataContextChanged;
            SaveEditorScrollToDocument(ed);
            _foldingService.UninstallFolding(ed);
            UnsubscribeEditorHandlers(ed);
        }
    }

    /// <summary>
    /// Only documents that show their editor have a meaningful editor offset; preview-only
    /// documents keep their previous value.
    /// </summary>
    private static void SaveEditorScrollToDocument(TextEditor editor)
    {
        if (editor.DataContext is DocumentViewModel doc && doc.ShowsEditor)
        {
            doc.VerticalScrollOffset = editor.TextArea.TextView.ScrollOffset.Y;
        }
    }

    /// <summary>
    /// Saving on focus loss keeps the stored offset current before the user moves to another tab or
    /// pane.
    /// </summary>
    private void TextEditor_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextEditor editor)
        {
            SaveEditorScrollToDocument(editor);
        }
    }

    /// <summary>
    /// Handles selection changes from pane 1's tab control only while pane 1 is focused, so a
    /// change in the unfocused pane leaves the shared state alone.
    /// </summary>
    private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel?.ActivePane != 1)
        {
            return;
        }

        UpdateActiveEditorState();
        // Restore scroll position when switching to a markdown preview tab
        var doc = _viewModel.ActiveDocument;
        // Markdown preview tabs get a deferred scroll restore, because their WebView2 content is
        // positioned separately from the editor.
        if (doc?.ShowsMarkdownPreview == true)
            SchedulePreviewScrollRestore();
    }

    /// <summary>
    /// Pane 2 counterpart of TabControl_SelectionChanged, gated on pane 2 being focused.
    /// </summary>
    private void TabControl2_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_viewModel?.ActivePane != 2)
        {
            return;
        }

        UpdateActiveEditorState();
        var doc = _viewModel.ActiveDocumentPane2;
        if (doc?.ShowsMarkdownPreview == true)
            SchedulePreviewScrollRestore();
    }

    /// <summary>
    /// Brings window-level state in line with the focused pane's active document. It points
    /// find/replace at the active editor, syncs the word-wrap controls and zoom text, and enables
    /// the document map only for documents that can use it. An unusable document hides and unbinds
    /// the map without changing the saved setting; a usable one shows it again only if the setting
    /// is on.
    /// </summary>
    private void UpdateActiveEditorState()
    {
        if (_viewModel is null)
        {
            return;
        }

        var activeEditor = GetActiveEditor();

        if (activeEditor is not null)
        {
            _findReplaceVm.SetEditor(activeEditor);
        }

        var doc = _viewModel.ActivePane == 2 ? _viewModel.ActiveDocumentPane2 : _viewModel.ActiveDocument;
        if (doc is not null)
        {
            SyncWordWrapUi();
            if (activeEditor is not null)
            {
                ApplyWordWrapToEditor(activeEditor);
            }

            UpdateZoomStatus(doc.ZoomLevel);
        }

        bool canShowDocumentMap = CanUseDocumentMap(doc);
        documentMapMenuItem.IsEnabled = canShowDocumentMap;
        documentMapToggleButton.IsEnabled = canShowDocumentMap;

        if (!canShowDocumentMap && documentMapBorder.Visibility == Visibility.Visible)
        {
            documentMapBorder.Visibility = Visibility.Collapsed;
            documentMapEditor.Document = null;
            documentMapEditor.SyntaxHighlighting = null;
            SyncDocumentMapUi();
        }
        else if (canShowDocumentMap && _viewModel.Settings.ShowDocumentMap
            && documentMapBorder.Visibility != Visibility.Visible)
        {
            documentMapBorder.Visibility = Visibility.Visible;
            SyncDocumentMapUi();
        }

        BindDocumentMap();
    }

    /// <summary>
    /// Returns pane 2's active document when pane 2 has focus, otherwise pane 1's, and null before
    /// the view model exists.
    /// </summary>
    private DocumentViewModel? GetActiveDocumentForFocusedPane()
    {
        if (_viewModel is null)
        {
            return null;
        }

        return _viewModel.ActivePane == 2
            ? _viewModel.ActiveDocumentPane2
            : _viewModel.ActiveDocument;
    }

    /// <summary>
    /// PreviewMouseDown tunnels, so the pane becomes active before the tab control or editor inside
    /// it handles the click.
    /// </summary>
    private void Pane1_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.ActivePane = 1;
        }
    }

    private void Pane2_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.ActivePane = 2;
        }
    }

    /// <summary>
    /// Shows zoom as a rounded percentage. For example, 1.25 gives "125%", and 1.1 gives
    /// 110.00000000000001, which rounds to "110%".
    /// </summary>
    private void UpdateZoomStatus(double zoomLevel)
    {
        zoomStatusText.Text = $"{Math.Round(zoomLevel * 100)}%";
    }

    /// <summary>
    /// Recomputes foldings every 2 seconds for the selected editor in each pane, using each pane's
    /// active document language. Pane 2 is included only while it has documents, and large-file
    /// documents are skipped. Any exception is logged, so the timer keeps ticking.
    /// </summary>
    private void FoldingTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            var editor = FindVisualChild<TextEditor>(tabControl);
            if (editor != null && _viewModel?.ActiveDocument != null
                && !_viewModel.ActiveDocument.IsLargeFileMode)
                _foldingService.UpdateFoldings(editor, _viewModel.ActiveDocument.LanguageName);

            if (_viewModel?.DocumentsPane2.Count > 0)
            {
                var editor2 = FindVisualChild<TextEditor>(tabControl2);
                if (editor2 != null && _viewModel.ActiveDocumentPane2 != null
                    && !_viewModel.ActiveDocumentPane2.IsLargeFileMode)
                    _foldingService.UpdateFoldings(editor2, _viewModel.ActiveDocumentPane2.LanguageName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Folding timer tick failed: {ex}");
        }
    }

    /// <summary>
    /// Only Ctrl alone counts; Ctrl+Shift fails the equality check. The event is then marked
    /// handled so the editor does not also scroll, and the service computes the next zoom level
    /// from the wheel delta.
    /// </summary>
    private void TextEditor_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var editor = sender as TextEditor;
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            var doc = editor?.DataContext as DocumentViewModel;
            if (doc != null)
            {
                doc.ZoomLevel = _editorCommandService.CalculateNextZoomLevel(doc.ZoomLevel, e.Delta);
                UpdateZoomStatus(doc.ZoomLevel);
            }
        }
    }

    /// <summary>
    /// The dialog is modeless and reused; a new one is created only when none exists or the old one
    /// is no longer loaded. A single-line selection pre-fills the search text, and SetEditor may
    /// receive null when no editor is active.
    /// </summary>
    public void ShowFindReplace(bool replaceMode)
    {
        if (_findReplaceDialog == null || !_findReplaceDialog.IsLoaded)
        {
            _findReplaceDialog = new FindReplaceDialog
            {
                Owner = this,
                DataContext = _findReplaceVm
            };

            // Closing through the view model stops the highlight timer, clears highlights and
            // hides the dialog, so the same window can be shown again. The lambda reads the
            // _findReplaceDialog field when it runs, so it hides whichever dialog is current at
            // that time.
            _findReplaceVm.RequestClose = () =>
            {
                _findReplaceVm.StopHighlightDebounceTimer();
                _findReplaceVm.ClearHighlight();
                _findReplaceDialog.Hide();
            };
        }

        _findReplaceVm.IsReplaceMode = replaceMode;

        // Pre-fill search with selected text if selection stays on a single line.
        var activeEditor = GetActiveEditor();
        if (activeEditor != null &&
            activeEditor.SelectionLength > 0 &&
            !activeEditor.SelectedText.Contains('\n'))
        {
            _findReplaceVm.SearchText = activeEditor.SelectedText;
        }

        _findReplaceVm.SetEditor(activeEditor);
        _findReplaceDialog.Show();
        _findReplaceDialog.FocusSearchBox();
    }

    private void FindCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        LogUiAction("Find dialog opened");
        ShowFindReplace(replaceMode: false);
    }

    private void ReplaceCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        LogUiAction("Replace dialog opened");
        ShowFindReplace(replaceMode: true);
    }

    private void FindNext_Click(object sender, RoutedEventArgs e)
    {
        DoFindNext();
    }

    private void FindNext_Executed(object sender, ExecutedRoutedEventArgs e) => DoFindNext();

    private void FindPrevious_Click(object sender, RoutedEventArgs e)
    {
        DoFindPrevious();
    }

    private void FindPrevious_Executed(object sender, ExecutedRoutedEventArgs e) => DoFindPrevious();

    /// <summary>
    /// Moves the caret to the bracket that matches the one at the caret, found by the service's
    /// search of the document. Preview-only and large-file documents are skipped, and nothing
    /// happens when no match is found.
    /// </summary>
    private void JumpToMatchingBracket_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var editor = GetActiveEditor();
        if (editor?.Document is null)
        {
            return;
        }

        var doc = editor.DataContext as DocumentViewModel;
        if (doc is null || !doc.ShowsEditor || doc.IsLargeFileMode)
        {
            return;
        }

        if (!_editorCommandService.TryFindMatchingBracketOffset(
            editor.Document,
            editor.CaretOffset,
            out int target))
        {
            return;
        }

        var loc = editor.Document.GetLocation(target);
        editor.CaretOffset = target;
        editor.ScrollTo(loc.Line, loc.Column);
        editor.TextArea.Caret.BringCaretToView();
        InvalidateBracketHighlight(editor);
    }

    /// <summary>Ctrl+F2: toggles a bookmark on the caret's current line of the focused tab.</summary>
    private void ToggleBookmark_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Needs an editor with a document whose view model shows the editor.
        var editor = GetActiveEditor();
        if (editor?.Document is null)
            return;

        var doc = editor.DataContext as DocumentViewModel;
        if (doc is null || !doc.ShowsEditor)
            return;

        int caretLine = editor.TextArea.Caret.Line;
        // The service edits the document's bookmark collection in place. Raising BookmarksChanged
        // refreshes every editor subscribed to that document, and this editor is also refreshed
        // directly. The caret line is recorded as the macro action's IntValue.
        _bookmarkService.ToggleBookmark(doc.BookmarkedLines, caretLine);
        doc.RaiseBookmarksChanged();
        RefreshBookmarkRenderer(editor);
        RecordWindowMacroAction(MacroActionType.ToggleBookmark, null, caretLine);
    }

    /// <summary>F2: caret jumps to the next bookmark (wrapping around), matching Notepad++.</summary>
    private void NextBookmark_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Asks the service for the next bookmarked line after the caret's line; when it reports
        // none, the caret stays put. On success the caret goes to column 1 of that line.
        var editor = GetActiveEditor();
        if (editor?.Document is null)
            return;

        var doc = editor.DataContext as DocumentViewModel;
        if (doc is null || !doc.ShowsEditor)
            return;

        if (!_bookmarkService.TryGetNextBookmark(
            doc.BookmarkedLines,
            editor.TextArea.Caret.Line,
            out int target))
            return;

        editor.TextArea.Caret.Line = target;
        editor.TextArea.Caret.Column = 1;
        editor.ScrollToLine(target);
        editor.TextArea.Caret.BringCaretToView();
        RecordWindowMacroAction(MacroActionType.NextBookmark);
    }

    /// <summary>Shift+F2: caret jumps to the previous bookmark (wrapping around).</summary>
    private void PreviousBookmark_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Mirror of NextBookmark_Executed, using the service's previous-bookmark lookup from the
        // caret line.
        var editor = GetActiveEditor();
        if (editor?.Document is null)
            return;

        var doc = editor.DataContext as DocumentViewModel;
        if (doc is null || !doc.ShowsEditor)
            return;

        if (!_bookmarkService.TryGetPreviousBookmark(
            doc.BookmarkedLines,
            editor.TextArea.Caret.Line,
            out int target))
            return;

        editor.TextArea.Caret.Line = target;
        editor.TextArea.Caret.Column = 1;
        editor.ScrollToLine(target);
        editor.TextArea.Caret.BringCaretToView();
        RecordWindowMacroAction(MacroActionType.PreviousBookmark);
    }

    /// <summary>Ctrl+Shift+F2: removes every bookmark in the focused tab, after a confirm.</summary>
    private void ClearAllBookmarks_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // The confirmation box is passed as a delegate, so the service decides when to ask. When
        // the service returns false, no event is raised, nothing is refreshed and no macro action
        // is recorded.
        var editor = GetActiveEditor();
        if (editor?.Document is null)
            return;

        var doc = editor.DataContext as DocumentViewModel;
        if (doc is null || !doc.ShowsEditor)
            return;

        if (!_bookmarkService.TryClearAllBookmarks(
            doc.BookmarkedLines,
            () => MessageBox.Show("Clear all bookmarks?", "Notepad++ Clone", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
            return;

        doc.RaiseBookmarksChanged();
        RefreshBookmarkRenderer(editor);
        RecordWindowMacroAction(MacroActionType.ClearAllBookmarks);
    }

    /// <summary>
    /// Clear-all bookmarks for macro playback. Uses the currently focused editor (same as
    /// ToggleBookmark) but skips the confirmation dialog so playback never blocks on a modal.
    /// </summary>
    private void ClearAllBookmarksForMacroPlayback()
    {
        // Same steps as ClearAllBookmarks_Executed, except that the confirm delegate always
        // returns true and no macro action is recorded.
        var editor = GetActiveEditor();
        if (editor?.Document is null)
            return;

        var doc = editor.DataContext as DocumentViewModel;
        if (doc is null || !doc.ShowsEditor)
            return;

        if (!_bookmarkService.TryClearAllBookmarks(doc.BookmarkedLines, () => true))
            return;

        doc.RaiseBookmarksChanged();
        RefreshBookmarkRenderer(editor);
    }

    /// <summary>
    /// One margin renderer per editor, reused across loads.
    /// </summary>
    private void AttachBookmarkRenderer(TextEditor editor)
    {
        if (!_editorBookmarkRenderers.TryGetValue(editor, out var renderer))
        {
            renderer = new BookmarkMarginRenderer();
            _editorBookmarkRenderers[editor] = renderer;
        }

        // Index 0 puts the bookmark gutter before the other left margins.
        if (!editor.TextArea.LeftMargins.Contains(renderer))
            editor.TextArea.LeftMargins.Insert(0, renderer);

        if (editor.DataContext is DocumentViewModel doc)
        {
            // The margin reads the document's own bookmark collection, so the service's in-place
            // edits show up on the next refresh.
            renderer.BookmarkedLines = doc.BookmarkedLines;
            SubscribeEditorToBookmarkChanges(editor, doc);
        }
    }

    /// <summary>
    /// Detaches the bookmark event first, then removes the margin and the dictionary entry.
    /// </summary>
    private void DetachBookmarkRenderer(TextEditor editor)
    {
        UnsubscribeEditorFromBookmarkChanges(editor);

        if (_editorBookmarkRenderers.TryGetValue(editor, out var renderer))
        {
            editor.TextArea.LeftMargins.Remove(renderer);
            _editorBookmarkRenderers.Remove(editor);
        }
    }

    /// <summary>
    /// Replaces any earlier subscription of this editor; the handler refreshes this editor's margin
    /// only.
    /// </summary>
    private void SubscribeEditorToBookmarkChanges(TextEditor editor, DocumentViewModel doc)
    {
        UnsubscribeEditorFromBookmarkChanges(editor);
        Action handler = () => RefreshBookmarkRenderer(editor);
        doc.BookmarksChanged += handler;
        _editorBookmarkChangedSubscriptions[editor] = (doc, handler);
    }

    private void UnsubscribeEditorFromBookmarkChanges(TextEditor editor)
    {
        if (_editorBookmarkChangedSubscriptions.TryGetValue(editor, out var sub))
        {
            sub.Doc.BookmarksChanged -= sub.Handler;
            _editorBookmarkChangedSubscriptions.Remove(editor);
        }
    }

    /// <summary>
    /// Reassigns the bookmarked lines from the editor's current document before redrawing, so the
    /// margin follows a DataContext change.
    /// </summary>
    private void RefreshBookmarkRenderer(TextEditor editor)
    {
        if (_editorBookmarkRenderers.TryGetValue(editor, out var renderer))
        {
            if (editor.DataContext is DocumentViewModel doc)
                renderer.BookmarkedLines = doc.BookmarkedLines;
            renderer.Refresh();
        }
    }

    /// <summary>
    /// With empty search text nothing is searched, and the find dialog opens instead. Otherwise the
    /// search runs in the active editor and is recorded for macros.
    /// </summary>
    private void DoFindNext()
    {
        if (!string.IsNullOrEmpty(_findReplaceVm.SearchText))
        {
            _findReplaceVm.SetEditor(GetActiveEditor());
            _findReplaceVm.FindNextCommand.Execute(null);
            RecordWindowMacroAction(MacroActionType.FindNext);
        }
        else
        {
            ShowFindReplace(replaceMode: false);
        }
    }

    private void DoFindPrevious()
    {
        if (!string.IsNullOrEmpty(_findReplaceVm.SearchText))
        {
            _findReplaceVm.SetEditor(GetActiveEditor());
            _findReplaceVm.FindPreviousCommand.Execute(null);
            RecordWindowMacroAction(MacroActionType.FindPrevious);
        }
        else
        {
            ShowFindReplace(replaceMode: false);
        }
    }

    private void FindInFiles_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        LogUiAction("Find in Files opened");
        ShowFindInFiles(replaceMode: false);
    }

    private void ReplaceInFiles_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        LogUiAction("Replace in Files opened");
        ShowFindInFiles(replaceMode: true);
    }

    /// <summary>
    /// Modeless find-in-files dialog, reused while it is loaded. A single-line selection pre-fills
    /// the search text. If the search directory is still empty, it is set to the folder of the
    /// focused document's file; untitled documents leave it empty.
    /// </summary>
    private void ShowFindInFiles(bool replaceMode)
    {
        if (_findInFilesDialog == null || !_findInFilesDialog.IsLoaded)
        {
            _findInFilesDialog = new FindInFilesDialog
            {
                Owner = this,
                DataContext = _findInFilesVm
            };

            _findInFilesVm!.RequestClose = () => _findInFilesDialog.Hide();
        }

        _findInFilesVm!.IsReplaceMode = replaceMode;

        var activeEditor = GetActiveEditor();
        if (activeEditor != null &&
            activeEditor.SelectionLength > 0 &&
            !activeEditor.SelectedText.Contains('\n'))
        {
            _findInFilesVm.SearchText = activeEditor.SelectedText;
        }

        if (string.IsNullOrWhiteSpace(_findInFilesVm.SearchDirectory))
        {
            var activeDoc = _viewModel!.ActivePane == 2 ? _viewModel.ActiveDocumentPane2 : _viewModel.ActiveDocument;
            if (activeDoc?.FilePath is not null)
            {
                var dir = System.IO.Path.GetDirectoryName(activeDoc.FilePath);
                if (dir is not null)
                    _findInFilesVm.SearchDirectory = dir;
            }
        }

        _findInFilesDialog.Show();
        _findInFilesDialog.FocusSearchBox();
        UpdateFindInFilesPanelLayout();
    }

    private void FindInFilesVm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FindInFilesViewModel.IsResultsPanelVisible))
        {
            UpdateFindInFilesPanelLayout();
        }
    }

    /// <summary>
    /// Shows or hides the results panel by sizing the grid rows. When visible, the row gets the
    /// minimum height, the remembered height and a splitter row. When hidden, the current height is
    /// remembered only if it is above zero, and both rows are set to zero.
    /// </summary>
    private void UpdateFindInFilesPanelLayout()
    {
        if (_findInFilesVm!.IsResultsPanelVisible)
        {
            findInFilesPanelRow.MinHeight = Helpers.FindInFilesPanelLayoutHelper.MINIMUM_PANEL_HEIGHT;
            findInFilesPanelRow.Height = Helpers.FindInFilesPanelLayoutHelper.GetVisiblePanelHeight(_findInFilesPanelHeight);
            findInFilesSplitterRow.Height = new GridLength(Helpers.FindInFilesPanelLayoutHelper.SPLITTER_HEIGHT);
            findInFilesPanelSplitter.Visibility = Visibility.Visible;
            findInFilesPanel.Visibility = Visibility.Visible;
        }
        else
        {
            if (findInFilesPanelRow.Height.Value > 0)
                _findInFilesPanelHeight = Helpers.FindInFilesPanelLayoutHelper.CapturePanelHeight(findInFilesPanelRow.Height);

            findInFilesPanel.Visibility = Visibility.Collapsed;
            findInFilesPanelSplitter.Visibility = Visibility.Collapsed;

            // Zero out both rows so the window's min-height only accounts for the editor area when the panel is hidden.
            findInFilesPanelRow.MinHeight = 0;
            findInFilesPanelRow.Height = new GridLength(0);
            findInFilesSplitterRow.Height = new GridLength(0);
        }
    }

    /// <summary>
    /// Collects each open document once, pane 1 first, as title, file path and full current text.
    /// The HashSet skips a document object that appears in both pane collections.
    /// </summary>
    private IReadOnlyList<(string Label, string Identifier, string Content)> SnapshotOpenDocuments()
    {
        var docs = new List<(string, string, string)>();
        var seen = new HashSet<DocumentViewModel>();
        void AddDocuments(System.Collections.ObjectModel.ObservableCollection<DocumentViewModel> collection)
        {
            foreach (var doc in collection)
            {
                if (seen.Add(doc))
                    docs.Add((doc.Title, doc.FilePath, doc.Document.Text));
            }
        }

        AddDocuments(_viewModel!.Documents);
        AddDocuments(_viewModel.DocumentsPane2);
        return docs;
    }

    /// <summary>
    /// The identifier is matched case-insensitively against each document's path or title. An
    /// unknown identifier changes nothing.
    /// </summary>
    private void ApplyOpenDocumentReplacement(string identifier, string newContent)
    {
        var doc = FindDocumentByIdentifier(identifier);
        if (doc is not null)
        {
            doc.Document.Text = newContent;
        }
    }

    /// <summary>
    /// Brings the match's file to the front, either by activating an open document or by opening it
    /// from disk. It then positions the caret on a later dispatcher pass at Background priority, so
    /// the tab switch is processed first. Line, column and length are clamped to the target line.
    /// Example: a line spanning offsets 100–120, column 15 and length 10 give offset 114 and a
    /// selection of 6 characters.
    /// </summary>
    private void NavigateToFindInFilesResult(FindInFilesMatch match)
    {
        if (match.IsOpenDocument)
        {
            var doc = FindDocumentByIdentifier(match.FilePath);
            if (doc is not null)
            {
                ActivateDocument(doc);
            }
        }
        else
        {
            _viewModel!.OpenSpecificFile(match.FilePath);
        }

        Dispatcher.InvokeAsync(new Action(() =>
        {
            var editor = GetActiveEditor();
            if (editor is null) return;

            int targetLine = Math.Min(match.LineNumber, editor.Document.LineCount);
            var docLine = editor.Document.GetLineByNumber(targetLine);
            int columnOffset = Math.Max(0, match.ColumnNumber - 1);
            int absoluteOffset = Math.Min(docLine.Offset + columnOffset, docLine.EndOffset);

            editor.ScrollTo(targetLine, columnOffset + 1);
            editor.Select(absoluteOffset, Math.Min(match.MatchLength, docLine.EndOffset - absoluteOffset));
            editor.Focus();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Searches pane 1 and then pane 2 and returns the first document whose file path or title
    /// equals the identifier, ignoring case; untitled documents can only match by title.
    /// </summary>
    private DocumentViewModel? FindDocumentByIdentifier(string identifier)
    {
        var doc = _viewModel!.Documents.FirstOrDefault(d =>
            string.Equals(d.FilePath, identifier, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(d.Title, identifier, StringComparison.OrdinalIgnoreCase));
        doc ??= _viewModel.DocumentsPane2.FirstOrDefault(d =>
            string.Equals(d.FilePath, identifier, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(d.Title, identifier, StringComparison.OrdinalIgnoreCase));
        return doc;
    }

    /// <summary>
    /// Focuses the pane that holds the document and makes it that pane's active tab. A document in
    /// neither pane is ignored, and one in both panes is activated in pane 1.
    /// </summary>
    private void ActivateDocument(DocumentViewModel doc)
    {
        if (_viewModel!.Documents.Contains(doc))
        {
            _viewModel.ActivePane = 1;
            _viewModel.ActiveDocument = doc;
        }
        else if (_viewModel.DocumentsPane2.Contains(doc))
        {
            _viewModel.ActivePane = 2;
            _viewModel.ActiveDocumentPane2 = doc;
        }
    }

    private void GoToLine_Click(object sender, RoutedEventArgs e)
    {
        ShowGoToLine();
    }

    private void GoToLine_Executed(object sender, ExecutedRoutedEventArgs e) => ShowGoToLine();

    /// <summary>
    /// Modal dialog seeded with the caret line, with the document's line count as the maximum.
    /// RequestClose sets DialogResult to true, which closes the dialog. The caret moves only when
    /// ShowDialog returns true and a result is set, and the jump is recorded for macros.
    /// </summary>
    private void ShowGoToLine()
    {
        var editor = GetActiveEditor();
        if (editor is null) return;

        var vm = new GoToLineViewModel
        {
            MaxLine = editor.Document.LineCount,
            LineNumber = editor.TextArea.Caret.Line.ToString()
        };
        var dialog = new GoToLineDialog { Owner = this, DataContext = vm };
        vm.RequestClose = () => dialog.DialogResult = true;

        if (dialog.ShowDialog() == true && vm.Result.HasValue)
        {
            editor.ScrollToLine(vm.Result.Value);
            editor.TextArea.Caret.Line = vm.Result.Value;
            editor.TextArea.Caret.Column = 1;
            editor.TextArea.Caret.BringCaretToView();
            RecordWindowMacroAction(MacroActionType.GoToLine, intValue: vm.Result.Value);
        }
    }

    private void PlayMacro_Executed(object sender, ExecutedRoutedEventArgs e) => PlaySavedMacro();

    private void PlayMacro_Click(object sender, RoutedEventArgs e) => PlaySavedMacro();

    /// <summary>
    /// Plays the saved macro action by action and reports the outcome in the status text. An empty
    /// macro, or one the view model refuses to start, only updates the status. EndMacroPlayback
    /// sits in finally, so playback state is released even if an action throws. Example: 5 actions
    /// where one returns false give "Macro: played 4, skipped 1".
    /// </summary>
    private void PlaySavedMacro()
    {
        var actions = _viewModel!.GetSavedMacroActions();
        if (actions.Count == 0)
        {
            _viewModel.MacroStatusText = "Macro: nothing to play";
            return;
        }

        if (!_viewModel.TryBeginMacroPlayback())
        {
            _viewModel.MacroStatusText = "Macro: busy";
            return;
        }

        int played = 0;
        int skipped = 0;
        try
        {
            foreach (var action in actions)
            {
                if (ExecuteMacroAction(action))
                    played++;
                else
                    skipped++;
            }
        }
        finally
        {
            _viewModel.EndMacroPlayback();
        }

        _viewModel.MacroStatusText = skipped == 0
            ? $"Macro: played {played} action(s)"
            : $"Macro: played {played}, skipped {skipped}";
    }

    /// <summary>
    /// Each action first activates its recorded document and is then offered to the view model.
    /// Only if the view model does not handle it does the window run the editor-level equivalent.
    /// Unknown types return false and count as skipped, and handlers called here with a null event
    /// argument never read it.
    /// </summary>
    private bool ExecuteMacroAction(MacroAction action)
    {
        ActivateDocumentForMacroAction(action);

        if (_viewModel!.ExecuteMacroAction(action))
            return true;

        switch (action.ActionType)
        {
            case MacroActionType.TextChange:
                return ApplyTextChangeAction(action);
            case MacroActionType.Undo:
                GetActiveEditor()?.Undo();
                return true;
            case MacroActionType.Redo:
                GetActiveEditor()?.Redo();
                return true;
            case MacroActionType.Cut:
                GetActiveEditor()?.Cut();
                return true;
            case MacroActionType.Copy:
                GetActiveEditor()?.Copy();
                return true;
            case MacroActionType.Paste:
                GetActiveEditor()?.Paste();
                return true;
            case MacroActionType.DeleteSelection:
                Delete_Click(this, new RoutedEventArgs());
                return true;
            case MacroActionType.SelectAll:
                GetActiveEditor()?.SelectAll();
                return true;
            case MacroActionType.FindNext:
                DoFindNext();
                return true;
            case MacroActionType.FindPrevious:
                DoFindPrevious();
                return true;
            case MacroActionType.GoToLine:
                return ApplyGoToLineAction(action);
            case MacroActionType.ToggleTheme:
                ToggleTheme();
                return true;
            case MacroActionType.PrettyPrintJson:
                PrettyPrintJson_Click(this, new RoutedEventArgs());
                return true;
            case MacroActionType.PrettyPrintXml:
                PrettyPrintXml_Click(this, new RoutedEventArgs());
                return true;
            case MacroActionType.PrettyPrintYaml:
                PrettyPrintYaml_Click(this, new RoutedEventArgs());
                return true;
            case MacroActionType.MinifyJson:
                MinifyJson_Click(this, new RoutedEventArgs());
                return true;
            case MacroActionType.PrettyPrintAuto:
                PrettyPrint_Executed(this, null!);
                return true;
            case MacroActionType.ConvertEscapedNewlines:
                ConvertEscapedNewlines_Click(this, new RoutedEventArgs());
                return true;
            case MacroActionType.SetPreviewViewMode:
                // View-mode actions apply only to preview-capable documents. The recorded int is
                // mapped back to a DocumentViewMode, and invalid values become Preview.
                var doc = GetActiveDocumentForFocusedPane();
                if (doc?.SupportsPreview == true)
                {
                    SetDocumentViewMode(doc, ResolveRecordedViewMode(action.IntValue));
                    return true;
                }
                return false;
            case MacroActionType.ToggleBookmark:
                ToggleBookmark_Executed(this, null!);
                return true;
            case MacroActionType.NextBookmark:
                NextBookmark_Executed(this, null!);
                return true;
            case MacroActionType.PreviousBookmark:
                PreviousBookmark_Executed(this, null!);
                return true;
            case MacroActionType.ClearAllBookmarks:
                ClearAllBookmarksForMacroPlayback();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Actions without a path act on whatever is focused. A path that is not open but exists on
    /// disk is opened first; if the document still cannot be found, focus stays where it was.
    /// </summary>
    private void ActivateDocumentForMacroAction(MacroAction action)
    {
        if (string.IsNullOrWhiteSpace(action.DocumentPath))
            return;

        var doc = FindDocumentByIdentifier(action.DocumentPath);
        if (doc is null && File.Exists(action.DocumentPath))
        {
            _viewModel!.OpenSpecificFile(action.DocumentPath);
            doc = FindDocumentByIdentifier(action.DocumentPath);
        }

        if (doc is not null)
            ActivateDocument(doc);
    }

    /// <summary>
    /// Replays a recorded edit at an absolute offset. It removes RemovalLength characters, or the
    /// length of RemovedText when RemovalLength is absent, then inserts InsertedText at the same
    /// offset. An offset outside 0..TextLength, or a removal past the end, returns false before
    /// anything changes. Example: "hello world" (11 characters), offset 6, removal 5 and inserted
    /// "there" give "hello there".
    /// </summary>
    private bool ApplyTextChangeAction(MacroAction action)
    {
        var editor = GetActiveEditor();
        if (editor is null || action.Offset is null)
            return false;

        int offset = action.Offset.Value;
        if (offset < 0 || offset > editor.Document.TextLength)
            return false;

        int removalLength = action.RemovalLength ?? (action.RemovedText?.Length ?? 0);
        if (removalLength > 0)
        {
            if (offset + removalLength > editor.Document.TextLength)
                return false;

            editor.Document.Remove(offset, removalLength);
        }

        if (!string.IsNullOrEmpty(action.InsertedText))
            editor.Document.Insert(offset, action.InsertedText);

        return true;
    }

    /// <summary>
    /// The recorded line must lie within 1..LineCount of the current document; otherwise the action
    /// counts as skipped.
    /// </summary>
    private bool ApplyGoToLineAction(MacroAction action)
    {
        if (action.IntValue is null)
            return false;

        var editor = GetActiveEditor();
        if (editor is null)
            return false;

        int line = action.IntValue.Value;
        if (line < 1 || line > editor.Document.LineCount)
            return false;

        editor.ScrollToLine(line);
        editor.TextArea.Caret.Line = line;
        editor.TextArea.Caret.Column = 1;
        editor.TextArea.Caret.BringCaretToView();
        return true;
    }

    /// <summary>
    /// Records the action against the path of the focused pane's active document. For untitled
    /// documents the path is null, so playback will not switch documents for that action.
    /// </summary>
    private void RecordWindowMacroAction(MacroActionType actionType, string? stringValue = null, int? intValue = null)
    {
        var doc = _viewModel!.ActivePane == 2 ? _viewModel.ActiveDocumentPane2 : _viewModel.ActiveDocument;
        _viewModel.RecordMacroAction(new MacroAction
        {
            ActionType = actionType,
            StringValue = stringValue,
            IntValue = intValue,
            DocumentPath = doc?.FilePath
        });
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Undo");
        GetActiveEditor()?.Undo();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Redo");
        GetActiveEditor()?.Redo();
    }

    private void Cut_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Cut");
        GetActiveEditor()?.Cut();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Copy");
        GetActiveEditor()?.Copy();
        RecordWindowMacroAction(MacroActionType.Copy);
    }

    private void Paste_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Paste");
        GetActiveEditor()?.Paste();
    }

    /// <summary>
    /// Deletes only an existing selection; with nothing selected it does nothing, and no character
    /// at the caret is removed.
    /// </summary>
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Delete selection");
        var editor = GetActiveEditor();
        if (editor is not null && editor.SelectionLength > 0)
            editor.Document.Remove(editor.SelectionStart, editor.SelectionLength);
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Select all");
        GetActiveEditor()?.SelectAll();
        RecordWindowMacroAction(MacroActionType.SelectAll);
    }

    /// <summary>
    /// The document text is replaced only if the conversion changed it, so an unchanged document is
    /// not rewritten.
    /// </summary>
    private void ConvertEscapedNewlines_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Convert escaped newlines");
        var editor = GetActiveEditor();
        if (editor is null) return;

        var original = editor.Document.Text;
        var converted = _editorCommandService.ConvertEscapedNewlines(original);
        if (converted != original)
            editor.Document.Text = converted;
    }

    /// <summary>
    /// Ignores the change events raised by SyncWordWrapUi. Otherwise it reads the new state from
    /// whichever control fired, passes it to the view model, and re-syncs both controls from the
    /// active document.
    /// </summary>
    private void WordWrapUi_Changed(object sender, RoutedEventArgs e)
    {
        if (_isSyncingWordWrapUi)
            return;

        bool enabled = sender switch
        {
            ToggleButton tb => tb.IsChecked == true,
            MenuItem mi => mi.IsChecked,
            _ => false
        };
        LogUiAction(enabled ? "Enable word wrap" : "Disable word wrap");
        _viewModel!.SetWordWrapEnabled(enabled);
        SyncWordWrapUi();
    }

    /// <summary>
    /// Shows the focused document's WordWrap on both controls, or false when no document is
    /// focused. The guard flag is set during the update so their Checked/Unchecked handlers ignore
    /// it, and finally resets the flag even if setting a control throws.
    /// </summary>
    private void SyncWordWrapUi()
    {
        var doc = _viewModel!.ActivePane == 2 ? _viewModel.ActiveDocumentPane2 : _viewModel.ActiveDocument;
        bool enabled = doc?.WordWrap ?? false;

        _isSyncingWordWrapUi = true;
        try
        {
            wordWrapMenuItem.IsChecked = enabled;
            wordWrapToggleButton.IsChecked = enabled;
        }
        finally
        {
            _isSyncingWordWrapUi = false;
        }
    }

    /// <summary>
    /// Keeps the document watcher and word wrap on the editor's current document when its
    /// DataContext changes.
    /// </summary>
    private void TextEditor_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not TextEditor editor)
            return;

        if (editor.DataContext is DocumentViewModel doc)
            SubscribeEditorToDocumentZoom(editor, doc);

        ApplyWordWrapToEditor(editor);
    }

    /// <summary>
    /// Editors without a DocumentViewModel keep their current wrap setting.
    /// </summary>
    private static void ApplyWordWrapToEditor(TextEditor editor)
    {
        if (editor.DataContext is DocumentViewModel doc)
            WordWrapEditorHelper.ApplyWordWrap(editor, doc.WordWrap);
    }

    /// <summary>
    /// Flips the map based on its current visibility and saves the choice. If the map is being
    /// turned on but the focused document cannot use it, the map stays hidden, is unbound, and the
    /// setting is saved as off.
    /// </summary>
    private void ToggleDocumentMap_Click(object sender, RoutedEventArgs e)
    {
        bool show = documentMapBorder.Visibility != Visibility.Visible;
        LogUiAction("Toggle document map: " + (show ? "on" : "off"));

        if (show && !CanUseDocumentMap(GetActiveDocumentForFocusedPane()))
        {
            documentMapBorder.Visibility = Visibility.Collapsed;
            documentMapEditor.Document = null;
            documentMapEditor.SyntaxHighlighting = null;
            _viewModel!.Settings.ShowDocumentMap = false;
            _viewModel.SaveSettings();
            SyncDocumentMapUi();
            return;
        }

        documentMapBorder.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _viewModel!.Settings.ShowDocumentMap = show;
        _viewModel.SaveSettings();
        SyncDocumentMapUi();

        if (show)
        {
            BindDocumentMap();
        }
    }

    private void SyncDocumentMapUi()
    {
        bool show = documentMapBorder.Visibility == Visibility.Visible;
        documentMapMenuItem.IsChecked = show;
        documentMapToggleButton.IsChecked = show;
    }

    /// <summary>
    /// Usable only for a non-null document that shows its editor and is not in large-file mode.
    /// </summary>
    private static bool CanUseDocumentMap(DocumentViewModel? doc)
        => doc is { ShowsEditor: true, IsLargeFileMode: false };

    /// <summary>
    /// Flips and saves the auto-reload setting. Turning it on runs a check right away instead of
    /// waiting for the next monitor tick.
    /// </summary>
    private void ToggleAutoRefresh_Click(object sender, RoutedEventArgs e)
    {
        bool enabled = !_viewModel!.Settings.AutoReloadOnExternalChange;
        _viewModel.Settings.AutoReloadOnExternalChange = enabled;
        _viewModel.SaveSettings();
        LogUiAction("Toggle auto refresh: " + (enabled ? "on" : "off"));
        SyncAutoRefreshUi();

        if (enabled)
        {
            _viewModel.CheckForExternalFileChangesForOpenDocuments(false);
        }
    }

    private void SyncAutoRefreshUi()
    {
        bool enabled = _viewModel!.Settings.AutoReloadOnExternalChange;
        autoRefreshToggleButton.IsChecked = enabled;
        autoRefreshStatusText.Text = enabled ? "Auto Refresh: On" : "Auto Refresh: Off";
    }

    /// <summary>
    /// Binds the map editor to the same TextDocument as the focused document, so the map shows the
    /// live text. The document and highlighting are replaced only when the document differs, and
    /// the viewport rectangle is updated on a later dispatcher pass at Loaded priority.
    /// </summary>
    private void BindDocumentMap()
    {
        if (documentMapBorder.Visibility != Visibility.Visible || _viewModel is null)
        {
            return;
        }

        DocumentViewModel? doc = _viewModel.ActivePane == 2
            ? _viewModel.ActiveDocumentPane2
            : _viewModel.ActiveDocument;

        if (!CanUseDocumentMap(doc))
        {
            documentMapEditor.Document = null;
            documentMapEditor.SyntaxHighlighting = null;
            return;
        }

        var safeDoc = doc!;
        if (!ReferenceEquals(documentMapEditor.Document, safeDoc.Document))
        {
            documentMapEditor.Document = safeDoc.Document;
            documentMapEditor.SyntaxHighlighting = safeDoc.SyntaxHighlighting;
            ApplyDarkModeTransformer(documentMapEditor);
        }

        EnsureDocumentMapNormalizer(documentMapEditor);
        Dispatcher.InvokeAsync(UpdateDocumentMapViewport, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Adds the normalizing transformer once per editor and redraws so it takes effect.
    /// </summary>
    private static void EnsureDocumentMapNormalizer(TextEditor editor)
    {
        var transformers = editor.TextArea.TextView.LineTransformers;
        if (transformers.OfType<DocumentMapNormalizingTransformer>().Any())
        {
            return;
        }

        transformers.Add(new DocumentMapNormalizingTransformer());

        editor.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// Scrolls the map and places its viewport rectangle to match the main editor. The main view's
    /// top and height become fractions of its document height, which are mapped onto the map's
    /// document height. The map is scrolled to center that region within its range, and the
    /// rectangle is placed against the map's resulting scroll offset.
    /// </summary>
    private void UpdateDocumentMapViewport()
    {
        if (documentMapBorder.Visibility != Visibility.Visible)
        {
            return;
        }

        var mainEditor = GetActiveEditor();
        if (mainEditor is null || documentMapEditor.Document is null)
        {
            return;
        }

        TextView mainTv = mainEditor.TextArea.TextView;
        TextView mapTv = documentMapEditor.TextArea.TextView;

        double mainScrollOffset = mainTv.ScrollOffset.Y;
        double mainViewportHeight = mainTv.ActualHeight;

        if (mainViewportHeight <= 0)
        {
            return;
        }

        double mapDocHeight = mapTv.DocumentHeight;
        double mapContainerHeight = documentMapGrid.ActualHeight;

        if (mapDocHeight <= 0 || mapContainerHeight <= 0)
        {
            return;
        }

        double mainDocHeight = mainTv.DocumentHeight;
        if (mainDocHeight <= 0)
        {
            return;
        }

        double relativeTop = mainScrollOffset / mainDocHeight;
        double relativeHeight = mainViewportHeight / mainDocHeight;

        // Example: main height 10000, viewport 500 and offset 2500 give fractions 0.25 and 0.05;
        // with a map height of 2000, the rectangle's top is 500 and its height 100.
        double mapViewportTop = relativeTop * mapDocHeight;
        double mapViewportHeight = relativeHeight * mapDocHeight;

        // A region smaller than 4 pixels on the map is drawn 4 pixels tall.
        if (mapViewportHeight < 4)
        {
            mapViewportHeight = 4;
        }

        // Centering continues the example: with a container of 400, the target is 500+50−200 =
        // 350, clamped to 0..(2000−400), so it stays 350 and the rectangle sits 150 pixels from
        // the container's top.
        double targetMapScrollY = mapViewportTop + (mapViewportHeight / 2) - (mapContainerHeight / 2);
        targetMapScrollY = Math.Max(0, Math.Min(targetMapScrollY, mapDocHeight - mapContainerHeight));

        documentMapEditor.ScrollToVerticalOffset(targetMapScrollY);

        // The rectangle is positioned against the offset the map reports after scrolling, not
        // against the computed target.
        double actualMapScroll = mapTv.ScrollOffset.Y;
        double viewportRelativeTop = mapViewportTop - actualMapScroll;

        // Before the overlay has a width, the border's width is used instead.
        documentMapViewport.Width = documentMapOverlay.ActualWidth > 0
            ? documentMapOverlay.ActualWidth
            : documentMapBorder.Width;
        documentMapViewport.Height = mapViewportHeight;

        Canvas.SetTop(documentMapViewport, viewportRelativeTop);
        Canvas.SetLeft(documentMapViewport, 0);
    }

    /// <summary>
    /// Captures the mouse so a drag keeps working when the pointer leaves the map, and jumps the
    /// main editor to the clicked position.
    /// </summary>
    private void DocumentMap_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _documentMapDragging = true;
        documentMapGrid.CaptureMouse();
        ScrollMainEditorToMapPosition(e.GetPosition(documentMapGrid).Y);
        e.Handled = true;
    }

    private void DocumentMap_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_documentMapDragging)
        {
            return;
        }

        ScrollMainEditorToMapPosition(e.GetPosition(documentMapGrid).Y);
        e.Handled = true;
    }

    private void DocumentMap_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_documentMapDragging)
        {
            return;
        }

        _documentMapDragging = false;
        documentMapGrid.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void ScrollMainEditorToMapPosition(double mouseY)
    {
        var mainEditor = GetActiveEditor();
        if (mainEditor is null || documentMapEditor.Document is null)
        {
            return;
        }

        TextView mapTv = documentMapEditor.TextArea.TextView;

        double mapScrollOffset = mapTv.ScrollOffset.Y;
        double absoluteMapY = mapScrollOffset + mouseY;

        double mapDocHeight = mapTv.DocumentHeight;
        if (mapDocHeight <= 0)
        {
            return;
        }

        int totalMainLines = documentMapEditor.Document.LineCount;
        int targetLineOneBased = (int)Math.Round((absoluteMapY / mapDocHeight) * totalMainLines);

        targetLineOneBased = Math.Max(1, Math.Min(targetLineOneBased, totalMainLines));

        mainEditor.ScrollToLine(targetLineOneBased);

        var docLine = mainEditor.Document.GetLineByNumber(targetLineOneBased);
        mainEditor.CaretOffset = docLine.Offset;
    }

    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        ToggleTheme();
    }

    /// <summary>
    /// Advances the theme preference to the next value in its cycle, saves it, applies it and
    /// records the change for macros.
    /// </summary>
    private void ToggleTheme()
    {
        string newPreference = ThemePreference.NextInCycle(_viewModel!.Settings.Theme);
        _viewModel.Settings.Theme = newPreference;
        _viewModel.SaveSettings();
        ApplyAndRefresh(newPreference);
        RecordWindowMacroAction(MacroActionType.ToggleTheme);
    }


    /// <summary>
    /// Resolves <paramref name="preference"/> to effective dark/light and runs the synchronous refresh
    /// chain. Called from the constructor, the theme toggle, Windows theme changes, and the
    /// Preferences dialog's live-preview callback.
    /// </summary>
    internal void ApplyAndRefresh(string preference)
    {
        // The canonical preference is resolved against the Windows apps-theme setting to choose
        // dark or light, and the same canonical value drives the dependent refresh.
        string canonical = ThemePreference.Canonicalize(preference);
        App.ApplyEffectiveTheme(ThemePreference.ResolveIsDark(canonical, _windowsTheme.IsAppsDark));
        RefreshThemeDependents(canonical);
    }

    /// <summary>
    /// Reapplies theme-dependent state: the toolbar icon, the options and transformers of each
    /// pane's selected editor and of the document map, the cached drawing of every tracked bracket
    /// and bookmark renderer, all previews, and the help window. Editors not in the visual tree
    /// pick up the theme on their next Loaded.
    /// </summary>
    private void RefreshThemeDependents(string canonicalPreference)
    {
        UpdateThemeToggleIcon(canonicalPreference);

        var editor1 = FindVisualChild<TextEditor>(tabControl);
        if (editor1 is not null)
        {
            ApplyEditorOptions(editor1);
            ApplyDarkModeTransformer(editor1);
            ApplyMarkdownSourceColorizer(editor1);
        }

        if (_viewModel!.DocumentsPane2.Count > 0)
        {
            var editor2 = FindVisualChild<TextEditor>(tabControl2);
            if (editor2 is not null)
            {
                ApplyEditorOptions(editor2);
                ApplyDarkModeTransformer(editor2);
                ApplyMarkdownSourceColorizer(editor2);
            }
        }

        if (documentMapEditor.Document is not null)
        {
            ApplyDarkModeTransformer(documentMapEditor);
        }

        foreach (var renderer in _editorBracketRenderers.Values)
            renderer.InvalidateCache();
        foreach (var renderer in _editorBookmarkRenderers.Values)
            renderer.InvalidateCache();

        RenderAllPreviews();
        SchedulePreviewScrollRestore();
        _helpWindow?.RefreshForTheme();
    }

    private void UpdateThemeToggleIcon(string canonicalPreference)
    {
        themeToggleIcon.Preference = canonicalPreference;
        themeToggleButton.ToolTip = ThemePreference.FormatToolbarTooltip(canonicalPreference, App.IsDarkTheme);
    }

    private void OnWindowsThemeChanged(object? sender, EventArgs e)
    {
        // While the Preferences dialog's cancellable live preview is open (see Preferences_Click),
        // Settings.Theme still holds the pre-dialog value; a Windows-following preference has to
        // follow the previewed preference rather than revert to the saved one until the user
        // confirms or cancels.
        if (!ThemePreference.FollowsWindows(_viewModel!.Settings.Theme, _previewPreference))
            return;

        ApplyAndRefresh(_previewPreference ?? _viewModel.Settings.Theme);
    }

    /// <summary>
    /// Formatting is enabled for any focused document that is not in large-file mode; the content
    /// type is not checked here.
    /// </summary>
    private void PrettyPrint_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        var doc = GetActiveDocumentForFocusedPane();
        e.CanExecute = doc != null && !doc.IsLargeFileMode;
    }

    /// <summary>
    /// Detects the format and pretty-prints the focused editor's text; an error shows a warning and
    /// leaves the text alone. The detected language name then sets the highlighting, and a null or
    /// unknown name leaves the document without highlighting.
    /// </summary>
    private void PrettyPrint_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        LogUiAction("Pretty Print (Auto-Detect)");
        RecordWindowMacroAction(MacroActionType.PrettyPrintAuto);
        var doc = GetActiveDocumentForFocusedPane();
        var editor = GetActiveEditor();
        if (doc == null || editor == null)
            return;

        if (TryBlockLargeFileFeature(doc, "Formatting"))
            return;

        string original = editor.Document.Text;
        var (result, detectedLanguage, error) = TextFormattingHelper.DetectAndPrettyPrint(original, doc.FilePath);

        if (error != null)
        {
            MessageBox.Show(error, "Format Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (result == original)
        {
            // Content unchanged: reload it while keeping the current modified state.
            bool wasModified = doc.IsModified;
            doc.LoadContent(result);
            doc.IsModified = wasModified;
        }
        else
        {
            editor.Document.Text = result;
        }

        ApplyLanguageAfterFormat(detectedLanguage);
    }

    // ── Individual Pretty Print handlers ──────────────────────────────────────
    private void PrettyPrintJson_Click(object sender, RoutedEventArgs e)
    {
        // The JSON, YAML and minify variants assign the result even when it equals the original;
        // only the auto-detect and XML paths reload unchanged text through LoadContent and restore
        // the modified flag.
        LogUiAction("Pretty Print JSON");
        if (TryBlockLargeFileFeature(GetActiveDocumentForFocusedPane(), "Formatting"))
            return;

        var editor = GetActiveEditor();
        if (editor == null) return;

        var (result, error) = TextFormattingHelper.PrettyPrintJson(editor.Document.Text);
        if (error != null)
        {
            MessageBox.Show(error, "Format Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        editor.Document.Text = result;
        ApplyLanguageAfterFormat("JSON");
    }

    /// <summary>
    /// The XML variant also needs the document view model, so that an unchanged result can be
    /// reloaded without changing the modified flag.
    /// </summary>
    private void PrettyPrintXml_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Pretty Print XML");
        var doc = GetActiveDocumentForFocusedPane();
        if (TryBlockLargeFileFeature(doc, "Formatting"))
            return;

        var editor = GetActiveEditor();
        if (doc == null || editor == null) return;

        string original = editor.Document.Text;
        var (result, error) = TextFormattingHelper.PrettyPrintXml(original);
        if (error != null)
        {
            MessageBox.Show(error, "Format Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (result == original)
        {
            bool wasModified = doc.IsModified;
            doc.LoadContent(result);
            doc.IsModified = wasModified;
        }
        else
        {
            editor.Document.Text = result;
        }

        ApplyLanguageAfterFormat("XML");
    }

    private void PrettyPrintYaml_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Pretty Print YAML");
        if (TryBlockLargeFileFeature(GetActiveDocumentForFocusedPane(), "Formatting"))
            return;

        var editor = GetActiveEditor();
        if (editor == null) return;

        var (result, error) = TextFormattingHelper.PrettyPrintYaml(editor.Document.Text);
        if (error != null)
        {
            MessageBox.Show(error, "Format Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        editor.Document.Text = result;
        ApplyLanguageAfterFormat("YAML");
    }
    /// <summary>
    /// Sets the focused document's highlighting to the definition whose name equals the given name,
    /// ignoring case. A null or unknown name sets null, which means no highlighting.
    /// </summary>
    private void ApplyLanguageAfterFormat(string? languageName)
    {
        var doc = GetActiveDocumentForFocusedPane();
        if (doc == null) return;
        doc.SyntaxHighlighting = HighlightingManager.Instance.HighlightingDefinitions
                    .FirstOrDefault(d => string.Equals(d.Name, languageName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Minifying leaves the document's highlighting unchanged.
    /// </summary>
    private void MinifyJson_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Minify JSON");
        if (TryBlockLargeFileFeature(GetActiveDocumentForFocusedPane(), "Formatting"))
            return;

        var editor = GetActiveEditor();
        if (editor == null) return;

        var (result, error) = TextFormattingHelper.MinifyJson(editor.Document.Text);
        if (error != null)
        {
            MessageBox.Show(error, "Format Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        editor.Document.Text = result;
    }

    /// <summary>
    /// Changes a preview-capable document's view mode. It does nothing for unsupported documents or
    /// when the mode is already set. Before leaving an editor view, the top visible source line is
    /// stored so the preview scroll restore can start from the same place.
    /// </summary>
    private void SetDocumentViewMode(DocumentViewModel doc, DocumentViewMode mode)
    {
        if (!doc.SupportsPreview)
            return;

        if (doc.ViewMode == mode)
            return;

        if (doc.ShowsEditor)
            CaptureSourceScrollLine(doc);

        LogUiAction($"Set {mode} view: '{doc.FilePath ?? doc.Title}'");
        doc.ViewMode = mode;
    }

    /// <summary>
    /// User-initiated changes also remember the mode per preview kind in the view model and record
    /// the mode's int value for macros. Macro playback calls SetDocumentViewMode directly and
    /// records nothing.
    /// </summary>
    private void SetDocumentViewModeFromUser(DocumentViewModel doc, DocumentViewMode mode)
    {
        if (!doc.SupportsPreview)
            return;

        SetDocumentViewMode(doc, mode);
        _viewModel!.RememberViewMode(doc.PreviewKind, mode);
        RecordWindowMacroAction(MacroActionType.SetPreviewViewMode, intValue: (int)mode);
    }

    /// <summary>
    /// Handles the view model's mode-change event. It re-renders the document's preview, schedules
    /// a scroll restore for markdown previews, restores the editor offset if the document is active
    /// in a pane, and refreshes the window state.
    /// </summary>
    private void OnPreviewViewModeChanged(DocumentViewModel doc)
    {
        _previewCoordinator.Render(doc);
        if (doc.ShowsMarkdownPreview)
            SchedulePreviewScrollRestore();

        if (FindEditorForDocument(doc) is { } editor)
            RestoreEditorScrollOffset(editor, doc);

        UpdateActiveEditorState();
    }

    /// <summary>
    /// Stores the number of the line at the top of the document's editor view, or 1 when there is
    /// none. Documents not active in either pane have no editor and keep their stored line.
    /// </summary>
    private void CaptureSourceScrollLine(DocumentViewModel sourceDoc)
    {
        var editor = FindEditorForDocument(sourceDoc);
        if (editor is null)
        {
            return;
        }

        var lineAtTop = editor.TextArea.TextView
            .GetDocumentLineByVisualTop(editor.TextArea.TextView.ScrollOffset.Y);
        sourceDoc.PreviewScrollLine = lineAtTop?.LineNumber ?? 1;
    }

    /// <summary>
    /// Stopping and restarting resets the 400 ms countdown, so the tick fires only after a pause in
    /// requests.
    /// </summary>
    private void RestartPreviewRefreshTimer()
    {
        _previewRefreshTimer.Stop();
        _previewRefreshTimer.Start();
    }

    /// <summary>
    /// One-shot tick: flushes stale previews, then schedules a scroll restore so previews return to
    /// their stored lines.
    /// </summary>
    private void PreviewRefreshTimer_Tick(object? sender, EventArgs e)
    {
        _previewRefreshTimer.Stop();
        _previewCoordinator.FlushStale();
        SchedulePreviewScrollRestore();
    }

    /// <summary>
    /// Renders the previews of both panes' documents; a document present in both collections is
    /// passed twice.
    /// </summary>
    private void RenderAllPreviews()
    {
        _previewCoordinator.RenderAll(_viewModel!.Documents.Concat(_viewModel.DocumentsPane2));
    }

    /// <summary>
    /// Every scroll change of an editor-showing document updates its saved offset. Vertical moves
    /// also update the document-map rectangle. In split view with a markdown preview, they also
    /// push the top source line to the preview, unless the service judges the last preview-driven
    /// scroll of this editor too recent.
    /// </summary>
    private void OnEditorScrollChanged(TextEditor editor, ScrollChangedEventArgs e)
    {
        if (editor.DataContext is DocumentViewModel sourceDocForOffset && sourceDocForOffset.ShowsEditor)
        {
            sourceDocForOffset.VerticalScrollOffset = editor.TextArea.TextView.ScrollOffset.Y;
        }

        if (e.VerticalChange == 0)
        {
            return;
        }

        UpdateDocumentMapViewport();

        if (editor.DataContext is not DocumentViewModel sourceDoc)
        {
            return;
        }

        if (sourceDoc.ViewMode != DocumentViewMode.Split || !sourceDoc.ShowsMarkdownPreview)
        {
            return;
        }

        // The preview-to-editor time is checked against now with the 150 ms guard. The
        // editor-to-preview time is set only when a sync is actually sent.
        var now = DateTime.UtcNow;
        var sync = _paneScrollSync.GetOrCreateValue(editor);
        if (_scrollSyncService.ShouldSkipSync(
                sync.LastPreviewToEditorUtc, now, PREVIEW_SCROLL_SYNC_GUARD_MS))
        {
            return;
        }

        var lineAtTop = editor.TextArea.TextView
            .GetDocumentLineByVisualTop(editor.TextArea.TextView.ScrollOffset.Y);
        int topSourceLine = lineAtTop?.LineNumber ?? 1;

        sync.LastEditorToPreviewUtc = now;
        sourceDoc.PreviewScrollLine = topSourceLine;
        ScrollPreviewToLine(sourceDoc, topSourceLine);
    }

    /// <summary>
    /// Receives scroll reports from any preview WebView2 through a static helper event. It follows
    /// only split-view markdown previews, and only when an editor found under the same parent shows
    /// the same document. A report arriving inside the guard after an editor-driven scroll is
    /// ignored. At the end of the preview the editor goes to its bottom; otherwise the service
    /// converts the possibly fractional line into an editor offset.
    /// </summary>
    private void OnPreviewScrolled(WebView2 webView, double line, bool atEnd)
    {
        if (webView.DataContext is not DocumentViewModel previewDoc ||
            previewDoc.ViewMode != DocumentViewMode.Split ||
            !previewDoc.ShowsMarkdownPreview)
        {
            return;
        }

        var parent = VisualTreeHelper.GetParent(webView);
        var editor = parent is not null ? FindVisualChild<TextEditor>(parent) : null;
        if (editor?.Document is null || editor.DataContext != previewDoc)
        {
            return;
        }

        var now = DateTime.UtcNow;
        var sync = _paneScrollSync.GetOrCreateValue(editor);
        if (_scrollSyncService.ShouldSkipSync(
                sync.LastEditorToPreviewUtc, now, PREVIEW_SCROLL_SYNC_GUARD_MS))
        {
            return;
        }

        sync.LastPreviewToEditorUtc = now;
        // The stored line is truncated, so 12.7 becomes 12.
        previewDoc.PreviewScrollLine = (int)line;

        if (atEnd)
        {
            ScrollEditorToBottom(editor);
            return;
        }

        var textView = editor.TextArea.TextView;
        var targetY = _scrollSyncService.CalculateSourceLineOffset(
            line,
            editor.Document.LineCount,
            textView.GetVisualTopByDocumentLine,
            textView.DefaultLineHeight);

        editor.ScrollToVerticalOffset(targetY);
    }

    /// <summary>
    /// Only a document that is active in a pane has its WebView2 looked up; other documents are
    /// ignored. Pane 1 wins when the document is active in both panes.
    /// </summary>
    private void ScrollPreviewToLine(DocumentViewModel previewDoc, int lineNumber)
    {
        WebView2? webView = null;

        if (_viewModel!.ActiveDocument == previewDoc)
        {
            webView = FindVisualChild<WebView2>(tabControl);
        }
        else if (_viewModel.ActiveDocumentPane2 == previewDoc)
        {
            webView = FindVisualChild<WebView2>(tabControl2);
        }

        if (webView is not null)
        {
            WebView2Helper.ScrollToLine(webView, lineNumber);
        }
    }

    /// <summary>
    /// Shared 200 ms debounce for restoring preview scroll positions; each call restarts the
    /// countdown.
    /// </summary>
    private void SchedulePreviewScrollRestore()
    {
        if (_previewScrollRestoreTimer is null)
        {
            _previewScrollRestoreTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _previewScrollRestoreTimer.Tick += PreviewScrollRestoreTimer_Tick;
        }
        _previewScrollRestoreTimer.Stop();
        _previewScrollRestoreTimer.Start();
    }

    /// <summary>
    /// The tick stops the timer first, so one burst of requests produces one restore; errors are
    /// logged.
    /// </summary>
    private void PreviewScrollRestoreTimer_Tick(object? sender, EventArgs e)
    {
        _previewScrollRestoreTimer?.Stop();
        try
        {
            RestoreAllPreviewScrollPositions();
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Failed to restore preview scroll positions: {ex}");
        }
    }

    /// <summary>
    /// Scrolls every markdown preview that has a stored line above 0 back to that line. Inactive
    /// documents find no WebView2 inside ScrollPreviewToLine, so nothing happens for them.
    /// </summary>
    private void RestoreAllPreviewScrollPositions()
    {
        foreach (var doc in _viewModel!.Documents.Concat(_viewModel.DocumentsPane2))
        {
            if (!doc.ShowsMarkdownPreview)
                continue;

            int line = doc.PreviewScrollLine;
            if (line <= 0)
                continue;

            ScrollPreviewToLine(doc, line);
        }
    }

    /// <summary>
    /// Returns the selected editor of the pane where the document is active, checking pane 1 first,
    /// or null when it is active in neither pane.
    /// </summary>
    private TextEditor? FindEditorForDocument(DocumentViewModel sourceDoc)
    {
        if (_viewModel!.ActiveDocument == sourceDoc)
        {
            return FindVisualChild<TextEditor>(tabControl);
        }

        if (_viewModel.ActiveDocumentPane2 == sourceDoc)
        {
            return FindVisualChild<TextEditor>(tabControl2);
        }

        return null;
    }

    private void CompareFiles_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        LogUiAction("Compare window opened via shortcut");
        OpenCompareWindowForActiveTab();
    }

    private void CompareFiles_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Compare window opened");
        OpenCompareWindowForActiveTab();
    }

    /// <summary>
    /// Compares the focused document, shown on the right, with the tab to its left. With nothing
    /// focused, an information box is shown instead.
    /// </summary>
    private void OpenCompareWindowForActiveTab()
    {
        var rightDoc = _viewModel!.ActivePane == 2
            ? _viewModel.ActiveDocumentPane2
            : _viewModel.ActiveDocument;

        if (rightDoc == null)
        {
            MessageBox.Show(
                "Open a tab to compare.",
                "Compare",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        OpenCompareWindow(rightDoc);
    }

    /// <summary>
    /// Needs a tab to the left of the document. The compare window is reused while it is loaded and
    /// receives both current texts and labels, where a label is the file path or, for untitled
    /// tabs, the title.
    /// </summary>
    private void OpenCompareWindow(DocumentViewModel rightDoc)
    {
        var leftDoc = _viewModel!.GetTabToTheLeft(rightDoc);
        if (leftDoc == null)
        {
            MessageBox.Show(
                "There is no tab to the left to compare with.",
                "Compare",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        string leftLabel = leftDoc.FilePath ?? leftDoc.Title;
        string rightLabel = rightDoc.FilePath ?? rightDoc.Title;

        if (_compareWindow == null || !_compareWindow.IsLoaded)
        {
            _compareWindow = new CompareWindow { Owner = this };
        }

        _compareWindow.Compare(leftDoc.Document.Text, rightDoc.Document.Text, leftLabel, rightLabel);
        _compareWindow.Show();
        _compareWindow.Activate();
    }

    private void HelpContents_Click(object sender, RoutedEventArgs e)
    {
        ShowHelpWindow(null);
    }

    private void HelpQuickstart_Click(object sender, RoutedEventArgs e)
    {
        ShowHelpWindow("quickstart");
    }

    /// <summary>
    /// The help window is modeless and reused while it is loaded. A new window hooks Closed so the
    /// field is cleared, and a topic is requested only when one is given.
    /// </summary>
    private void ShowHelpWindow(string? topicId)
    {
        if (_helpWindow is null || !_helpWindow.IsLoaded)
        {
            _helpWindow = new HelpWindow { Owner = this };
            _helpWindow.Closed += HelpWindow_Closed;
        }

        if (!string.IsNullOrWhiteSpace(topicId))
        {
            _helpWindow.ShowTopic(topicId);
        }

        _helpWindow.Show();
        _helpWindow.Activate();
    }

    private void HelpWindow_Closed(object? sender, EventArgs e)
    {
        if (_helpWindow is not null)
        {
            _helpWindow.Closed -= HelpWindow_Closed;
            _helpWindow = null;
        }
    }

    /// <summary>
    /// The service picks candidate text from the selection or the caret line, and the view model
    /// opens files from that text.
    /// </summary>
    private void OpenFileFromSelection_Click(object sender, RoutedEventArgs e)
    {
        var editor = GetActiveEditor();
        if (editor == null)
            return;

        var candidateText = _editorCommandService.GetOpenFileCandidateText(
            editor.Document,
            editor.SelectionLength,
            editor.SelectedText,
            editor.TextArea.Caret.Line);

        _viewModel!.OpenFilesFromText(candidateText);
    }

    /// <summary>
    /// Right-clicking a tab header activates that tab in the pane holding the header, so commands
    /// that act on the focused pane reach this document. GetPaneForDocument throws if the document
    /// is open in neither pane.
    /// </summary>
    private void TabHeader_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not DocumentViewModel doc)
            return;

        int pane = GetPaneForDocument(doc, fe);
        if (pane == 1)
        {
            _viewModel!.ActivePane = 1;
            _viewModel.ActiveDocument = doc;
        }
        else if (pane == 2)
        {
            _viewModel!.ActivePane = 2;
            _viewModel.ActiveDocumentPane2 = doc;
        }
    }

    /// <summary>
    /// Climbs from a menu item, possibly nested, to the top item of its menu and returns the
    /// ContextMenu that hosts it, or null when the top item belongs to a regular menu. Example: a
    /// language entry under the tab menu's language submenu climbs to that submenu, whose parent is
    /// the ContextMenu.
    /// </summary>
    private static ContextMenu? GetContextMenuFromMenuItem(MenuItem menuItem)
    {
        DependencyObject item = menuItem;
        while (item is MenuItem parentItem && parentItem.Parent is MenuItem grandParentItem)
            item = grandParentItem;
        if (item is MenuItem { Parent: ContextMenu cm })
            return cm;
        return null;
    }

    /// <summary>
    /// Prefers the context menu's DataContext and falls back to the menu item's own DataContext.
    /// </summary>
    private static DocumentViewModel? GetDocFromContextMenuItem(object sender)
    {
        if (sender is not MenuItem menuItem)
            return null;

        var cm = GetContextMenuFromMenuItem(menuItem);
        if (cm?.DataContext is DocumentViewModel docFromCm)
            return docFromCm;

        return menuItem.DataContext as DocumentViewModel;
    }

    /// <summary>
    /// The placement target is the element the menu was opened on; callers use it to tell which
    /// pane the tab belongs to.
    /// </summary>
    private static DependencyObject? GetContextMenuPlacementTarget(object sender)
    {
        if (sender is not MenuItem menuItem)
            return null;

        return GetContextMenuFromMenuItem(menuItem)?.PlacementTarget;
    }

    /// <summary>Determines which tab pane (1 = left, 2 = right) owns <paramref name="element"/> by walking the visual tree.</summary>
    private bool TryGetPaneForElement(DependencyObject? element, out int pane)
    {
        // Walks logical parents first and visual parents when there is no logical parent, stopping
        // at either tab control. Reaching the root returns false with pane 0.
        while (element is not null)
        {
            if (ReferenceEquals(element, tabControl))
            {
                pane = 1;
                return true;
            }

            if (ReferenceEquals(element, tabControl2))
            {
                pane = 2;
                return true;
            }

            if (element is FrameworkElement fe && fe.Parent is not null)
            {
                element = fe.Parent;
                continue;
            }

            if (element is FrameworkContentElement fce && fce.Parent is not null)
            {
                element = fce.Parent;
                continue;
            }

            element = element is System.Windows.Media.Visual vis
                ? VisualTreeHelper.GetParent(vis)
                : null;
        }

        pane = 0;
        return false;
    }

    /// <summary>Returns 1 if <paramref name="doc"/> lives in the left tab pane, or 2 if it lives in the right pane. <paramref name="sourceElement"/> resolves ambiguity when the same document ever appears in both panes.</summary>
    private int GetPaneForDocument(DocumentViewModel doc, DependencyObject? sourceElement = null)
    {
        // The source element's pane wins. Next comes the focused pane if it holds the document,
        // then pane 1, then pane 2. A document in neither pane throws InvalidOperationException.
        if (TryGetPaneForElement(sourceElement, out int paneFromElement))
        {
            return paneFromElement;
        }

        if (_viewModel!.ActivePane == 2 && _viewModel.DocumentsPane2.Contains(doc))
        {
            return 2;
        }

        if (_viewModel.ActivePane == 1 && _viewModel.Documents.Contains(doc))
        {
            return 1;
        }

        if (_viewModel.Documents.Contains(doc))
        {
            return 1;
        }

        if (_viewModel.DocumentsPane2.Contains(doc))
        {
            return 2;
        }

        throw new InvalidOperationException("The requested document is not open in either pane.");
    }

    /// <summary>
    /// The clicked item's Tag carries the target view mode.
    /// </summary>
    private void TabContext_ViewMode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not DocumentViewMode mode)
            return;

        var doc = GetDocFromContextMenuItem(sender);
        if (doc is not null)
            SetDocumentViewModeFromUser(doc, mode);
    }

    private void TabViewModeButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not DocumentViewModel doc)
            return;

        if (fe.Tag is DocumentViewMode mode)
        {
            SetDocumentViewModeFromUser(doc, mode);
        }
    }

    private void Preview_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        var doc = GetActiveDocumentForFocusedPane();
        e.CanExecute = doc?.SupportsPreview ?? false;
    }

    /// <summary>
    /// Cycles the focused document to the next view mode in DocumentViewModel's order. The
    /// CanExecute handler keeps this disabled for documents without preview.
    /// </summary>
    private void Preview_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var doc = GetActiveDocumentForFocusedPane();
        if (doc is null)
            return;

        SetDocumentViewModeFromUser(doc, DocumentViewModel.NextViewMode(doc.ViewMode));
    }

    /// <summary>
    /// Maps a recorded int back to a view mode; null, or any value outside the enum such as 99,
    /// gives Preview.
    /// </summary>
    internal static DocumentViewMode ResolveRecordedViewMode(int? recordedMode)
    {
        if (recordedMode is not { } raw || !Enum.IsDefined(typeof(DocumentViewMode), raw))
            return DocumentViewMode.Preview;

        return (DocumentViewMode)raw;
    }

    /// <summary>
    /// Tab-context formatting acts directly on the right-clicked document's text rather than the
    /// focused editor, and sets that document's highlighting. TryBlockLargeFileFeature returns
    /// false for null, so the null check after it still runs.
    /// </summary>
    private void TabContext_PrettyPrintJson_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (TryBlockLargeFileFeature(doc, "Formatting"))
            return;
        if (doc == null) return;

        LogUiAction($"Pretty Print JSON (tab context): '{doc.FilePath ?? doc.Title}'");
        var (result, error) = TextFormattingHelper.PrettyPrintJson(doc.Document.Text);
        if (error != null)
        {
            MessageBox.Show(error, "Format Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        doc.Document.Text = result;
        doc.SyntaxHighlighting = HighlightingManager.Instance.HighlightingDefinitions
            .FirstOrDefault(d => string.Equals(d.Name, "JSON", StringComparison.OrdinalIgnoreCase));
    }

    private void TabContext_PrettyPrintXml_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (TryBlockLargeFileFeature(doc, "Formatting"))
            return;
        if (doc == null) return;

        LogUiAction($"Pretty Print XML (tab context): '{doc.FilePath ?? doc.Title}'");
        string original = doc.Document.Text;
        var (result, error) = TextFormattingHelper.PrettyPrintXml(original);
        if (error != null)
        {
            MessageBox.Show(error, "Format Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (result == original)
        {
            bool wasModified = doc.IsModified;
            doc.LoadContent(result);
            doc.IsModified = wasModified;
        }
        else
        {
            doc.Document.Text = result;
        }
        doc.SyntaxHighlighting = HighlightingManager.Instance.HighlightingDefinitions
            .FirstOrDefault(d => string.Equals(d.Name, "XML", StringComparison.OrdinalIgnoreCase));
    }

    private void TabContext_PrettyPrintYaml_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (TryBlockLargeFileFeature(doc, "Formatting"))
            return;
        if (doc == null) return;

        LogUiAction($"Pretty Print YAML (tab context): '{doc.FilePath ?? doc.Title}'");
        var (result, error) = TextFormattingHelper.PrettyPrintYaml(doc.Document.Text);
        if (error != null)
        {
            MessageBox.Show(error, "Format Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        doc.Document.Text = result;
        doc.SyntaxHighlighting = HighlightingManager.Instance.HighlightingDefinitions
            .FirstOrDefault(d => string.Equals(d.Name, "YAML", StringComparison.OrdinalIgnoreCase));
    }

    private void TabContext_MinifyJson_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (TryBlockLargeFileFeature(doc, "Formatting"))
            return;
        if (doc == null) return;

        LogUiAction($"Minify JSON (tab context): '{doc.FilePath ?? doc.Title}'");
        var (result, error) = TextFormattingHelper.MinifyJson(doc.Document.Text);
        if (error != null)
        {
            MessageBox.Show(error, "Format Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        doc.Document.Text = result;
    }

    /// <summary>
    /// Shows an information box and returns true only for a document in large-file mode; null and
    /// normal documents return false silently.
    /// </summary>
    private static bool TryBlockLargeFileFeature(DocumentViewModel? doc, string featureName)
    {
        if (doc?.IsLargeFileMode != true)
            return false;

        MessageBox.Show(
            $"{featureName} is disabled while Large File Mode is active for this document.",
            "Large File Mode",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return true;
    }

    private void TabContext_MoveToOtherView_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (doc != null)
        {
            LogUiAction($"Move to other view (tab context): '{doc.FilePath ?? doc.Title}'");
            _viewModel!.MoveToOtherViewCommand.Execute(doc);
        }
    }

    private void TabContext_CloneToOtherView_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (doc != null)
        {
            LogUiAction($"Clone to other view (tab context): '{doc.FilePath ?? doc.Title}'");
            _viewModel!.CloneToOtherViewCommand.Execute(doc);
        }
    }

    /// <summary>
    /// Only argument, not-supported and external exceptions are caught, logged and shown; any other
    /// exception propagates.
    /// </summary>
    private void TabContext_CopyFullPath_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (doc is null)
            return;

        try
        {
            _tabFileActionService.CopyFullPath(doc.FilePath);
            LogUiAction($"Copy full tab path: '{doc.FilePath}'");
        }
        catch (Exception ex) when (ex is ArgumentException
            or NotSupportedException
            or System.Runtime.InteropServices.ExternalException)
        {
            _logger.LogError(ex, $"Failed to copy tab path for '{doc.FilePath ?? doc.Title}'.");
            MessageBox.Show(
                $"Could not copy the file path:\n{ex.Message}",
                "Copy Path",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Argument, I/O, access, Win32 and invalid-operation exceptions are each logged and shown with
    /// their message.
    /// </summary>
    private void TabContext_OpenContainingFolder_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (doc is null)
            return;

        try
        {
            _tabFileActionService.OpenContainingFolder(doc.FilePath);
            LogUiAction($"Open containing folder: '{doc.FilePath}'");
        }
        catch (Exception ex) when (ex is ArgumentException
            or IOException
            or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            _logger.LogError(ex, $"Failed to open containing folder for '{doc.FilePath ?? doc.Title}'.");
            MessageBox.Show(
                $"Could not open the containing folder:\n{ex.Message}",
                "Open Containing Folder",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The enabled state is computed when the item loads; only a document with a tab to its left
    /// can be compared.
    /// </summary>
    private void TabContextCompareMenuItem_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item)
            return;

        var doc = GetDocFromContextMenuItem(item);
        item.IsEnabled = doc != null && _viewModel!.GetTabToTheLeft(doc) != null;
    }

    private void TabContext_CompareToPrevious_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (doc == null)
            return;

        LogUiAction($"Compare window opened via tab context menu: '{doc.FilePath ?? doc.Title}'");
        OpenCompareWindow(doc);
    }

    /// <summary>
    /// The pane comes from the element the menu was opened on, so the tab closes in its own pane
    /// even when the other pane has focus.
    /// </summary>
    private void TabContext_Close_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (doc != null)
        {
            int pane = GetPaneForDocument(doc, GetContextMenuPlacementTarget(sender));
            LogUiAction($"Close tab in pane {pane} (context menu): '{doc.FilePath ?? doc.Title}'");
            _viewModel!.CloseDocumentInPane(doc, pane);
        }
    }

    private void TabContext_CloseAllButThis_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (doc != null)
        {
            int pane = GetPaneForDocument(doc, GetContextMenuPlacementTarget(sender));
            LogUiAction($"Close all other tabs in pane {pane}: '{doc.FilePath ?? doc.Title}'");
            _viewModel!.CloseAllOtherDocumentsInPane(doc, pane);
        }
    }

    /// <summary>
    /// The document is used only to find the pane; every tab in that pane is closed.
    /// </summary>
    private void TabContext_CloseAll_Click(object sender, RoutedEventArgs e)
    {
        var doc = GetDocFromContextMenuItem(sender);
        if (doc != null)
        {
            int pane = GetPaneForDocument(doc, GetContextMenuPlacementTarget(sender));
            LogUiAction($"Close all tabs in pane {pane}");
            _viewModel!.CloseAllDocumentsInPane(pane);
        }
    }

    private void TabCloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is DocumentViewModel doc)
        {
            int pane = GetPaneForDocument(doc, btn);
            LogUiAction($"Close tab in pane {pane} (x button): '{doc.FilePath ?? doc.Title}'");
            _viewModel!.CloseDocumentInPane(doc, pane);
        }
    }

    /// <summary>
    /// Fills the language submenu on first load: a Plain Text item that clears highlighting, a
    /// separator, then one item per language. Each click looks up the target document at click time
    /// through the submenu's context menu.
    /// </summary>
    private void TabContextLanguageMenu_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem langMenu) return;

        // Populate only once per context menu open
        if (langMenu.Items.Count > 0) return;

        var plainItem = new MenuItem { Header = "Plain Text" };
        plainItem.Click += (_, _) =>
        {
            var doc = GetDocFromContextMenuItem(langMenu);
            if (doc != null) doc.SyntaxHighlighting = null;
        };
        langMenu.Items.Add(plainItem);
        langMenu.Items.Add(new Separator());

        foreach (var lang in _viewModel!.Languages)
        {
            var item = new MenuItem { Header = lang.Name };
            item.Click += (_, _) =>
            {
                var doc = GetDocFromContextMenuItem(langMenu);
                if (doc != null) doc.SyntaxHighlighting = lang;
            };
            langMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// Runs the modal Preferences dialog with a live theme preview. The original theme is kept so
    /// that cancelling can restore it, and _previewPreference holds the previewed value while the
    /// dialog is open. After the dialog closes, the preview callback and field are cleared. On
    /// confirm, settings are saved and applied, and the shell menu and file associations are
    /// changed only where they differ from their state when the dialog opened.
    /// </summary>
    private void Preferences_Click(object sender, RoutedEventArgs e)
    {
        LogUiAction("Preferences opened");
        var vm = new SettingsViewModel();
        var originalTheme = _viewModel!.Settings.Theme;
        vm.LoadFromSettings(_viewModel.Settings);

        vm.ThemePreview = preference =>
        {
            // Track the previewed value separately so OnWindowsThemeChanged can reapply it
            // if the OS theme changes while the dialog is still open (i.e. before Save clears
            // this field), instead of snapping back to the pre-dialog setting.
            _previewPreference = ThemePreference.Canonicalize(preference);
            ApplyAndRefresh(_previewPreference);
        };
        _previewPreference = originalTheme;

        // The log folder shown in the dialog: the roaming application-data folder plus the app's
        // folder name.
        vm.LogFolderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NotepadPlusPlusClone");

        bool initialContextMenuState = _contextMenuService.IsRegistered();
        vm.IsContextMenuRegistered = initialContextMenuState;

        // Association state is read for built-in and custom extensions together, deduplicated
        // ignoring case, so custom extensions that are already associated are reported too.
        var knownExtensions = FileTypeDefinitions.GetAllExtensions();
        var rememberedExtensions = knownExtensions.Concat(_viewModel.Settings.CustomFileExtensions)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var initialAssociations = _fileAssociationService.GetAssociatedExtensions(rememberedExtensions);
        vm.LoadFileAssociations(initialAssociations, _viewModel.Settings.CustomFileExtensions);

        var dialog = new SettingsDialog { Owner = this, DataContext = vm };
        vm.RequestClose = () => dialog.DialogResult = true;

        // Confirmation needs both a true DialogResult and vm.Saved.
        bool confirmed = dialog.ShowDialog() == true && vm.Saved;
        vm.ThemePreview = null;
        _previewPreference = null;

        if (confirmed)
        {
            LogUiAction("Preferences saved and applied");
            vm.SaveToSettings(_viewModel.Settings);
            _viewModel.Settings.CustomFileExtensions = vm.GetCustomExtensions().ToList();
            _viewModel.SaveSettings();
            _viewModel.ApplySettings();
            FileLogSink.Instance?.SetEnabled(_viewModel.Settings.EnableFileLogging);

            if (vm.IsContextMenuRegistered != initialContextMenuState)
            {
                ApplyContextMenuChange(vm.IsContextMenuRegistered);
            }

            // Uses the dialog's custom extensions, so an extension added in this session is part
            // of the set the service updates.
            var rememberedAssociationExtensions = knownExtensions.Concat(vm.GetCustomExtensions())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            ApplyFileAssociationChanges(vm.GetSelectedExtensions(), rememberedAssociationExtensions, initialAssociations);

            // Reapplies the saved theme, which may differ from the last previewed one.
            ApplyAndRefresh(_viewModel.Settings.Theme);
            SyncAutoRefreshUi();
        }
        else
        {
            ApplyAndRefresh(originalTheme);
        }
    }

    /// <summary>
    /// Registers or unregisters the shell context menu. A permission failure offers to rerun the
    /// operation elevated through a command-line flag; declining does nothing, and a cancelled or
    /// failed elevated run shows an information box. Other exceptions propagate.
    /// </summary>
    private void ApplyContextMenuChange(bool register)
    {
        try
        {
            if (register)
                _contextMenuService.Register();
            else
                _contextMenuService.Unregister();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            if (MessageBox.Show(
                    "Modifying the Explorer context menu requires elevated permissions.\n\nWould you like to retry with administrator privileges?",
                    "Elevation Required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            if (!Services.ContextMenuService.TryRunElevated(register ? "--register-context-menu" : "--unregister-context-menu"))
            {
                MessageBox.Show(
                    "The operation was cancelled or failed. The context menu was not modified.",
                    "Context Menu",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
    }

    /// <summary>
    /// Compares the desired extensions with the state read when the dialog opened; SetEquals uses
    /// initialAssociations' own comparer. Equal sets skip the service, and any failure while
    /// applying changes is logged and shown.
    /// </summary>
    private void ApplyFileAssociationChanges(
        IReadOnlyList<string> desired,
        IReadOnlyList<string> allKnown,
        HashSet<string> initialAssociations)
    {
        var desiredSet = new HashSet<string>(desired, StringComparer.OrdinalIgnoreCase);
        if (initialAssociations.SetEquals(desiredSet))
        {
            return;
        }

        try
        {
            _fileAssociationService.ApplyChanges(desired, allKnown);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply file association changes.");
            MessageBox.Show(
                "Some file associations could not be updated:\n" + ex.Message,
                "File Associations",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The single ShowWhitespace setting controls spaces, tabs and end-of-line markers together.
    /// </summary>
    private void ApplyEditorOptions(TextEditor editor)
    {
        var s = _viewModel!.Settings;
        editor.Options.IndentationSize = s.TabSize;
        editor.Options.ConvertTabsToSpaces = s.ConvertTabsToSpaces;
        editor.Options.ShowSpaces = s.ShowWhitespace;
        editor.Options.ShowTabs = s.ShowWhitespace;
        editor.Options.ShowEndOfLine = s.ShowWhitespace;
    }

    /// <summary>
    /// Adds the dark-mode color transformer once under the dark theme and removes it under the
    /// light theme, sets the link color for each theme, and redraws.
    /// </summary>
    private static void ApplyDarkModeTransformer(TextEditor editor)
    {
        var transformers = editor.TextArea.TextView.LineTransformers;
        var existing = transformers.OfType<DarkModeColorTransformer>().FirstOrDefault();

        if (App.IsDarkTheme)
        {
            if (existing == null)
                transformers.Add(new DarkModeColorTransformer());
            editor.TextArea.TextView.LinkTextForegroundBrush =
                new SolidColorBrush(Color.FromRgb(108, 182, 255));
        }
        else
        {
            if (existing != null)
                transformers.Remove(existing);
            editor.TextArea.TextView.LinkTextForegroundBrush =
                new SolidColorBrush(Color.FromRgb(0, 102, 204));
        }

        editor.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// Keeps a markdown colorizer only on documents with markdown highlighting. The colorizer
    /// captures the theme when it is constructed, so a theme change replaces it with a new one
    /// added at the end of the transformer list.
    /// </summary>
    private static void ApplyMarkdownSourceColorizer(TextEditor editor)
    {
        var transformers = editor.TextArea.TextView.LineTransformers;
        var existingTransformer = transformers.OfType<MarkdownSourceColorizer>().FirstOrDefault();
        var doc = editor.DataContext as DocumentViewModel;

        if (doc is not null && IsMarkdownHighlighting(doc.SyntaxHighlighting))
        {
            if (existingTransformer is null || existingTransformer.IsDarkTheme != App.IsDarkTheme)
            {
                if (existingTransformer is not null)
                    transformers.Remove(existingTransformer);
                // Add at the end so it renders on top of the highlighting colorizer
                transformers.Add(new MarkdownSourceColorizer(App.IsDarkTheme));
            }
        }
        else if (existingTransformer is not null)
        {
            transformers.Remove(existingTransformer);
        }

        editor.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// Any definition whose name contains "Markdown", ignoring case, counts as markdown.
    /// </summary>
    private static bool IsMarkdownHighlighting(IHighlightingDefinition? definition)
    {
        if (definition is null) return false;
        return definition.Name.Contains("Markdown", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts only file drops, shown as copies.
    /// </summary>
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            // Mark handled so the event does not propagate further up the visual tree.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Opens each dropped path that exists; if one file fails, the failure is logged and the
    /// remaining files still open. Folding is removed from the active editor before anything is
    /// opened.
    /// </summary>
    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            var editor = GetActiveEditor();
            if (editor != null)
            {
                _foldingService.UninstallFolding(editor);
            }

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files)
                return;

            foreach (var file in files)
            {
                try
                {
                    if (File.Exists(file)) _viewModel!.OpenSpecificFile(file);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Failed to open dropped file '{file}'.");
                }
            }
        }
    }

    /// <summary>
    /// Tab drags use the custom format from TabDragReorderBehavior and are shown as moves.
    /// </summary>
    private void SplitGrid_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(Behaviors.TabDragReorderBehavior.TAB_DRAG_FORMAT))
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Dropping a dragged tab on the split area moves it to the other pane; the event is marked
    /// handled even when the data is not a document.
    /// </summary>
    private void SplitGrid_Drop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(Behaviors.TabDragReorderBehavior.TAB_DRAG_FORMAT))
            return;

        var doc = e.Data.GetData(Behaviors.TabDragReorderBehavior.TAB_DRAG_FORMAT) as DocumentViewModel;
        if (doc != null)
        {
            _viewModel!.MoveToOtherViewCommand.Execute(doc);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Closes the focused pane's active document through CloseDocumentCommand.
    /// </summary>
    private void CloseActiveTab_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var doc = _viewModel!.ActivePane == 2
            ? _viewModel.ActiveDocumentPane2
            : _viewModel.ActiveDocument;

        if (doc is not null)
        {
            _viewModel.CloseDocumentCommand.Execute(doc);
        }
    }

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// If the view model reports that not all documents can close, closing is cancelled along with
    /// any pending update restart. Otherwise scroll offsets are saved before the session is
    /// captured, so the session holds current positions. Then all timers stop, the view-model
    /// subscriptions are dropped, and any pending update is applied.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!_viewModel!.CanCloseAllDocuments())
        {
            _viewModel.CancelPendingUpdateRestart();
            e.Cancel = true;
            return;
        }

        CaptureScrollOffsetsForSession();
        _viewModel.CaptureSessionState();

        _foldingTimer?.Stop();
        _previewRefreshTimer.Stop();
        _previewScrollRestoreTimer?.Stop();
        _externalChangeMonitorTimer.Stop();
        _lastModifiedStatusTimer.Stop();
        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        SubscribeLastModifiedPulse(null);
        _viewModel.ApplyPendingUpdateOnClose();
    }

    /// <summary>
    /// Only each pane's selected editor is in the visual tree; other documents keep the offsets
    /// saved when their editors unloaded or lost focus.
    /// </summary>
    private void CaptureScrollOffsetsForSession()
    {
        var editor1 = tabControl.SelectedItem is not null ? FindVisualChild<TextEditor>(tabControl) : null;
        if (editor1 != null)
        {
            SaveEditorScrollToDocument(editor1);
        }

        var editor2 = tabControl2.SelectedItem is not null ? FindVisualChild<TextEditor>(tabControl2) : null;
        if (editor2 != null)
        {
            SaveEditorScrollToDocument(editor2);
        }
    }

    /// <summary>
    /// Restores the saved session on demand and resizes pane 2 for whatever was restored.
    /// </summary>
    private void RestoreSession_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        LogUiAction("Restore previous session");
        _viewModel!.RestoreSessionState();
        UpdatePane2ColumnWidth();
    }

    private void RestoreSession_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = _viewModel?.HasPreviousSession == true;
    }

    /// <summary>
    /// Pane 2's editor is used only when pane 2 is focused and has a selected tab. Otherwise the
    /// result is pane 1's selected editor, or null when pane 1 has no selection.
    /// </summary>
    public TextEditor? GetActiveEditor()
    {
        if (_viewModel!.ActivePane == 2 && tabControl2.SelectedItem is not null)
        {
            return FindVisualChild<TextEditor>(tabControl2);
        }

        if (tabControl.SelectedItem is null)
        {
            return null;
        }

        return FindVisualChild<TextEditor>(tabControl);
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first element of type T, or null.
    /// Callers pass a tab control, so the result is the first matching element inside the content
    /// currently in its visual tree.
    /// </summary>
    internal static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t) return t;

            var result = FindVisualChild<T>(child);
            if (result != null) return result;
        }
        return null;
    }
}
