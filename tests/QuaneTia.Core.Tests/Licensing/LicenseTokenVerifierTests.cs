/*
 * Checks LicenseTokenVerifier.Verify rule by rule. Token builds a payload that passes every rule,
 * serialises it to JSON, signs the bytes with a TestSigning key and wraps payload and signature as
 * base64. A callback can change one field first, so each failing rule maps to exactly one check
 * result. Check verifies against that key's public half, using the same key text, device, nonce
 * and fixed time, unless another public key is given.
 */
using System.Text;
using System.Text.Json;
using QuaneTia.Core.Licensing;

namespace QuaneTia.Core.Tests.Licensing;

public class LicenseTokenVerifierTests
{
    private const string Key = "ABCD-1234";
    private const string Device = "device-1";
    private const string Nonce = "nonce-1";
    /// <summary>
    /// A fixed UTC instant that every issue and expiry time is set and checked against.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Tokens from Token are signed with this key, and Check verifies with its public key unless
    /// given another.
    /// </summary>
    private static readonly TestSigning Signing = new();

    private static LicenseToken Token(Action<Dictionary<string, object?>>? change = null)
    {
        var payload = new Dictionary<string, object?>
        {
            ["product"] = LicenseTokenVerifier.Product,
            ["keyHash"] = LicenseTokenVerifier.KeyHash(Key),
            ["deviceFingerprint"] = Device,
            ["status"] = "activated",
            ["issuedAt"] = new DateTimeOffset(Now.AddHours(-1)),
            ["expiresAt"] = new DateTimeOffset(Now.AddDays(1)),
            ["nonce"] = Nonce,
        };
        // The change runs after the defaults are filled in, so it can overwrite fields or add new
        // ones.
        change?.Invoke(payload);
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
        return new LicenseToken(Convert.ToBase64String(bytes), Convert.ToBase64String(Signing.Sign(bytes)));
    }

    private static LicenseTokenCheck Check(LicenseToken token, byte[]? key = null)
        => LicenseTokenVerifier.Verify(token, key ?? Signing.PublicKey, Key, Device, Nonce, Now).Result;

    [Fact]
    public void ATokenSignedForThisKeyAndDeviceIsValid()
    {
        // Spaces around the key text still match the key hash.
        var verification = LicenseTokenVerifier.Verify(Token(), Signing.PublicKey, " " + Key + " ", Device, Nonce, Now);
        Assert.True(verification.IsValid);
        // ExpiresAtUtc must equal the payload's expiresAt, one day after Now.
        Assert.Equal(Now.AddDays(1), verification.ExpiresAtUtc);
    }

    public static TheoryData<string, LicenseTokenCheck> FailingRules => new()
    {
        { "product", LicenseTokenCheck.Malformed },
        { "lifetime", LicenseTokenCheck.Malformed },
        { "status", LicenseTokenCheck.NotActivated },
        { "keyHash", LicenseTokenCheck.KeyMismatch },
        { "deviceFingerprint", LicenseTokenCheck.DeviceMismatch },
        { "nonce", LicenseTokenCheck.NonceMismatch },
        { "future", LicenseTokenCheck.NotYetValid },
        { "expired", LicenseTokenCheck.Expired },
        { "keyExpired", LicenseTokenCheck.Expired },
    };

    [Theory]
    [MemberData(nameof(FailingRules))]
    public void EachFailingRuleHasItsResult(string rule, LicenseTokenCheck expected)
    {
        var token = Token(p =>
        {
            switch (rule)
            {
                // A 30-day lifetime is reported as Malformed, while the default one-day lifetime
                // passes.
                case "lifetime": p["expiresAt"] = new DateTimeOffset(Now.AddDays(30)); break;
                case "status": p["status"] = "revoked"; break;
                // A token issued two hours after Now is NotYetValid.
                case "future": p["issuedAt"] = new DateTimeOffset(Now.AddHours(2)); p["expiresAt"] = new DateTimeOffset(Now.AddDays(1)); break;
                case "expired": p["issuedAt"] = new DateTimeOffset(Now.AddDays(-2)); p["expiresAt"] = new DateTimeOffset(Now.AddDays(-1)); break;
                // A keyExpiresAt one minute before Now gives Expired even though the token itself
                // runs for another day.
                case "keyExpired": p["keyExpiresAt"] = new DateTimeOffset(Now.AddMinutes(-1)); break;
                // Product, keyHash, deviceFingerprint and nonce get the string "other". That gives
                // Malformed, KeyMismatch, DeviceMismatch and NonceMismatch in turn.
                default: p[rule] = "other"; break;
            }
        });
        Assert.Equal(expected, Check(token));
    }

    [Fact]
    public void UnverifiableTokensAreRefusedBeforeTheirClaims()
    {
        var good = Token();
        // Every claim in this token is valid, so each result here comes from the key, the
        // signature or the encoding alone; a bare 16-byte array as the key gives Undecodable.
        Assert.Equal(LicenseTokenCheck.Undecodable, Check(good, new byte[16]));
        Assert.Equal(LicenseTokenCheck.Missing, Check(good with { Signature = "" }));
        Assert.Equal(LicenseTokenCheck.Malformed, Check(good with { Payload = "not base64!" }));
        // A well-formed public key from another TestSigning instance gives BadSignature.
        Assert.Equal(LicenseTokenCheck.BadSignature, Check(good, new TestSigning().PublicKey));
    }
}
