using System;

namespace NotepadPlusPlusClone.Updates;

/// <summary>
/// The key ring baked into this build: only the production key id resolves, to the production key.
/// </summary>
public sealed class BuiltInUpdatePublicKeyRing : IUpdateSigningKeyRing
{
    private static readonly byte[] ProductionPublicKeySpki =
        Convert.FromBase64String(UpdateManifestTrustConstants.ProductionPublicKeySpkiBase64);

    public bool TryGetPublicKeySpki(string keyId, out ReadOnlyMemory<byte> publicKeySpki)
    {
        var known = string.Equals(keyId, UpdateManifestTrustConstants.ProductionKeyId, StringComparison.Ordinal);
        publicKeySpki = known ? ProductionPublicKeySpki : ReadOnlyMemory<byte>.Empty;
        return known;
    }
}
