using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Win32;
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IFileService _fileService;
    private readonly IDialogService _dialogService;
    private readonly ISyntaxHighlightingService _syntaxService;
    private readonly IRecentFilesService _recentFilesService;
    private readonly ISettingsService _settingsService;
    private readonly IFileChangeDetectionService _fileChangeDetectionService;
    private readonly IMacroService _macroService;
    private readonly IUpdateService? _updateService;

    [ObservableProperty]
    private DocumentViewModel? _activeDocument;

    [ObservableProperty]
    private DocumentViewModel? _activeDocumentPane2;

    [ObservableProperty]
    private bool _isUpdateAvailable;

    [ObservableProperty]
    private bool _isCheckingForUpdate;

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes, counted as UTF-8.
    /// </summary>
    private const int MAX_SESSION_UNSAVED_BYTES = 10 * 1024 * 1024;

    public IReadOnlyList<IHighlightingDefinition> Languages { get; }

    public ObservableCollection<string> RecentFiles => _recentFilesService.RecentFiles;
    public ObservableCollection<string> PinnedFiles => _recentFilesService.PinnedFiles;

    public AppSettings Settings => _settingsService.CurrentSettings;

    /// <summary>
    /// Has no backing field, so the IsUpdateAvailable and IsCheckingForUpdate change hooks raise
    /// its notification.
    /// </summary>
    public bool ShowUpdateStatus => IsUpdateAvailable || IsCheckingForUpdate;

    /// <summary>
    /// True when the user chose to close the application to apply a downloaded update;
    /// the update is then applied with a restart when the main window closes.
    /// </summary>
    private bool _restartForUpdateRequested;

    public string Title => ActiveDocument == null ? "Notepad++ Clone" : ActiveDocument.DisplayTitle + " - Notepad++ Clone";

    public ObservableCollection<DocumentViewModel> Documents { get; } = new();
    public ObservableCollection<DocumentViewModel> DocumentsPane2 { get; } = new();

    // Per-pane "active document" helper — returns the document collection of the
    // currently focused pane (Documents for pane 1, DocumentsPane2 for pane 2).
    public ObservableCollection<DocumentViewModel> ActivePaneDocuments =>
        ActivePane == 2 ? DocumentsPane2 : Documents;

    /// <summary>Finds which pane's collection contains doc, or null if it's in neither.</summary>
    public ObservableCollection<DocumentViewModel>? GetCollectionForDocument(DocumentViewModel doc)
    {
        if (Documents.Contains(doc)) return Documents;
        if (DocumentsPane2.Contains(doc)) return DocumentsPane2;
        return null;
    }

    /// <summary>
    /// Gets the tab immediately left of <paramref name="doc"/> within its own pane's tab strip.
    /// Returns <see langword="null"/> when the document is the first tab in its pane, or
    /// isn't open anywhere — the caller must check before assuming a tab exists.
    /// </summary>
    public DocumentViewModel? GetTabToTheLeft(DocumentViewModel doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        var collection = GetCollectionForDocument(doc);
        if (collection == null) return null;
        int index = collection.IndexOf(doc);
        return index > 0 ? collection[index - 1] : null;
    }

    /// <summary>
    /// Gets or sets which pane the user's most recent interaction originated
    /// in (1 = top/primary, 2 = bottom/secondary). Commands that act on the
    /// focused document route through ActiveDocument or ActiveDocumentPane2
    /// based on this value rather than hard-coding pane 1.
    /// </summary>
    [ObservableProperty]
    private int _activePane = 1;

    /// <summary>Gets or sets status text shown near macro controls.</summary>
    [ObservableProperty]
    private string _macroStatusText = "Macro: idle";

    /// <summary>Gets a value indicating whether a macro recording session is active.</summary>
    public bool IsMacroRecording => _macroService.IsRecording;

    /// <summary>Gets a value indicating whether a saved macro exists.</summary>
    public bool HasSavedMacro => Settings.SavedMacro.Actions.Count > 0;

    [ObservableProperty]
    private string _updateMenuText = "Check for Update";

    [ObservableProperty]
    private bool _isUpdateMenuEnabled = true;

    [ObservableProperty]
    private string _updateStatusText = "";

    private int _newDocumentCounter = 1;
    private readonly IAppLogger _logger = new AppLogger();
    /// <summary>
    /// The exact delegate instances are kept because each lambda captures its document; a newly
    /// built lambda would not match, and -= would leave the old one attached.
    /// </summary>
    private readonly Dictionary<DocumentViewModel, PropertyChangedEventHandler> _docPropertyHandlers = new();
    private readonly Dictionary<DocumentViewModel, EventHandler<MacroAction>> _docMacroHandlers = new();

    // Parameterless construction wires up the default service implementations.
    public MainViewModel() : this(
        new FileService(new EncodingDetectionService()),
        new DialogService(),
        new SyntaxHighlightingService(),
        new RecentFilesService(),
        new SettingsService(),
        new FileChangeDetectionService(),
        new MacroService(),
        null,
        true)
    {
    }

    // This overload keeps older construction paths valid while routing to the full constructor with null update service.
    public MainViewModel(
        IFileService fileService,
        IDialogService dialogService,
        ISyntaxHighlightingService syntaxService,
        IRecentFilesService recentFilesService,
        ISettingsService settingsService,
        IFileChangeDetectionService fileChangeDetectionService,
        bool createInitialDocument = true) : this(
        fileService,
        dialogService,
        syntaxService,
        recentFilesService,
        settingsService,
        fileChangeDetectionService,
        new MacroService(),
        null,
        createInitialDocument)
    {
    }

    // The manual services constructor below is mainly used by tests to inject deterministic service fakes without app-level service discovery.
    public MainViewModel(
        IFileService fileService,
        IDialogService dialogService,
        ISyntaxHighlightingService syntaxService,
        IRecentFilesService recentFilesService,
        ISettingsService settingsService,
        IFileChangeDetectionService fileChangeDetectionService,
        IMacroService macroService,
        IUpdateService? updateService = null,
        bool createInitialDocument = true)
    {
        _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _syntaxService = syntaxService ?? throw new ArgumentNullException(nameof(syntaxService));
        _recentFilesService = recentFilesService ?? throw new ArgumentNullException(nameof(recentFilesService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _fileChangeDetectionService = fileChangeDetectionService ?? throw new ArgumentNullException(nameof(fileChangeDetectionService));
        _macroService = macroService ?? throw new ArgumentNullException(nameof(macroService));
        _updateService = updateService;

        // Only with an update service; otherwise the update properties keep their initial values.
        if (_updateService != null)
            _updateService.StatusChanged += OnUpdateStatusChanged;

        try
        {
            // Load failures are logged rather than thrown, so a broken settings file does not stop
            // startup.
            _settingsService.Load();
        }
        catch (Exception ex)
        {
            // Fall back to defaults but log — silent data loss is a poor startup experience.
            _logger.LogError(ex, "Failed to load settings on startup; defaults will be used.");
        }
        try
        {
            _recentFilesService.Load();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load recent files on startup.");
        }

        // Guarantee the settings object backing the macro list is never null.
        Settings.SavedMacro ??= new SavedMacro();

        // Read once at construction.
        Languages = _syntaxService.GetAvailableLanguages();

        if (createInitialDocument)
        {
            NewDocument();
        }
    }

    partial void OnActiveDocumentChanged(DocumentViewModel? value)
    {
        OnPropertyChanged(nameof(Title));
        // Only the focused pane's selection change triggers an external-change check; selecting a
        // tab in the unfocused pane does not.
        if (ActivePane == 1)
            CheckForExternalFileChange(value);
    }

    partial void OnActiveDocumentPane2Changed(DocumentViewModel? value)
    {
        if (ActivePane == 2)
            CheckForExternalFileChange(value);
    }

    partial void OnIsUpdateAvailableChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowUpdateStatus));
    }

    partial void OnIsCheckingForUpdateChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowUpdateStatus));
    }

    // Observes individual document edits to keep app-level state in sync.
    private void SubscribeToDocumentChanges(DocumentViewModel doc)
    {
        // Anonymous event adapter keeps the document subscription lightweight.
        PropertyChangedEventHandler handler = (s, e) =>
        {
            if (e.PropertyName == nameof(DocumentViewModel.DisplayTitle))
                OnPropertyChanged(nameof(Title));
            else if (e.PropertyName == nameof(DocumentViewModel.ViewMode))
                PreviewViewModeChanged?.Invoke(doc);
        };
        doc.PropertyChanged += handler;
        _docPropertyHandlers[doc] = handler;
        doc.PreviewContentChanged += OnDocumentPreviewContentChanged;

        // Anonymous event adapter keeps the macro subscription lightweight.
        EventHandler<MacroAction> macroHandler = (s, action) =>
        {
            if (action == null) return;
            // Untitled documents have no FilePath, so DocumentPath can stay null.
            if (string.IsNullOrWhiteSpace(action.DocumentPath) && s is DocumentViewModel changedDoc)
                action.DocumentPath = changedDoc.FilePath;
            RecordMacroAction(action);
        };
        doc.MacroTextChanged += macroHandler;
        _docMacroHandlers[doc] = macroHandler;
    }

    // Detaches closure-backed handlers so closed documents can be garbage-collected.
    private void UnsubscribeFromDocumentChanges(DocumentViewModel doc)
    {
        if (_docPropertyHandlers.Remove(doc, out var ph))
            doc.PropertyChanged -= ph;
        if (_docMacroHandlers.Remove(doc, out var mh))
            doc.MacroTextChanged -= mh;
        doc.PreviewContentChanged -= OnDocumentPreviewContentChanged;
    }

    /// <summary>Raised when a document's source/preview view mode changes.</summary>
    internal event Action<DocumentViewModel>? PreviewViewModeChanged;

    /// <summary>Raised when the live source text of a preview-capable document changes — lets the view re-render the preview without subscribing to the document's text change directly.</summary>
    internal event Action<DocumentViewModel>? PreviewContentChanged;

    private void OnDocumentPreviewContentChanged(object? sender, EventArgs e)
    {
        if (sender is DocumentViewModel doc)
            PreviewContentChanged?.Invoke(doc);
    }

    // Pushes current app settings onto a document — called for new/opened/restored
    // documents. ApplySettings (called on settings change) deliberately does NOT
    // overwrite WordWrap, so an explicit editor-only Toggle Word Wrap choice is not
    // undone. A newly resolved per-file memory intentionally does apply here.
    private void ApplySettingsToDocument(DocumentViewModel doc, bool applyWordWrap = true)
    {
        doc.ShowLineNumbers = Settings.ShowLineNumbers;
        doc.FontFamily = Settings.FontFamily;
        doc.BaseFontSize = Settings.FontSize;
        if (applyWordWrap)
            doc.WordWrap = ResolveWordWrap(doc);
    }

    /// <summary>
    /// Precedence: a global On or Off wins, then per-file memory for files with a path, then the
    /// last explicit toggle.
    /// </summary>
    private bool ResolveWordWrap(DocumentViewModel doc)
    {
        if (Settings.WordWrapMode == WordWrapMode.On)
            return true;
        if (Settings.WordWrapMode == WordWrapMode.Off)
            return false;

        if (!string.IsNullOrEmpty(doc.FilePath) && Settings.TryGetWordWrapForFile(doc.FilePath, out bool wordWrap))
            return wordWrap;

        // New untitled tabs and saved files with no prior per-file memory continue
        // an explicit last toggle instead of resetting every editor to off.
        return Settings.LastWordWrap;
    }

    private void RememberDocumentWordWrap(DocumentViewModel doc)
    {
        if (string.IsNullOrEmpty(doc.FilePath))
            return;

        Settings.SetWordWrapForFile(doc.FilePath, doc.WordWrap);
    }

    private void RememberDocumentBookmarks(DocumentViewModel doc)
    {
        if (string.IsNullOrEmpty(doc.FilePath)) return;
        Settings.RememberBookmarksForFile(doc.FilePath, doc.BookmarkedLines);
    }

    /// <summary>
    /// Content is loaded before bookmarks so the saved line numbers apply to the loaded text.
    /// </summary>
    private void LoadFileContentAndRestoreBookmarks(DocumentViewModel doc, string content, string path)
    {
        doc.LoadContent(content);
        if (Settings.TryGetBookmarksForFile(path, out var savedBookmarks))
            doc.RestoreBookmarks(savedBookmarks);
    }

    /// <summary>
    /// Performs an on-demand external-change check for the current active document.
    /// </summary>
    public void CheckForExternalFileChangesOnActiveDocument()
    {
        var focusedDoc = ActivePane == 2 ? ActiveDocumentPane2 : ActiveDocument;
        CheckForExternalFileChange(focusedDoc);
    }

    /// <summary>
    /// Checks every open file-backed document for changes made outside the editor.
    /// Dirty conflicts may prompt once per newer disk version; auto-reload
    /// policy still wins without prompting.
    /// </summary>
    public void CheckForExternalFileChangesForOpenDocuments(bool promptUser)
    {
        foreach (var doc in Documents)
            CheckForExternalFileChange(doc, promptUser);
        foreach (var doc in DocumentsPane2)
            CheckForExternalFileChange(doc, promptUser);
    }

    /// <summary>
    /// Stores the document's current disk timestamp as the known synchronized version.
    /// Call after every successful in-app read/write while IsModified is false.
    /// </summary>
    private void RefreshKnownFileWriteTimestamp(DocumentViewModel doc)
    {
        if (string.IsNullOrWhiteSpace(doc.FilePath))
            return;

        // When the timestamp cannot be read, the previous baseline is kept.
        if (_fileChangeDetectionService.TryGetLastWriteTimeUtc(doc.FilePath, out var writeTimeUtc))
        {
            doc.LastKnownFileWriteTimeUtc = writeTimeUtc;
            // Forgets a previously declined version once buffer and disk are back in sync.
            doc.LastIgnoredExternalWriteTimeUtc = null;
        }
    }

    /// <summary>
    /// Checks disk state and applies the settings-driven reload policy.
    /// </summary>
    private void CheckForExternalFileChange(DocumentViewModel? doc, bool promptUser = true)
    {
        if (doc == null || string.IsNullOrWhiteSpace(doc.FilePath))
            return;
        // A missing file or unreadable timestamp ends the check silently and leaves the document
        // as is.
        if (!_fileChangeDetectionService.TryGetLastWriteTimeUtc(doc.FilePath, out var writeTimeUtc))
            return;

        var action = ExternalFileChangePolicy.Evaluate(
            doc.LastKnownFileWriteTimeUtc,
            doc.LastIgnoredExternalWriteTimeUtc,
            writeTimeUtc,
            Settings.AutoReloadOnExternalChange,
            doc.IsModified,
            promptUser);

        switch (action)
        {
            case ExternalFileChangeAction.CaptureBaseline:
                // Records the current disk time as the baseline without reloading anything.
                doc.LastKnownFileWriteTimeUtc = writeTimeUtc;
                break;
            case ExternalFileChangeAction.None:
            case ExternalFileChangeAction.SkipPreviouslyIgnoredVersion:
                break;
            case ExternalFileChangeAction.ReloadFromDisk:
                ReloadDocumentFromDisk(doc, writeTimeUtc);
                break;
            case ExternalFileChangeAction.PromptUser:
                var result = _dialogService.ShowExternalFileChangedPrompt(doc.Title, doc.IsModified);

                if (result == MessageBoxResult.Yes)
                    ReloadDocumentFromDisk(doc, writeTimeUtc);
                else
                    doc.LastIgnoredExternalWriteTimeUtc = writeTimeUtc;
                break;
        }
    }

    /// <summary>
    /// Raised after a document's buffer is replaced with a fresh disk read (external-change Reload).
    /// The view should clear AvalonEdit undo so Ctrl+Z cannot restore the pre-reload buffer.
    /// </summary>
    public event Action<DocumentViewModel>? DocumentReloadedFromDisk;

    // Reads file content from disk and applies it to the existing document.
    private void ReloadDocumentFromDisk(DocumentViewModel doc, DateTime writeTimeUtc)
    {
        if (string.IsNullOrWhiteSpace(doc.FilePath)) return;
        try
        {
            // Encoding, BOM, size and Large Mode come from the new read and are set before
            // LoadContent, so the buffer and its save settings match.
            var (reloadedContent, reloadedEncoding, reloadedHasBom, reloadedFileSizeBytes, reloadedIsLargeFileMode) = _fileService.ReadFile(doc.FilePath);
            doc.Encoding = reloadedEncoding;
            doc.HasBom = reloadedHasBom;
            doc.FileSizeBytes = reloadedFileSizeBytes;
            doc.IsLargeFileMode = reloadedIsLargeFileMode;
            if (reloadedIsLargeFileMode)
                doc.SyntaxHighlighting = null;
            doc.LoadContent(reloadedContent);
            // The timestamp passed in from the check becomes the baseline, and the declined
            // version is cleared since buffer and disk match again.
            doc.LastKnownFileWriteTimeUtc = writeTimeUtc;
            doc.LastIgnoredExternalWriteTimeUtc = null;
            // Raised only after a successful read; a failed reload leaves buffer and baseline
            // untouched, so the next check sees the same change again.
            DocumentReloadedFromDisk?.Invoke(doc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Transient share-lock (build tools, antivirus) — do not show a modal error on every check.
            // The next check retries once the writer releases the file.
            if (IsFileInUseException(ex))
            {
                _logger.LogWarning($"Reload skipped (file in use); will retry on next check. Path: '{doc.FilePath}'");
                return;
            }

            _logger.LogError(ex, $"Failed to reload file '{doc.FilePath}' from disk.");
            _dialogService.ShowError($"Could not reload file: {ex.Message}", "Error");
        }
    }

    /// <summary>True for a sharing violation — another process holds the file open with a lock that doesn't permit our read right now.</summary>
    private static bool IsFileInUseException(Exception ex)
    {
        // HRESULT 0x80070020 = ERROR_SHARING_VIOLATION ("being used by another process").
        if (ex is IOException ioEx && ioEx.HResult == unchecked((int)0x80070020))
            return true;
        // Fallback for wrapped/aggregated IO adapters that surface the classic Win32 message.
        return ex.Message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts or stops macro recording.
    /// </summary>
    [RelayCommand]
    public void ToggleMacroRecording()
    {
        if (_macroService.IsRecording)
        {
            // The stopped recording replaces the saved macro entirely and is persisted at once.
            var completedMacro = _macroService.StopRecording();
            Settings.SavedMacro = completedMacro;
            SaveSettings();
            MacroStatusText = $"Macro: recorded {completedMacro.Actions.Count} action(s)";
            OnPropertyChanged(nameof(IsMacroRecording));
            OnPropertyChanged(nameof(HasSavedMacro));
            return;
        }

        // An existing name is reused; otherwise the name is built from the local time to the
        // second.
        var macroName = string.IsNullOrWhiteSpace(Settings.SavedMacro.Name)
            ? $"Macro {DateTime.Now:yyyy-MM-dd HH:mm:ss}"
            : Settings.SavedMacro.Name;
        _macroService.StartRecording(macroName);
        MacroStatusText = "Macro: recording";
        OnPropertyChanged(nameof(IsMacroRecording));
    }

    /// <summary>
    /// Clears the saved macro.
    /// </summary>
    [RelayCommand]
    public void ClearSavedMacro()
    {
        Settings.SavedMacro = new SavedMacro();
        SaveSettings();
        MacroStatusText = "Macro: cleared";
        OnPropertyChanged(nameof(HasSavedMacro));
    }

    /// <summary>
    /// Adds a recorded macro action when recording is active.
    /// </summary>
    /// <param name="action">Action to append.</param>
    public void RecordMacroAction(MacroAction action)
    {
        _macroService.RecordAction(action);
    }

    /// <summary>
    /// Gets the list of actions from the active saved macro.
    /// </summary>
    /// <returns>Saved macro actions.</returns>
    public IReadOnlyList<MacroAction> GetSavedMacroActions()
    {
        return Settings.SavedMacro.Actions;
    }

    /// <summary>
    /// Attempts to start macro playback guard.
    /// </summary>
    /// <returns><see langword="true"/> when playback can start.</returns>
    public bool TryBeginMacroPlayback()
    {
        return _macroService.TryBeginPlayback();
    }

    /// <summary>
    /// Ends macro playback guard.
    /// </summary>
    public void EndMacroPlayback()
    {
        _macroService.EndPlayback();
    }

    /// <summary>
    /// Executes a single saved macro action using current application commands.
    /// </summary>
    /// <param name="action">Macro action to execute.</param>
    /// <returns><see langword="true"/> when the action was executed; otherwise <see langword="false"/>.</returns>
    public bool ExecuteMacroAction(MacroAction action)
    {
        // Every known action returns true even when skipped for an empty value or a missing file,
        // so playback moves on; only an unknown type returns false.
        ArgumentNullException.ThrowIfNull(action);

        switch (action.ActionType)
        {
            case MacroActionType.NewDocument:
                NewDocument();
                return true;

            case MacroActionType.OpenSpecificFile:
                // File.Exists is false for a directory or an inaccessible path, so those are
                // skipped without an error dialog.
                if (string.IsNullOrWhiteSpace(action.StringValue) || !File.Exists(action.StringValue))
                    return true;
                OpenSpecificFile(action.StringValue);
                return true;

            case MacroActionType.SaveDocument:
                SaveDocument();
                return true;

            case MacroActionType.SaveDocumentAsPath:
                var saveDoc = ActivePane == 2 ? ActiveDocumentPane2 : ActiveDocument;
                if (saveDoc == null || string.IsNullOrWhiteSpace(action.StringValue))
                    return true;
                string savePath;
                try
                {
                    // GetFullPath resolves a relative path against the process's current directory
                    // and throws for malformed input, which is logged and skipped.
                    savePath = Path.GetFullPath(action.StringValue);
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
                {
                    _logger.LogWarning($"Macro SaveDocumentAsPath rejected malformed path: '{action.StringValue}'");
                    return true;
                }
                // Any result beginning with two backslashes is refused, which covers UNC shares
                // and also device paths such as those starting with \\?\.
                if (savePath.StartsWith("\\\\", StringComparison.Ordinal))
                {
                    _logger.LogWarning($"Macro SaveDocumentAsPath rejected UNC path: '{savePath}'");
                    return true;
                }
                // The path is applied without a dialog; SaveSpecificDocument records no macro
                // action of its own.
                saveDoc.FilePath = savePath;
                saveDoc.Title = Path.GetFileName(savePath);
                saveDoc.SyntaxHighlighting = _syntaxService.GetHighlightingForFile(savePath);
                SaveSpecificDocument(saveDoc);
                return true;

            case MacroActionType.CloseDocument:
                // Null when the focused pane has no selection; CloseDocument then does nothing.
                var doc = ActivePane == 2 ? ActiveDocumentPane2 : ActiveDocument;
                CloseDocument(doc);
                return true;

            case MacroActionType.CloseAllDocuments:
                CloseAllDocuments();
                return true;

            case MacroActionType.SaveAllDocuments:
                TrySaveAllDocuments();
                return true;

            case MacroActionType.SetLanguage:
                if (!string.IsNullOrWhiteSpace(action.StringValue))
                    SetLanguage(_syntaxService.GetHighlightingByName(action.StringValue));

                return true;

            case MacroActionType.SetEncoding:
                if (!string.IsNullOrWhiteSpace(action.StringValue))
                    SetEncoding(action.StringValue);
                return true;

            case MacroActionType.ToggleWordWrap:
                ToggleWordWrap();
                return true;

            case MacroActionType.ZoomIn:
                ZoomIn();
                return true;

            case MacroActionType.ZoomOut:
                ZoomOut();
                return true;

            case MacroActionType.ZoomReset:
                ZoomReset();
                return true;

            case MacroActionType.MoveToOtherView:
                var moveDoc = ActivePane == 2 ? ActiveDocumentPane2 : ActiveDocument;
                MoveToOtherView(moveDoc);
                return true;

            case MacroActionType.CloneToOtherView:
                var cloneDoc = ActivePane == 2 ? ActiveDocumentPane2 : ActiveDocument;
                CloneToOtherView(cloneDoc);
                return true;

            case MacroActionType.OpenFilesFromText:
                if (!string.IsNullOrWhiteSpace(action.StringValue))
                    OpenFilesFromText(action.StringValue);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Records a document action when recording is currently active.
    /// </summary>
    /// <param name="actionType">Action kind.</param>
    /// <param name="stringValue">Optional text payload.</param>
    /// <param name="intValue">Optional integer payload.</param>
    private void RecordMacroActionType(MacroActionType actionType, string? stringValue = null, int? intValue = null, DocumentViewModel? document = null)
    {
        // Without an explicit document the path falls back to ActiveDocument, pane 1's selection,
        // whichever pane is focused.
        MacroAction action = new()
        {
            ActionType = actionType,
            StringValue = stringValue,
            IntValue = intValue,
            DocumentPath = document?.FilePath ?? ActiveDocument?.FilePath
        };
        RecordMacroAction(action);
    }

    private void LogUserAction(string message)
    {
        _logger.LogInformation("User action: " + message);
    }

    /// <summary>
    /// Creates a new untitled document.
    /// </summary>
    [RelayCommand]
    public void NewDocument()
    {
        // The counter only grows, so titles are not reused after tabs close: "new 1.txt", "new
        // 2.txt" and so on.
        var newDoc = new DocumentViewModel
        {
            Title = $"new {_newDocumentCounter++}.txt"
        };
        SubscribeToDocumentChanges(newDoc);
        ApplySettingsToDocument(newDoc);
        AddDocumentToActivePane(newDoc);

        RecordMacroActionType(MacroActionType.NewDocument, document: newDoc);
        LogUserAction($"New document created: '{newDoc.Title}'");
    }

    /// <summary>
    /// Opens a file chosen through the file dialog.
    /// </summary>
    [RelayCommand]
    public void OpenFile()
    {
        string? path = _dialogService.ShowOpenFileDialog();
        if (path == null) return;
        LogUserAction($"Open file dialog selection: '{path}'");
        OpenSpecificFile(path);
    }

    /// <summary>
    /// Opens a specific file path without showing dialogs.
    /// </summary>
    /// <param name="path">Absolute file path.</param>
    public void OpenSpecificFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Normalizing first makes "C:\a\..\b.txt" and "C:\b.txt" compare equal in the duplicate
        // checks, which also ignore case.
        path = Path.GetFullPath(path);
        // Recorded before the duplicate check and the read, so playback repeats the open attempt
        // even when this call only switched tabs or failed.
        RecordMacroActionType(MacroActionType.OpenSpecificFile, stringValue: path);

        // Activate an already-open document instead of loading a duplicate — File > Recent
        // should jump to the existing tab rather than create a second one over the same path.
        var existing1 = Documents.FirstOrDefault(d => string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (existing1 != null)
        {
            ActivePane = 1;
            ActiveDocument = existing1;
            LogUserAction($"Switched to already-open file in pane 1: '{path}'");
            return;
        }

        var existing2 = DocumentsPane2.FirstOrDefault(d => string.Equals(d.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (existing2 != null)
        {
            ActivePane = 2;
            ActiveDocumentPane2 = existing2;
            LogUserAction($"Switched to already-open file in pane 2: '{path}'");
            return;
        }

        try
        {
            var (content, encoding, hasBom, fileSizeBytes, isLargeFileMode) = _fileService.ReadFile(path);
            var newDoc = new DocumentViewModel
            {
                Title = Path.GetFileName(path),
                FilePath = path,
                Encoding = encoding,
                HasBom = hasBom,
                FileSizeBytes = fileSizeBytes,
                IsLargeFileMode = isLargeFileMode,
                // Large Mode deliberately leaves SyntaxHighlighting unset so AvalonEdit
                // keeps its cheap plain-text path and never attaches colouring handlers.
                SyntaxHighlighting = isLargeFileMode ? null : _syntaxService.GetHighlightingForFile(path)
            };
            SubscribeToDocumentChanges(newDoc);
            ApplySettingsToDocument(newDoc);
            LoadFileContentAndRestoreBookmarks(newDoc, content, path);
            // The write timestamp is taken after loading and gives the external-change check its
            // baseline.
            RefreshKnownFileWriteTimestamp(newDoc);
            // Only preview-capable files take the remembered view mode for their preview kind.
            if (newDoc.SupportsPreview)
                newDoc.ViewMode = GetRememberedViewMode(newDoc.PreviewKind);
            // Runs only after a successful read, so a failed open keeps the blank tab; it runs
            // before the add so the opened file replaces the removed tab as the selection.
            CloseUntouchedDefaultDocument();
            AddDocumentToActivePane(newDoc);
            _recentFilesService.AddFile(path);
            LogUserAction($"Opened file: '{path}'");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _dialogService.ShowError($"Could not open file: {ex.Message}", "Error");
            _logger.LogError(ex, $"Open file failed for '{path}'.");
        }
    }

    /// <summary>Closes a pristine unsaved New document, so an opened file does not sit beside an unneeded blank tab in pane 1.</summary>
    private void CloseUntouchedDefaultDocument()
    {
        // Only a lone tab in pane 1 qualifies, and only while pane 1 is focused, so the new file
        // lands where the blank tab was.
        if (Documents.Count != 1 || ActivePane == 2)
            return;

        var document = Documents[0];
        // The tab must never have had a path, be unmodified and hold no text.
        if (document.FilePath != null || document.IsModified || document.Document.TextLength > 0)
            return;

        // ActiveDocument is not updated here; AddDocumentToActivePane reassigns it right after.
        RemoveDocumentFromCollection(document, Documents);
    }

    /// <summary>
    /// Opens a recent file path if it still exists.
    /// </summary>
    /// <param name="path">Path selected from recent history.</param>
    [RelayCommand]
    public void OpenRecentFile(string path)
    {
        if (string.IsNullOrEmpty(path)) return;

        try
        {
            if (File.Exists(path))
            {
                OpenSpecificFile(path);
            }
            else
            {
                _logger.LogWarning($"Recent file no longer exists: '{path}'");
                _dialogService.ShowError($"File not found: {path}", "Error");
                // ObservableCollection.Remove matches the exact string, so an entry differing only
                // in case stays.
                _recentFilesService.RecentFiles.Remove(path);
                _recentFilesService.Save();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, $"Failed to check/open recent file '{path}'.");
            _dialogService.ShowError($"Could not open recent file: {ex.Message}", "Error");
        }
    }

    /// <summary>
    /// Clears recent file history.
    /// </summary>
    [RelayCommand]
    public void ClearRecentFiles()
    {
        _recentFilesService.Clear();
    }

    /// <summary>
    /// Returns up to 20 recent-file entries in display order for the recent-files menu.
    /// </summary>
    public IReadOnlyList<string> GetRecentFilesForDisplay() => _recentFilesService.GetDisplayOrder(20);

    /// <summary>
    /// Gets every known recent-file entry, pinned entries first, without duplicates.
    /// </summary>
    public IReadOnlyList<string> GetAllKnownRecentFilePaths()
    {
        // Case-insensitive set: pinned entries come first, and the first spelling of a path wins.
        var knownPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var orderedPaths = new List<string>();

        foreach (string path in _recentFilesService.PinnedFiles)
        {
            if (knownPaths.Add(path))
                orderedPaths.Add(path);
        }

        foreach (string path in _recentFilesService.RecentFiles)
        {
            if (knownPaths.Add(path))
                orderedPaths.Add(path);
        }

        return orderedPaths;
    }

    public bool IsRecentFilePinned(string? path) => !string.IsNullOrWhiteSpace(path) && _recentFilesService.IsPinned(path);

    [RelayCommand]
    public void PinRecentFile(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
            _recentFilesService.PinFile(path);
    }

    [RelayCommand]
    public void UnpinRecentFile(string? path)
    {
        if (!string.IsNullOrWhiteSpace(path))
            _recentFilesService.UnpinFile(path);
    }

    [RelayCommand]
    public void ToggleRecentFilePin(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;

        if (_recentFilesService.IsPinned(path))
            _recentFilesService.UnpinFile(path);
        else
            _recentFilesService.PinFile(path);
    }

    public void RemoveMissingRecentFileEntries(IEnumerable<string> missingPaths)
    {
        ArgumentNullException.ThrowIfNull(missingPaths);
        var uniqueMissingPaths = new HashSet<string>(missingPaths.Where(path => !string.IsNullOrWhiteSpace(path)), StringComparer.OrdinalIgnoreCase);
        if (uniqueMissingPaths.Count == 0)
            return;

        var removed = false;
        foreach (var missingPath in uniqueMissingPaths)
        {
            removed |= RemoveAllMatches(_recentFilesService.PinnedFiles, missingPath);
            removed |= RemoveAllMatches(_recentFilesService.RecentFiles, missingPath);
        }

        // Saved once for the whole batch, and only if something changed.
        if (removed)
            _recentFilesService.Save();
    }

    private static bool RemoveAllMatches(ObservableCollection<string> collection, string path)
    {
        bool removed = false;
        // Walking backwards keeps indices valid while removing; every case-insensitive duplicate
        // goes.
        for (int index = collection.Count - 1; index >= 0; index--)
        {
            if (!string.Equals(collection[index], path, StringComparison.OrdinalIgnoreCase))
                continue;

            collection.RemoveAt(index);
            removed = true;
        }

        return removed;
    }

    /// <summary>
    /// Gets the focused pane's document — ActiveDocument or ActiveDocumentPane2,
    /// depending on ActivePane.
    /// </summary>
    private DocumentViewModel? GetActiveDocumentForFocusedPane() => ActivePane == 2 ? ActiveDocumentPane2 : ActiveDocument;

    /// <summary>
    /// Saves the current document to its existing path.
    /// </summary>
    [RelayCommand]
    public void SaveDocument()
    {
        var doc = GetActiveDocumentForFocusedPane();
        if (doc == null) return;
        // A null path goes through SaveDocumentAs, which records its own macro action; a
        // whitespace-only path reaches SaveSpecificDocument and returns false.
        if (doc.FilePath == null)
        {
            SaveDocumentAs();
            return;
        }
        if (SaveSpecificDocument(doc))
        {
            RecordMacroActionType(MacroActionType.SaveDocument, document: doc);
            LogUserAction($"Saved document: '{doc.FilePath ?? doc.Title}'");
        }
    }

    /// <summary>
    /// Prompts user to choose a save path, then saves.
    /// </summary>
    [RelayCommand]
    public void SaveDocumentAs()
    {
        // Routes to the focused pane's document, like the other document commands.
        var doc = GetActiveDocumentForFocusedPane();
        if (doc == null) return;
        if (!TryPromptForSavePath(doc)) return;
        if (SaveSpecificDocument(doc))
        {
            RecordMacroActionType(MacroActionType.SaveDocumentAsPath, stringValue: doc.FilePath, document: doc);
            LogUserAction($"Saved document as: '{doc.FilePath}'");
        }
    }

    /// <summary>
    /// Saves every modified document in both panes.
    /// </summary>
    [RelayCommand]
    public void SaveAllDocuments()
    {
        TrySaveAllDocuments();
    }

    /// <summary>
    /// Saves every modified open document in either pane.
    /// </summary>
    /// <returns>True when every modified document was saved; false when nothing needed saving or one save was cancelled or failed.</returns>
    public bool TrySaveAllDocuments()
    {
        // Distinct ensures a mirrored document is saved once.
        List<DocumentViewModel> modifiedDocuments = Documents.Concat(DocumentsPane2)
            .Distinct()
            .Where(document => document.IsModified)
            .ToList();
        if (modifiedDocuments.Count == 0)
        {
            LogUserAction("Save all documents: no modified documents to save");
            return false;
        }

        RecordMacroActionType(MacroActionType.SaveAllDocuments);
        LogUserAction($"Save all documents initiated for {modifiedDocuments.Count} modified document(s)");

        int savedCount = 0;
        int failedOrSkippedCount = 0;
        foreach (DocumentViewModel document in modifiedDocuments)
        {
            // Cancelling the dialog counts as skipped and the loop continues with the rest.
            if (string.IsNullOrWhiteSpace(document.FilePath) && !TryPromptForSavePath(document))
            {
                failedOrSkippedCount++;
                continue;
            }

            if (SaveSpecificDocument(document))
                savedCount++;
            else
                failedOrSkippedCount++;
        }

        LogUserAction($"Save all documents completed: saved={savedCount}, failed/skipped={failedOrSkippedCount}");
        return failedOrSkippedCount == 0;
    }

    /// <summary>
    /// Opens save dialog and applies selected file path and syntax highlighting.
    /// </summary>
    /// <param name="doc">Document to save-as.</param>
    /// <returns><see langword="true"/> when a valid output file was selected; otherwise <see langword="false"/>.</returns>
    private bool TryPromptForSavePath(DocumentViewModel doc)
    {
        string? path = _dialogService.ShowSaveFileDialog(initialFileName: doc.Title);
        if (string.IsNullOrWhiteSpace(path))
            return false;

        doc.FilePath = path;
        doc.Title = Path.GetFileName(path);
        doc.SyntaxHighlighting = _syntaxService.GetHighlightingForFile(path);
        return true;
    }

    /// <summary>
    /// Saves a specific document. Exposed for closing prompts.
    /// </summary>
    /// <param name="doc">Document to save.</param>
    /// <returns><see langword="true"/> when save succeeded; otherwise <see langword="false"/>.</returns>
    public bool SaveSpecificDocument(DocumentViewModel doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        if (string.IsNullOrWhiteSpace(doc.FilePath))
            return false;
        try
        {
            _fileService.WriteFile(doc.FilePath, doc.Document.Text, doc.Encoding, doc.HasBom);
            // IsModified is cleared only after the write succeeds, and the timestamp is refreshed
            // right after so this write is not taken for an external change.
            doc.IsModified = false;
            RefreshKnownFileWriteTimestamp(doc);
            _recentFilesService.AddFile(doc.FilePath);
            LogUserAction($"Wrote file to disk: '{doc.FilePath}'");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _dialogService.ShowError($"Could not save file: {ex.Message}", "Error");
            _logger.LogError(ex, $"Save failed for '{doc.FilePath}'.");
            return false;
        }
    }

    private bool TrySaveDocumentForClose(DocumentViewModel doc)
    {
        if (string.IsNullOrWhiteSpace(doc.FilePath) && !TryPromptForSavePath(doc))
            return false;

        return SaveSpecificDocument(doc);
    }

    private ObservableCollection<DocumentViewModel> GetDocumentsForPane(int pane)
    {
        return pane switch
        {
            1 => Documents,
            2 => DocumentsPane2,
            _ => throw new ArgumentOutOfRangeException(nameof(pane), pane, "Pane must be 1 or 2."),
        };
    }

    // Distinct modified documents only; a document open in both panes is prompted/saved once.
    private bool ConfirmDocumentsCanClose(IEnumerable<DocumentViewModel> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        foreach (var doc in documents.Distinct().Where(document => document.IsModified))
        {
            // No leaves the document unsaved and continues; Cancel, or Yes with a cancelled or
            // failed save, stops the whole close. Saves done earlier in the loop are kept.
            var result = _dialogService.ShowSaveConfirmation(doc.DisplayTitle);
            if (result == MessageBoxResult.Cancel)
                return false;
            if (result == MessageBoxResult.Yes && !TrySaveDocumentForClose(doc))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Removes a document by reference from one pane's collection. When the document is no
    /// longer open in either pane, its word-wrap and bookmark memory is persisted and its
    /// PropertyChanged/MacroTextChanged handlers are unsubscribed.
    /// </summary>
    private void RemoveDocumentFromCollection(DocumentViewModel doc, ObservableCollection<DocumentViewModel> collection)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(collection);
        // Removal is by reference and takes only the first occurrence; a document not in this pane
        // returns quietly.
        if (!collection.Remove(doc))
            return;

        bool fullyClosed = !Documents.Contains(doc) && !DocumentsPane2.Contains(doc);
        if (fullyClosed)
        {
            // Persist word-wrap and bookmark memory as the tab is released so both survive
            // tab/app close. A document still in the other pane deliberately has neither memory saved nor handlers unsubscribed.
            if (!string.IsNullOrEmpty(doc.FilePath))
            {
                RememberDocumentWordWrap(doc);
                RememberDocumentBookmarks(doc);
                SaveSettings();
            }
            UnsubscribeFromDocumentChanges(doc);
        }
    }

    /// <summary>
    /// Applies pane selection after one document leaves a pane: an emptied pane 1 gets a new document, an emptied pane 2 collapses, otherwise the tab nearest the removed one is selected.
    /// </summary>
    private void UpdatePaneSelectionAfterSingleClose(int pane, int removedIndex)
    {
        if (pane == 1)
        {
            if (Documents.Count == 0)
            {
                ActivePane = 1;
                NewDocument();
            }
            else
            {
                // Picks the tab now at the removed position, or the new last tab: closing index 1
                // of 4 selects the old index 2, closing index 3 of 4 selects index 2.
                ActiveDocument = Documents[Math.Min(removedIndex, Documents.Count - 1)];
            }
        }
        else
        {
            if (DocumentsPane2.Count == 0)
            {
                ActiveDocumentPane2 = null;
                ActivePane = 1;
                // An existing pane-1 selection is kept; it is only filled when none is set.
                ActiveDocument ??= Documents.FirstOrDefault();
            }
            else
            {
                ActiveDocumentPane2 = DocumentsPane2[Math.Min(removedIndex, DocumentsPane2.Count - 1)];
            }
        }
    }

    // Collapse an emptied pane 2; otherwise choose the preferred surviving tab or first remaining tab.
    private void UpdatePaneSelectionAfterBulkClose(int pane, DocumentViewModel? preferredDocument = null)
    {
        if (pane == 1)
        {
            if (Documents.Count == 0)
            {
                ActivePane = 1;
                NewDocument();
            }
            else if (preferredDocument != null && Documents.Contains(preferredDocument))
            {
                ActiveDocument = preferredDocument;
            }
            else if (ActiveDocument == null || !Documents.Contains(ActiveDocument))
            {
                ActiveDocument = Documents[0];
            }
        }
        else
        {
            if (DocumentsPane2.Count == 0)
            {
                ActiveDocumentPane2 = null;
                ActivePane = 1;
                ActiveDocument ??= Documents.FirstOrDefault();
            }
            else if (preferredDocument != null && DocumentsPane2.Contains(preferredDocument))
            {
                ActiveDocumentPane2 = preferredDocument;
            }
            else if (ActiveDocumentPane2 == null || !DocumentsPane2.Contains(ActiveDocumentPane2))
            {
                ActiveDocumentPane2 = DocumentsPane2[0];
            }
        }
    }

    // Clone closes do not prompt while the opposite pane still references the document.
    private bool WillDocumentRemainOpenAfterPaneClose(DocumentViewModel doc, int pane)
    {
        ArgumentNullException.ThrowIfNull(doc);
        return pane switch
        {
            1 => DocumentsPane2.Contains(doc),
            2 => Documents.Contains(doc),
            _ => throw new ArgumentOutOfRangeException(nameof(pane), pane, "Pane must be 1 or 2."),
        };
    }

    private int ResolvePaneForClose(DocumentViewModel doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Pane 2 is chosen only while it is focused; otherwise pane 1 wins for a document open in
        // both.
        if (ActivePane == 2 && DocumentsPane2.Contains(doc)) return 2;
        if (Documents.Contains(doc)) return 1;
        if (DocumentsPane2.Contains(doc)) return 2;
        // 0 means the document is in neither pane, and CloseDocument then ignores it.
        return 0;
    }

    /// <summary>
    /// Prompts for unsaved changes (Yes/No/Cancel) then removes the document.
    /// Defaults the prompt to focused pane, then pane 1, then pane 2. A clone closes only its originating pane.
    /// </summary>
    /// <param name="doc">Document to close.</param>
    [RelayCommand]
    public void CloseDocument(DocumentViewModel? doc)
    {
        if (doc == null) return;
        int pane = ResolvePaneForClose(doc);
        if (pane == 0) return;
        CloseDocumentInPane(doc, pane);
    }

    /// <summary>
    /// Closes the exact tab selected in the requested pane.
    /// </summary>
    /// <param name="doc">Document to close.</param>
    /// <param name="pane">Explicit pane to close from.</param>
    public void CloseDocumentInPane(DocumentViewModel doc, int pane)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ObservableCollection<DocumentViewModel> paneCollection = GetDocumentsForPane(pane);
        // Throws rather than picking another pane, since the caller named one explicitly.
        if (!paneCollection.Contains(doc))
            throw new InvalidOperationException("The requested document is not open in the target pane.");

        LogUserAction($"Closing document tab in pane {pane}: '{doc.FilePath ?? doc.Title}'");
        // A mirrored tab closes without a prompt because the document stays open in the other
        // pane.
        if (!WillDocumentRemainOpenAfterPaneClose(doc, pane) && !ConfirmDocumentsCanClose(new[] { doc }))
            return;
        RecordMacroActionType(MacroActionType.CloseDocument, document: doc);

        // The index is taken before removal so the neighbour selection can use it.
        int removedIndex = paneCollection.IndexOf(doc);
        RemoveDocumentFromCollection(doc, paneCollection);
        UpdatePaneSelectionAfterSingleClose(pane, removedIndex);
    }

    /// <summary>
    /// Closes unmodified documents immediately, prompting only for unsaved changes.
    /// </summary>
    [RelayCommand]
    public void CloseAllDocuments()
    {
        LogUserAction("Close all documents initiated");

        // Concat+Distinct: one deduped walk of both panes for the prompt/save pass, so a
        // document open in both panes (clone) is only prompted/saved once, not twice.
        List<DocumentViewModel> allDocuments = Documents.Concat(DocumentsPane2).Distinct().ToList();
        if (!ConfirmDocumentsCanClose(allDocuments))
            return;
        RecordMacroActionType(MacroActionType.CloseAllDocuments);

        foreach (var doc in allDocuments)
        {
            // Both removals are tried for each document; the call for a pane that does not hold it
            // has no effect, and a mirrored document is fully released after the second.
            RemoveDocumentFromCollection(doc, Documents);
            RemoveDocumentFromCollection(doc, DocumentsPane2);
        }

        // Selections are reset before the new untitled tab is added to pane 1.
        ActiveDocument = null;
        ActiveDocumentPane2 = null;
        ActivePane = 1;
        if (Documents.Count == 0)
            NewDocument();

        LogUserAction("Close all documents completed");
    }

    /// <summary>
    /// Runs the same prompts as CloseAllDocuments, including saving on Yes, but closes nothing.
    /// </summary>
    public bool CanCloseAllDocuments()
    {
        var allDocuments = Documents.Concat(DocumentsPane2).Distinct();
        return ConfirmDocumentsCanClose(allDocuments);
    }

    public void CloseAllDocumentsInPane(int pane)
    {
        var collection = GetDocumentsForPane(pane);
        var uniqueDocuments = collection.Distinct().ToList();
        if (uniqueDocuments.Count == 0)
            return;

        LogUserAction($"Close all tabs in pane {pane} initiated");
        // Mirrored documents are left out of the prompts since they stay open in the other pane,
        // yet all are removed from this pane.
        var promptableDocuments = uniqueDocuments.Where(doc => !WillDocumentRemainOpenAfterPaneClose(doc, pane)).ToList();
        if (!ConfirmDocumentsCanClose(promptableDocuments))
            return;

        foreach (var doc in uniqueDocuments)
            RemoveDocumentFromCollection(doc, collection);

        UpdatePaneSelectionAfterBulkClose(pane);
        LogUserAction($"Close all tabs in pane {pane} completed");
    }

    public void CloseAllOtherDocumentsInPane(DocumentViewModel keepDocument, int pane)
    {
        ArgumentNullException.ThrowIfNull(keepDocument);
        var collection = GetDocumentsForPane(pane);
        if (!collection.Contains(keepDocument))
            throw new InvalidOperationException("The requested document is not open in the target pane.");

        // ReferenceEquals keeps only the given instance; Distinct collapses a document listed
        // twice.
        var documentsToClose = collection
            .Where(document => !ReferenceEquals(document, keepDocument))
            .Distinct()
            .ToList();
        if (documentsToClose.Count == 0)
            return;

        LogUserAction($"Close all other tabs in pane {pane} initiated for '{keepDocument.FilePath ?? keepDocument.Title}'");
        var promptableDocuments = documentsToClose.Where(doc => !WillDocumentRemainOpenAfterPaneClose(doc, pane)).ToList();
        if (!ConfirmDocumentsCanClose(promptableDocuments))
            return;

        foreach (var document in documentsToClose)
            RemoveDocumentFromCollection(document, collection);

        // keepDocument becomes the selection for that pane.
        UpdatePaneSelectionAfterBulkClose(pane, keepDocument);
        LogUserAction($"Close all other tabs in pane {pane} completed");
    }

    /// <summary>
    /// Sets syntax language for the active document.
    /// </summary>
    /// <param name="language">Language definition to apply.</param>
    [RelayCommand]
    public void SetLanguage(IHighlightingDefinition? language)
    {
        var doc = GetActiveDocumentForFocusedPane();
        if (doc != null)
        {
            doc.SyntaxHighlighting = language;
            RecordMacroActionType(MacroActionType.SetLanguage, stringValue: language?.Name, document: doc);
        }
    }

    /// <summary>
    /// Sets the encoding of the focused pane's document.
    /// </summary>
    /// <param name="encodingName">Encoding label.</param>
    [RelayCommand]
    public void SetEncoding(string encodingName)
    {
        var doc = GetActiveDocumentForFocusedPane();
        if (doc == null) return;

        // Only the encoding and BOM used for the next save change; the buffer text is not
        // re-decoded. An unknown label returns without marking the document or recording.
        switch (encodingName)
        {
            case "UTF-8":
                doc.Encoding = SupportedEncodings.Utf8NoBom;
                doc.HasBom = false;
                break;
            case "UTF-8-BOM":
                doc.Encoding = SupportedEncodings.Utf8Bom;
                doc.HasBom = true;
                break;
            case "UTF-16 LE":
                doc.Encoding = SupportedEncodings.Utf16Le;
                doc.HasBom = true;
                break;
            case "UTF-16 BE":
                doc.Encoding = SupportedEncodings.Utf16Be;
                doc.HasBom = true;
                break;
            case "ANSI":
                doc.Encoding = SupportedEncodings.Ansi;
                doc.HasBom = false;
                break;
            default:
                return;
        }
        // Marked modified so the new encoding gets written on the next save.
        doc.IsModified = true;
        RecordMacroActionType(MacroActionType.SetEncoding, stringValue: encodingName, document: doc);
    }

    /// <summary>
    /// Toggles word wrap on the focused pane's document.
    /// </summary>
    [RelayCommand]
    public void ToggleWordWrap()
    {
        var doc = GetActiveDocumentForFocusedPane();
        if (doc == null) return;
        SetWordWrapEnabled(!doc.WordWrap);
        RecordMacroActionType(MacroActionType.ToggleWordWrap, document: doc);
    }

    /// <summary>
    /// Sets word wrap on the focused pane's document without recording a macro action.
    /// </summary>
    public void SetWordWrapEnabled(bool enabled)
    {
        var doc = GetActiveDocumentForFocusedPane();
        // An unchanged value causes no save.
        if (doc == null || doc.WordWrap == enabled) return;
        doc.WordWrap = enabled;
        // LastWordWrap seeds tabs without per-file memory, and the file's own entry is updated
        // too; settings are saved on every real change.
        Settings.LastWordWrap = enabled;
        RememberDocumentWordWrap(doc);
        SaveSettings();
    }

    /// <summary>
    /// Increases zoom on the focused pane's document.
    /// </summary>
    [RelayCommand]
    public void ZoomIn()
    {
        var doc = GetActiveDocumentForFocusedPane();
        if (doc != null)
        {
            // Capped at 5.0, with ZoomOut flooring at 0.3. Steps of 0.1 in floating point can give
            // values such as 1.2000000000000002.
            doc.ZoomLevel = Math.Min(5.0, doc.ZoomLevel + 0.1);
            RecordMacroActionType(MacroActionType.ZoomIn, document: doc);
        }
    }

    /// <summary>
    /// Decreases zoom on the focused pane's document.
    /// </summary>
    [RelayCommand]
    public void ZoomOut()
    {
        var doc = GetActiveDocumentForFocusedPane();
        if (doc != null)
        {
            doc.ZoomLevel = Math.Max(0.3, doc.ZoomLevel - 0.1);
            RecordMacroActionType(MacroActionType.ZoomOut, document: doc);
        }
    }

    /// <summary>
    /// Resets zoom on the focused pane's document to 100%.
    /// </summary>
    [RelayCommand]
    public void ZoomReset()
    {
        var doc = GetActiveDocumentForFocusedPane();
        if (doc != null)
        {
            doc.ZoomLevel = 1.0;
            RecordMacroActionType(MacroActionType.ZoomReset, document: doc);
        }
    }

    /// <summary>
    /// Extracts file paths from text and opens them immediately.
    /// </summary>
    /// <param name="text">Selected text containing file paths.</param>
    public void OpenFilesFromText(string text)
    {
        // Recorded before extraction, so replay runs the extraction again on the same text.
        RecordMacroActionType(MacroActionType.OpenFilesFromText, stringValue: text);
        var paths = ExtractFilePaths(text);
        int opened = 0;
        foreach (var path in paths)
        {
            try
            {
                // opened also counts calls that only switched to an existing tab or failed inside
                // OpenSpecificFile with its own dialog.
                if (File.Exists(path))
                {
                    OpenSpecificFile(path);
                    opened++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning($"Failed to check/open file from text selection: '{path}' — {ex.Message}");
            }
        }
        // Paths found but none existing lists the paths tried; finding no paths at all gets its
        // own message.
        if (opened == 0 && paths.Count > 0)
        {
            _dialogService.ShowError("No valid files found in the selected text.\nPaths tried:\n" + string.Join("\n", paths), "Error");
        }
        else if (paths.Count == 0)
        {
            _dialogService.ShowError("No file paths found in the selected text.", "Error");
        }
    }

    /// <summary>
    /// Scans text and returns distinct drive-rooted absolute file paths.
    /// </summary>
    /// <param name="text">Text to scan.</param>
    /// <returns>Absolute file paths not yet seen earlier in text.</returns>
    public static List<string> ExtractFilePaths(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return [];

        // Track seen paths to avoid duplicates (e.g., "X:\path\file.txt" and "Source: X:\path\file.txt").
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<string> result = [];

        // Use a timeout to prevent hangs on pathological input.
        const string drivePattern = @"([A-Za-z]:[\\\/][^\s""'\r\n]+)";

        // Each match is a drive letter, a colon, a slash or backslash, then everything up to
        // whitespace or a quote. From: see "C:\a\b.txt", and D:/x/y.log; the results are
        // C:\a\b.txt and D:\x\y.log.
        foreach (Match match in Regex.Matches(text, drivePattern, RegexOptions.None, TimeSpan.FromSeconds(2)))
        {
            var raw = match.Groups[1].Value.Trim();
            // Strip trailing punctuation that isn't part of the path (e.g., "empty.js," in enumerated lists).
            raw = raw.TrimEnd(new[] { ',', ';', ')', ']', '}' });
            // Only trailing characters from the set are stripped; a trailing period stays part of
            // the path.
            if (string.IsNullOrWhiteSpace(raw)) continue;

            // Reject malformed drive paths (ArgumentException) instead of resolving relative to CWD.
            try { raw = Path.GetFullPath(raw); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { continue; }
            // Reject UNC paths — allowing \\host\share in macro replay would trigger network I/O and NTLM auth.
            if (raw.StartsWith("\\\\", StringComparison.Ordinal)) continue;

            if (seen.Add(raw))
                result.Add(raw);
        }

        return result;
    }

    /// <summary>
    /// Applies changed editor preferences to open documents while preserving explicit
    /// word-wrap choices. Used by the Settings dialog.
    /// </summary>
    public void ApplySettings()
    {
        foreach (var doc in Documents)
            ApplySettingsToDocument(doc, applyWordWrap: false);
        foreach (var doc in DocumentsPane2)
            ApplySettingsToDocument(doc, applyWordWrap: false);
        // Raised for the same Settings object so bindings re-read its values.
        OnPropertyChanged(nameof(Settings));
    }

    internal DocumentViewMode GetRememberedViewMode(PreviewKind kind)
    {
        // Enum.IsDefined rejects persisted numbers outside DocumentViewMode.
        if (Settings.LastViewModes != null && Settings.LastViewModes.TryGetValue(kind, out var rememberedMode)
            && Enum.IsDefined(rememberedMode))
        {
            return rememberedMode;
        }

        // Only Markdown falls back to the older single LastViewMode; other kinds default to
        // Source.
        bool usesLegacyPreviewMode = kind is PreviewKind.Markdown
            && Enum.IsDefined(Settings.LastViewMode);
        return usesLegacyPreviewMode ? Settings.LastViewMode : DocumentViewMode.Source;
    }

    internal void RememberViewMode(PreviewKind kind, DocumentViewMode mode)
    {
        // Nothing is stored for PreviewKind.None, and an unchanged mode causes no save.
        if (kind == PreviewKind.None || GetRememberedViewMode(kind) == mode)
            return;

        Settings.LastViewModes ??= new Dictionary<PreviewKind, DocumentViewMode>();
        Settings.LastViewModes[kind] = mode;
        SaveSettings();
    }

    /// <summary>
    /// Persists app settings through the settings service.
    /// </summary>
    public void SaveSettings()
    {
        try
        {
            _settingsService.Save();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist application settings.");
        }
    }

    // Cycles the tab strip between one and three rows.
    [RelayCommand]
    private void CycleTabRows()
    {
        int newCount = Settings.TabRowsState == 1 ? 3 : 1; // 1->3, 3 or 2->1
        Settings.TabRowsState = newCount;
        OnPropertyChanged(nameof(Settings));
        SaveSettings();
    }

    private void AddDocumentToActivePane(DocumentViewModel doc)
    {
        // Any pane value other than 2 adds to pane 1.
        if (ActivePane == 2)
        {
            DocumentsPane2.Add(doc);
            ActiveDocumentPane2 = doc;
        }
        else
        {
            Documents.Add(doc);
            ActiveDocument = doc;
        }
    }

    // Cut-and-paste between panes: the document moves, it does not duplicate.
    [RelayCommand]
    public void MoveToOtherView(DocumentViewModel? doc)
    {
        if (doc == null) return;
        RecordMacroActionType(MacroActionType.MoveToOtherView, document: doc);
        LogUserAction($"Move to other view: '{doc.FilePath ?? doc.Title}'");

        bool isPane1 = Documents.Contains(doc);
        bool isPane2 = DocumentsPane2.Contains(doc);

        // A clone (open in both panes) moves out of pane 1 unless pane 2 is focused,
        // in which case its pane-2 copy moves back to pane 1.
        if (isPane1 && (!isPane2 || ActivePane != 2))
        {
            int index = Documents.IndexOf(doc);
            Documents.Remove(doc);
            // A mirrored document already in pane 2 is not added again, so the move just drops its
            // pane-1 tab.
            if (!isPane2)
                DocumentsPane2.Add(doc);
            ActiveDocumentPane2 = doc;
            ActivePane = 2;

            if (Documents.Count == 0)
            {
                ActivePane = 1; // NewDocument() re-claims pane 1; land focus back on pane 2 afterward
                NewDocument();
                ActivePane = 2;
            }
            else
            {
                // Selects the tab that took the moved one's place, or the new last tab.
                ActiveDocument = Documents[Math.Min(index, Documents.Count - 1)];
            }
        }
        else if (isPane2)
        {
            int index = DocumentsPane2.IndexOf(doc);
            DocumentsPane2.Remove(doc);
            // A mirrored document already in pane 1 is not added again, so the move just drops its
            // pane-2 tab.
            if (!isPane1)
                Documents.Add(doc);
            ActiveDocument = doc;
            ActivePane = 1;

            // An emptied pane 2 gets a null selection; focus is already on pane 1.
            if (DocumentsPane2.Count == 0)
                ActiveDocumentPane2 = null;
            else
                ActiveDocumentPane2 = DocumentsPane2[Math.Min(index, DocumentsPane2.Count - 1)];
        }
    }

    // Intentionally a *live mirror*, not an independent copy: both panes bind to the same
    // DocumentViewModel object, so changing the encoding, language, word wrap, or zoom from
    // either pane applies to both panes' view.
    [RelayCommand]
    public void CloneToOtherView(DocumentViewModel? doc)
    {
        if (doc == null) return;
        RecordMacroActionType(MacroActionType.CloneToOtherView, document: doc);
        LogUserAction($"Clone to other view (linked): '{doc.FilePath ?? doc.Title}'");

        if (Documents.Contains(doc))
        {
            // Open in pane 1 already — show it in pane 2 too (same object, not a copy).
            if (!DocumentsPane2.Contains(doc))
                DocumentsPane2.Add(doc);
            ActiveDocumentPane2 = doc;
            ActivePane = 2;
            return;
        }

        if (DocumentsPane2.Contains(doc))
        {
            // Open in pane 2 already — show it in pane 1 too (same object, not a copy).
            if (!Documents.Contains(doc))
                Documents.Add(doc);
            ActiveDocument = doc;
            ActivePane = 1;
        }

        // Neither pane's collection contains doc at all — nothing to clone.
    }

    /// <summary>
    /// Captures open tabs, active panes and unsaved content into the settings so the
    /// session can be restored on next launch.
    /// </summary>
    public void CaptureSessionState()
    {
        // Persist the last session snapshot for restoration on next launch.
        var state = new SessionState
        {
            ActivePane = ActivePane,
            ActivePane1Index = ActiveDocument != null ? Documents.IndexOf(ActiveDocument) : -1,
            ActivePane2Index = ActiveDocumentPane2 != null ? DocumentsPane2.IndexOf(ActiveDocumentPane2) : -1
        };

        // Unsaved content is capped at 10 MiB across both panes.
        long unsavedContentBudget = MAX_SESSION_UNSAVED_BYTES;

        // A live mirrored document appears in both panes but must have one restored object/ID.
        var documentIds = new Dictionary<DocumentViewModel, int>(ReferenceEqualityComparer.Instance);
        int nextDocumentId = 1;

        // Pane 1 is captured first, so it gets first claim on the shared budget. With 6 MiB
        // unsaved in pane 1 and then a 5 MiB tab in pane 2, that tab is stored without content,
        // since only about 4 MiB remain, yet a later 1 MiB tab still fits.
        state.Pane1Tabs = BuildSessionTabs(Documents, ref unsavedContentBudget, documentIds, ref nextDocumentId);
        // The shared id map gives a mirrored document the same DocumentId in both panes, so
        // restore rebuilds one object for both tabs.
        state.Pane2Tabs = BuildSessionTabs(DocumentsPane2, ref unsavedContentBudget, documentIds, ref nextDocumentId);

        // Reassert saved bookmark memory for every document being captured.
        foreach (var doc in Documents.Concat(DocumentsPane2).Distinct())
            RememberDocumentBookmarks(doc);

        // Replaces any earlier session snapshot.
        Settings.LastSession = state;
        SaveSettings();
        LogUserAction("Session state captured");
    }

    // Produces one SessionTab per document in documents (in order) — the shared capture loop
    // that CaptureSessionState calls once per pane. unsavedBudget is mutated as content is captured across both panes.
    private static List<SessionTab> BuildSessionTabs(IEnumerable<DocumentViewModel> documents, ref long unsavedBudget, Dictionary<DocumentViewModel, int> documentIds, ref int nextId)
    {
        var tabs = new List<SessionTab>();
        foreach (var doc in documents)
        {
            // Ids start at 1 and are assigned on first sight, so 0 never names a document.
            if (!documentIds.TryGetValue(doc, out int documentId))
            {
                documentId = nextId++;
                documentIds[doc] = documentId;
            }

            var tab = new SessionTab
            {
                FilePath = doc.FilePath,
                Title = doc.Title,
                ScrollOffset = doc.VerticalScrollOffset ?? 0,
                CaretLine = doc.CaretLine,
                CaretColumn = doc.CaretColumn,
                ZoomLevel = doc.ZoomLevel,
                WordWrap = doc.WordWrap,
                EncodingName = doc.EncodingDisplayName,
                IsModified = doc.IsModified,
                DocumentId = documentId,
                ViewMode = doc.ViewMode,
                BookmarkedLines = doc.BookmarkedLines.ToList() // snapshot — do not share the live collection with the persisted model
            };

            // Only untitled or modified tabs carry content; unchanged file-backed tabs reopen from
            // disk.
            if (doc.FilePath == null || doc.IsModified)
            {
                string content = doc.Document.Text;
                int byteCount = Encoding.UTF8.GetByteCount(content);
                // The budget is charged in UTF-8 bytes, not string length: "é" costs 2 bytes, a
                // CJK character 3.
                if (byteCount <= unsavedBudget)
                {
                    tab.UnsavedContent = content;
                    unsavedBudget -= byteCount;
                }
                // else: content-less SessionTab — accepted trade-off, the session cache is best-effort
            }

            tabs.Add(tab);
        }

        return tabs;
    }

    /// <summary>
    /// Attempts to restore tabs, active panes, dirty content, zoom, and saved memory from the persisted session.
    /// </summary>
    /// <returns>True when a session was restored; false when no restorable session exists.</returns>
    public bool RestoreSessionState()
    {
        SessionState? state = Settings.LastSession;
        // Null or a SchemaVersion below 1 counts as no session, the same test as
        // HasPreviousSession.
        if (state == null || state.SchemaVersion < 1)
        {
            _logger.LogInformation("No previous session to restore.");
            return false;
        }

        if (state.Pane1Tabs.Count == 0 && state.Pane2Tabs.Count == 0)
        {
            _logger.LogInformation("Previous session was empty; nothing to restore.");
            return false;
        }

        // Confirm unsaved changes before discarding current documents.
        var existingDocs = Documents.Concat(DocumentsPane2).Distinct();
        // Cancel or a failed save aborts before anything is cleared, leaving the current tabs
        // open.
        if (!ConfirmDocumentsCanClose(existingDocs))
            return false;

        LogUserAction("Restoring previous session");

        // Force-close the existing session without prompting.
        foreach (var doc in Documents.Concat(DocumentsPane2).Distinct())
            UnsubscribeFromDocumentChanges(doc);
        Documents.Clear();
        DocumentsPane2.Clear();
        ActiveDocument = null;
        ActiveDocumentPane2 = null;

        // Rebuild tabs in order for both panes.
        var restoredById = new Dictionary<int, DocumentViewModel>();
        RestoreTabsIntoCollection(state.Pane1Tabs, Documents, restoredById);
        RestoreTabsIntoCollection(state.Pane2Tabs, DocumentsPane2, restoredById);

        // Restore which tab was active in each pane, then apply saved pane-focus.
        if (state.ActivePane1Index >= 0 && state.ActivePane1Index < Documents.Count)
            ActiveDocument = Documents[state.ActivePane1Index];
        else if (Documents.Count > 0)
            ActiveDocument = Documents[0];
        // Out-of-range saved indices fall back to the first tab; an empty pane keeps a null
        // selection.
        if (state.ActivePane2Index >= 0 && state.ActivePane2Index < DocumentsPane2.Count)
            ActiveDocumentPane2 = DocumentsPane2[state.ActivePane2Index];
        else if (DocumentsPane2.Count > 0)
            ActiveDocumentPane2 = DocumentsPane2[0];

        // Any saved value other than 1 or 2 falls back to pane 1.
        ActivePane = state.ActivePane is 1 or 2 ? state.ActivePane : 1;

        // Keep a single untitled tab when the saved session had no tabs in either pane.
        if (Documents.Count == 0 && DocumentsPane2.Count == 0)
        {
            ActivePane = 1;
            NewDocument();
        }

        LogUserAction($"Session restored: {Documents.Count} pane-1 tabs, {DocumentsPane2.Count} pane-2 tabs");
        return true;
    }

    private void RestoreTabsIntoCollection(List<SessionTab> tabs, ObservableCollection<DocumentViewModel> collection, Dictionary<int, DocumentViewModel> byId)
    {
        foreach (var tab in tabs)
        {
            // A tab whose DocumentId was already built reuses that object, restoring a mirrored
            // document as one shared instance; a missing or non-positive id always builds a new
            // document.
            if (tab.DocumentId is int restoredId and > 0 && byId.TryGetValue(restoredId, out var existing))
            {
                collection.Add(existing);
                continue;
            }

            var restored = MaterializeSessionTab(tab);
            if (tab.DocumentId is int newId && newId > 0)
                byId.TryAdd(newId, restored);
            collection.Add(restored);
        }
    }

    // Rebuilds a single DocumentViewModel from a single persisted SessionTab — the shared
    // restore-from-disk-with-fallback logic both panes' restoration iterates over.
    private DocumentViewModel MaterializeSessionTab(SessionTab tab)
    {
        // File-backed tab:
        // 1) try to reopen from disk,
        // 2) if modified, apply unsaved in-memory content,
        // 3) if content is missing/unreadable, fallback to an untitled document carrying session metadata.
        DocumentViewModel? restoredDoc = null;
        if (!string.IsNullOrEmpty(tab.FilePath))
            restoredDoc = TryRestoreFileBackedTab(tab);
        // A file-backed tab that can no longer be read falls back to an untitled document.
        restoredDoc ??= RestoreUntitledTab(tab);

        // ApplySettingsToDocument runs before the tab values, so the saved zoom and word wrap
        // override the settings-derived ones.
        SubscribeToDocumentChanges(restoredDoc);
        ApplySettingsToDocument(restoredDoc);
        restoredDoc.ZoomLevel = tab.ZoomLevel;
        restoredDoc.WordWrap = tab.WordWrap;
        restoredDoc.CaretLine = tab.CaretLine;
        restoredDoc.CaretColumn = tab.CaretColumn;
        restoredDoc.VerticalScrollOffset = tab.ScrollOffset;
        // Bookmarks come from the tab snapshot, not from per-file memory.
        restoredDoc.RestoreBookmarks(tab.BookmarkedLines);
        // Enum.IsDefined drops out-of-range persisted values, and only preview-capable documents
        // take a view mode.
        if (Enum.IsDefined(tab.ViewMode) && restoredDoc.SupportsPreview)
            restoredDoc.ViewMode = tab.ViewMode;

        return restoredDoc;
    }

    /// <summary>
    /// Attempts to reopen a file-backed session tab and restore its unsaved content (if any).
    /// Returns null if the file cannot be read (deleted, locked, permission issue).
    /// </summary>
    private DocumentViewModel? TryRestoreFileBackedTab(SessionTab tab)
    {
        if (string.IsNullOrEmpty(tab.FilePath)) return null;
        try
        {
            string fullPath = Path.GetFullPath(tab.FilePath);
            var (content, encoding, hasBom, fileSizeBytes, isLargeFileMode) = _fileService.ReadFile(fullPath);
            var docVm = new DocumentViewModel
            {
                Title = Path.GetFileName(fullPath),
                FilePath = fullPath,
                Encoding = encoding,
                HasBom = hasBom,
                FileSizeBytes = fileSizeBytes,
                IsLargeFileMode = isLargeFileMode,
                SyntaxHighlighting = isLargeFileMode ? null : _syntaxService.GetHighlightingForFile(fullPath) // Large Mode stays plain text.
            };
            docVm.LoadContent(content);
            // The baseline timestamp is taken from the disk read before the unsaved overlay, so
            // external-change checks compare against the file as it is on disk.
            RefreshKnownFileWriteTimestamp(docVm);
            // A modified tab whose content did not fit the budget has no UnsavedContent and
            // reopens with the disk text, not marked modified.
            if (tab.IsModified && tab.UnsavedContent != null)
            {
                // Overlay captured unsaved changes. LoadContent + IsModified avoids
                // marking the doc as "saved" from the user's perspective.
                docVm.LoadContent(tab.UnsavedContent);
                docVm.IsModified = true;
            }
            _recentFilesService.AddFile(fullPath);
            return docVm;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _logger.LogWarning($"Session restore: could not reopen '{tab.FilePath}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// FilePath is never set here, so a failed file-backed tab comes back untitled and its next
    /// save asks for a path; with no stored content the tab is empty and unmodified.
    /// </summary>
    private static DocumentViewModel RestoreUntitledTab(SessionTab tab)
    {
        // Untitled tab or file-backed tab that couldn't be restored. Prefer the saved
        // unsaved content if available; otherwise restore an empty document that
        // preserves the saved title/encoding so the user doesn't lose the tab.
        var (encoding, hasBom) = ResolveEncoding(tab.EncodingName);
        var docVm = new DocumentViewModel
        {
            Title = tab.Title,
            Encoding = encoding,
            HasBom = hasBom
        };
        if (tab.UnsavedContent != null)
        {
            docVm.LoadContent(tab.UnsavedContent);
            docVm.IsModified = tab.IsModified;
        }

        return docVm;
    }

    internal static (Encoding encoding, bool hasBom) ResolveEncoding(string? name)
    {
        // Null, "UTF-8" and any unknown name map to UTF-8 without BOM.
        return name switch
        {
            "UTF-8-BOM" => (SupportedEncodings.Utf8Bom, true),
            "UTF-16 LE" => (SupportedEncodings.Utf16Le, true),
            "UTF-16 BE" => (SupportedEncodings.Utf16Be, true),
            "ANSI" => (SupportedEncodings.Ansi, false),
            _ => (SupportedEncodings.Utf8NoBom, false),
        };
    }

    public bool HasPreviousSession => Settings.LastSession is { SchemaVersion: >= 1 } state && (state.Pane1Tabs.Count > 0 || state.Pane2Tabs.Count > 0);

    /// <summary>
    /// Toolbar command for explicit update actions.
    /// </summary>
    /// <returns>An awaitable task operation.</returns>
    [RelayCommand]
    public async Task UpdateAction()
    {
        // When an update is already available, this requests an application close
        // so the update is applied with a restart. Otherwise it is a manual
        // check-for-update request whose result is reported in a dialog.
        if (_updateService == null)
            return;

        if (_updateService.IsUpdateAvailable)
        {
            _logger.LogInformation("User triggered update from Help menu; closing to apply it.");
            // Set before CloseRequested so ApplyPendingUpdateOnClose sees it during the close;
            // CancelPendingUpdateRestart clears it if the close is refused.
            _restartForUpdateRequested = true;
            CloseRequested?.Invoke();
            return;
        }

        // Manual check.
        _logger.LogInformation("User triggered manual update check.");
        UpdateMenuText = "Checking…";
        IsUpdateMenuEnabled = false;
        IsCheckingForUpdate = true;
        UpdateStatusText = "Checking for update…";

        // ConfigureAwait(false) lets the continuation run off the UI thread, so every property
        // change after it goes through the dispatcher.
        await _updateService.CheckForUpdateAsync().ConfigureAwait(false);

        // With no Application or dispatcher, the menu stays in its checking state.
        Application.Current?.Dispatcher?.BeginInvoke(() =>
        {
            IsCheckingForUpdate = false;
            // With an update found, menu and banner are left to OnUpdateStatusChanged.
            if (_updateService.IsUpdateAvailable)
            {
                // The menu state is left to the update service's status notifications.
                _dialogService.ShowInfo("A new version is available.\n\nClick \"Update\" in the Help menu to install it, or it will be applied automatically when you close the application.", "Update Available");
            }
            else
            {
                _dialogService.ShowInfo("You are running the latest version.", "No Update Available");
                UpdateMenuText = "Check for Update";
                IsUpdateMenuEnabled = true;
                UpdateStatusText = "";
            }
        });
    }

    /// <summary>
    /// Event raised when the application needs to close synchronously
    /// (e.g. user triggered explicit restart).
    /// </summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Cancels a restart request when the main window rejects closing.
    /// </summary>
    public void CancelPendingUpdateRestart()
    {
        _restartForUpdateRequested = false;
    }

    /// <summary>
    /// Called by the View when the main window is closing. Applies an available update
    /// that has not been applied yet when the user asked to restart for it or
    /// auto-update on close is enabled.
    /// </summary>
    public void ApplyPendingUpdateOnClose()
    {
        // The request is read and cleared first so a later close does not reuse it.
        bool restart = _restartForUpdateRequested;
        _restartForUpdateRequested = false;

        var svc = _updateService;
        // Nothing to do without a service, without an update, or when it is already applied.
        if (svc == null || !svc.IsUpdateAvailable || svc.IsUpdateApplied)
            return;

        if (restart || Settings.AutoUpdateOnClose)
        {
            _logger.LogInformation($"Applying staged update on close (restart: {restart}).");
            _updateService.ApplyUpdate(restart);
        }
    }

    /// <summary>
    /// Runs a background update check at startup without modal dialogs.
    /// </summary>
    /// <returns>An awaitable task operation.</returns>
    public async Task BeginUpdateCheckAsync()
    {
        if (_updateService == null)
            return;

        Application.Current?.Dispatcher?.BeginInvoke(() => { IsCheckingForUpdate = true; UpdateStatusText = "Checking for update…"; });

        try
        {
            await _updateService.CheckForUpdateAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Background update check failed: " + ex.Message);
        }
        // The checking indicator is cleared only when no update was found; otherwise
        // OnUpdateStatusChanged owns the banner.
        Application.Current?.Dispatcher?.BeginInvoke(() => { if (!_updateService.IsUpdateAvailable) { IsCheckingForUpdate = false; UpdateStatusText = ""; } });
    }

    // Mirrors the update service's state into the menu and status banner on the UI thread,
    // or directly when no dispatcher is available.
    private void OnUpdateStatusChanged()
    {
        // This handler is subscribed only when the service is non-null.
        var svc = _updateService;
        Action action = () =>
        {
            // Downloading is checked first and wins over an available update; IsCheckingForUpdate
            // stays true meanwhile, so ShowUpdateStatus keeps the banner visible.
            if (svc.IsDownloading)
            {
                UpdateMenuText = "Downloading update…";
                IsUpdateMenuEnabled = false;
                IsUpdateAvailable = false;
                IsCheckingForUpdate = true;
                UpdateStatusText = "Downloading update…";
            }
            else if (svc.IsUpdateAvailable)
            {
                UpdateMenuText = "Update";
                IsUpdateMenuEnabled = true;
                IsUpdateAvailable = true;
                IsCheckingForUpdate = false;
                UpdateStatusText = "Update available";
            }
            else
            {
                UpdateMenuText = "Check for Update";
                IsUpdateMenuEnabled = true;
                IsUpdateAvailable = false;
                IsCheckingForUpdate = false;
                UpdateStatusText = "";
            }
        };

        // Without a dispatcher the state is applied on the calling thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null)
        {
            dispatcher.BeginInvoke(action);
            return;
        }

        action();
    }

    /// <summary>
    /// Toolbar command for showing application information.
    /// </summary>
    [RelayCommand]
    public void ShowAbout()
    {
        // Falls back to "1.0" when the assembly has no version.
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0";

        _dialogService.ShowInfo(
            $"Notepad++ Clone\nVersion {version}\n\nA text editor inspired by Notepad++\nBuilt with WPF and AvalonEdit",
            "About Notepad++ Clone");
    }
}
