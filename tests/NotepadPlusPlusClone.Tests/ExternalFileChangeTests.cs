/*
 * Tests two things. FileChangeDetectionService reads a file's last write time.
 * ExternalFileChangePolicy.Evaluate picks an action from three timestamps (known, ignored and on
 * disk) and from the auto-reload, modified and prompt settings.
 */
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class ExternalFileChangeTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("npp-change-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void DetectsAnExternalWrite_AndReloadsACleanDocument()
    {
        var path = Path.Combine(_dir, "a.txt");
        File.WriteAllText(path, "one");
        var detector = new FileChangeDetectionService();
        Assert.True(detector.TryGetLastWriteTimeUtc(path, out var known));

        // Setting the write time 5 seconds later makes the on-disk time newer than the known one.
        // With auto-reload on and no unsaved edits, the policy reloads.
        File.SetLastWriteTimeUtc(path, known.AddSeconds(5));
        Assert.True(detector.TryGetLastWriteTimeUtc(path, out var onDisk));
        Assert.Equal(ExternalFileChangeAction.ReloadFromDisk,
            ExternalFileChangePolicy.Evaluate(known, null, onDisk, autoReloadEnabled: true, isModified: false, promptUser: true));

        // A missing file returns false and leaves the out value at default(DateTime).
        Assert.False(detector.TryGetLastWriteTimeUtc(Path.Combine(_dir, "missing.txt"), out var missing));
        Assert.Equal(default, missing);
    }

    /// <summary>
    /// No known time captures a baseline, and equal known and disk times do nothing. A disk time
    /// equal to the ignored one is skipped. A newer time with unsaved edits and prompting on asks
    /// the user, and with neither auto-reload nor prompting nothing happens.
    /// </summary>
    [Theory]
    [InlineData(null, null, 10, true, false, true, ExternalFileChangeAction.CaptureBaseline)]
    [InlineData(10, null, 10, true, false, true, ExternalFileChangeAction.None)]
    [InlineData(5, 10, 10, false, false, true, ExternalFileChangeAction.SkipPreviouslyIgnoredVersion)]
    [InlineData(5, 10, 11, true, true, true, ExternalFileChangeAction.PromptUser)]
    [InlineData(5, null, 10, false, false, false, ExternalFileChangeAction.None)]
    public void Policy_DecidesByTimestampsAndSettings(int? known, int? ignored, int onDisk, bool autoReload, bool modified, bool prompt, ExternalFileChangeAction expected)
    {
        // At turns whole seconds into times after the Unix epoch and keeps null as null, so the
        // rows can use small ints.
        DateTime? At(int? seconds) => seconds is { } s ? DateTime.UnixEpoch.AddSeconds(s) : null;
        Assert.Equal(expected, ExternalFileChangePolicy.Evaluate(At(known), At(ignored), At(onDisk)!.Value, autoReload, modified, prompt));
    }
}
