/*
 * Declares observable recent-file and pinned-file lists for UI binding, with persistence exposed
 * as separate Load and Save calls.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Tracks recently used files and pinned entries.
/// </summary>
public interface IRecentFilesService
{
    ObservableCollection<string> RecentFiles { get; }
    ObservableCollection<string> PinnedFiles { get; }
    void AddFile(string path);
    void PinFile(string path);
    void UnpinFile(string path);
    /// <summary>
    /// The caller supplies the maximum number of entries to return.
    /// </summary>
    IReadOnlyList<string> GetDisplayOrder(int maxCount);
    bool IsPinned(string path);
    void Clear();
    void Load();
    void Save();
}
