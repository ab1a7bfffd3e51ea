namespace NotepadPlusPlusClone.Models;

/// <summary>
/// A user-facing word-wrap mode choice, a single <see cref="WordWrapMode"/> paired with
/// the label shown for it — the same shape as <see cref="ThemeOption"/>.
/// </summary>
public sealed class WordWrapModeOption
{
    public WordWrapModeOption(WordWrapMode mode, string displayName)
    {
        // displayName is stored as given with no check, and ToString returns it, so that is the
        // text a control lists.
        Mode = mode;
        DisplayName = displayName;
    }

    public WordWrapMode Mode { get; }

    public string DisplayName { get; }

    public override string ToString() => DisplayName;
}
