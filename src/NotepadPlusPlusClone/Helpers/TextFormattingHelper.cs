/*
 * Reformats editor text as JSON, XML or YAML, and guesses which of the three a document is. Each
 * public formatter returns the output together with an error. On success the error is null. On
 * blank or unparsable input the original text comes back with a message, and parse failures are
 * also traced as warnings. JSON pretty-printing and minifying share one token-by-token rewriter,
 * XML makes a round trip through an XDocument, and YAML makes a round trip through an object
 * graph. DetectAndPrettyPrint tries the file extension first, then sniffs the first non-blank
 * character and falls back through the formatters until one succeeds.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace NotepadPlusPlusClone.Helpers;

public static class TextFormattingHelper
{
    /// <summary>Pretty-print JSON text</summary>
    public static (string Output, string? Error) PrettyPrintJson(string text)
    {
        // This also catches a null argument, and the ?? keeps the returned Output non-null in that
        // case.
        if (string.IsNullOrWhiteSpace(text))
            return (text ?? string.Empty, "No text to format.");

        try
        {
            string result = ReformatJson(text, indented: true);
            return (result, null);
        }
        catch (JsonException ex)
        {
            System.Diagnostics.Trace.TraceWarning("PrettyPrintJson failed: " + ex);
            return (text, "Invalid JSON: " + ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the text from the reader's token stream instead of serializing a DOM. Tracing
    /// {"a":1,"b":[2]} with indentation gives six lines: "{", then "a": 1, and "b": [ at two
    /// spaces, 2 at four spaces, ] at two spaces, and } at none. An empty {} stays on one line
    /// because its flag is never set.
    /// </summary>
    private static string ReformatJson(string text, bool indented)
    {
        byte[] utf8Bytes = System.Text.Encoding.UTF8.GetBytes(text);
        // With comments disallowed, any comment makes the reader throw JsonException, so commented
        // JSON is reported as invalid.
        var reader = new Utf8JsonReader(utf8Bytes, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Disallow });
        var sb = new StringBuilder(text.Length);
        // The stack depth doubles as the indent level: after a child's flag is pushed back, Count
        // equals that child's nesting depth.
        var stack = new Stack<bool>(); // tracks whether the container has had at least one child
        // This is true only between a property name and its value, so the value is placed right
        // after the name with no separator or line break.
        bool wantName = false;

        while (reader.Read())
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.StartObject:
                case JsonTokenType.StartArray:
                    // Separator step for a value inside a container: pop the has-child flag, write
                    // a comma if an earlier sibling exists, mark the container as having children,
                    // and break the line at the current depth. It is skipped at the root, where
                    // the stack is empty, and for a property's value.
                    if (!wantName && stack.Count > 0)
                    {
                        if (stack.Pop()) sb.Append(',');
                        stack.Push(true);
                        if (indented) AppendNewLine(sb, stack.Count);
                    }
                    wantName = false;
                    sb.Append(reader.TokenType == JsonTokenType.StartObject ? '{' : '[');
                    stack.Push(false);
                    break;

                case JsonTokenType.PropertyName:
                    if (!wantName && stack.Count > 0)
                    {
                        if (stack.Pop()) sb.Append(',');
                        stack.Push(true);
                        if (indented) AppendNewLine(sb, stack.Count);
                    }
                    // ValueSpan holds the bytes between the quotes with escape sequences still in
                    // place, so wrapping them in quotes again reproduces the original literal.
                    sb.Append('"').Append(System.Text.Encoding.UTF8.GetString(reader.ValueSpan)).Append('"');
                    sb.Append(indented ? ": " : ":");
                    // The next value belongs to this property, so suppress the
                    // comma/newline logic for it
                    wantName = true;
                    break;

                case JsonTokenType.String:
                    if (!wantName && stack.Count > 0)
                    {
                        if (stack.Pop()) sb.Append(',');
                        stack.Push(true);
                        if (indented) AppendNewLine(sb, stack.Count);
                    }
                    wantName = false;
                    sb.Append('"').Append(System.Text.Encoding.UTF8.GetString(reader.ValueSpan)).Append('"');
                    break;

                case JsonTokenType.EndObject:
                case JsonTokenType.EndArray:
                    // The popped flag says whether anything was written inside. Only then does the
                    // closing bracket go on its own line, one level shallower because the pop
                    // already lowered Count.
                    if (stack.Pop() && indented)
                        AppendNewLine(sb, stack.Count);
                    sb.Append(reader.TokenType == JsonTokenType.EndObject ? '}' : ']');
                    break;

                default:
                    if (!wantName && stack.Count > 0)
                    {
                        if (stack.Pop()) sb.Append(',');
                        stack.Push(true);
                        if (indented) AppendNewLine(sb, stack.Count);
                    }
                    wantName = false;
                    // Numbers, true, false and null land here, and their literal text is copied
                    // unchanged, so 1.0 stays 1.0.
                    sb.Append(System.Text.Encoding.UTF8.GetString(reader.ValueSpan));
                    break;
            }
        }

        return sb.ToString();
    }

    private static void AppendNewLine(StringBuilder output, int depth)
    {
        output.Append(Environment.NewLine);
        // Two spaces per level, so depth 3 gives six spaces.
        output.Append(' ', depth * 2);
    }

    /// <summary>Pretty-print XML text</summary>
    public static (string Output, string? Error) PrettyPrintXml(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (text ?? string.Empty, "No text to format.");

        try
        {
            // With DTDs prohibited, any DOCTYPE raises XmlException and is reported as invalid
            // XML, and no external resources are resolved.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };

            XDocument doc;
            using (var stringReader = new StringReader(text))
            using (var xmlReader = XmlReader.Create(stringReader, settings))
            {
                // Loading without whitespace-preserving options drops insignificant whitespace, so
                // the writer's indentation replaces the original layout.
                doc = XDocument.Load(xmlReader);
            }

            var writerSettings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                // A string writer would declare UTF-16, so the source's own declaration is written back as it stands.
                OmitXmlDeclaration = true
            };

            using (var textWriter = new StringWriter())
            {
                // The declaration is written by hand ahead of the writer's output and followed by
                // the writer's newline, so the root element starts on the next line.
                if (doc.Declaration != null)
                    textWriter.Write(doc.Declaration + writerSettings.NewLineChars);
                // The writer is disposed before ToString, which flushes its buffered output into
                // the StringWriter.
                using (var writer = XmlWriter.Create(textWriter, writerSettings))
                    doc.WriteTo(writer);
                return (textWriter.ToString(), null);
            }
        }
        catch (XmlException ex)
        {
            System.Diagnostics.Trace.TraceWarning("PrettyPrintXml failed: " + ex);
            return (text, "Invalid XML: " + ex.Message);
        }
    }

    /// <summary>Pretty-print YAML text</summary>
    public static (string Output, string? Error) PrettyPrintYaml(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (text ?? string.Empty, "No text to format.");

        try
        {
            // NullNamingConvention leaves keys exactly as written instead of converting their
            // case.
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(NullNamingConvention.Instance)
                .Build();
            var serializer = new SerializerBuilder()
                .WithNamingConvention(NullNamingConvention.Instance)
                .Build();

            // Parse dynamically without strict typing
            object? yamlObj = deserializer.Deserialize<object>(text);
            // The text passes through a plain object graph, so comments are not carried into the
            // output; only the data structure is written again.
            string output = serializer.Serialize(yamlObj);
            return (output, null);
        }
        catch (YamlDotNet.Core.YamlException ex)
        {
            System.Diagnostics.Trace.TraceWarning("PrettyPrintYaml failed: " + ex);
            return (text, "Invalid YAML: " + ex.Message);
        }
    }

    /// <summary>Detects the format and applies pretty-printing.</summary>
    public static (string Output, string DetectedFormat, string? Error) DetectAndPrettyPrint(string text, string? filePath = null)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (text ?? string.Empty, string.Empty, "No text to format.");

        // Try extension-based detection first (reliable for saved files)
        if (!string.IsNullOrEmpty(filePath))
        {
            (string Output, string DetectedFormat, string? Error)? byExtension = Path.GetExtension(filePath).ToLowerInvariant() switch
            {
                ".yaml" or ".yml" => TryFormat(text, PrettyPrintYaml, "YAML"),
                ".json" => TryFormat(text, PrettyPrintJson, "JSON"),
                ".xml" or ".xsd" or ".xsl" or ".xslt" or ".svg" or ".csproj" or ".vbproj"
                        or ".fsproj" or ".props" or ".targets" or ".xaml" or ".resx" or ".config"
                            => TryFormat(text, PrettyPrintXml, "XML"),
                _ => null
            };

            // An extension decides the result only when its formatter succeeds. A .json file
            // holding invalid JSON falls through to content sniffing, and so does any unknown
            // extension, which yields null.
            if (byExtension is { Error: null })
                return byExtension.Value;
        }

        string trimmed = text.TrimStart();
        bool startsWithBrace = trimmed.Length > 0 && (trimmed[0] == '{' || trimmed[0] == '[');
        bool startsWithAngle = trimmed.Length > 0 && trimmed[0] == '<';
        // This is computed up front but is only checked as the last fallback in each branch, so
        // YAML is tried only after both JSON and XML fail.
        bool startsWithYamlKey = LooksLikeYaml(text);

        // The first non-blank character decides only which formatter runs first and whose error is
        // reported if all of them fail.
        if (startsWithBrace)
        {
            var j = PrettyPrintJson(text);
            if (j.Error == null) return (j.Output, "JSON", null);

            var x = PrettyPrintXml(text);
            if (x.Error == null) return (x.Output, "XML", null);

            if (startsWithYamlKey)
            {
                var y = PrettyPrintYaml(text);
                if (y.Error == null) return (y.Output, "YAML", null);
            }

            // When everything fails, the JSON parser's message is returned, because a leading
            // brace or bracket points to JSON.
            return (text, "JSON", j.Error);
        }
        else if (startsWithAngle)
        {
            var x = PrettyPrintXml(text);
            if (x.Error == null) return (x.Output, "XML", null);

            var j = PrettyPrintJson(text);
            if (j.Error == null) return (j.Output, "JSON", null);

            if (startsWithYamlKey)
            {
                var y = PrettyPrintYaml(text);
                if (y.Error == null) return (y.Output, "YAML", null);
            }

            return (text, "XML", x.Error);
        }
        else
        {
            // With no telling first character, JSON is still tried first, so a bare scalar such as
            // 42 or true parses as JSON and is returned as JSON.
            var j = PrettyPrintJson(text);
            if (j.Error == null) return (j.Output, "JSON", null);

            var x = PrettyPrintXml(text);
            if (x.Error == null) return (x.Output, "XML", null);

            // For example, "name: value" fails both JSON and XML, matches the key pattern, and is
            // formatted as YAML.
            if (startsWithYamlKey)
            {
                var y = PrettyPrintYaml(text);
                if (y.Error == null) return (y.Output, "YAML", null);
            }

            return (text, string.Empty, "Could not detect format. Text does not appear to be valid JSON, XML, or YAML.");
        }
    }

    /// <summary>Checks if the content lines look like a YAML key-value pair (e.g., key: value).</summary>
    private static readonly Regex YamlKeyLinePattern =
        new(@"^\s*[\w\.\-""']+\s*:\s*(?:.+)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Like the key pattern, but for a "- key:" line. It also matches separators such as a tab
    /// after the dash, which the "- " prefix check misses.
    /// </summary>
    private static readonly Regex YamlListKeyLinePattern =
        new(@"^\s*-\s+[\w\.\-""']+\s*:\s*(?:.+)?$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns true at the first non-blank line that is a document marker, a list item or a key
    /// line. Lines that match none of these are skipped rather than rejecting the text, so one
    /// matching line anywhere is enough.
    /// </summary>
    private static bool LooksLikeYaml(string text)
    {
        using var reader = new StringReader(text);
        bool foundCommentOnly = false;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            // A comment line decides nothing by itself. It only sets the fallback result, so the
            // method returns true whenever a # line was seen, even when other lines matched
            // nothing.
            if (trimmed.StartsWith('#')) { foundCommentOnly = true; continue; }

            // YAML document markers
            if (trimmed == "---" || trimmed == "...") return true;
            // List item start
            if (trimmed.StartsWith("- ")) return true;
            // key: value or nested list key: item
            if (YamlKeyLinePattern.IsMatch(line) || YamlListKeyLinePattern.IsMatch(line))
                return true;
        }

        // A file with only comments counts as YAML
        return foundCommentOnly;
    }

    /// <summary>Minify JSON by removing whitespace</summary>
    public static (string Output, string? Error) MinifyJson(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return (text ?? string.Empty, "No text to format.");

        try
        {
            // This uses the same rewriter with indentation off: no line breaks or indents are
            // written and names take a bare colon, so { "a" : [ 1 , 2 ] } becomes {"a":[1,2]}.
            string result = ReformatJson(text, indented: false);
            return (result, null);
        }
        catch (JsonException ex)
        {
            System.Diagnostics.Trace.TraceWarning("MinifyJson failed: " + ex);
            return (text, "Invalid JSON: " + ex.Message);
        }
    }

    /// <summary>
    /// Adapts a formatter's two-part result to the detector's three-part shape by attaching the
    /// format label, whether or not the formatter succeeded.
    /// </summary>
    private static (string Output, string DetectedFormat, string? Error) TryFormat(
        string text, Func<string, (string Output, string? Error)> printer, string formatName)
    {
        var (output, error) = printer(text);
        return (output, formatName, error);
    }
}
