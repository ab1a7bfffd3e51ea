/*
 * Exercises the pretty-print, minify and format-detection helpers for JSON, XML and YAML. Each
 * helper returns the output text with an optional error; on bad or empty input the output is the
 * original text and the error explains why. Expected strings are normalized with
 * ReplaceLineEndings so the assertions hold on any platform's newline.
 */
using NotepadPlusPlusClone.Helpers;

namespace NotepadPlusPlusClone.Tests;

public class TextFormattingHelperTests
{
    /// <summary>
    /// Escaped quotes, mixed value types, an empty object and an empty array cover the cases that
    /// indentation most easily breaks.
    /// </summary>
    private const string Json = """{"name":"a \"q\"","list":[1,true,null,{}],"empty":[]}""";

    [Fact]
    public void PrettyPrintJson_IndentsAndMinifyRestores()
    {
        var (pretty, error) = TextFormattingHelper.PrettyPrintJson(Json);
        Assert.Null(error);
        var expected = """
            {
              "name": "a \"q\"",
              "list": [
                1,
                true,
                null,
                {}
              ],
              "empty": []
            }
            """;
        // ReplaceLineEndings() converts to the platform newline, which is what the pretty printer
        // emits; the empty {} and [] stay on one line.
        Assert.Equal(expected.ReplaceLineEndings(), pretty);
        // Minifying the pretty output must reproduce the original text byte for byte.
        Assert.Equal((Json, null), TextFormattingHelper.MinifyJson(pretty));
    }

    [Fact]
    public void PrettyPrintXmlAndYaml()
    {
        var (xml, xmlError) = TextFormattingHelper.PrettyPrintXml("<a><b x=\"1\">t</b><c/></a>");
        Assert.Null(xmlError);
        // Children indent two spaces, attributes and text are kept, and <c/> is written as <c />.
        Assert.Equal("<a>\n  <b x=\"1\">t</b>\n  <c />\n</a>", xml.ReplaceLineEndings("\n"));
        // An XML declaration is kept on its own line ahead of the root element.
        Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<a />", TextFormattingHelper.PrettyPrintXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><a/>").Output.ReplaceLineEndings("\n"));

        var (yaml, yamlError) = TextFormattingHelper.PrettyPrintYaml("a:   1\nb: [x, y]\n");
        Assert.Null(yamlError);
        // Runs of spaces collapse and the flow list [x, y] becomes a block list at the key's
        // indentation.
        Assert.Equal("a: 1\nb:\n- x\n- y\n", yaml.ReplaceLineEndings("\n"));
    }

    [Theory]
    [InlineData("key: value\nlist:\n  - 1\n", "YAML", null)]
    [InlineData("<r><x/></r>", "XML", null)]
    [InlineData("[1]", "YAML", "list.yml")]
    [InlineData("[1]", "JSON", null)]
    public void DetectAndPrettyPrint_PicksFormat(string text, string format, string? path)
    {
        var (_, detected, error) = TextFormattingHelper.DetectAndPrettyPrint(text, path);
        Assert.Null(error);
        Assert.Equal(format, detected);
    }

    [Fact]
    public void InvalidOrEmptyText_ReturnsItUnchangedWithError()
    {
        Assert.Equal(("{\"a\":", "Invalid JSON"), Cut(TextFormattingHelper.PrettyPrintJson("{\"a\":")));
        Assert.Equal(("[1,", "Invalid JSON"), Cut(TextFormattingHelper.MinifyJson("[1,")));
        Assert.Equal(("<a>", "Invalid XML"), Cut(TextFormattingHelper.PrettyPrintXml("<a>")));
        Assert.Equal(("a: [", "Invalid YAML"), Cut(TextFormattingHelper.PrettyPrintYaml("a: [")));
        // Whitespace-only input is returned as-is, with no parse attempt.
        Assert.Equal((" ", "No text to format."), TextFormattingHelper.PrettyPrintJson(" "));
        Assert.NotNull(TextFormattingHelper.DetectAndPrettyPrint("plain words").Error);

        // Keeps only the text before the first colon, so the assertions do not depend on the
        // parser's detailed message.
        static (string, string?) Cut((string Output, string? Error) r) => (r.Output, r.Error?.Split(':')[0]);
    }
}
