namespace NotepadPlusPlusClone.Models;

/// <summary>
/// A saved macro — a name (defaults to <c>"Last Macro"</c>) and its recorded actions.
/// </summary>
public sealed class SavedMacro
{
    /// <summary>Display name of the saved macro.</summary>
    public string Name { get; set; } = "Last Macro";

    /// <summary>The recorded actions, in the exact order they originally occurred.</summary>
    public List<MacroAction> Actions { get; set; } = [];
}
