using System.Text.Json;

namespace QuaneTia.Core.Licensing;

/// <summary>An offline license token: base64url payload bytes plus a base64url Ed25519 signature over those bytes.</summary>
public sealed record LicenseToken(string Payload, string Signature, string? KeyId = null);

/// <summary>
/// The verified body of a token. <c>exp</c> is the <b>offline</b> limit — the longest a key's
/// stream may run without the server having been heard from again — and <c>key_exp</c> is the key's
/// own validity, <c>null</c> when the license has none.
///
/// A key with <c>key_exp</c> is the temporary kind.
/// </summary>
internal sealed record LicenseTokenPayload(
    string Product,
    string KeyHash,
    string DeviceFingerprint,
    string Status,
    DateTimeOffset? IssuedAt,
    DateTimeOffset? ExpiresAt,
    string Nonce,
    DateTimeOffset? KeyExpiresAt = null,
    string? Kind = null); // "subscription" on a subscription's token; absent otherwise.
