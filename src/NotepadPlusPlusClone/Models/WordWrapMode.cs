namespace NotepadPlusPlusClone.Models;

/// <summary>
/// Word-wrap policy for a document editor. <see cref="Remembered"/> defers to the global
/// preference; <see cref="On"/>/<see cref="Off"/> are per-document overrides.
/// </summary>
public enum WordWrapMode
{
    /// <summary>
    /// Being zero, default(WordWrapMode) defers to the global preference.
    /// </summary>
    Remembered,
    On,
    Off
}
