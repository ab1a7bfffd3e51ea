namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Manages the "Open with Notepad++ Clone" Explorer context menu registration.
/// </summary>
public interface IContextMenuService
{
    /// <summary>Returns true if the context menu is currently registered.</summary>
    bool IsRegistered();

    /// <summary>Adds the "Open with Notepad++ Clone" entry to the Explorer context menu.</summary>
    void Register();

    /// <summary>Removes the "Open with Notepad++ Clone" entry from the Explorer context menu.</summary>
    void Unregister();
}
