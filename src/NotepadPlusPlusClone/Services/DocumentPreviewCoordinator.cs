/*
 * Keeps the preview HTML of editor documents up to date. Render picks a renderer from the
 * document's preview kind. Markdown is rendered at once on the calling thread, and the other kinds
 * go through the injected off-thread delegate. A per-document version counter throws away
 * off-thread results when a newer Render call has happened since. MarkStale adds documents to a
 * pending set and calls the injected scheduler. FlushStale renders whatever is pending, and Render
 * removes a document from that set, so one render satisfies any number of stale marks.
 */
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.ViewModels;
using System.IO;
using System.Runtime.CompilerServices;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Drives preview rendering for documents that show an editor/preview split surface.
/// Markdown, CSV, SVG, and JSON documents all use this coordinator.
/// </summary>
internal sealed class DocumentPreviewCoordinator
{
    private readonly IMarkdownRenderingService _markdownRenderingService;
    private readonly ICsvRenderingService _csvRenderingService;
    private readonly ISvgRenderingService _svgRenderingService;
    private readonly IJsonRenderingService _jsonRenderingService;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Called on every Render, so a theme change shows up at the next render of each document.
    /// </summary>
    private readonly Func<bool> _isDarkTheme;
    /// <summary>
    /// MarkStale calls this after queuing a document; FlushStale is the method that actually
    /// renders the queue.
    /// </summary>
    private readonly Action _scheduleFlush;
    /// <summary>
    /// Takes a render function and returns a task producing its HTML; used for every preview kind
    /// except Markdown.
    /// </summary>
    private readonly Func<Func<string>, Task<string>> _renderOffUiThread;
    /// <summary>
    /// Documents waiting for a deferred render; a set, so repeated MarkStale calls for one document
    /// still lead to a single render.
    /// </summary>
    private readonly HashSet<DocumentViewModel> _staleDocuments = new HashSet<DocumentViewModel>();
    /// <summary>
    /// Per-document render counter keyed weakly, so closed documents are not kept alive by this
    /// table; the StrongBox lets the counter be incremented in place.
    /// </summary>
    private readonly ConditionalWeakTable<DocumentViewModel, StrongBox<int>> _renderVersions =
        new ConditionalWeakTable<DocumentViewModel, StrongBox<int>>();

    public DocumentPreviewCoordinator(
        IMarkdownRenderingService markdownRenderingService,
        ICsvRenderingService csvRenderingService,
        ISvgRenderingService svgRenderingService,
        IJsonRenderingService jsonRenderingService,
        IAppLogger logger,
        Func<bool> isDarkTheme,
        Action scheduleFlush,
        Func<Func<string>, Task<string>> renderOffUiThread)
    {
        ArgumentNullException.ThrowIfNull(markdownRenderingService);
        ArgumentNullException.ThrowIfNull(csvRenderingService);
        ArgumentNullException.ThrowIfNull(svgRenderingService);
        ArgumentNullException.ThrowIfNull(jsonRenderingService);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(isDarkTheme);
        ArgumentNullException.ThrowIfNull(scheduleFlush);
        ArgumentNullException.ThrowIfNull(renderOffUiThread);
        _markdownRenderingService = markdownRenderingService;
        _csvRenderingService = csvRenderingService;
        _svgRenderingService = svgRenderingService;
        _jsonRenderingService = jsonRenderingService;
        _logger = logger;
        _isDarkTheme = isDarkTheme;
        _scheduleFlush = scheduleFlush;
        _renderOffUiThread = renderOffUiThread;
    }

    public void Render(DocumentViewModel doc)
    {
        ArgumentNullException.ThrowIfNull(doc);

        // An explicit render clears any pending stale mark, so a later FlushStale does not render
        // the same document again.
        _staleDocuments.Remove(doc);

        // The version is bumped before the preview checks, so turning the preview off also
        // outdates any render in flight: a render started at version 3 is dropped once this call
        // makes it 4.
        var versionBox = _renderVersions.GetValue(doc, static _ => new StrongBox<int>());
        var version = ++versionBox.Value;

        if (!doc.ShowsPreview)
        {
            doc.PreviewHtml = null;
            return;
        }

        // Text, theme and kind are captured now, so an off-thread render works on this snapshot
        // even if the document changes while it runs.
        var text = doc.Document.Text;
        var isDarkTheme = _isDarkTheme();
        var kind = doc.PreviewKind;

        // Kinds without a renderer yield null, which leaves the existing PreviewHtml untouched.
        Func<string>? render = kind switch
        {
            PreviewKind.Markdown => () => _markdownRenderingService.RenderMarkdownToHtml(text, isDarkTheme),
            PreviewKind.Csv => CreateCsvRender(text, isDarkTheme, DetectCsvDelimiter(doc)),
            PreviewKind.Svg => () => _svgRenderingService.RenderSvgToHtml(text, isDarkTheme),
            PreviewKind.Json => () => _jsonRenderingService.RenderJsonToHtml(text, isDarkTheme),
            _ => null,
        };

        if (render is null)
        {
            return;
        }

        // Markdown is rendered synchronously and assigned directly; on failure the error is logged
        // and the previous HTML stays.
        if (kind == PreviewKind.Markdown)
        {
            try
            {
                doc.PreviewHtml = render();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to render preview for '{doc.FilePath ?? doc.Title}'.");
            }

            return;
        }

        // The task is not awaited; RenderOffUiThreadAsync catches and logs its own exceptions.
        _ = RenderOffUiThreadAsync(doc, kind, version, render);
    }

    /// <summary>
    /// The delimiter is detected at Render time and captured along with the text.
    /// </summary>
    private Func<string> CreateCsvRender(string text, bool isDarkTheme, char delimiter)
        => () => _csvRenderingService.RenderCsvToHtml(text, isDarkTheme, delimiter);

    /// <summary>
    /// After the await, the HTML is applied only if no newer Render happened and the document still
    /// shows a preview of the same kind; otherwise the result is silently dropped.
    /// </summary>
    private async Task RenderOffUiThreadAsync(DocumentViewModel doc, PreviewKind kind, int version, Func<string> render)
    {
        try
        {
            var html = await _renderOffUiThread(render);
            if (_renderVersions.TryGetValue(doc, out var box) &&
                box.Value == version &&
                doc.ShowsPreview &&
                doc.PreviewKind == kind)
            {
                doc.PreviewHtml = html;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to render preview for '{doc.FilePath ?? doc.Title}'.");
        }
    }

    public void MarkStale(DocumentViewModel doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Documents without a preview are neither queued nor scheduled.
        if (!doc.ShowsPreview)
        {
            return;
        }

        _staleDocuments.Add(doc);
        _scheduleFlush();
    }

    public void FlushStale()
    {
        // The snapshot is needed because each Render call removes its document from the set during
        // the loop.
        foreach (var doc in _staleDocuments.ToList())
        {
            Render(doc);
        }
    }

    public void RenderAll(IEnumerable<DocumentViewModel> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        // Distinct prevents rendering one document twice, which would bump its version and discard
        // the first render.
        foreach (var doc in documents.Distinct().Where(d => d.ShowsPreview))
        {
            Render(doc);
        }
    }

    /// <summary>
    /// Uses the file path's extension, or the title's when there is no path; ".TSV" also gives a
    /// tab because of the lower-casing, and any other or missing extension gives a comma.
    /// </summary>
    internal static char DetectCsvDelimiter(DocumentViewModel doc)
    {
        var ext = Path.GetExtension(doc.FilePath ?? doc.Title ?? string.Empty).ToLowerInvariant();
        return ext == ".tsv" ? '\t' : ',';
    }
}
