namespace NotepadPlusPlusClone.Models;

/// <summary>
/// A single recorded macro action — the data needed to replay the same edit or command later.
/// </summary>
public sealed class MacroAction
{
    /// <summary>
    /// The kind of action that was recorded.
    /// </summary>
    public MacroActionType ActionType { get; set; }

    /// <summary>
    /// Path of the document at which this action originally occurred.
    /// </summary>
    public string? DocumentPath { get; set; }

    /// <summary>
    /// Text to insert at <see cref="Offset"/>.
    /// </summary>
    public string? InsertedText { get; set; }

    /// <summary>
    /// Optional text argument for actions that carry text besides
    /// <see cref="InsertedText"/>/<see cref="RemovedText"/>.
    /// </summary>
    public string? StringValue { get; set; }

    /// <summary>
    /// Optional integer argument for actions that carry one.
    /// </summary>
    public int? IntValue { get; set; }

    /// <summary>
    /// 0-based document offset the action applies at.
    /// </summary>
    public int? Offset { get; set; }

    /// <summary>
    /// Text a removal deleted, captured from the document at recording time.
    /// </summary>
    public string? RemovedText { get; set; }

    /// <summary>
    /// Length of the removed text for a removal action.
    /// </summary>
    public int? RemovalLength { get; set; }
}
