using Markdig;
using Markdig.Extensions.CustomContainers;
using Markdig.Extensions.Emoji;
using Markdig.Extensions.Mathematics;
using Markdig.Extensions.MediaLinks;
using Markdig.Extensions.SmartyPants;
using Markdig.Extensions.Yaml;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace NotepadPlusPlusClone.Helpers;

public enum MarkdownSourceSpanKind
{
    Heading,
    BlockQuote,
    ListMarker,
    HorizontalRule,
    InlineCode,
    Emphasis,
    StrongEmphasis,
    LinkText,
    LinkTarget
}
