// Stand-in for AvalonEdit's .xshd loader (the AvalonEdit package can't be had here), written from the
// project's callers: it reads the definition's name only.
using System.Xml;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd;

public static class HighlightingLoader
{
    public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager resolver)
    {
        reader.MoveToContent();
        return new HighlightingDefinition(reader.GetAttribute("name")
            ?? throw new XmlException("The .xshd root element has no name attribute."));
    }
}
