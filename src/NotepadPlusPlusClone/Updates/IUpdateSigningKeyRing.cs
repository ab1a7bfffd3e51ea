using System;

namespace NotepadPlusPlusClone.Updates;

/// <summary>
/// Resolves trusted signing keys by key id.
/// </summary>
public interface IUpdateSigningKeyRing
{
    /// <summary>
    /// Attempts to resolve the X.509 SubjectPublicKeyInfo bytes for a given key id.
    /// </summary>
    /// <param name="keyId">The key id carried in the manifest signature envelope.</param>
    /// <param name="publicKeySpki">The raw SubjectPublicKeyInfo bytes; empty when the key id is unknown.</param>
    /// <returns>True when the key id resolves to a trusted key; otherwise false.</returns>
    bool TryGetPublicKeySpki(string keyId, out ReadOnlyMemory<byte> publicKeySpki);
}
