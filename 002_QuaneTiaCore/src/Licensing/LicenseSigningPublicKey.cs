namespace QuaneTia.Core.Licensing;

/// <summary>
/// The Ed25519 public key (raw 32 bytes, base64) a signed license is verified against.
///
/// While empty, the client cannot verify a token and goes on the always-verify path.
/// </summary>
internal static class LicenseSigningPublicKey
{
    public const string Base64 = "7Pa00WgM/+2NkKMp3MLTpJmI4HTT7EtGhOWu2SMAeho=";

    /// <summary>The configured key's 32 raw bytes, or empty when sign-in stays always-verify.</summary>
    public static byte[] Bytes =>
        string.IsNullOrEmpty(Base64) ? [] : Convert.FromBase64String(Base64);
}
