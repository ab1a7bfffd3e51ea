using System.Windows;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Centralizes clipboard interactions behind an interface for testability and consistency.
/// </summary>
public interface IClipboardService
{
    /// <summary>
    /// Plain text is the only clipboard format this contract offers.
    /// </summary>
    void SetText(string text);
}
