using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaneTia.Core.Updates;

namespace QuaneTia.Core.Licensing;

public sealed record LicenseTokenVerification(
    LicenseTokenCheck Result,
    DateTime IssuedAtUtc = default,
    DateTime ExpiresAtUtc = default,
    DateTime? KeyExpiresAtUtc = default,
    string? Kind = null)
{
    /// <summary>
    /// Whether the verified token belongs to a subscription. An explicit
    /// <see cref="Kind"/> decides; without one, a short-lived token that carries a
    /// key expiry is taken as a subscription.
    /// </summary>
    public bool IsSubscription =>
        Kind is null
            ? KeyExpiresAtUtc != null && ExpiresAtUtc - IssuedAtUtc <= LicenseTokenVerifier.SubscriptionMaxTokenLifetime
            : Kind == "subscription";

    public bool IsValid => Result == LicenseTokenCheck.Valid;
}

public static class LicenseTokenVerifier
{
    public const string Product = "QuaneTia-License";
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// Longest token lifetime that, without an explicit kind, still counts as a
    /// subscription token.
    /// </summary>
    public static readonly TimeSpan SubscriptionMaxTokenLifetime = TimeSpan.FromHours(2);

    /// <summary>
    /// Web defaults match camelCase property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// SHA-256 hex of the trimmed key. The token binds the DIGEST, never the raw key.
    /// </summary>
    public static string KeyHash(string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key.Trim())));

    public static LicenseTokenVerification Verify(
        LicenseToken token,
        byte[] publicKey,
        string key,
        string deviceFingerprint,
        string? expectedNonce,
        DateTime? nowUtc)
    {
        // A public key of any length but 32 bytes is rejected before the token is touched.
        if (publicKey.Length != 32)
        {
            return new(LicenseTokenCheck.Undecodable);
        }

        // A null token yields Missing. When the first test is false, Payload was read, so token is
        // non-null for the Signature test.
        if (string.IsNullOrEmpty(token?.Payload) || string.IsNullOrEmpty(token.Signature))
        {
            return new(LicenseTokenCheck.Missing);
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(token.Payload);
            signatureBytes = Convert.FromBase64String(token.Signature);
        }
        catch (FormatException)
        {
            return new(LicenseTokenCheck.Malformed);
        }

        // Authenticity BEFORE any claim is consulted — a forged payload anchors nothing.
        if (!SignedManifestVerifier.VerifySignature(payloadBytes, signatureBytes, publicKey))
        {
            return new(LicenseTokenCheck.BadSignature);
        }

        LicenseTokenPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicenseTokenPayload>(payloadBytes, Json);
        }
        catch (JsonException)
        {
            return new(LicenseTokenCheck.Malformed);
        }

        // Lifetime cap allows the clock tolerance on top, so a token lasting 7 days plus that
        // tolerance still passes while anything longer is rejected. A zero or negative lifetime is
        // malformed.
        if (payload is null
            || payload.Product != Product
            || payload.IssuedAt is not { } issued
            || payload.ExpiresAt is not { } expires
            || expires <= issued
            || expires - issued > MaxLifetime + OfflineGracePolicy.ClockTolerance)
        {
            return new(LicenseTokenCheck.Malformed);
        }

        if (payload.Status != "activated")
        {
            return new(LicenseTokenCheck.NotActivated);
        }

        // Bound to THIS key and THIS machine — a token for another key or another host is not a login here.
        if (!string.Equals(payload.KeyHash, KeyHash(key), StringComparison.OrdinalIgnoreCase))
        {
            return new(LicenseTokenCheck.KeyMismatch);
        }

        if (!string.Equals(payload.DeviceFingerprint, deviceFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return new(LicenseTokenCheck.DeviceMismatch);
        }

        // Nonce freshness — a captured ONLINE reply cannot anchor a later offline login.
        if (expectedNonce is not null && payload.Nonce != expectedNonce)
        {
            return new(LicenseTokenCheck.NonceMismatch);
        }

        // Built before the time checks so a NotYetValid or Expired result still carries the
        // token's dates and kind for the caller.
        var result = new LicenseTokenVerification(
            LicenseTokenCheck.Valid,
            issued.UtcDateTime,
            expires.UtcDateTime,
            payload.KeyExpiresAt?.UtcDateTime,
            payload.Kind);

        // A null nowUtc skips both time checks, so a token that passes every other check comes
        // back Valid whatever its dates.
        if (nowUtc is { } now)
        {
            // Issued later than now plus tolerance means the token is not yet usable, not expired.
            if (issued.UtcDateTime > now + OfflineGracePolicy.ClockTolerance)
            {
                return result with { Result = LicenseTokenCheck.NotYetValid };
            }

            // Past token expiry OR past key expiry, both boundary-exclusive:
            // reaching the expiry instant already counts as expired. A null
            // KeyExpiresAtUtc skips the key clause.
            if (now >= expires.UtcDateTime ||
                (result.KeyExpiresAtUtc is { } ke && now >= ke))
            {
                return result with { Result = LicenseTokenCheck.Expired };
            }
        }

        return result;
    }
}
