/*
 * Wraps the WPF file, folder and message-box dialogs behind IDialogService so callers get plain
 * paths or results. Each file dialog returns the chosen path or paths only when ShowDialog returns
 * true and null otherwise, and an empty filter falls back to the shared default filter list. The
 * message methods show modal boxes with fixed buttons and icons and return the button the user
 * picked.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;

namespace NotepadPlusPlusClone.Services
{
    /// <summary>
    /// Service for showing file dialogs
    /// </summary>
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Alternating description|pattern entries; "All Files" comes first, so it is the entry
        /// selected when the dialog opens.
        /// </summary>
        private const string DefaultFilter = "All Files (*.*)|*.*|C# Files (*.cs)|*.cs|Python Files (*.py)|*.py|JavaScript Files (*.js)|*.js|HTML Files (*.html;*.htm)|*.html;*.htm|CSS Files (*.css)|*.css|XML Files (*.xml)|*.xml|JSON Files (*.json)|*.json|SQL Files (*.sql)|*.sql|C/C++ Files (*.c;*.cpp;*.h;*.hpp)|*.c;*.cpp;*.h;*.hpp|Java Files (*.java)|*.java|Text Files (*.txt)|*.txt";

        public string? ShowOpenFileDialog(string filter = "")
        {
            var dialog = new OpenFileDialog
            {
                Filter = string.IsNullOrEmpty(filter) ? DefaultFilter : filter,
                Multiselect = false
            };
            // ShowDialog returns a nullable bool; both false and null become a null path.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>
        /// Unlike the single-file version this filter has no default value, but an empty string
        /// still selects DefaultFilter.
        /// </summary>
        public string[]? ShowOpenMultipleFilesDialog(string filter)
        {
            var dialog = new OpenFileDialog
            {
                Filter = string.IsNullOrEmpty(filter) ? DefaultFilter : filter,
                Multiselect = true
            };
            return dialog.ShowDialog() == true ? dialog.FileNames : null;
        }

        public string? ShowSaveFileDialog(string filter = "", string initialFileName = "")
        {
            var dialog = new SaveFileDialog
            {
                Filter = string.IsNullOrEmpty(filter) ? DefaultFilter : filter,
                FileName = initialFileName ?? ""
            };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public MessageBoxResult ShowSaveConfirmation(string fileName)
        {
            // YesNoCancel lets callers tell "discard" (No) apart from "abort the close" (Cancel).
            return MessageBox.Show(
                $"Save changes to {fileName}?",
                "Notepad++ Clone",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning);
        }

        public MessageBoxResult ShowExternalFileChangedPrompt(string fileName, bool hasUnsavedChanges)
        {
            // Both variants offer only Yes or No; the wording changes to warn that unsaved edits
            // would be lost.
            string message = hasUnsavedChanges
                ? $"'{fileName}' changed on disk.\n\nReload from disk and discard current unsaved changes?"
                : $"'{fileName}' changed on disk.\n\nReload from disk?";

            return MessageBox.Show(
                message,
                "File Changed",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
        }

        public void ShowError(string message, string title)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowInfo(string message, string title)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public string? ShowFolderBrowserDialog(string? initialDirectory = null)
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Select Search Folder",
                Multiselect = false
            };

            // The starting folder is applied only when it exists; otherwise the dialog keeps its
            // own default location.
            if (!string.IsNullOrEmpty(initialDirectory) && Directory.Exists(initialDirectory))
            {
                dialog.InitialDirectory = initialDirectory;
            }

            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        }
    }
}
