/*
 * Adds or removes an Explorer context-menu verb for all files by writing a shell key under the
 * current user's registry hive. Register stores the menu text, icon and a command that passes the
 * clicked file to this executable; Unregister deletes the whole key tree; IsRegistered only tests
 * whether the key exists. TryRunElevated relaunches the executable with an argument through the
 * "runas" verb and reports success only when that process exits with code 0 within ten seconds.
 */
using Microsoft.Win32;

namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Registers and unregisters the application in the Explorer context menu for all files.
/// Writes to HKCU\Software\Classes\*\shell — no administrator privilege required.
/// </summary>
public sealed class ContextMenuService : IContextMenuService
{
    /// <summary>
    /// Shared by every instance because the class holds no per-instance logging state.
    /// </summary>
    private static readonly IAppLogger Logger = new AppLogger();

    // Keep the value-name and subkey constants in one place so Register/Unregister/IsRegistered
    // always refer to the same string literals.
    private const string DISPLAY_TEXT = "Edit with Notepad++ Clone";
    private const string COMMAND_SUBKEY = "command";

    /// <summary>
    /// Fixed at construction; every registry operation in the class uses this one path.
    /// </summary>
    private readonly string _shellKeyPath;

    public ContextMenuService()
        : this(@"Software\Classes\*\shell\NotepadPlusPlusClone") { }

    /// <summary>
    /// Initializes the service with a caller-supplied shell key path.
    /// </summary>
    /// <param name="shellKeyPath">Path under <c>HKEY_CURRENT_USER</c> for the shell verb key.</param>
    internal ContextMenuService(string shellKeyPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(shellKeyPath);
        _shellKeyPath = shellKeyPath;
    }

    public bool IsRegistered()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_shellKeyPath);
        // Only the key's presence counts; a key missing its command subkey still reports as
        // registered.
        return key != null;
    }

    public void Register()
    {
        string exePath = Environment.ProcessPath
            ?? throw new InvalidOperationException(
                $"Cannot determine the application executable path. Context menu registration requires a known executable location.");
        try
        {
            using RegistryKey shellKey = Registry.CurrentUser.CreateSubKey(_shellKeyPath);
            shellKey.SetValue(string.Empty, DISPLAY_TEXT);
            // The trailing ",0" selects the first icon resource in the executable.
            shellKey.SetValue("Icon", $"\"{exePath}\",0");

            using RegistryKey commandKey = shellKey.CreateSubKey(COMMAND_SUBKEY);
            // Explorer replaces "%1" with the selected file's path; quoting both parts keeps paths
            // with spaces intact.
            commandKey.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");

            Logger.LogInformation($"Context menu registered at '{_shellKeyPath}'.");
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            Logger.LogError(ex, $"Failed to register context menu at '{_shellKeyPath}'.");
            // Logged and rethrown, so callers still see the registry failure.
            throw;
        }
    }

    public void Unregister()
    {
        try
        {
            // A missing key is not an error here, so unregistering twice succeeds and still logs.
            Registry.CurrentUser.DeleteSubKeyTree(_shellKeyPath, throwOnMissingSubKey: false);
            Logger.LogInformation($"Context menu unregistered at '{_shellKeyPath}'.");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Failed to unregister context menu at '{_shellKeyPath}'.");
            throw;
        }
    }

    public static bool TryRunElevated(string argument)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(argument);
        string? exePath = Environment.ProcessPath;
        if (exePath == null)
        {
            return false;
        }

        try
        {
            // The "runas" verb only takes effect with UseShellExecute set to true.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = exePath,
                Arguments = argument,
                Verb = "runas",
                UseShellExecute = true
            };
            using System.Diagnostics.Process? process = System.Diagnostics.Process.Start(psi);
            if (process == null)
            {
                return false;
            }

            // Returns false when the child is still running after 10000 ms or exits with any
            // non-zero code.
            return process.WaitForExit(10000) && process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // User cancelled the UAC prompt; not an error worth surfacing.
            Logger.LogInformation("User cancelled UAC elevation prompt for context menu operation.");
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Unexpected error during elevated context menu operation '{argument}'.");
            return false;
        }
    }
}
