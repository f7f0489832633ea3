using System.Text;
using System.Text.Json;

namespace QuaneTia.Core.Updates;

/// <summary>Manifest yoxlamasının nəticəsi və qəbul edilmiş manifest.</summary>
public sealed record ManifestVerification(ManifestCheck Result, UpdateManifest? Manifest = null);

/// <summary>İmzalanmış manifestin zərfi: base64 yük və onun Ed25519 imzası.</summary>
internal sealed record SignedManifestEnvelope(string SignedPayload, string Signature);

/// <summary>İmzalanmış yeniləmə yükünün sahələri.</summary>
internal sealed record SignedUpdatePayload(
    string Product,
    string Version,
    string DownloadUrl,
    string Notes,
    string Sha256,
    string FileName,
    DateTimeOffset? IssuedAt = null,
    DateTimeOffset? ExpiresAt = null);

/// <summary>
/// İmzalanmış yeniləmə manifestini yoxlayır. Manifest
/// <c>{"signedPayload":&lt;b64 UTF-8 JSON&gt;,"signature":&lt;b64 64-B Ed25519 imza&gt;}</c>
/// formasındadır; yük <see cref="SignedUpdatePayload"/> (<c>product</c>, <c>version</c>,
/// <c>downloadUrl</c>, <c>notes</c>, <c>sha256</c>, <c>fileName</c>, <c>issuedAt</c>,
/// <c>expiresAt</c>) sahələrini saxlayır.
/// </summary>
public static class SignedManifestVerifier
{
    /// <summary>
    /// The payload's product must equal this value exactly, so a manifest signed for another
    /// product is rejected as malformed.
    /// </summary>
    public const string Product = "QuaneTia";

    /// <summary>
    /// The web defaults give camelCase property names and case-insensitive matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Quraşdırılmış açıq açarla (<see cref="UpdateSigningPublicKey.Bytes"/>) yoxlayır.
    /// </summary>
    public static ManifestVerification Verify(string manifestJson, Version currentVersion)
        => Verify(manifestJson, UpdateSigningPublicKey.Bytes, currentVersion);

    /// <summary>
    /// Verilmiş açıq açarla cari vaxta görə yoxlayır.
    /// </summary>
    public static ManifestVerification Verify(
        string manifestJson,
        byte[] publicKey,
        Version currentVersion)
        => Verify(manifestJson, publicKey, currentVersion, DateTimeOffset.UtcNow);

    public static ManifestVerification Verify(
        string manifestJson,
        byte[] publicKey,
        Version currentVersion,
        DateTimeOffset now)
    {
        // The key length is checked before anything is parsed, so a wrong-length key always yields
        // NoTrustedKey.
        if (publicKey.Length != Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters.KeySize)
            return new(ManifestCheck.NoTrustedKey);

        SignedManifestEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<SignedManifestEnvelope>(manifestJson, Json);
        }
        catch (JsonException)
        {
            return new(ManifestCheck.Malformed);
        }

        // A JSON null, missing fields or empty strings are treated as unsigned rather than
        // malformed.
        if (string.IsNullOrEmpty(envelope?.SignedPayload) || string.IsNullOrEmpty(envelope.Signature))
            return new(ManifestCheck.Unsigned);

        byte[] payloadBytes, signature;
        try
        {
            payloadBytes = Convert.FromBase64String(envelope.SignedPayload);
            signature = Convert.FromBase64String(envelope.Signature);
        }
        catch (FormatException)
        {
            return new(ManifestCheck.Malformed);
        }

        // The signature is checked over the raw decoded bytes before the payload is parsed, so
        // unsigned content is never interpreted.
        if (!VerifySignature(payloadBytes, signature, publicKey))
            return new(ManifestCheck.BadSignature);

        SignedUpdatePayload? payload;
        try
        {
            // Invalid UTF-8 is replaced rather than thrown, and the signature has already covered
            // the exact bytes.
            payload = JsonSerializer.Deserialize<SignedUpdatePayload>(
                Encoding.UTF8.GetString(payloadBytes), Json);
        }
        catch (JsonException)
        {
            return new(ManifestCheck.Malformed);
        }

        // İmza doğrudur, amma yük yararsızdır: məhsul, versiya, buraxılış tarixi,
        // müddət, sha256 və ya HTTPS ünvanı uyğun deyil.
        if (payload is null
            || payload.Product != Product
            || !Version.TryParse(payload.Version, out var version)
            || payload.IssuedAt is null
            || (payload.ExpiresAt is { } expiresAt && expiresAt <= payload.IssuedAt)
            || !IsSha256Hex(payload.Sha256)
            || !Uri.TryCreate(payload.DownloadUrl, UriKind.Absolute, out var downloadUri)
            || downloadUri.Scheme != Uri.UriSchemeHttps)
        {
            return new(ManifestCheck.Malformed);
        }

        // Müddəti bitmiş manifest qəbul edilmir.
        if (payload.ExpiresAt is { } expires && now >= expires)
            return new(ManifestCheck.Expired);

        // Cari versiyadan yeni olmayan versiya (geri qaytarma) qəbul edilmir.
        if (VersionOrder.Normalize(version) <= VersionOrder.Normalize(currentVersion))
            return new(ManifestCheck.NotNewer);

        // Only version, URL, notes and hash are passed on; the file name and dates are not.
        var manifest = new UpdateManifest(
            payload.Version, payload.DownloadUrl, payload.Notes, payload.Sha256);
        return new(ManifestCheck.Accepted, manifest);
    }

    /// <summary>
    /// Ed25519 (RFC 8032) 64 baytlıq imzanı <paramref name="message"/> üçün
    /// <paramref name="publicKey"/> ilə BouncyCastle vasitəsilə yoxlayır. İmza və ya
    /// açarın uzunluğu yanlışdırsa <c>false</c>.
    /// </summary>
    internal static bool VerifySignature(byte[] message, byte[] signature, byte[] publicKey)
    {
        // Ed25519 uses a 32-byte public key and a 64-byte signature, and any other length fails
        // without calling BouncyCastle.
        if (signature.Length != 64 || publicKey.Length != Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters.KeySize)
            return false;

        try
        {
            var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            verifier.Init(
                forSigning: false,
                new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The value must be exactly 64 hex characters in either case, which is 32 bytes written as
    /// hex.
    /// </summary>
    private static bool IsSha256Hex(string? value)
        => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);
}
