/*
 * Guesses the encoding of raw file bytes. It checks byte-order marks first, then looks at
 * null-byte parity in the first 1000 bytes to spot UTF-16 without a BOM, then tries strict UTF-8
 * decoding, and otherwise falls back to Ansi. The returned flag tells whether a BOM was found.
 */
using NotepadPlusPlusClone.Models;
using System.Text;

namespace NotepadPlusPlusClone.Services;

public class EncodingDetectionService : IEncodingDetectionService
{
    /// <summary>
    /// Invalid bytes throw DecoderFallbackException instead of being replaced, which is the signal
    /// IsValidUtf8Prefix relies on.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public (Encoding Encoding, bool HasBom) DetectEncoding(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            return (SupportedEncodings.Utf8Bom, true);
        }

        if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            return (SupportedEncodings.Utf16Le, true);
        }

        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            return (SupportedEncodings.Utf16Be, true);
        }

        // "A\0B\0" has nulls only at odd indices and is taken as UTF-16LE; nulls at both parities,
        // or at neither (plain ASCII), fall through to the UTF-8 test.
        if (data.Length >= 4)
        {
            var foundNullInOdd = false;
            var foundNullInEven = false;
            var checkLimit = Math.Min(data.Length, 1000);

            // Stopping at checkLimit - 1 keeps i + 1 in range; a trailing odd byte is not
            // examined.
            for (var i = 0; i < checkLimit - 1; i += 2)
            {
                if (data[i] == 0x00)
                {
                    foundNullInEven = true;
                }

                if (data[i + 1] == 0x00)
                {
                    foundNullInOdd = true;
                }
            }

            if (foundNullInOdd && !foundNullInEven)
            {
                return (SupportedEncodings.Utf16Le, false);
            }

            if (foundNullInEven && !foundNullInOdd)
            {
                return (SupportedEncodings.Utf16Be, false);
            }
        }

        if (!IsValidUtf8Prefix(data))
        {
            return (SupportedEncodings.Ansi, false);
        }

        return (SupportedEncodings.Utf8NoBom, false);
    }

    /// <summary>
    /// Decodes the whole array; flush false means a multi-byte sequence cut off at the end is not
    /// an error, and an empty array counts as valid UTF-8.
    /// </summary>
    private static bool IsValidUtf8Prefix(byte[] data)
    {
        var decoder = StrictUtf8.GetDecoder();
        var buffer = new char[StrictUtf8.GetMaxCharCount(data.Length)];
        try
        {
            decoder.GetChars(data, 0, data.Length, buffer, 0, flush: false);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }
}
