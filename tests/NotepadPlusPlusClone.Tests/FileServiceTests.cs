using System.Text;
using NotepadPlusPlusClone.Models;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class FileServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("npp-file-").FullName;
    private readonly FileService _service = new(new EncodingDetectionService());

    static FileServiceTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void OpenAndSave_KeepsEncodingAndBom()
    {
        var path = Path.Combine(_dir, "bom.txt");
        File.WriteAllText(path, "héllo\r\nworld", new UTF8Encoding(true));

        var (content, encoding, hasBom, size, largeFileMode) = _service.ReadFile(path);
        Assert.Equal("héllo\r\nworld", content);
        Assert.True(hasBom);
        Assert.False(largeFileMode);
        Assert.Equal(new FileInfo(path).Length, size);

        _service.WriteFile(path, content + "!", encoding, hasBom);
        var bytes = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        Assert.Equal("héllo\r\nworld!", _service.ReadFile(path).content);
    }
}
