using CommunityToolkit.Mvvm.ComponentModel;

namespace NotepadPlusPlusClone.ViewModels;

/// <summary>
/// Represents a single file-type extension entry with a checkbox state.
/// Each entry fires <see cref="CheckedChanged"/> when its checkbox is toggled so the
/// parent group can re-evaluate its aggregate state.
/// </summary>
public partial class FileTypeEntryViewModel : ObservableObject
{
    /// <summary>File extension including the leading dot, e.g. ".txt".</summary>
    public string Extension { get; init; } = "";

    /// <summary>Human-readable description, e.g. "Text Documents".</summary>
    public string Description { get; init; } = "";

    /// <summary>True when this entry was created by the user via the Custom field; false for built-in entries.</summary>
    public bool IsCustom { get; init; }

    /// <summary>Whether this file type is currently selected for registration.</summary>
    [ObservableProperty]
    private bool _isChecked;

    /// <summary>Controls visibility in the UI. Default: true.</summary>
    [ObservableProperty]
    private bool _isVisible = true;

    /// <summary>
    /// Set by the parent <see cref="FileTypeGroupViewModel"/> to receive notifications
    /// when this entry's checked state changes.
    /// </summary>
    public Action? CheckedChanged { get; set; }

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so reassigning the
    /// same state notifies nobody. With no parent wired, a toggle goes unreported, and the group's
    /// own guard absorbs the callbacks it triggers itself.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => CheckedChanged?.Invoke();
}
