/*
 * Extends ObservableCollection with bulk updates that write to the inner Items list directly and
 * then raise a single Reset notification plus Count and indexer property changes, instead of one
 * event per item. Both methods call CheckReentrancy before changing anything.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace NotepadPlusPlusClone.Helpers;

public class ObservableRangeCollection<T> : ObservableCollection<T>
{
    public void AddRange(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items, nameof(items));
        // A List<T> argument is enumerated as is. Any other sequence is materialized once, so the
        // empty check and the loop see the same items.
        var toAdd = items as List<T> ?? items.ToList();
        // An empty range raises no events at all.
        if (toAdd.Count == 0)
        {
            return;
        }

        CheckReentrancy();
        foreach (var item in toAdd)
        {
            Items.Add(item);
        }

        // Reset tells listeners to reread the whole collection. "Item[]" is the property name
        // bindings watch for the indexer.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>
    /// Unlike AddRange, this raises Reset even when the old and new contents are both empty. It
    /// enumerates items only after the clear, so if that enumeration throws, the collection is left
    /// partly filled and no event is raised.
    /// </summary>
    public void ReplaceAll(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items, nameof(items));

        CheckReentrancy();
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }

        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
    }
}
