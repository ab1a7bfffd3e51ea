namespace NotepadPlusPlusClone.Updates;

/// <summary>
/// Hardcoded trust constants for manifest signature verification.
/// </summary>
public static class UpdateManifestTrustConstants
{
    /// <summary>Maximum raw byte size for the manifest JSON payload.</summary>
    public const int MaxManifestBytes = 16_384;

    /// <summary>Maximum raw byte size for the signature envelope JSON payload.</summary>
    public const int MaxSignatureEnvelopeBytes = 4_096;

    /// <summary>Required signature schema version for envelope negotiation.</summary>
    public const int SignatureSchemaVersion = 1;

    /// <summary>Required signature algorithm identifier.</summary>
    public const string SignatureAlgorithm = "ECDSA-P256-SHA256";

    /// <summary>The production signing key id baked into this build.</summary>
    public const string ProductionKeyId = "cymefen-update-2026-10";

    /// <summary>
    /// X.509 SubjectPublicKeyInfo DER for the production signing key (base64-encoded).
    /// </summary>
    public const string ProductionPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDUsXamTWFLvTylOfgiWC4yTjnp0Quzux6mbROAR+6ZXmRblMDDsk7kos5xRN0bPopFBjaFm0oxTIV4AlU8SgxQ==";
}

/// <summary>
/// Distinct failure kinds for manifest trust chain rejections.
/// </summary>
public enum UpdateManifestTrustFailureKind
{
    /// <summary>Signature envelope payload was empty or missing.</summary>
    MissingSignatureEnvelope,

    /// <summary>Signature envelope JSON was malformed or missing required fields.</summary>
    MalformedSignatureEnvelope,

    /// <summary>Signature envelope referenced an unknown key id.</summary>
    UnknownKeyId,

    /// <summary>ECDSA verification over the manifest SHA-256 digest failed.</summary>
    SignatureMismatch
}
