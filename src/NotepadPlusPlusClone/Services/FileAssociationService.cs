/*
 * Manages per-user file-extension associations under a classes root in HKCU. Associate registers a
 * ProgId that launches the running executable and makes it the extension's default. It saves any
 * other previous default and lists the ProgId under OpenWithProgids. Disassociate restores the
 * saved default or removes ours. ApplyChanges compares desired and actual state over the known
 * extensions and notifies the shell once. Read and removal failures are logged and swallowed,
 * while association failures are logged and rethrown.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NotepadPlusPlusClone.Services;

public sealed class FileAssociationService : IFileAssociationService
{
    private const string ProgId = "NotepadPlusPlusClone.Editor";
    /// <summary>
    /// Value under the extension key that holds the previous default handler, so Disassociate can
    /// restore it.
    /// </summary>
    private const string BackupValueName = "NotepadPlusPlusClone_Backup";
    /// <summary>
    /// Shell event ID and flag telling Explorer that associations changed, sent with no item
    /// pointers.
    /// </summary>
    private const uint SHCNE_ASSOCCHANGED = 0x08000000u;
    private const uint SHCNF_IDLIST = 0x0000;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    private readonly string _classesRoot;
    /// <summary>
    /// Creates its own logger instead of receiving one.
    /// </summary>
    private readonly IAppLogger _logger = new AppLogger();

    public FileAssociationService()
        : this("Software\\Classes")
    {
    }

    /// <summary>
    /// The root path is relative to HKCU, so this constructor lets the service work in another
    /// subtree.
    /// </summary>
    internal FileAssociationService(string classesRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(classesRoot);
        _classesRoot = classesRoot;
    }

    public bool IsAssociated(string extension)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(extension);
        try
        {
            // A missing key gives null and therefore false; the ProgId comparison ignores case.
            using var key = Registry.CurrentUser.OpenSubKey($"{_classesRoot}\\{extension}");
            return string.Equals(key?.GetValue("") as string, ProgId, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"IsAssociated check failed for extension '{extension}': {ex.Message}");
            return false;
        }
    }

    public void Associate(string extension)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(extension);
        // Thrown before the try, and the catch filter also lets InvalidOperationException pass
        // through without logging.
        var exePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("Cannot determine executable path for file association.");

        try
        {
            // The ProgId is registered before the extension is pointed at it.
            EnsureProgIdRegistered(exePath);

            using var key = Registry.CurrentUser.CreateSubKey($"{_classesRoot}\\{extension}", writable: true);

            var currentValue = key.GetValue("") as string;
            // A backup is saved only when another handler is the default, so repeated Associate
            // calls never replace the backup with our own ProgId; ".txt" defaulting to "txtfile"
            // stores "txtfile".
            if (!string.IsNullOrEmpty(currentValue) &&
                !string.Equals(currentValue, ProgId, StringComparison.OrdinalIgnoreCase))
            {
                key.SetValue(BackupValueName, currentValue);
            }

            key.SetValue("", ProgId);

            using var openWithKey = key.CreateSubKey("OpenWithProgids");
            // Only the value name matters here, so an empty value of kind None is written.
            openWithKey.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            _logger.LogError(ex, $"Failed to associate extension '{extension}' in registry.");
            throw;
        }
    }

    public void Disassociate(string extension)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(extension);
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey($"{_classesRoot}\\{extension}", writable: true);
            if (key is null)
            {
                return;
            }

            // If another handler owns the default, it is left alone and only our OpenWithProgids
            // entry is removed.
            if (string.Equals(
                key.GetValue("") as string,
                ProgId,
                StringComparison.OrdinalIgnoreCase))
            {
                var backup = key.GetValue(BackupValueName) as string;
                // A saved backup is restored and then deleted; without one, the default value is
                // removed.
                if (!string.IsNullOrEmpty(backup))
                {
                    key.SetValue("", backup);
                    key.DeleteValue(BackupValueName, throwOnMissingValue: false);
                }
                else
                {
                    key.DeleteValue("", throwOnMissingValue: false);
                }
            }

            using var openWithKey = key.OpenSubKey("OpenWithProgids", writable: true);
            openWithKey?.DeleteValue(ProgId, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Failed to disassociate extension '{extension}': {ex.Message}");
        }
    }

    /// <summary>
    /// IsAssociated swallows errors, so an extension whose check fails is simply absent from the
    /// result.
    /// </summary>
    public HashSet<string> GetAssociatedExtensions(IEnumerable<string> extensionsToCheck)
    {
        ArgumentNullException.ThrowIfNull(extensionsToCheck);
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ext in extensionsToCheck)
        {
            if (IsAssociated(ext))
            {
                result.Add(ext);
            }
        }

        return result;
    }

    public void ApplyChanges(IReadOnlyList<string> desiredExtensions, IReadOnlyList<string> allKnownExtensions)
    {
        ArgumentNullException.ThrowIfNull(desiredExtensions);
        ArgumentNullException.ThrowIfNull(allKnownExtensions);

        // Case-insensitive, so a desired ".TXT" matches a known ".txt"; desired extensions missing
        // from allKnownExtensions are never touched.
        var desiredSet = new HashSet<string>(desiredExtensions, StringComparer.OrdinalIgnoreCase);

        foreach (var ext in allKnownExtensions)
        {
            var shouldBeAssoc = desiredSet.Contains(ext);
            var isAssoc = IsAssociated(ext);

            // Registry writes happen only when the current state differs; an exception from
            // Associate ends the loop before NotifyShell, and earlier changes stay in place.
            if (shouldBeAssoc && !isAssoc)
            {
                Associate(ext);
            }
            else if (!shouldBeAssoc && isAssoc)
            {
                Disassociate(ext);
            }
        }

        // One shell notification covers the whole batch.
        NotifyShell();
    }

    public void NotifyShell()
    {
        try
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, 0, 0);
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Shell notification (SHChangeNotify) failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the ProgId's display name, an icon taken from the executable at index 0, and an open
    /// command that passes the file path quoted as %1.
    /// </summary>
    private void EnsureProgIdRegistered(string exePath)
    {
        try
        {
            using var progIdKey = Registry.CurrentUser.CreateSubKey($"{_classesRoot}\\{ProgId}");
            progIdKey.SetValue("", "Notepad++ Clone Document");

            using var iconKey = progIdKey.CreateSubKey("DefaultIcon");
            iconKey.SetValue("", $"\"{exePath}\",0");

            using var commandKey = progIdKey.CreateSubKey(@"shell\open\command");
            commandKey.SetValue("", $"\"{exePath}\" \"%1\"");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Failed to register ProgId '{ProgId}' for exe '{exePath}'.");
            throw;
        }
    }
}
