using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NotepadPlusPlusClone.ViewModels;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Attached properties that turn a <see cref="WebView2"/> into the document preview, the WebView2 twin of
/// <see cref="WebBrowserHelper"/>. The page is served from a virtual origin so that its CSP ('self') admits
/// mermaid.min.js and the /local-image/ URLs the Markdown renderer writes; any other navigation is cancelled
/// and sent to the default browser. The page's scroll reports come back as <see cref="PreviewScrolled"/>.
/// </summary>
public static class WebView2Helper
{
    /// <summary>
    /// A name under .invalid can never resolve to a real host, so every request to this origin is
    /// answered locally by CreateResponse.
    /// </summary>
    private const string Origin = "https://preview.invalid/";
    private const string LocalImagePrefix = "local-image/";
    private const string MermaidScript = "mermaid.min.js";

    /// <summary>
    /// The state is tied to each control's lifetime, so a discarded preview's HTML can be collected
    /// along with it.
    /// </summary>
    private static readonly ConditionalWeakTable<WebView2, PreviewState> States = new();

    /// <summary>Raised when the user scrolls a preview: the source line at its top and whether it reached the end.</summary>
    public static event Action<WebView2, double, bool>? PreviewScrolled;

    public static readonly DependencyProperty HtmlProperty =
        DependencyProperty.RegisterAttached(
            "Html",
            typeof(string),
            typeof(WebView2Helper),
            new PropertyMetadata(defaultValue: null, OnHtmlChanged));

    public static string? GetHtml(DependencyObject obj) => (string?)obj.GetValue(HtmlProperty);
    public static void SetHtml(DependencyObject obj, string? value) => obj.SetValue(HtmlProperty, value);

    public static void ScrollToLine(WebView2 webView, int line)
    {
        if (webView.CoreWebView2 is null) return;

        // Fire-and-forget. Before the core exists the scroll request is dropped rather than
        // queued.
        _ = webView.CoreWebView2.ExecuteScriptAsync($"scrollToLine({line.ToString(CultureInfo.InvariantCulture)})");
    }

    /// <summary>
    /// Html is stored before any await, because CreateResponse reads it when the page is requested.
    /// IsInitialized is set before the await, so a second change during startup doesn't initialize
    /// again. That change's Navigate is skipped while CoreWebView2 is null, and the first call's
    /// Navigate then serves the latest Html.
    /// </summary>
    private static async void OnHtmlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not WebView2 webView) return;

        var state = States.GetValue(webView, _ => new PreviewState());
        state.Html = e.NewValue as string ?? string.Empty;

        try
        {
            if (!state.IsInitialized)
            {
                state.IsInitialized = true;
                await webView.EnsureCoreWebView2Async();
                Attach(webView);
            }

            webView.CoreWebView2?.Navigate(Origin);
        }
        catch (Exception ex)
        {
            // A blank preview is better than taking the whole UI thread down
            Trace.TraceWarning($"WebView2Helper: loading the preview failed: {ex}");
        }
    }

    private static void Attach(WebView2 webView)
    {
        var core = webView.CoreWebView2;
        // Every request under the origin is intercepted, including the page, scripts and images.
        core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) => args.Response = CreateResponse(webView, core, args.Request.Uri);
        core.NavigationStarting += (_, args) =>
        {
            // Only the bare origin, the preview page itself, may load.
            if (string.Equals(args.Uri, Origin, StringComparison.OrdinalIgnoreCase)) return;

            // A clicked link (or any other move away from the preview) never loads in-place;
            // another address under the preview origin names no real place, so it goes nowhere
            args.Cancel = true;
            if (!args.Uri.StartsWith(Origin, StringComparison.OrdinalIgnoreCase))
                WebBrowserHelper.OpenExternally(Uri.TryCreate(args.Uri, UriKind.Absolute, out var uri) ? uri : null);
        };
        core.WebMessageReceived += (_, args) => OnWebMessage(webView, args.WebMessageAsJson);
    }

    private static CoreWebView2WebResourceResponse CreateResponse(WebView2 webView, CoreWebView2 core, string requestUri)
    {
        // The path is relative to the origin and unescaped. An empty path is the root page, e.g.
        // "local-image/my%20pic.png" becomes "local-image/my pic.png".
        var path = Uri.UnescapeDataString(new Uri(requestUri).AbsolutePath.TrimStart('/'));
        Stream? content = null;
        string contentType = "text/html; charset=utf-8";

        if (path.Length == 0)
        {
            content = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(States.GetValue(webView, _ => new PreviewState()).Html));
        }
        else if (path == MermaidScript)
        {
            content = TryOpen(Path.Combine(AppContext.BaseDirectory, MermaidScript));
            contentType = "text/javascript";
        }
        else if (path.StartsWith(LocalImagePrefix, StringComparison.Ordinal)
            && (webView.DataContext as DocumentViewModel)?.PreviewBaseDirectory is { } baseDirectory)
        {
            // The part after the prefix is joined to the document's preview base directory, e.g.
            // "local-image/img/a.png" becomes baseDirectory\img\a.png.
            var imagePath = Path.GetFullPath(Path.Combine(baseDirectory, path[LocalImagePrefix.Length..]));
            content = TryOpen(imagePath);
            contentType = GetImageContentType(imagePath);
        }

        // A missing file, an unknown path, or no base directory all end as an empty 404.
        return content is null
            ? core.Environment.CreateWebResourceResponse(null, 404, "Not Found", string.Empty)
            : core.Environment.CreateWebResourceResponse(content, 200, "OK", "Content-Type: " + contentType);
    }

    private static Stream? TryOpen(string path)
    {
        try
        {
            // The file is read fully into memory, so no file handle stays open while the browser
            // consumes the stream.
            return File.Exists(path) ? new MemoryStream(File.ReadAllBytes(path)) : null;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"WebView2Helper: failed to read '{path}': {ex.Message}");
            return null;
        }
    }

    private static string GetImageContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".svg" => "image/svg+xml",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Expects a message such as {"line": 12.5, "atEnd": true}. Messages without a numeric line are
    /// ignored, and atEnd is true only for the literal true.
    /// </summary>
    private static void OnWebMessage(WebView2 webView, string json)
    {
        try
        {
            using var message = JsonDocument.Parse(json);
            var root = message.RootElement;
            if (root.TryGetProperty("line", out var line) && line.TryGetDouble(out var lineValue))
            {
                bool atEnd = root.TryGetProperty("atEnd", out var end) && end.ValueKind == JsonValueKind.True;
                PreviewScrolled?.Invoke(webView, lineValue, atEnd);
            }
        }
        catch (JsonException ex)
        {
            Trace.TraceWarning($"WebView2Helper: ignored a malformed preview message: {ex.Message}");
        }
    }

    private sealed class PreviewState
    {
        public bool IsInitialized { get; set; }
        public string Html { get; set; } = string.Empty;
    }
}
