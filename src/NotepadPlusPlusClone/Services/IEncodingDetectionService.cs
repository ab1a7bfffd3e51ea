using System.Text;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Detects text encoding from byte data using BOM checks and heuristic analysis.
/// </summary>
public interface IEncodingDetectionService
{
    /// <summary>
    /// Detects the encoding of the given byte data.
    /// Checks BOM markers first, then applies heuristic analysis for BOM-less files.
    /// </summary>
    /// <param name="data">Raw bytes read from a file.</param>
    /// <returns>Tuple of (detected encoding, whether a BOM was present).</returns>
    (Encoding Encoding, bool HasBom) DetectEncoding(byte[] data);
}
