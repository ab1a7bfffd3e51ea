using System.Windows;

namespace NotepadPlusPlusClone.Services
{
    /// <summary>
    /// WPF system clipboard via <see cref="Clipboard"/> (requires STA / UI thread).
    /// </summary>
    public sealed class WpfClipboardService : IClipboardService
    {
        public void SetText(string text)
        {
            // Rejects null before touching the clipboard; call only from the UI thread.
            ArgumentNullException.ThrowIfNull(text);
            Clipboard.SetText(text);
        }
    }
}
