using System;
using System.Text;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Renders SVG text into an HTML page that shows the image through a <c>data:</c> URI.
/// </summary>
/// <remarks>
/// <para>
/// Hardening notes:
/// </para>
/// <list type="number">
///   <item>Inlined Scripts: The <c>&lt;script&gt;</c> tag inside the SVG payload is NOT executed.
///     Browser engines ignore JavaScript inside an <c>&lt;img src="data:image/svg+xml;…"&gt;</c>
///     context, so malicious SVGs cannot execute code.</item>
///   <item>Foreign Objects: When the SVG is loaded via an <c>&lt;img&gt;</c> element, embedded
///     <c>&lt;foreignObject&gt;</c> elements stay non-scripting, and the page's Content-Security-Policy
///     allows no external network resources.</item>
/// </list>
/// </remarks>
public sealed class SvgRenderingService : ISvgRenderingService
{
    /// <inheritdoc />
    public string RenderSvgToHtml(string svgText, bool isDarkTheme)
    {
        ArgumentNullException.ThrowIfNull(svgText);

        // Base64 encode the SVG so it can safely reside inside HTML attributes without escaping issues
        var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(svgText));
        // The charset parameter matches the UTF-8 bytes encoded above, so non-ASCII characters in
        // the SVG decode correctly.
        var dataUri = $"data:image/svg+xml;charset=utf-8;base64,{base64}";

        var themeBackgroundColor = isDarkTheme ? "#1E1E1E" : "#FFFFFF";
        var textColor = isDarkTheme ? "#9A9A9A" : "#777777";
        // Two identical gradients offset by 8px on a 16px tile draw an 8px checkerboard over the
        // white base, which shows through transparent areas of the image.
        var checkerboardLightColor = isDarkTheme ? "#2D2D30" : "#EEEEEE";
        // Lets the browser draw its built-in parts, such as scrollbars, in the matching theme.
        var colorScheme = isDarkTheme ? "dark" : "light";

        // The $$ raw string makes single braces literal CSS, so only doubled braces interpolate
        // values.
        return $$"""
            <!DOCTYPE html>
            <html>
            <head>
            <meta charset="utf-8">
            <meta http-equiv="Content-Security-Policy" content="default-src 'none'; style-src 'unsafe-inline'; img-src data:;">
            <style>
            html { color-scheme: {{colorScheme}}; }
            html, body { height: 100%; margin: 0; }
            body { display: flex; align-items: center; justify-content: center; background: {{themeBackgroundColor}};
                   color: {{textColor}}; font-family: 'Segoe UI', sans-serif; }
            img { max-width: calc(100% - 32px); max-height: calc(100% - 32px);
                  background-color: #FFFFFF;
                  background-image: linear-gradient(45deg, {{checkerboardLightColor}} 25%, transparent 25%, transparent 75%, {{checkerboardLightColor}} 75%),
                                    linear-gradient(45deg, {{checkerboardLightColor}} 25%, transparent 25%, transparent 75%, {{checkerboardLightColor}} 75%);
                  background-size: 16px 16px; background-position: 0 0, 8px 8px; }
            </style>
            </head>
            <body>
            <img src="{{dataUri}}" alt="This SVG could not be rendered.">
            </body>
            </html>
            """;
    }
}
