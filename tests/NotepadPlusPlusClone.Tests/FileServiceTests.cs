/*
 * Tests FileService.ReadFile and WriteFile on temporary files. The encoding and BOM flag that
 * ReadFile detects are handed back to WriteFile, and invalid UTF-8 falls back to code page 1252.
 * Files switch to large-file mode at a threshold, and files above the maximum are refused.
 */
using System.Text;
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class FileServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("npp-file-").FullName;
    private readonly FileService _service = new(new EncodingDetectionService());

    // SupportedEncodings.Ansi is code page 1252; registered once, before any test touches it.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterCodePages() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void OpenAndSave_KeepsEncodingAndBom()
    {
        var path = Path.Combine(_dir, "bom.txt");
        File.WriteAllText(path, "héllo\r\nworld", new UTF8Encoding(true));

        // ReadFile returns the text, the encoding, the BOM flag, the size in bytes and the
        // large-file flag.
        var (content, encoding, hasBom, size, largeFileMode) = _service.ReadFile(path);
        Assert.Equal("héllo\r\nworld", content);
        Assert.True(hasBom);
        Assert.False(largeFileMode);
        Assert.Equal(new FileInfo(path).Length, size);

        // Writing back with the returned encoding and BOM flag must reproduce the UTF-8 BOM EF BB
        // BF.
        _service.WriteFile(path, content + "!", encoding, hasBom);
        var bytes = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        Assert.Equal("héllo\r\nworld!", _service.ReadFile(path).content);
    }

    [Fact]
    public void Open_FallsBackToAnsiForInvalidUtf8_AndSavesItBack()
    {
        var path = Path.Combine(_dir, "ansi.txt");
        // The last byte 0xE9 is not valid UTF-8 on its own, so detection falls back to 1252, where
        // it reads as 'é'.
        var bytes = new byte[] { (byte)'c', (byte)'a', (byte)'f', 0xE9 };
        File.WriteAllBytes(path, bytes);

        var (content, encoding, hasBom, _, _) = _service.ReadFile(path);
        Assert.Equal("café", content);
        Assert.Equal(1252, encoding.CodePage);

        _service.WriteFile(path, content, encoding, hasBom);
        // Saving with that encoding and its BOM flag gives back exactly the four original bytes.
        Assert.Equal(bytes, File.ReadAllBytes(path));
    }

    [Fact]
    public void Open_LargeFileModeAtThreshold_AndRefusesOverMaximum()
    {
        // Sparse files: cheap to create on Linux. UTF-16 BOM halves the text held in memory.
        var large = Path.Combine(_dir, "large.txt");
        using (var stream = File.Create(large))
        {
            stream.Write([0xFF, 0xFE]);
            // A length of exactly the threshold checks that the boundary itself turns on
            // large-file mode.
            stream.SetLength(FileService.LARGE_FILE_THRESHOLD_BYTES);
        }
        Assert.True(_service.ReadFile(large).isLargeFileMode);

        var tooLarge = Path.Combine(_dir, "too-large.txt");
        using (var stream = File.Create(tooLarge))
            stream.SetLength(FileService.MAX_FILE_SIZE_BYTES + 1);
        Assert.Throws<IOException>(() => _service.ReadFile(tooLarge));
    }

    [Fact]
    public void Open_MissingFileThrows()
    {
        Assert.Throws<FileNotFoundException>(() => _service.ReadFile(Path.Combine(_dir, "missing.txt")));
    }
}
