/*
 * Tests RecentFilesService stored in a temporary folder. The recent list is capped and treats
 * paths that differ only in case as duplicates. Pinned entries show first and survive Clear, the
 * list persists through Load, a bare JSON array is migrated and a corrupt file is recovered from.
 */
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Tests;

public class RecentFilesServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("npp-recent-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private RecentFilesService NewService() => new(new AppLogger(), _dir);

    [Fact]
    public void PinnedComeFirst_PersistAndSurviveClear()
    {
        var service = NewService();
        // After 22 adds the list holds 20 entries. "/F/3.TXT" matches "/f/3.txt" regardless of
        // case and moves to the front with its new spelling, and pinning the same path twice shows
        // it once.
        for (var i = 0; i < 22; i++)
            service.AddFile($"/f/{i}.txt");
        service.AddFile("/F/3.TXT");
        service.PinFile("/f/10.txt");
        service.PinFile("/f/10.txt");

        Assert.Equal(20, service.RecentFiles.Count);
        Assert.Equal(["/f/10.txt", "/F/3.TXT", "/f/21.txt"], service.GetDisplayOrder(3));

        var reloaded = NewService();
        reloaded.Load();
        Assert.Equal(service.RecentFiles, reloaded.RecentFiles);
        Assert.True(reloaded.IsPinned("/F/10.TXT"));

        // Clear empties the recent list but keeps pinned paths, which still show until unpinned.
        reloaded.Clear();
        Assert.Equal(["/f/10.txt"], reloaded.GetDisplayOrder(20));
        reloaded.UnpinFile("/f/10.txt");
        Assert.Empty(reloaded.GetDisplayOrder(20));
    }

    [Fact]
    public void Load_MigratesLegacyList_AndClearsOnCorruptFile()
    {
        var file = Path.Combine(_dir, "recentfiles.json");
        // The older format, a bare JSON array of paths, is read as the recent list; an unparsable
        // file then leaves the list empty.
        File.WriteAllText(file, """["/a.txt", "/b.txt"]""");
        var service = NewService();
        service.Load();
        Assert.Equal(["/a.txt", "/b.txt"], service.RecentFiles);

        File.WriteAllText(file, "{ not json");
        service.Load();
        Assert.Empty(service.RecentFiles);
    }
}
