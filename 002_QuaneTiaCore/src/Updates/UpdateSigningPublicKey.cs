namespace QuaneTia.Core.Updates;

/// <summary>
/// The Ed25519 public key (raw 32 bytes, base64) update manifests are verified against.
///
/// While empty, no manifest is trusted (NoTrustedKey).
/// </summary>
internal static class UpdateSigningPublicKey
{
    public const string Base64 = "";

    /// <summary>The configured key's 32 raw bytes, or empty when none is configured.</summary>
    public static byte[] Bytes =>
        string.IsNullOrEmpty(Base64) ? [] : Convert.FromBase64String(Base64);
}
