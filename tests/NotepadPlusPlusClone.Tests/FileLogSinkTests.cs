/*
 * Tests FileLogSink. Writes are dropped until SetEnabled(true), and LogFileTooLarge is raised once
 * when the file outgrows its limit. After the log is deleted, the warning can be re-armed;
 * DisableAndDeleteLog stops writes and removes the file.
 */
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class FileLogSinkTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("npp-log-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void WritesOnlyWhenEnabled_AndWarnsOnceWhenTooLarge()
    {
        var path = Path.Combine(_dir, "logs", "app.log");
        // With a 10-byte limit the first write raises no warning, the second raises it, and the
        // third does not raise it again.
        var sink = new FileLogSink(path, maxFileSizeBytes: 10);
        var warnings = 0;
        sink.LogFileTooLarge += (_, _) => warnings++;

        sink.Write("INFO", "dropped");
        // While disabled, a write creates neither the folder's file nor any output.
        Assert.False(File.Exists(path));

        sink.SetEnabled(true);
        sink.Write("INFO", "first");
        Assert.Equal(0, warnings);
        sink.Write("WARN", "second");
        sink.Write("WARN", "third");
        Assert.Equal(1, warnings);
        var lines = File.ReadAllLines(path);
        Assert.Equal(3, lines.Length);
        Assert.EndsWith("] [INFO] first", lines[0]);

        // The "delete the log file only" answer to the warning.
        sink.DeleteLogFile();
        // After deleting the file and resetting the flag, one write alone does not warn, and the
        // next one does.
        sink.ResetSizeWarningRaised();
        sink.Write("INFO", "after delete");
        Assert.Equal(1, warnings);
        sink.Write("INFO", "grown again");
        Assert.Equal(2, warnings);

        sink.DisableAndDeleteLog();
        sink.Write("INFO", "dropped");
        Assert.False(File.Exists(path));
    }
}
