using System.Windows;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Abstraction over common WPF dialog interactions.
/// Provides testability and consistent dialog behaviour across the application.
/// </summary>
public interface IDialogService
{
    /// <summary>Shows an Open File dialog. Returns the selected file path, or null if cancelled.</summary>
    string ShowOpenFileDialog(string filter = "");

    /// <summary>Shows an Open Multiple Files dialog. Returns selected file paths, or empty array if cancelled.</summary>
    string[] ShowOpenMultipleFilesDialog(string filter);

    /// <summary>Shows a Save File dialog. Returns the selected file path, or null if cancelled.</summary>
    string ShowSaveFileDialog(string filter = "", string initialFileName = "");

    /// <summary>Shows a save confirmation prompt (Yes / No / Cancel).</summary>
    MessageBoxResult ShowSaveConfirmation(string fileName);

    /// <summary>Shows a warning prompt when the file on disk changed after it was opened.</summary>
    MessageBoxResult ShowExternalFileChangedPrompt(string fileName, bool hasUnsavedChanges);

    /// <summary>Shows an error message box.</summary>
    void ShowError(string message, string title = "Error");

    /// <summary>Shows an informational message box.</summary>
    void ShowInfo(string message, string title = "Information");

    /// <summary>Shows an Open Folder dialog. Returns the selected folder path, or null if cancelled.</summary>
    string? ShowFolderBrowserDialog(string? initialDirectory = null);
}
