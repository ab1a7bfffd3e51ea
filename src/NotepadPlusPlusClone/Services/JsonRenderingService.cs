/*
 * Turns JSON text into a standalone HTML page that shows the value as a nested tree of collapsible
 * details elements, colored for a light or dark theme. RenderJsonToHtml parses the text with
 * lenient options and passes the root to BuildTree. BuildTree starts the recursive AppendValue
 * walk, which shares one node counter to cap output size. Parse errors become an HTML-encoded
 * message instead of an exception. The page's Content-Security-Policy permits only inline styles.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Renders JSON text as a colored, expandable HTML tree.
/// </summary>
public sealed class JsonRenderingService : IJsonRenderingService
{
    /// <summary>
    /// Counts containers and leaves alike; values past this number are omitted.
    /// </summary>
    public const int MAX_PREVIEW_NODES = 20_000;
    /// <summary>
    /// Deeper nesting makes parsing fail, and the failure is shown as an "Invalid JSON" message.
    /// </summary>
    private const int MAX_DEPTH = 256;
    /// <summary>
    /// Containers at depths 0 and 1 render open; deeper ones start collapsed.
    /// </summary>
    private const int EXPANDED_DEPTH = 2;
    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
        MaxDepth = MAX_DEPTH
    };

    private const string SharedCss = """

body { margin: 16px; font-family: Consolas, 'Courier New', monospace; font-size: 13px; line-height: 1.5; }
.children { margin-left: 18px; border-left: 1px dotted var(--guide); padding-left: 8px; }
.leaf { margin-left: 14px; white-space: pre-wrap; word-break: break-word; }
summary { cursor: pointer; }
.summary { color: var(--muted); }
.message { font-family: 'Segoe UI', sans-serif; color: var(--muted); }
.error { color: var(--error); }
""";

    private const string LightCss = """

:root { --guide: #CCCCCC; --muted: #777777; --error: #B00020; color-scheme: light; }
body { background: #FFFFFF; color: #222222; }
.key { color: #881391; } .string { color: #A31515; } .number { color: #098658; } .bool, .null { color: #0000FF; }
""";

    private const string DarkCss = """

:root { --guide: #444444; --muted: #9A9A9A; --error: #F48771; color-scheme: dark; }
body { background: #1E1E1E; color: #D4D4D4; }
.key { color: #9CDCFE; } .string { color: #CE9178; } .number { color: #B5CEA8; } .bool, .null { color: #569CD6; }
""";

    public string RenderJsonToHtml(string? jsonText, bool isDarkTheme)
    {
        // Null is a caller error, while empty or whitespace text renders a message.
        ArgumentNullException.ThrowIfNull(jsonText);

        string body;
        if (string.IsNullOrWhiteSpace(jsonText))
        {
            body = "<p class=\"message\">The document is empty.</p>";
        }
        else
        {
            try
            {
                using var document = JsonDocument.Parse(jsonText, ParseOptions);
                body = BuildTree(document.RootElement);
            }
            catch (JsonException exception)
            {
                body = $"<p class=\"message error\">Invalid JSON: {WebUtility.HtmlEncode(exception.Message)}</p>";
            }
        }

        // The $$ form makes only double braces interpolate, so the single braces in the CSS stay
        // literal.
        return $$"""
<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8">
<meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline';">
<style>{{(isDarkTheme ? DarkCss : LightCss)}}{{SharedCss}}</style>
</head>
<body>
{{body}}
</body>
</html>
""";
    }

    private static string BuildTree(JsonElement root)
    {
        var html = new StringBuilder();
        var nodeCount = 0;
        html.Append("<div class=\"tree\">");
        AppendValue(html, root, null, 0, ref nodeCount);
        html.Append("</div>");
        // The counter passes the cap only when a value was skipped: exactly 20,000 values add no
        // notice, while 20,001 do.
        if (nodeCount > MAX_PREVIEW_NODES)
        {
            html.Append("<p class=\"message\">Preview truncated after ")
                .Append(MAX_PREVIEW_NODES.ToString("N0", CultureInfo.InvariantCulture))
                .Append(" values.</p>");
        }

        return html.ToString();
    }

    private static void AppendValue(StringBuilder html, JsonElement element, string? label, int depth, ref int nodeCount)
    {
        // The increment runs even for skipped values, which lets BuildTree detect truncation. A
        // container cut off mid-way still writes its closing tags, so the HTML stays well formed.
        if (++nodeCount > MAX_PREVIEW_NODES)
        {
            return;
        }

        if (element.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
        {
            var isObject = element.ValueKind == JsonValueKind.Object;
            // Objects have no length property, so members are enumerated to count them. The
            // summary shows the full count even when its children are truncated.
            var count = isObject
                ? element.EnumerateObject().Count()
                : element.GetArrayLength();
            var summary = isObject
                ? $"{{ {count.ToString(CultureInfo.InvariantCulture)}{(count == 1 ? " key" : " keys")} }}"
                : $"[ {count.ToString(CultureInfo.InvariantCulture)}{(count == 1 ? " item" : " items")} ]";
            html.Append(depth < EXPANDED_DEPTH ? "<details open><summary>" : "<details><summary>");
            AppendLabel(html, label);
            html.Append("<span class=\"summary\">").Append(summary).Append("</span></summary><div class=\"children\">");
            if (isObject)
            {
                foreach (var property in element.EnumerateObject())
                {
                    // The name is wrapped in quotes but not JSON-escaped; AppendLabel HTML-encodes
                    // it.
                    AppendValue(html, property.Value, $"\"{property.Name}\"", depth + 1, ref nodeCount);
                }
            }
            else
            {
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    // Array items are labeled with their zero-based index.
                    AppendValue(html, item, index.ToString(CultureInfo.InvariantCulture), depth + 1, ref nodeCount);
                    index++;
                }
            }

            html.Append("</div></details>");
        }
        else
        {
            html.Append("<div class=\"leaf\">");
            AppendLabel(html, label);
            // Strings and numbers show their raw JSON text, so strings keep their quotes and
            // escape sequences.
            var (kind, text) = element.ValueKind switch
            {
                JsonValueKind.String => ("string", element.GetRawText()),
                JsonValueKind.Number => ("number", element.GetRawText()),
                JsonValueKind.True or JsonValueKind.False => ("bool", element.GetRawText()),
                _ => ("null", "null")
            };
            html.Append("<span class=\"").Append(kind).Append("\">").Append(WebUtility.HtmlEncode(text)).Append("</span></div>");
        }
    }

    /// <summary>
    /// The root value has no label, so nothing is written for it.
    /// </summary>
    private static void AppendLabel(StringBuilder html, string? label)
    {
        if (label is null)
        {
            return;
        }

        html.Append("<span class=\"key\">").Append(WebUtility.HtmlEncode(label)).Append("</span>: ");
    }
}
