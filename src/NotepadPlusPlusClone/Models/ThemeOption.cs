namespace NotepadPlusPlusClone.Models;

/// <summary>
/// A user-facing theme choice: the persisted <see cref="Value"/> (one of <c>"Light"</c>,
/// <c>"Dark"</c>, or <c>"System"</c>) paired with the human-readable <see cref="Label"/>
/// a settings UI shows.
/// </summary>
public sealed class ThemeOption
{
    public ThemeOption(string value, string label)
    {
        // Both values must be non-blank. Value is the persisted key that gets matched, and Label
        // is the text shown.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        Value = value;
        Label = label;
    }

    public string Value { get; }

    public string Label { get; }

    /// <summary>
    /// Returns Label so a control without a template lists the readable text.
    /// </summary>
    public override string ToString() => Label;
}
