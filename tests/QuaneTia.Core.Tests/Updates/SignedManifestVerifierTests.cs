using System.Text;
using System.Text.Json;
using QuaneTia.Core.Updates;

namespace QuaneTia.Core.Tests.Updates;

public class SignedManifestVerifierTests
{
    private static readonly TestSigning Signing = new();
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero);

    private static string Manifest(string version, DateTimeOffset? expiresAt = null, TestSigning? signer = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            product = "QuaneTia",
            version,
            downloadUrl = "https://audio-tool.example/setup.exe",
            notes = "notes",
            sha256 = new string('a', 64),
            fileName = "setup.exe",
            issuedAt = Now.AddDays(-1),
            expiresAt,
        });
        return JsonSerializer.Serialize(new
        {
            signedPayload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String((signer ?? Signing).Sign(payload)),
        });
    }

    private static ManifestCheck Check(string manifest, string current = "1.2.0")
        => SignedManifestVerifier.Verify(manifest, Signing.PublicKey, Version.Parse(current), Now).Result;

    [Fact]
    public void SameVersionBadSignatureAndExpiryAreRefused()
    {
        // 1.2 and 1.2.0.0 are the same version once normalized.
        Assert.Equal(ManifestCheck.NotNewer, Check(Manifest("1.2"), "1.2.0.0"));
        Assert.Equal(ManifestCheck.BadSignature, Check(Manifest("1.3.0", signer: new TestSigning())));
        Assert.Equal(ManifestCheck.Expired, Check(Manifest("1.3.0", Now.AddMinutes(-1))));
    }
}
