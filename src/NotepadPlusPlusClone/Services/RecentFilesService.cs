/*
 * Keeps a most-recent-first list of up to 20 file paths and a separate, uncapped pinned list, both
 * observable, and stores the two together as indented JSON in recentfiles.json. Every change made
 * by AddFile, PinFile, UnpinFile or Clear is saved at once. Load replaces the collections from
 * disk and accepts either an object with Pinned and Recent lists or a bare array of paths. Paths
 * are compared case-insensitively throughout, and load or save failures are logged rather than
 * thrown; a failed load empties both lists.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using NotepadPlusPlusClone.Helpers;

namespace NotepadPlusPlusClone.Services;

public class RecentFilesService : IRecentFilesService
{
    private readonly string _filePath;
    private readonly IAppLogger _logger;
    /// <summary>
    /// Applied by AddFile and Load to RecentFiles only; a pinned path can drop out of RecentFiles
    /// and still stay pinned.
    /// </summary>
    private readonly int _maxEntries = 20;

    public ObservableCollection<string> RecentFiles { get; } = new();
    public ObservableCollection<string> PinnedFiles { get; } = new();

    public RecentFilesService() : this(new AppLogger())
    {
    }

    public RecentFilesService(IAppLogger logger) : this(logger, GetDefaultStorageDirectory())
    {
    }

    public RecentFilesService(IAppLogger logger, string storageDirectory)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        ArgumentException.ThrowIfNullOrWhiteSpace(storageDirectory);
        // Creating the directory up front lets Save write the file without checking for it; the
        // call does nothing if the directory already exists.
        Directory.CreateDirectory(storageDirectory);
        _filePath = Path.Combine(storageDirectory, "recentfiles.json");
    }

    private static string GetDefaultStorageDirectory() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NotepadPlusPlusClone");

    public void AddFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Remove existing entry first to move it to the top
        var existing = RecentFiles.FirstOrDefault(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
        // E.g. with [A, B, C], AddFile("b") removes "B" and inserts "b" first, giving [b, A, C];
        // the new argument's casing replaces the stored one.
        if (existing is not null)
            RecentFiles.Remove(existing);

        RecentFiles.Insert(0, path);

        // Trim to max
        while (RecentFiles.Count > _maxEntries)
            RecentFiles.RemoveAt(RecentFiles.Count - 1);

        Save();
    }

    public void PinFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (PinnedFiles.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
            return;
        // A path being pinned is added to the recent list too, and AddFile saves on its own, so
        // this path saves twice.
        if (!RecentFiles.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
            AddFile(path);
        PinnedFiles.Add(path);
        Save();
    }

    public void UnpinFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var existing = PinnedFiles.FirstOrDefault(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            PinnedFiles.Remove(existing);
            Save();
        }
    }

    public bool IsPinned(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        return PinnedFiles.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The menu's display order: pinned first (insertion order), then recent entries
    /// that are not also pinned — so a pinned item never shows twice — capped at
    /// <paramref name="maxCount"/>.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> GetDisplayOrder(int maxCount)
    {
        // E.g. pinned [P] and recent [A, p, B] with maxCount 3 give [P, A, B]. A maxCount of 0
        // gives an empty list, and a negative one throws from the List constructor.
        var display = new System.Collections.Generic.List<string>(maxCount);
        var pinnedSet = new System.Collections.Generic.HashSet<string>(
            PinnedFiles, StringComparer.OrdinalIgnoreCase);

        foreach (var pinned in PinnedFiles)
        {
            if (display.Count >= maxCount) break;
            display.Add(pinned);
        }
        foreach (var recent in RecentFiles)
        {
            if (display.Count >= maxCount) break;
            if (!pinnedSet.Contains(recent))
                display.Add(recent);
        }
        return display;
    }

    public void Clear()
    {
        // Pinned files are left untouched.
        RecentFiles.Clear();
        Save();
    }

    public void Load()
    {
        try
        {
            if (!File.Exists(_filePath))
                return;

            var json = File.ReadAllText(_filePath);
            // Migration: earlier versions stored a bare JSON array of paths.
            if (json.TrimStart().StartsWith("["))
            {
                // The bare-array form holds recent paths only, so PinnedFiles keeps whatever it
                // already had; entries past 20 are dropped.
                var legacy = JsonSerializer.Deserialize<List<string>>(json);
                if (legacy is not null)
                {
                    RecentFiles.Clear();
                    foreach (var item in legacy.Take(_maxEntries))
                        RecentFiles.Add(item);
                }
                return;
            }

            var data = JsonSerializer.Deserialize<RecentFilesData>(json);
            // A file containing JSON null leaves both collections as they were.
            if (data is null)
                return;

            PinnedFiles.Clear();
            // A missing or null list is treated as empty.
            foreach (var item in data.Pinned ?? new List<string>())
                PinnedFiles.Add(item);

            RecentFiles.Clear();
            foreach (var item in (data.Recent ?? new List<string>()).Take(_maxEntries))
                RecentFiles.Add(item);
        }
        catch (Exception ex)
        {
            // Any failure, malformed JSON included, lands here, and both lists are cleared so no
            // partial load remains.
            _logger.LogWarning($"Failed to load recent files from '{_filePath}'. Clearing list.");
            _logger.LogError(ex, "Recent files load failure details.");
            RecentFiles.Clear();
            PinnedFiles.Clear();
        }
    }

    public void Save()
    {
        try
        {
            var data = new RecentFilesData
            {
                Pinned = PinnedFiles.ToList(),
                Recent = RecentFiles.ToList()
            };
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            AtomicFileHelper.WriteAllTextAtomic(_filePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to save recent files to '{_filePath}'.");
        }
    }

    /// <summary>
    /// With default serializer options the JSON keys are exactly "Pinned" and "Recent", and
    /// matching on read is case-sensitive.
    /// </summary>
    private sealed class RecentFilesData
    {
        public List<string>? Pinned { get; set; }
        public List<string>? Recent { get; set; }
    }
}
