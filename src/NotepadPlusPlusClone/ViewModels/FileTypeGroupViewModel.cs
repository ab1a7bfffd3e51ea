using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace NotepadPlusPlusClone.ViewModels;

/// <summary>
/// Represents a named group of file-type entries (e.g. "Text Files", "Source Code - C# & .NET")
/// with a tri-state header checkbox and an expandable list of individual entries.
/// </summary>
public partial class FileTypeGroupViewModel : ObservableObject
{
    /// <summary>
    /// Breaks the header/children loop: pushing state to children would trigger recounts, and a
    /// recount assigning the header would push state back down.
    /// </summary>
    private bool _suppressPropagation;

    /// <summary>Group label shown in the UI header.</summary>
    public string GroupName { get; init; } = "";

    /// <summary>Child file-type entries.</summary>
    public ObservableCollection<FileTypeEntryViewModel> Entries { get; init; } = [];

    /// <summary>
    /// Header checkbox state. Setting to true/false checks/unchecks all children.
    /// The checkbox is nullable to drive the indeterminate visual state.
    /// </summary>
    [ObservableProperty]
    private bool? _isChecked = false;

    /// <summary>Controls visibility of this group row in the list. Default: true.</summary>
    [ObservableProperty]
    private bool _isVisible = true;

    partial void OnIsCheckedChanged(bool? value)
    {
        if (_suppressPropagation) return;
        // Null maps to checked, so an indeterminate header applies check-all.
        var newState = value ?? true;
        _suppressPropagation = true;
        foreach (var entry in Entries)
            entry.IsChecked = newState;
        _suppressPropagation = false;
    }

    /// <summary>
    /// Re-evaluates the aggregate tri-state of the header checkbox from the individual
    /// child states. Called by each child's <c>CheckedChanged</c> callback.
    /// </summary>
    public void RefreshGroupState()
    {
        if (_suppressPropagation) return;

        // Set before assigning IsChecked so the header change is not propagated back to the
        // children.
        _suppressPropagation = true;

        int checkedCount = 0;
        foreach (var entry in Entries)
            if (entry.IsChecked) checkedCount++;

        // Example: 0 of 3 checked gives false, 3 of 3 true, 1 of 3 null. Empty Entries give false.
        if (checkedCount == 0)
            IsChecked = false;
        else if (checkedCount == Entries.Count)
            IsChecked = true;
        else
            IsChecked = null;

        _suppressPropagation = false;
    }

    /// <summary>Wires child CheckedChanged callbacks to this group. Must be called after construction.</summary>
    public void Initialize()
    {
        foreach (var entry in Entries)
            entry.CheckedChanged = RefreshGroupState;
        RefreshGroupState();
    }
}
