/*
 * Covers the update pipeline's trust checks: signature verification of the manifest against a key
 * ring, strict manifest parsing, the file hash check, three-part version rules, the on-disk store
 * for a staged update, and the HTTPS-only download client. Each test instance makes a fresh P-256
 * key and a temporary folder and releases both in Dispose. Manifests are built as text by Manifest
 * and signed over their exact UTF-8 bytes by Sign, so tests can alter bytes or fields after
 * signing to show refusal.
 */
using System.Security.Cryptography;
using System.Text;
using NotepadPlusPlusClone.Updates;

namespace NotepadPlusPlusClone.Tests;

public class UpdateTrustTests : IDisposable
{
    /// <summary>
    /// The only key id TestKeyRing resolves.
    /// </summary>
    private const string TestKeyId = "test-key";
    private const string Sha = "E3B0C44298FC1C149AFBF4C8996FB92427AE41E4649B934CA495991B7852B855"; // SHA-256 of no bytes
    private readonly string _dir = Directory.CreateTempSubdirectory("npp-update-").FullName;
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose()
    {
        _key.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Hands out this test's public key only for TestKeyId and reports every other id as unknown.
    /// </summary>
    private sealed class TestKeyRing(byte[] spki) : IUpdateSigningKeyRing
    {
        public bool TryGetPublicKeySpki(string keyId, out ReadOnlyMemory<byte> publicKeySpki)
        {
            publicKeySpki = keyId == TestKeyId ? spki : ReadOnlyMemory<byte>.Empty;
            return keyId == TestKeyId;
        }
    }

    /// <summary>
    /// fileName goes through JsonSerializer so backslashes and quotes in it stay valid JSON; extra
    /// is spliced in before the closing brace to add fields.
    /// </summary>
    private static string Manifest(string version = "2.0.0", string fileName = "NotepadPlusPlusClone.exe", string extra = "") =>
        $$"""{"version":"{{version}}","fileName":{{System.Text.Json.JsonSerializer.Serialize(fileName)}},"downloadUrl":"https://host.example/a.exe","fileSizeBytes":10,"sha256":"{{Sha}}","minimumWindowsVersion":"10.0.17763"{{extra}}}""";

    /// <summary>
    /// Builds the signature envelope: IEEE P1363 format is the fixed-width r and s concatenation,
    /// base64-encoded, over the manifest bytes exactly as given.
    /// </summary>
    private string Sign(byte[] manifest, string keyId = TestKeyId) =>
        $$"""{"schemaVersion":1,"algorithm":"ECDSA-P256-SHA256","keyId":"{{keyId}}","signature":"{{Convert.ToBase64String(
            _key.SignData(manifest, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))}}"}""";

    [Fact]
    public void SignedManifest_VerifiesOnlyThroughTheTestsOwnKeyRing()
    {
        var manifest = Encoding.UTF8.GetBytes(Manifest());
        var ownRing = new TestKeyRing(_key.ExportSubjectPublicKeyInfo());
        Assert.True(UpdateManifestTrustVerifier.TryVerify(manifest, Sign(manifest), ownRing, out _));

        var builtIn = new BuiltInUpdatePublicKeyRing();
        // The built-in ring does not know "test-key", so verification stops with UnknownKeyId.
        Assert.False(UpdateManifestTrustVerifier.TryVerify(manifest, Sign(manifest), builtIn, out var unknown));
        Assert.Equal(UpdateManifestTrustFailureKind.UnknownKeyId, unknown);
        // Claiming the production key id gets past the lookup, but the signature was made with the
        // test key, so it fails as SignatureMismatch.
        Assert.False(UpdateManifestTrustVerifier.TryVerify(
            manifest, Sign(manifest, UpdateManifestTrustConstants.ProductionKeyId), builtIn, out var mismatch));
        Assert.Equal(UpdateManifestTrustFailureKind.SignatureMismatch, mismatch);
    }

    [Fact]
    public void TamperedManifest_IsRefused()
    {
        var manifest = Encoding.UTF8.GetBytes(Manifest());
        var signature = Sign(manifest);
        // Byte 12 is the first digit of the version; flipping its low bit turns "2" into "3", so
        // the JSON stays valid and only the signature check can catch it.
        manifest[12] ^= 1;
        Assert.False(UpdateManifestTrustVerifier.TryVerify(
            manifest, signature, new TestKeyRing(_key.ExportSubjectPublicKeyInfo()), out var reason));
        Assert.Equal(UpdateManifestTrustFailureKind.SignatureMismatch, reason);
    }

    [Fact]
    public void Parser_GatesOnStrictlyNewerVersion()
    {
        // Installed 1.9.9 is older than 2.0.0, so the gated parse accepts; an equal installed
        // version is refused.
        Assert.True(UpdateManifestParser.TryParse(Manifest(), "1.9.9", out var manifest));
        Assert.Equal(("2.0.0", 10L, new Uri("https://host.example/a.exe")), (manifest!.Version, manifest.FileSizeBytes, manifest.DownloadUrl));
        Assert.False(UpdateManifestParser.TryParse(Manifest(), "2.0.0", out _));
        // The ungated parse accepts the same manifest regardless of the installed version.
        Assert.True(UpdateManifestParser.TryParseWithoutVersionGate(Manifest(), out _));
    }

    [Theory]
    [InlineData("2.0.0", "../evil.exe", "")]
    [InlineData("2.0.0", "sub\\evil.exe", "")]
    [InlineData("2.0.0", "..", "")]
    [InlineData("2.0", "a.exe", "")]
    [InlineData("2.0.0", "a.exe", ",\"extra\":1")]
    public void Parser_RefusesPathsBadVersionsAndUnknownFields(string version, string fileName, string extra) =>
        Assert.False(UpdateManifestParser.TryParseWithoutVersionGate(Manifest(version, fileName, extra), out _));

    [Fact]
    public void Parser_RefusesWrongTypesAndPlainHttp()
    {
        // "10," occurs only at fileSizeBytes, so this turns that number into a string; the second
        // case downgrades the download URL to http.
        Assert.False(UpdateManifestParser.TryParseWithoutVersionGate(Manifest().Replace("10,", "\"10\","), out _));
        Assert.False(UpdateManifestParser.TryParseWithoutVersionGate(Manifest().Replace("https:", "http:"), out _));
    }

    [Fact]
    public void HashMatchesFile_ComparesTheFileDigest()
    {
        var path = Path.Combine(_dir, "empty.bin");
        File.WriteAllBytes(path, []);
        // The empty file matches the lowercase digest, so hex case does not matter; one byte
        // changes the digest.
        Assert.True(UpdateManifestParser.HashMatchesFile(Sha.ToLowerInvariant(), path));
        File.WriteAllBytes(path, [1]);
        Assert.False(UpdateManifestParser.HashMatchesFile(Sha, path));
    }

    [Fact]
    public void SemVer_NormalizesAndOrdersNumerically()
    {
        // A zero fourth part and build metadata after "+" are both removed.
        Assert.Equal("1.2.3", SemVerThreePart.NormalizeInstalledVersion("1.2.3.0"));
        Assert.Equal("1.2.3", SemVerThreePart.NormalizeInstalledVersion("1.2.3+abc123"));
        // Parts compare as numbers: 10 is greater than 9.
        Assert.True(SemVerThreePart.IsStrictlyNewer("1.10.0", "1.9.9"));
        Assert.False(SemVerThreePart.IsStrictlyNewer("1.2.3", "1.2.3"));
        // A four-part candidate is not treated as newer, even though its leading part is higher.
        Assert.False(SemVerThreePart.IsStrictlyNewer("2.0.0.1", "1.0.0"));
    }

    [Fact]
    public void PendingStore_StagesReadsBackAndClears()
    {
        var store = new PendingUpdateStore(_dir);
        var download = Path.Combine(_dir, "a.exe.download");
        File.WriteAllText(download, "binary");
        var manifest = Encoding.UTF8.GetBytes(Manifest());

        // Staging moves the download rather than copying it, so the source file no longer exists
        // afterwards.
        store.StageVerifiedDownload(download, "2.0.0", manifest, "{\"sig\":1}");
        Assert.False(File.Exists(download));
        Assert.Equal("binary", File.ReadAllText(store.PendingExecutablePath));
        Assert.True(store.HasTrustedPendingUpdate());
        Assert.True(store.TryReadStagedTrustArtifacts(out var bytes, out var signature));
        Assert.Equal(manifest, bytes);
        Assert.Equal("{\"sig\":1}", signature);
        Assert.True(store.TryReadStagedVersion(out var version));
        Assert.Equal("2.0.0", version);

        // Clearing removes the executable and the trust artifacts together.
        store.ClearPending();
        Assert.False(store.HasPendingUpdate());
        Assert.False(store.TryReadStagedTrustArtifacts(out _, out _));
    }

    [Fact]
    public void PendingStore_OversizedManifestIsNotTrusted()
    {
        var store = new PendingUpdateStore(_dir);
        var download = Path.Combine(_dir, "a.exe.download");
        File.WriteAllText(download, "binary");
        // A manifest one byte over the limit is still staged, but is not trusted when read back.
        store.StageVerifiedDownload(download, "2.0.0", new byte[UpdateManifestTrustConstants.MaxManifestBytes + 1], "{}");
        Assert.True(store.HasPendingUpdate());
        Assert.False(store.HasTrustedPendingUpdate());
    }

    [Fact]
    public async Task HttpsClient_RefusesPlainHttp()
    {
        using var client = new HttpsUpdateClient();
        // A plain http URI is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => client.GetBytesAsync(new Uri("http://localhost/m.json"), 16, CancellationToken.None));
    }
}
