/*
 * Decides whether an update manifest can be trusted by checking a detached signature over its raw
 * bytes. The parser accepts only a strict JSON envelope: schema version 1, algorithm
 * ECDSA-P256-SHA256, a key id and a base64 signature. It returns false for anything else. The
 * verifier then looks up the key id in the supplied key ring and imports that key as
 * SubjectPublicKeyInfo. It checks the signature with ECDSA over SHA-256 and reports each failure
 * as its own UpdateManifestTrustFailureKind.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace NotepadPlusPlusClone.Updates;

public sealed record UpdateManifestSignatureEnvelope(
    int SchemaVersion,
    string Algorithm,
    string KeyId,
    byte[] SignatureBytes);

public static class UpdateManifestSignatureParser
{
    /// <summary>
    /// The envelope may contain only these property names, and the count must match; see
    /// HasExactPropertySet.
    /// </summary>
    private static readonly string[] AllowedPropertyNames = ["schemaVersion", "algorithm", "keyId", "signature"];

    public static bool TryParse(string? json, out UpdateManifestSignatureEnvelope? envelope)
    {
        envelope = null;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        JsonDocument document;
        try
        {
            // JsonDocument is disposed by the using block below on every path after a successful
            // parse.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return false;
        }

        using (document)
        {
            // The checks run in order and stop at the first failure. An unknown property, a
            // schemaVersion other than 1, or an algorithm that differs even in letter case rejects
            // the envelope.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !HasExactPropertySet(document.RootElement)
                || !TryReadInt(document.RootElement, "schemaVersion", out var schemaVersion)
                || schemaVersion != 1
                || !TryReadString(document.RootElement, "algorithm", out var algorithm)
                || !string.Equals(algorithm, "ECDSA-P256-SHA256", StringComparison.Ordinal)
                || !TryReadString(document.RootElement, "keyId", out var keyId)
                || !TryReadString(document.RootElement, "signature", out var signatureBase64))
            {
                return false;
            }

            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(signatureBase64);
            }
            catch (FormatException)
            {
                return false;
            }

            if (signatureBytes.Length == 0)
            {
                return false;
            }

            envelope = new UpdateManifestSignatureEnvelope(
                schemaVersion,
                algorithm,
                keyId,
                signatureBytes);
            return true;
        }
    }

    private static bool HasExactPropertySet(JsonElement root)
    {
        var count = 0;
        foreach (var property in root.EnumerateObject())
        {
            count++;
            // Each property must have an allowed name, and the total count must equal the four
            // allowed names.
            if (Array.IndexOf(AllowedPropertyNames, property.Name) < 0)
            {
                return false;
            }
        }

        return count == AllowedPropertyNames.Length;
    }

    internal static bool TryReadString(JsonElement root, string propertyName, out string value)
    {
        value = string.Empty;
        if (!root.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = property.GetString() ?? string.Empty;
        // A string of only whitespace counts as absent.
        return !string.IsNullOrWhiteSpace(value);
    }

    private static bool TryReadInt(JsonElement root, string propertyName, out int value)
    {
        value = default;
        if (!root.TryGetProperty(propertyName, out var property))
        {
            return false;
        }

        // Only a JSON number that fits in an Int32 is accepted; a quoted "1" is rejected.
        return property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out value);
    }
}

public static class UpdateManifestTrustVerifier
{
    public static bool TryVerify(
        ReadOnlySpan<byte> manifestBytes,
        string? signatureEnvelopeJson,
        IUpdateSigningKeyRing keyRing,
        out UpdateManifestTrustFailureKind? failureReason)
    {
        ArgumentNullException.ThrowIfNull(keyRing);

        failureReason = null;

        // An empty manifest is reported as MissingSignatureEnvelope, the same kind used for a
        // missing envelope.
        if (manifestBytes.IsEmpty)
        {
            failureReason = UpdateManifestTrustFailureKind.MissingSignatureEnvelope;
            return false;
        }

        if (string.IsNullOrWhiteSpace(signatureEnvelopeJson))
        {
            failureReason = UpdateManifestTrustFailureKind.MissingSignatureEnvelope;
            return false;
        }

        if (!UpdateManifestSignatureParser.TryParse(signatureEnvelopeJson, out var envelope) || envelope is null)
        {
            failureReason = UpdateManifestTrustFailureKind.MalformedSignatureEnvelope;
            return false;
        }

        if (!keyRing.TryGetPublicKeySpki(envelope.KeyId, out var spkiBytes))
        {
            failureReason = UpdateManifestTrustFailureKind.UnknownKeyId;
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            // The key's curve comes from the imported SPKI data. Bytes that do not form a valid
            // key throw CryptographicException, which is caught below.
            ecdsa.ImportSubjectPublicKeyInfo(spkiBytes.Span, out _);

            // The IeeeP1363 format means the signature is the raw r and s values joined together
            // (64 bytes for P-256), not DER-encoded.
            if (!ecdsa.VerifyData(
                    manifestBytes,
                    envelope.SignatureBytes,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                failureReason = UpdateManifestTrustFailureKind.SignatureMismatch;
                return false;
            }
        }
        catch (CryptographicException)
        {
            // Errors from key import or verification are reported as SignatureMismatch instead of
            // being thrown.
            failureReason = UpdateManifestTrustFailureKind.SignatureMismatch;
            return false;
        }

        // failureReason stays null only on this success path.
        return true;
    }
}
