/*
 * Collects the find-in-files matches for one file, shows its file name, and starts expanded.
 * MatchCount is derived from Matches, so every collection change raises its change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NotepadPlusPlusClone.Helpers;

namespace NotepadPlusPlusClone.Models;

public sealed partial class FindInFilesFileGroup : ObservableObject
{
    public required string FilePath { get; init; }

    public string DisplayFileName => Path.GetFileName(FilePath);

    public int MatchCount => Matches.Count;

    public ObservableRangeCollection<FindInFilesMatch> Matches { get; } = new();

    public FindInFilesFileGroup()
    {
        Matches.CollectionChanged += OnMatchesCollectionChanged;
    }

    private void OnMatchesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // MatchCount has no setter of its own, so bound views refresh it only through this
        // notification.
        OnPropertyChanged(nameof(MatchCount));
    }

    [ObservableProperty]
    private bool _isExpanded = true;
}
