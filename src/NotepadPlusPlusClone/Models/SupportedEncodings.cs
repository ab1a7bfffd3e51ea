using System.Text;

namespace NotepadPlusPlusClone.Models;

public static class SupportedEncodings
{
    /// <summary>
    /// Passing false gives an empty preamble, so saving with this encoding writes no BOM.
    /// </summary>
    public static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// Both UTF-8 instances are UTF8Encoding, so GetDisplayName tells them apart only by hasBom.
    /// </summary>
    public static readonly Encoding Utf8Bom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
    public static readonly Encoding Utf16Le = Encoding.Unicode;
    public static readonly Encoding Utf16Be = Encoding.BigEndianUnicode;
    /// <summary>
    /// On .NET Core, code page 1252 is available only once the code-pages encoding provider is
    /// registered. Otherwise this initializer throws.
    /// </summary>
    public static readonly Encoding Ansi = Encoding.GetEncoding(1252);

    /// <summary>
    /// Returns the display name for a <paramref name="encoding"/>, given whether the source
    /// actually had a byte-order mark. UTF-8 with a BOM reports as <c>"UTF-8-BOM"</c>.
    /// </summary>
    public static string GetDisplayName(Encoding encoding, bool hasBom) => encoding switch
    {
        UTF8Encoding => hasBom ? "UTF-8-BOM" : "UTF-8",
        _ when encoding.CodePage == 1200 => "UTF-16 LE",
        _ when encoding.CodePage == 1201 => "UTF-16 BE",
        _ when encoding.CodePage == 1252 => "ANSI",
        _ => encoding.EncodingName
    };
}
