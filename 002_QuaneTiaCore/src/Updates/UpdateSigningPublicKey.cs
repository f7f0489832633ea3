namespace QuaneTia.Core.Updates;

/// <summary>
/// The Ed25519 public key (raw 32 bytes, base64) update manifests are verified against.
///
/// While empty, no manifest is trusted (NoTrustedKey).
///
/// This is the public half of a stand-in key pair made for this project; its private half lives
/// with the stand-in update server (stubs/update-server/stand-in-signing-key.txt). A release puts
/// the maker's own public key here and signs its manifests with the matching private key.
/// </summary>
internal static class UpdateSigningPublicKey
{
    public const string Base64 = "WRpGguitX90q5iAWsGeFDjgNkczENRNe0t/z5KmCzeQ=";

    /// <summary>The configured key's 32 raw bytes, or empty when none is configured.</summary>
    public static byte[] Bytes =>
        string.IsNullOrEmpty(Base64) ? [] : Convert.FromBase64String(Base64);
}
