/*
 * Tests the HTML of the four preview renderers. Markdown keeps source-line attributes, drops
 * author attributes, rewrites javascript: links to blocked: and escapes raw HTML. CSV handles
 * quoting, short rows, the theme color and a row cap. JSON renders as an escaped tree with error
 * and empty messages, and SVG is embedded as a base64 data URI.
 */
using System.Text;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class PreviewRenderingTests
{
    [Fact]
    public void Markdown_RendersBlocksWithSourceLines_AndNoAuthorAttributes()
    {
        var html = new MarkdownRenderingService().RenderMarkdownToHtml("# Title {onclick=\"alert(1)\"}\n\n[a](javascript:alert(1)) <b>x</b>", isDarkTheme: false);

        Assert.Contains("data-source-line=\"3\"", html);
        Assert.Contains("href=\"blocked:", html);
        Assert.Contains("&lt;b&gt;", html);
        Assert.DoesNotContain("onclick=\"", html);
    }

    [Fact]
    public void Csv_RendersQuotedFieldsAsEncodedTableCells()
    {
        // With ';' as the delimiter, a quoted field keeps its ';', and a doubled quote becomes one
        // quote. A quoted newline stays inside the cell, and the one-field row "short" is padded
        // with an empty cell to match the two-column header.
        var html = new CsvRenderingService().RenderCsvToHtml("name;note\r\n\"Smith; J\";\"say \"\"<hi>\"\"\nagain\"\nshort", isDarkTheme: true, delimiter: ';');

        Assert.Contains("<th>name</th>", html);
        Assert.Contains("<td>Smith; J</td>", html);
        Assert.Contains("<td>say &quot;&lt;hi&gt;&quot;\nagain</td>", html);
        Assert.Contains("<td>short</td>\n<td></td>".ReplaceLineEndings(), html);
        // #1E1E1E comes from isDarkTheme being true.
        Assert.Contains("#1E1E1E", html);
        Assert.Contains("No data to display.", new CsvRenderingService().RenderCsvToHtml("", false));
    }

    [Fact]
    public void Csv_TruncatesPastMaxRows()
    {
        // There is one more data row than MAX_PREVIEW_ROWS, so exactly the cap is rendered and a
        // truncation notice is added.
        var csv = "h\n" + string.Concat(Enumerable.Repeat("v\n", CsvRenderingService.MAX_PREVIEW_ROWS + 1));
        var html = new CsvRenderingService().RenderCsvToHtml(csv, false);
        Assert.Equal(CsvRenderingService.MAX_PREVIEW_ROWS, html.Split("<td>v</td>").Length - 1);
        Assert.Contains("truncation-notice", html);
    }

    [Fact]
    public void Json_RendersTree_AndReportsInvalidOrEmptyText()
    {
        var service = new JsonRenderingService();
        var html = service.RenderJsonToHtml("""{"a<":[1,"x"], "b":null}""", isDarkTheme: false);
        // Keys and strings are HTML-escaped together with their quotes. An array shows an
        // item-count summary and its elements are keyed by index, so "x" is item 1.
        Assert.Contains("<span class=\"key\">&quot;a&lt;&quot;</span>: <span class=\"summary\">[ 2 items ]</span>", html);
        Assert.Contains("<span class=\"key\">1</span>: <span class=\"string\">&quot;x&quot;</span>", html);
        Assert.Contains("<span class=\"null\">null</span>", html);

        Assert.Contains("Invalid JSON", service.RenderJsonToHtml("{\"a\":", false));
        Assert.Contains("The document is empty.", service.RenderJsonToHtml(" ", false));
    }

    [Fact]
    public void Svg_EmbedsTheImageAsDataUri()
    {
        const string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\"><script>alert(1)</script></svg>";
        var html = new SvgRenderingService().RenderSvgToHtml(svg, isDarkTheme: true);

        // The base64 payload sits between "base64," and the next quote, and decoding it must give
        // the SVG unchanged. The page text itself never contains "<script>", and its content
        // policy allows images only from data: URIs.
        var base64 = html.Split("base64,")[1].Split('"')[0];
        Assert.Equal(svg, Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
        Assert.DoesNotContain("<script>", html);
        Assert.Contains("img-src data:;", html);
    }
}
