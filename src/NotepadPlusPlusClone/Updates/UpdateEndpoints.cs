namespace NotepadPlusPlusClone.Updates;

/// <summary>
/// Immutable update endpoint contract for native Win32 stable update checks.
/// </summary>
public static class UpdateEndpoints
{
    /// <summary>
    /// These are const, so their values are compiled into callers; changing them requires
    /// rebuilding every referencing assembly.
    /// </summary>
    public const string StableManifestUrl =
        "https://www.updates-host.example/updates/notepad-plus-plus-clone/stable.json";

    public const string StableManifestSignatureUrl =
        "https://www.updates-host.example/updates/notepad-plus-plus-clone/stable.json.sig";
}
