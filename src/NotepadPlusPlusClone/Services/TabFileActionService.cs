/*
 * Copies a tab's file path to the clipboard or opens its containing folder, first turning the path
 * into an absolute one. The parameterless constructor supplies the WPF clipboard, process launcher
 * and logger, while the other takes them injected and rejects null. Both actions go through
 * NormalizeFilePath, and OpenContainingFolder then takes the parent directory and checks it exists
 * before launching, logging after each success.
 */
using System;
using System.IO;
using NotepadPlusPlusClone.Services;

namespace NotepadPlusPlusClone.Services;

public sealed class TabFileActionService : ITabFileActionService
{
    private readonly IClipboardService _clipboardService;
    private readonly IProcessLauncher _processLauncher;
    private readonly IAppLogger _logger;

    public TabFileActionService()
        : this(new WpfClipboardService(), new ProcessLauncher(), new AppLogger())
    {
    }

    public TabFileActionService(IClipboardService clipboardService, IProcessLauncher processLauncher, IAppLogger logger)
    {
        _clipboardService = clipboardService ?? throw new ArgumentNullException(nameof(clipboardService));
        _processLauncher = processLauncher ?? throw new ArgumentNullException(nameof(processLauncher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void CopyFullPath(string filePath)
    {
        // Relative paths resolve against the process's current directory, so "a.txt" in C:\Work
        // becomes C:\Work\a.txt.
        var normalizedPath = NormalizeFilePath(filePath);
        _clipboardService.SetText(normalizedPath);
        _logger.LogInformation($"Copied tab file path to clipboard: '{normalizedPath}'");
    }

    public void OpenContainingFolder(string filePath)
    {
        var normalizedPath = NormalizeFilePath(filePath);
        var folderPath = GetContainingFolderPath(normalizedPath);
        // A missing folder throws here, so it never reaches the launcher and nothing is logged.
        if (!Directory.Exists(folderPath))
        {
            throw new DirectoryNotFoundException($"The containing folder does not exist: '{folderPath}'.");
        }

        _processLauncher.OpenFolder(folderPath);
        _logger.LogInformation($"Opened containing folder for tab file: '{folderPath}'");
    }

    internal static string NormalizeFilePath(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        return Path.GetFullPath(filePath);
    }

    internal static string GetContainingFolderPath(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        var folderPath = Path.GetDirectoryName(filePath);

        // Path.GetDirectoryName gives null for a root such as C:\, so a root path throws here.
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            throw new ArgumentException("The file path does not have a containing folder.", nameof(filePath));
        }

        return folderPath;
    }
}
