/*
 * Runs UpdateClient.CheckForUpdateAsync against a one-request HttpListener on a free loopback
 * port. Before each check, the manifest address is written into the presets folder, where the
 * client reads it. Manifests are built here as a base64 payload plus an Ed25519 signature,
 * optionally with a flipped signature bit or a past expiry. This drives the client to
 * UpdateAvailable, UpToDate or Error with a detail.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using QuaneTia.Core.Updates;

namespace QuaneTia.Core.Tests.Updates;

/// <summary>
/// UpdateClient against a loopback server run by the test. The manifests are signed with the
/// stand-in private key kept in stubs/update-server, so they verify against UpdateSigningPublicKey
/// through the client's real path; the address reaches the client through its settings file.
/// </summary>
public class UpdateClientTests
{
    /// <summary>
    /// Against this version, "1.3.0" is newer and a manifest of "1.2" is expected to count as up to
    /// date.
    /// </summary>
    private static readonly Version Current = new(1, 2, 0);

    /// <summary>The stand-in key from stubs/update-server/stand-in-signing-key.txt, found upward from the test's folder.</summary>
    private static Ed25519PrivateKeyParameters StandInKey()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test's output folder to the one holding QuaneTia.sln, the repository
        // root.
        while (!File.Exists(Path.Combine(dir.FullName, "QuaneTia.sln")))
            dir = dir.Parent!;
        // The last non-empty line not starting with '#' is the key, so comment lines may come
        // before it; Trim drops surrounding whitespace before base64 decoding.
        var line = File.ReadLines(Path.Combine(dir.FullName, "stubs", "update-server", "stand-in-signing-key.txt"))
            .Last(l => l.Length > 0 && !l.StartsWith('#'));
        return new Ed25519PrivateKeyParameters(Convert.FromBase64String(line.Trim()), 0);
    }

    private static string Manifest(string version, bool tamper = false, DateTimeOffset? expiresAt = null)
    {
        // issuedAt lies two minutes in the past, and expiresAt is null unless a test passes one.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            product = "QuaneTia",
            version,
            downloadUrl = "https://audio-tool.example/updates/setup.exe",
            notes = "notes",
            sha256 = new string('b', 64),
            fileName = "setup.exe",
            issuedAt = DateTimeOffset.UtcNow.AddMinutes(-2),
            expiresAt,
        });
        // The signature covers these exact payload bytes, which then travel base64-encoded so the
        // client verifies the same bytes.
        var signer = new Ed25519Signer();
        signer.Init(true, StandInKey());
        signer.BlockUpdate(payload, 0, payload.Length);
        var signature = signer.GenerateSignature();
        // Flipping the lowest bit of the first byte keeps the signature's length and encoding but
        // makes verification fail.
        if (tamper)
            signature[0] ^= 1;
        return JsonSerializer.Serialize(new
        {
            signedPayload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(signature),
        });
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, and stopping the probe releases it for the
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Serves <paramref name="manifest"/> on loopback (none when null), points the settings file at it and checks.</summary>
    private static async Task<UpdateCheckResult> Check(string? manifest)
    {
        var port = FreePort();
        var folder = Core.Presets.PresetFiles.Folder;
        Directory.CreateDirectory(folder);
        // With no manifest, nothing listens on the port, so the request fails and the check ends
        // in Error.
        File.WriteAllText(Path.Combine(folder, UpdateClient.AddressFileName), $"http://127.0.0.1:{port}/updates/manifest.json\n");
        if (manifest is null)
            return await new UpdateClient().CheckForUpdateAsync(Current);

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request with the manifest body, then closes the response.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes(manifest);
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        var result = await new UpdateClient().CheckForUpdateAsync(Current);
        // Awaiting the handler after the check lets the listener finish before it is disposed.
        await served;
        return result;
    }

    [Fact]
    public async Task ANewerSignedVersionIsAvailableWithItsManifest()
    {
        var result = await Check(Manifest("1.3.0"));
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal("1.3.0", result.Manifest!.Version);
        Assert.Equal("https://audio-tool.example/updates/setup.exe", result.Manifest.DownloadUrl);
    }

    [Fact]
    public async Task TheSameVersionIsUpToDate()
    {
        var result = await Check(Manifest("1.2"));
        Assert.Equal(UpdateCheckStatus.UpToDate, result.Status);
        Assert.Null(result.Manifest);
    }

    [Fact]
    public async Task ABadSignatureOrAnExpiredManifestIsAnErrorWithItsReason()
    {
        var result = await Check(Manifest("1.3.0", tamper: true));
        Assert.Equal(UpdateCheckStatus.Error, result.Status);
        Assert.Null(result.Manifest);
        // The error detail names the ManifestCheck outcome that failed.
        Assert.Contains(nameof(ManifestCheck.BadSignature), result.Detail);

        // The signature is valid here, so only the expiry one minute ago can cause the error.
        result = await Check(Manifest("1.3.0", expiresAt: DateTimeOffset.UtcNow.AddMinutes(-1)));
        Assert.Equal(UpdateCheckStatus.Error, result.Status);
        Assert.Contains(nameof(ManifestCheck.Expired), result.Detail);
    }

    [Fact]
    public async Task NoServerIsAnErrorWithADetail()
    {
        var result = await Check(null);
        Assert.Equal(UpdateCheckStatus.Error, result.Status);
        // A connection failure still has to give a non-empty detail.
        Assert.False(string.IsNullOrWhiteSpace(result.Detail));
    }
}
