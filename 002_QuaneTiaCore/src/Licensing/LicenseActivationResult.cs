namespace QuaneTia.Core.Licensing;

/// <summary>
/// The server's answer to a key check. ServerError and NetworkError are the "no answer" values:
/// the server could not be reached or gave an answer that could not be used.
/// </summary>
public enum LicenseActivationStatus
{
    Activated,
    SubscriptionEnded,
    PaymentFailed,
    Expired,
    Revoked,
    InvalidKey,
    UsedOnAnotherDevice,
    ServerError,
    NetworkError
}

/// <summary>
/// A key check's outcome. <see cref="ExpiresAtUtc"/> is the key's own expiry (null when it has
/// none); the token times come from the verified token; <see cref="Token"/> is the signed token
/// to store, <see cref="Detail"/> what went wrong when there was no usable answer.
/// </summary>
public sealed record LicenseActivationResult(
    LicenseActivationStatus Status,
    bool IsSubscription = false,
    DateTime? ExpiresAtUtc = null,
    DateTime? TokenExpiresAtUtc = null,
    DateTime? TokenIssuedAtUtc = null,
    LicenseToken? Token = null,
    string? Detail = null);
