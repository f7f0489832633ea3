using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuaneTia.Core.Licensing;

/// <summary>
/// The licence server's two questions over HTTP, both POSTs of JSON relative to the base address:
/// <list type="bullet">
/// <item><c>api/license/activate</c> with <c>{key, deviceFingerprint, nonce}</c>, answered by
/// <c>{status, token?}</c>; <c>status</c> is one of <c>activated</c>, <c>subscription_ended</c>,
/// <c>payment_failed</c>, <c>expired</c>, <c>revoked</c>, <c>invalid_key</c>,
/// <c>used_on_another_device</c>, and an activation carries the signed
/// <c>token: {payload, signature, keyId?}</c>.</item>
/// <item><c>api/trial/status</c> with <c>{deviceFingerprint}</c>, answered by
/// <c>{startedAt, expiresAt, expired, serverNow?}</c>.</item>
/// </list>
/// Neither ever throws: an unreachable server or an unusable answer is a "no answer" result.
/// </summary>
internal sealed class LicenseClient
{
    public const string KeyCheckPath = "api/license/activate";
    public const string TrialCheckPath = "api/trial/status";

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The answer statuses the server may send; anything else is an unusable answer.</summary>
    private static readonly Dictionary<string, LicenseActivationStatus> Statuses = new()
    {
        ["activated"] = LicenseActivationStatus.Activated,
        ["subscription_ended"] = LicenseActivationStatus.SubscriptionEnded,
        ["payment_failed"] = LicenseActivationStatus.PaymentFailed,
        ["expired"] = LicenseActivationStatus.Expired,
        ["revoked"] = LicenseActivationStatus.Revoked,
        ["invalid_key"] = LicenseActivationStatus.InvalidKey,
        ["used_on_another_device"] = LicenseActivationStatus.UsedOnAnotherDevice,
    };

    private static readonly TrialStatus NoTrialAnswer = new(false, default, default, false);

    private readonly Uri _baseAddress;

    /// <summary>The address from the setting (<see cref="LicenseServerAddress"/>).</summary>
    public LicenseClient() : this(LicenseServerAddress.Resolve())
    {
    }

    public LicenseClient(Uri baseAddress) => _baseAddress = baseAddress;

    /// <summary>
    /// Ask whether <paramref name="key"/> may run on this device. Each call sends a fresh nonce, and
    /// an activation counts only when its token verifies against <see cref="LicenseSigningPublicKey"/>
    /// for this key, this device and that nonce; the result's times come from that token, never from
    /// the unsigned answer.
    /// </summary>
    public async Task<LicenseActivationResult> CheckKeyAsync(string key, string deviceFingerprint)
    {
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        KeyAnswer? answer;
        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync(
                new Uri(_baseAddress, KeyCheckPath), new KeyRequest(key.Trim(), deviceFingerprint, nonce), Json);
            if (!response.IsSuccessStatusCode)
            {
                return new LicenseActivationResult(LicenseActivationStatus.ServerError, Detail: ((int)response.StatusCode).ToString());
            }
            answer = await response.Content.ReadFromJsonAsync<KeyAnswer>(Json);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            // Refused connection, unknown host, dropped connection or the timeout.
            return new LicenseActivationResult(LicenseActivationStatus.NetworkError, Detail: ex.Message);
        }
        catch (Exception ex)
        {
            // An answer that is not the expected JSON.
            return new LicenseActivationResult(LicenseActivationStatus.ServerError, Detail: ex.Message);
        }

        if (answer?.Status is not { } text || !Statuses.TryGetValue(text, out LicenseActivationStatus status))
        {
            return new LicenseActivationResult(LicenseActivationStatus.ServerError, Detail: $"status '{answer?.Status}'");
        }

        // A refusal needs no proof: believing it can only stop the licence.
        if (status != LicenseActivationStatus.Activated)
        {
            return new LicenseActivationResult(status);
        }

        LicenseTokenVerification verification = LicenseTokenVerifier.Verify(
            answer.Token!, LicenseSigningPublicKey.Bytes, key, deviceFingerprint, nonce, DateTime.UtcNow);
        if (!verification.IsValid)
        {
            // An activation without a token that verifies is no activation.
            return new LicenseActivationResult(LicenseActivationStatus.ServerError, Detail: $"token {verification.Result}");
        }

        return new LicenseActivationResult(
            LicenseActivationStatus.Activated,
            verification.IsSubscription,
            verification.KeyExpiresAtUtc,
            verification.ExpiresAtUtc,
            verification.IssuedAtUtc,
            answer.Token);
    }

    /// <summary>
    /// Ask where this device's trial stands. An unreachable server or an incomplete answer gives an
    /// unreachable status.
    /// </summary>
    public async Task<TrialStatus> CheckTrialAsync(string deviceFingerprint)
    {
        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync(
                new Uri(_baseAddress, TrialCheckPath), new TrialRequest(deviceFingerprint), Json);
            if (!response.IsSuccessStatusCode)
            {
                return NoTrialAnswer;
            }
            TrialAnswer? answer = await response.Content.ReadFromJsonAsync<TrialAnswer>(Json);
            if (answer?.StartedAt is not { } started || answer.ExpiresAt is not { } expires || answer.Expired is not { } expired)
            {
                return NoTrialAnswer;
            }
            return new TrialStatus(true, started.UtcDateTime, expires.UtcDateTime, expired, answer.ServerNow?.UtcDateTime);
        }
        catch (Exception)
        {
            return NoTrialAnswer;
        }
    }

    private sealed record KeyRequest(string Key, string DeviceFingerprint, string Nonce);

    private sealed record KeyAnswer(string? Status, LicenseToken? Token);

    private sealed record TrialRequest(string DeviceFingerprint);

    private sealed record TrialAnswer(DateTimeOffset? StartedAt, DateTimeOffset? ExpiresAt, bool? Expired, DateTimeOffset? ServerNow);
}
