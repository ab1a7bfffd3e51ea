namespace NotepadPlusPlusClone.Services;

/// <summary>
/// Manages per-user file extension associations with the shell.
/// Registers the application under Software\Classes\Applications\ and manages
/// Software\Classes\.ext\OpenWithProgids entries. SHChangeNotify is invoked
/// automatically after each change so Explorer picks up the new mappings.
/// </summary>
public interface IFileAssociationService
{
    /// <summary>Returns true if the given extension currently has the app registered.</summary>
    bool IsAssociated(string extension);

    /// <summary>Associates this application with the given extension (e.g. ".txt").</summary>
    void Associate(string extension);

    /// <summary>Removes this application's association for the given extension.</summary>
    void Disassociate(string extension);

    /// <summary>
    /// Returns the subset of extensions from the provided list that are currently associated.
    /// </summary>
    System.Collections.Generic.HashSet<string> GetAssociatedExtensions(
        System.Collections.Generic.IEnumerable<string> extensionsToCheck);

    /// <summary>
    /// Applies a batch of association changes in a single operation and notifies the shell once.
    /// Register/unregister this application once, then add/remove OpenWithProgids entries for
    /// each desired extension. Only ProgId values owned by this application are stored or removed.
    /// </summary>
    /// <param name="desiredExtensions">Extensions that should be associated after this call.</param>
    /// <param name="allKnownExtensions">All extensions tracked by the UI (used to prune stale entries).</param>
    void ApplyChanges(
        System.Collections.Generic.IReadOnlyList<string> desiredExtensions,
        System.Collections.Generic.IReadOnlyList<string> allKnownExtensions);

    /// <summary>Broadcasts the shell change notification. Safe to call multiple times.</summary>
    void NotifyShell();
}
