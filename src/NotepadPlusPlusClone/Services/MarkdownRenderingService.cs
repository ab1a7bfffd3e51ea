/*
 * Turns Markdown text into a complete standalone HTML page for a preview pane. The text is parsed
 * with one shared Markdig pipeline, and the syntax tree is then edited: each block is tagged with
 * its one-based source line, and relative image links are redirected under /local-image/. The tree
 * is rendered with code blocks routed through a highlighter, after which href/src values using the
 * javascript, vbscript, data or file schemes are rewritten. The page wraps that body with theme
 * CSS, a Content-Security-Policy and an inline script that scrolls to a requested source line and
 * posts the top visible line back to the WebView2 host during user scrolling. Mermaid scripts are
 * appended only when a fenced block is tagged mermaid.
 */
using System.IO;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.GenericAttributes;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Renderers.Html.Inlines;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Converts Markdown source to HTML using Markdig.
/// Supports common extensions: tables, footnotes, task lists, definition lists,
/// abbreviations, emoji, auto-identifiers, citations, GitHub alerts, and GFM autolinks.
/// </summary>
public sealed partial class MarkdownRenderingService : IMarkdownRenderingService
{
    // The advanced extensions pipeline with raw HTML and generic attributes ({...} on blocks and inlines) disabled.
    private static readonly MarkdownPipeline Pipeline = BuildPipeline();

    private static MarkdownPipeline BuildPipeline()
    {
        var builder = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .DisableHtml();
        // TryRemove has to come after UseAdvancedExtensions, because that call is what adds the
        // extension; TryRemove simply returns false if the extension is absent.
        builder.Extensions.TryRemove<GenericAttributesExtension>();
        return builder.Build();
    }

    /// <summary>
    /// Starts with a newline so it lands on its own line when appended to a theme sheet; every
    /// alert color comes from --alert-color, which each theme sheet defines per alert kind.
    /// </summary>
    private const string AlertCss = """

        .markdown-alert { padding: 4px 16px; margin: 0 0 16px; border-left: 4px solid var(--alert-color); }
        .markdown-alert > :last-child { margin-bottom: 0; }
        .markdown-alert-title { display: flex; align-items: center; gap: 8px; margin: 4px 0; font-weight: 600; color: var(--alert-color); }
        .markdown-alert-title svg { fill: currentColor; }
        """;

    /// <summary>
    /// Matches only a scheme sitting directly after href=" or src=" (any case, spaces allowed
    /// around = and before the colon), and the lookbehind leaves the attribute name untouched; e.g.
    /// href="Data:text/plain,x" becomes href="blocked:text/plain,x".
    /// </summary>
    [GeneratedRegex("""(?<=\b(?:href|src)\s*=\s*")(?:javascript|vbscript|data|file)\s*:""", RegexOptions.IgnoreCase)]
    private static partial Regex DangerousUriSchemeRegex();

    public string RenderMarkdownToHtml(string markdownText, bool isDarkTheme)
    {
        // An empty string is accepted and produces a page with an empty body.
        if (markdownText is null)
            throw new ArgumentNullException(nameof(markdownText));

        var document = Markdown.Parse(markdownText, Pipeline);
        // Both tree edits must happen before RenderBody, because the renderer reads attributes and
        // URLs from the tree as it writes.
        AnnotateBlocksWithSourceLines(document);
        RewriteRelativeImageUrls(document);
        // Checked on the tree rather than the HTML; only an info string exactly equal to "mermaid"
        // (ordinal, case-sensitive) pulls in the diagram scripts.
        bool hasMermaidBlock = ContainsMermaidBlock(document);
        string body = RenderBody(document, isDarkTheme);
        // Runs on the finished HTML so URLs written by every renderer, including the highlighting
        // one, are scanned.
        body = DangerousUriSchemeRegex().Replace(body, "blocked:");
        // The CSS goes into an inline style element, which the page's style-src policy permits.
        string css = (isDarkTheme ? GetDarkMarkdownCss() : GetLightMarkdownCss()) + AlertCss;

        return $$"""
            <!DOCTYPE html>
            <html>
            <head>
            <meta charset="utf-8">
            <meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline'; script-src 'self' 'unsafe-inline'; img-src 'self';">
            <style>{{css}}</style>
            <script>
            var lastScrollLine=0;
            var suppressReportUntil=0;
            var reportQueued=false;
            function scrollToLine(line){
              var ln=parseInt(line,10);
              if(isNaN(ln)||ln<1)return;
              lastScrollLine=ln;
              var all=document.querySelectorAll('[data-source-line]');
              if(!all.length)return;
              var best=all[0];
              for(var i=0;i<all.length;i++){
                var sl=parseInt(all[i].getAttribute('data-source-line'),10);
                if(isNaN(sl))continue;
                if(sl<=ln)best=all[i];
                else break;
              }
              suppressReportUntil=Date.now()+250;
              best.scrollIntoView(true);
            }
            function topSourceLine(){
              var all=document.querySelectorAll('[data-source-line]');
              var lo=0,hi=all.length-1,found=-1;
              while(lo<=hi){
                var mid=(lo+hi)>>1;
                if(all[mid].getBoundingClientRect().top<=1){found=mid;lo=mid+1;}
                else hi=mid-1;
              }
              if(found<0)return 1;
              var line=parseInt(all[found].getAttribute('data-source-line'),10)||1;
              if(found+1<all.length){
                var top=all[found].getBoundingClientRect().top;
                var nextTop=all[found+1].getBoundingClientRect().top;
                var next=parseInt(all[found+1].getAttribute('data-source-line'),10);
                if(next>line&&nextTop>top)line+=Math.min(1,-top/(nextTop-top))*(next-line);
              }
              return line;
            }
            var userScrollUntil=0;
            var pointerHeld=false;
            function markUserScroll(){userScrollUntil=Date.now()+800;}
            ['wheel','keydown','touchstart','touchmove'].forEach(function(name){
              window.addEventListener(name,markUserScroll,{passive:true,capture:true});
            });
            window.addEventListener('mousedown',function(){pointerHeld=true;markUserScroll();},true);
            window.addEventListener('mouseup',function(){pointerHeld=false;markUserScroll();},true);
            window.addEventListener('mousemove',function(e){if(!e.buttons)pointerHeld=false;},{passive:true,capture:true});
            function reportScroll(){
              reportQueued=false;
              if(Date.now()<suppressReportUntil||!window.chrome||!chrome.webview)return;
              if(!pointerHeld&&Date.now()>userScrollUntil)return;
              var atEnd=window.innerHeight+window.scrollY>=document.documentElement.scrollHeight-2;
              chrome.webview.postMessage({line:topSourceLine(),atEnd:atEnd});
            }
            window.addEventListener('scroll',function(){
              if(reportQueued)return;
              reportQueued=true;
              requestAnimationFrame(reportScroll);
            },{passive:true});
            </script>
            </head>
            <body>
            {{body}}{{(hasMermaidBlock ? GetMermaidScripts(isDarkTheme) : string.Empty)}}
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Pipeline.Setup must run first, because it registers the default and extension renderers that
    /// the lookup searches; if no exact CodeBlockRenderer is found, code blocks render unchanged.
    /// </summary>
    private static string RenderBody(MarkdownDocument document, bool isDarkTheme)
    {
        using var output = new StringWriter();
        var renderer = new HtmlRenderer(output);
        Pipeline.Setup(renderer);

        if (renderer.ObjectRenderers.FindExact<CodeBlockRenderer>() is { } codeBlockRenderer)
        {
            // The registered renderer is kept as the fallback, so blocks that aren't highlighted
            // still get Markdig's own output.
            renderer.ObjectRenderers.Replace<CodeBlockRenderer>(new HighlightingCodeBlockRenderer(codeBlockRenderer, isDarkTheme));
        }

        renderer.Render(document);
        output.Flush();
        return output.ToString();
    }

    private static void RewriteRelativeImageUrls(MarkdownDocument document)
    {
        // Descendants reaches images nested anywhere, such as inside links, lists or tables; plain
        // links are left alone.
        foreach (var link in document.Descendants<LinkInline>())
        {
            if (link.IsImage && TryGetRelativeImagePath(link.Url, out var relativePath))
            {
                // E.g. "images/a%20b.png?x=1" yields "images/a b.png", which is re-escaped whole,
                // slashes included, to "/local-image/images%2Fa%20b.png"; the result is
                // same-origin, which the page's img-src policy allows.
                link.Url = "/local-image/" + Uri.EscapeDataString(relativePath);
            }
        }
    }

    internal static bool TryGetRelativeImagePath(string? url, out string relativePath)
    {
        relativePath = string.Empty;
        if (string.IsNullOrWhiteSpace(url) || url[0] is '#' or '/' or '\\'
            || Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            return false;
        }

        var pathEnd = url.IndexOfAny(['?', '#']);
        relativePath = Uri.UnescapeDataString(pathEnd >= 0 ? url[..pathEnd] : url);
        // A URL that begins with '?' leaves an empty path, so "?v=2" returns false.
        return relativePath.Length > 0;
    }

    private static bool ContainsMermaidBlock(MarkdownDocument document)
        => document.Descendants<FencedCodeBlock>().Any(block =>
            string.Equals(block.Info, "mermaid", StringComparison.Ordinal));

    private static string GetMermaidScripts(bool isDarkTheme)
    {
        string theme = isDarkTheme ? "dark" : "default";
        // Loads mermaid.min.js from the page's own origin, as the script-src policy allows; after
        // run, it re-scrolls to lastScrollLine because rendered diagrams change element heights,
        // and the empty catch keeps that step running even when a diagram fails.
        return $$"""

            <script src="mermaid.min.js"></script>
            <script>
            mermaid.initialize({startOnLoad:false,securityLevel:'strict',theme:'{{theme}}'});
            mermaid.run({querySelector:'.mermaid'}).catch(function(){}).then(function(){if(lastScrollLine)scrollToLine(lastScrollLine);});
            </script>
            """;
    }

    /// <summary>
    /// Only blocks are tagged, not inlines; Markdig lines are zero-based, so +1 makes the first
    /// line "1", the smallest value scrollToLine accepts. Nested blocks are tagged too, so a list
    /// and its first item can carry the same line.
    /// </summary>
    private static void AnnotateBlocksWithSourceLines(MarkdownDocument document)
    {
        foreach (var obj in document.Descendants())
        {
            if (obj is Block block)
            {
                block.GetAttributes().AddProperty(
                    "data-source-line",
                    (block.Line + 1).ToString());
            }
        }
    }

    /// <summary>
    /// The light and dark sheets share layout rules; the dark one also sets text colors for code
    /// and headings, and each defines the per-kind --alert-color used by AlertCss.
    /// </summary>
    private static string GetLightMarkdownCss() => """

        html { color-scheme: light; }
        body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
               margin: 20px; line-height: 1.6; color: #333; background: #fff; }
        code { background: #f4f4f4; padding: 2px 6px; border-radius: 3px;
               font-family: 'Consolas', 'Courier New', monospace; }
        pre  { background: #f4f4f4; padding: 12px; border-radius: 5px; overflow-x: auto; }
        pre code { background: none; padding: 0; }
        blockquote { border-left: 4px solid #ddd; margin-left: 0; padding-left: 16px; color: #666; }
        table { border-collapse: collapse; width: 100%; }
        th, td { border: 1px solid #ddd; padding: 8px; text-align: left; }
        th { background: #f4f4f4; }
        img { max-width: 100%; }
        a { color: #0366d6; }
        h1, h2 { border-bottom: 1px solid #eee; padding-bottom: 4px; }
        .markdown-alert-note { --alert-color: #0969da; } .markdown-alert-tip { --alert-color: #1a7f37; }
        .markdown-alert-important { --alert-color: #8250df; } .markdown-alert-warning { --alert-color: #9a6700; }
        .markdown-alert-caution { --alert-color: #cf222e; }
        """;

    private static string GetDarkMarkdownCss() => """

        html { color-scheme: dark; }
        body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
               margin: 20px; line-height: 1.6; color: #D4D4D4; background: #1E1E1E; }
        code { background: #2D2D30; padding: 2px 6px; border-radius: 3px; color: #CE9178;
               font-family: 'Consolas', 'Courier New', monospace; }
        pre  { background: #2D2D30; padding: 12px; border-radius: 5px; overflow-x: auto; }
        pre code { background: none; padding: 0; color: #D4D4D4; }
        blockquote { border-left: 4px solid #444; margin-left: 0; padding-left: 16px; color: #9A9A9A; }
        table { border-collapse: collapse; width: 100%; }
        th, td { border: 1px solid #444; padding: 8px; text-align: left; }
        th { background: #2D2D30; }
        img { max-width: 100%; }
        a { color: #569CD6; }
        h1, h2 { border-bottom: 1px solid #444; padding-bottom: 4px; color: #E0E0E0; }
        h3, h4, h5, h6 { color: #D4D4D4; }
        .markdown-alert-note { --alert-color: #4493f8; } .markdown-alert-tip { --alert-color: #3fb950; }
        .markdown-alert-important { --alert-color: #ab7df8; } .markdown-alert-warning { --alert-color: #d29922; }
        .markdown-alert-caution { --alert-color: #f85149; }
        """;

    private sealed partial class HighlightingCodeBlockRenderer : HtmlObjectRenderer<CodeBlock>
    {
        /// <summary>
        /// Markdig's own code-block renderer, used whenever highlighting yields nothing.
        /// </summary>
        private readonly CodeBlockRenderer _fallback;
        private readonly bool _isDarkTheme;

        public HighlightingCodeBlockRenderer(CodeBlockRenderer fallback, bool isDarkTheme)
        {
            _fallback = fallback;
            _isDarkTheme = isDarkTheme;
        }

        protected override void Write(HtmlRenderer renderer, CodeBlock obj)
        {
            // Only fenced blocks carry an info string to pick a language; indented blocks always
            // take the fallback.
            string? highlighted = obj is FencedCodeBlock fenced
                ? CodeBlockHtmlHighlighter.TryHighlight(obj.Lines.ToString(), fenced.Info, _isDarkTheme)
                : null;
            if (highlighted is null)
            {
                ((IMarkdownObjectRenderer)_fallback).Write(renderer, obj);
                return;
            }

            renderer.EnsureLine();
            // WriteAttributes keeps data-source-line on the pre element so scroll sync still finds
            // it; the highlighted text is written as-is, so TryHighlight must return ready-escaped
            // HTML.
            renderer.Write("<pre").WriteAttributes(obj).Write("><code>").Write(highlighted).WriteLine("</code></pre>");
        }
    }
}
