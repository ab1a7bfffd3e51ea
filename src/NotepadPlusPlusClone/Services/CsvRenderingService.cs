using System.Text;
using System.Web;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Converts CSV text into a complete HTML document for WebView2 preview.
/// </summary>
/// <remarks>
/// ParseCsv is a focused RFC-4180 style parser (quoted fields, "" escapes, embedded newlines,
/// CRLF / LF normalisation) — enough for display, intentionally not a full CSV/Excel library.
/// </remarks>
public sealed class CsvRenderingService : ICsvRenderingService
{
    /// <summary>
    /// Maximum data rows rendered into the HTML preview, so WebView2 stays responsive.
    /// </summary>
    public const int MAX_PREVIEW_ROWS = 10_000;

    public string RenderCsvToHtml(string csvText, bool isDarkTheme, char delimiter = ',')
    {
        if (csvText is null)
        {
            throw new ArgumentNullException(nameof(csvText));
        }

        // Every row is parsed, even though at most MAX_PREVIEW_ROWS data rows are rendered.
        var rows = ParseCsv(csvText, delimiter);
        string css = isDarkTheme ? GetDarkCss() : GetLightCss();
        string tableHtml = BuildTableHtml(rows);

        // The CSP blocks scripts, fetches, iframes and unexpected images from cell content.
        return
            $"""
            <!DOCTYPE html>
            <html>
            <head>
            <meta charset="utf-8">
            <meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline';">
            <style>{css}</style>
            </head>
            <body>
            {tableHtml}
            </body>
            </html>
            """;
    }

    /// <summary>
    /// Parses CSV text into rows of field strings.
    /// Handles quoted fields, embedded newlines, and "" escapes per RFC 4180.
    /// Normalises CRLF / LF to a single row separator.
    /// </summary>
    internal static List<List<string>> ParseCsv(string text, char delimiter)
    {
        // Null or empty text yields no rows, which BuildTableHtml shows as "No data to display."
        var rows = new List<List<string>>();
        if (string.IsNullOrEmpty(text))
        {
            return rows;
        }

        var currentRow = new List<string>();
        var currentField = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            // Inside quotes, delimiters, '\r' and '\n' are kept literally; line endings inside a
            // quoted field are not normalised.
            if (inQuotes)
            {
                if (c == '"')
                {
                    // Peek: "" (doubled quote) → append a literal quote; single " → close the field
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        currentField.Append('"');
                        i++;
                    }
                    else
                    {
                        // Characters after the closing quote are still appended to the field, so
                        // "ab"c, gives abc.
                        inQuotes = false;
                    }
                }
                else
                {
                    currentField.Append(c);
                }
            }
            else if (c == '"' && currentField.Length == 0)
            {
                // A quote opens quoting only at the start of a field. Mid-field, ab"c keeps the
                // quote as a literal character.
                inQuotes = true;
            }
            else if (c == delimiter)
            {
                currentRow.Add(currentField.ToString());
                currentField.Clear();
            }
            else if (c == '\r')
            {
                // '\r' ends the row, and a following '\n' is consumed, so "\r\n" makes one row
                // break. A lone '\r' also ends a row.
                currentRow.Add(currentField.ToString());
                currentField.Clear();
                rows.Add(currentRow);
                currentRow = [];
                if (i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
            }
            else if (c == '\n')
            {
                // A blank line still yields a row with one empty field.
                currentRow.Add(currentField.ToString());
                currentField.Clear();
                rows.Add(currentRow);
                currentRow = [];
            }
            else
            {
                currentField.Append(c);
            }
        }

        // Flush the trailing field/row when the text does not end with a newline.
        if (currentField.Length > 0 || currentRow.Count > 0)
        {
            // Text ending in a newline adds no empty trailing row. A last line holding only ""
            // leaves the field and row empty, so it adds no row either.
            currentRow.Add(currentField.ToString());
            rows.Add(currentRow);
        }

        return rows;
    }

    /// <summary>Builds an HTML <c>&lt;table&gt;</c> from parsed rows, truncated to <see cref="MAX_PREVIEW_ROWS"/> rows.</summary>
    private static string BuildTableHtml(List<List<string>> rows)
    {
        if (rows.Count == 0)
        {
            return "<p>No data to display.</p>";
        }

        var sb = new StringBuilder();

        // Header row — always render, even if subsequent rows are shorter
        int headerCount = 0;
        // Column count is the widest row across all rows, including rows past the render cap.
        // Example: rows of 3, 5 and 2 fields give 5 columns, with short rows padded by empty
        // cells.
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Count > headerCount)
            {
                headerCount = rows[i].Count;
            }
        }

        sb.AppendLine("<div class=\"table-wrapper\">");
        sb.AppendLine("<table>");
        sb.AppendLine("<thead><tr>");
        // The first row is always treated as the header; no header detection is done.
        var headerRow = rows[0];
        for (int i = 0; i < headerCount; i++)
        {
            // Every cell is HTML-encoded, so cell text cannot inject markup; the CSP is a second
            // guard.
            string cell = i < headerRow.Count ? HttpUtility.HtmlEncode(headerRow[i]) : "";
            sb.Append("<th>").Append(cell).AppendLine("</th>");
        }
        sb.AppendLine("</tr></thead>");

        // Data rows (capped)
        int totalDataRows = rows.Count - 1; // exclude header
        // Example: 25,001 rows give 25,000 data rows, of which 10,000 are rendered.
        int rowsToRender = Math.Min(totalDataRows, MAX_PREVIEW_ROWS);
        sb.AppendLine("<tbody>");
        // Starting at 1 skips the header, so the index equals the data-row number and <= is the
        // right bound.
        for (int row = 1; row <= rowsToRender; row++)
        {
            sb.AppendLine("<tr>");
            var fields = rows[row];
            for (int col = 0; col < headerCount; col++)
            {
                string cell = col < fields.Count ? HttpUtility.HtmlEncode(fields[col]) : "";
                sb.Append("<td>").Append(cell).AppendLine("</td>");
            }
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</tbody>");
        sb.AppendLine("</table>");
        sb.AppendLine("</div>");

        // Truncation notice — appended after the table
        if (totalDataRows > MAX_PREVIEW_ROWS)
        {
            // "N0" uses the current culture's digit grouping.
            sb.Append("<p class=\"truncation-notice\">Showing first ")
              .Append(MAX_PREVIEW_ROWS.ToString("N0"))
              .Append(" of ")
              .Append(totalDataRows.ToString("N0"))
              .AppendLine(" rows.</p>");
        }

        return sb.ToString();
    }

    /// <summary>Dark-theme CSS to bring the table into the app's dark theme without external CDN access.</summary>
    private static string GetDarkCss() =>
        """
        * { margin: 0; padding: 0; box-sizing: border-box; }
        html { color-scheme: dark; }
        body {
            background: #1E1E1E;
            color: #D4D4D4;
            font-family: Consolas, 'Courier New', monospace;
            font-size: 13px;
            padding: 8px;
        }
        .table-wrapper {
            overflow-x: auto;
            max-width: 100%;
        }
        table {
            border-collapse: collapse;
            white-space: nowrap;
            min-width: 100%;
        }
        th, td {
            border: 1px solid #3F3F46;
            padding: 4px 10px;
            text-align: left;
            vertical-align: top;
        }
        th {
            background: #2D2D30;
            color: #DCDCDC;
            font-weight: 600;
            position: sticky;
            top: 0;
            z-index: 1;
        }
        tbody tr:nth-child(even) {
            background: #252526;
        }
        tbody tr:nth-child(odd) {
            background: #1E1E1E;
        }
        tbody tr:hover {
            background: #264F78;
        }
        .truncation-notice {
            margin-top: 12px;
            color: #808080;
            font-style: italic;
        }
        """;

    /// <summary>
    /// Mirrors the dark CSS selector for selector. The class names must match those emitted by
    /// BuildTableHtml.
    /// </summary>
    private static string GetLightCss() =>
        """
        * { margin: 0; padding: 0; box-sizing: border-box; }
        html { color-scheme: light; }
        body {
            background: #FFFFFF;
            color: #1E1E1E;
            font-family: Consolas, 'Courier New', monospace;
            font-size: 13px;
            padding: 8px;
        }
        .table-wrapper {
            overflow-x: auto;
            max-width: 100%;
        }
        table {
            border-collapse: collapse;
            white-space: nowrap;
            min-width: 100%;
        }
        th, td {
            border: 1px solid #CCCEDB;
            padding: 4px 10px;
            text-align: left;
            vertical-align: top;
        }
        th {
            background: #F0F0F0;
            color: #1E1E1E;
            font-weight: 600;
            position: sticky;
            top: 0;
            z-index: 1;
        }
        tbody tr:nth-child(even) {
            background: #F7F7F7;
        }
        tbody tr:nth-child(odd) {
            background: #FFFFFF;
        }
        tbody tr:hover {
            background: #D6EBFF;
        }
        .truncation-notice {
            margin-top: 12px;
            color: #808080;
            font-style: italic;
        }
        """;
}
