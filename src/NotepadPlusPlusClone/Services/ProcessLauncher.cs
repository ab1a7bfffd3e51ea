/*
 * Opens a folder through the operating-system shell: a null or blank path throws, otherwise a
 * shell-executed process starts with that path as its file name.
 */
using System.Diagnostics;

namespace NotepadPlusPlusClone.Services;

public sealed class ProcessLauncher : IProcessLauncher
{
    public void OpenFolder(string folderPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = folderPath,
            UseShellExecute = true
        };
        process.Start();
    }
}
