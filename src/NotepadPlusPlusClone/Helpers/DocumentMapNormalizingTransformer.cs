using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;

namespace NotepadPlusPlusClone.Helpers;

/// <summary>
/// Normalizes document map line rendering to the source editor's baseline font properties. Syntax
/// colorizers can switch bold/italic typefaces around keywords; when the document map renders those
/// colored lines at its own small font size, the different typeface can make adjacent lines appear
/// duplicated. This transformer restores a stable typeface and font metrics for every grayscale map
/// line so the map remains a 1:1 line representation even while the source editor is syntax-colored.
/// </summary>
public sealed class DocumentMapNormalizingTransformer : DocumentColorizingTransformer
{
    /// <summary>
    /// Every non-empty line gets the view's baseline font so syntax typefaces cannot change line
    /// height or width in the map.
    /// </summary>
    protected override void ColorizeLine(ICSharpCode.AvalonEdit.Document.DocumentLine line)
    {
        ArgumentNullException.ThrowIfNull(line, nameof(line));

        // Empty lines contain no runs to repair and provide stable anchors for the map's
        // line-by-line inverse mapping.
        if (line.Length == 0)
        {
            return;
        }

        // Read once per line so every element on the line gets identical size and typeface values.
        double renderingSize = CurrentContext.GlobalTextRunProperties.FontRenderingEmSize;
        double hintingSize = CurrentContext.GlobalTextRunProperties.FontHintingEmSize;
        Typeface baselineTypeface = CurrentContext.GlobalTextRunProperties.Typeface;

        // Covers the whole line. It only overrides typefaces set by transformers that run before
        // this one.
        ChangeLinePart(line.Offset, line.EndOffset, element =>
        {
            element.TextRunProperties.SetFontRenderingEmSize(renderingSize);
            element.TextRunProperties.SetFontHintingEmSize(hintingSize);
            element.TextRunProperties.SetTypeface(baselineTypeface);
        });
    }
}
