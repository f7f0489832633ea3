/*
 * Drives LicenseRunner and LicenseClient against a local HttpListener. By default the listener
 * refuses keys and reports trials as ended. After each call the tests check the decision, the
 * stored key and the process-wide LicenseGate. Each test gets a store file in a new folder under
 * TestAppData.Root and a fresh loopback port. LicenseStoreTests checks that a store writes its
 * key, token and highest seen time and that a new instance reads them back.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using QuaneTia.Core.Licensing;

namespace QuaneTia.Core.Tests.Licensing;

/// <summary>
/// The runner against a loopback listener that refuses like stubs/licence-server (every key
/// invalid, every trial ended). One class, so the tests that share the static gate run in turn.
/// </summary>
public class LicenseRunnerTests
{
    /// <summary>
    /// The device fingerprint given to the runner, to direct client calls and to the signed token.
    /// </summary>
    private const string Device = "device-1";

    [Fact]
    public async Task AgainstTheStandInAStoredKeyEndsWithTheGateClosedAndTheRefusalsReason()
    {
        using var server = new RefusingServer();
        var store = NewStore();
        // With a stored key the runner checks the key, so the refusal reason is InvalidKey; the
        // next test, with an empty store, gets TrialEnded instead.
        store.Key = "ABCD-1234";
        using var runner = Runner(server.Address, store);

        var decision = await runner.StartAsync();

        Assert.False(decision.Allowed);
        Assert.Equal(LicenseStopReason.InvalidKey, decision.Reason);
        Assert.Equal(LicenseActivationStatus.InvalidKey, decision.Result?.Status);
        // LicenseGate is static, so its state is read after the runner has finished.
        Assert.False(LicenseGate.IsOpen);
        Assert.False(runner.IsSubscription);
    }

    [Fact]
    public async Task AgainstTheStandInTheTrialHasEnded()
    {
        using var server = new RefusingServer();
        // An empty store has no key; the trial endpoint answers, and by default it reports the
        // trial as expired.
        using var runner = Runner(server.Address, NewStore());

        var decision = await runner.StartAsync();

        Assert.Equal(LicenseStopReason.TrialEnded, decision.Reason);
        Assert.False(LicenseGate.IsOpen);
    }

    [Theory]
    [InlineData("""{"status":"invalid_key"}""", LicenseActivationStatus.InvalidKey)]
    [InlineData("""{"status":"activated","token":{"payload":"e30=","signature":"AAAA"}}""", LicenseActivationStatus.ServerError)]
    [InlineData("""{"status":"activated"}""", LicenseActivationStatus.ServerError)]
    [InlineData("""<html>""", LicenseActivationStatus.ServerError)]
    public async Task ATypedKeyThatIsNotActivatedByAVerifiedTokenIsNeitherStoredNorRun(string answer, LicenseActivationStatus expected)
    {
        // KeyAnswer replaces the body the key endpoint returns. The rows are a refusal, an
        // activation whose token fails verification, an activation without a token, and a body
        // that is not JSON.
        using var server = new RefusingServer { KeyAnswer = answer };
        var store = NewStore();
        using var runner = Runner(server.Address, store);

        // The key is passed with spaces around it.
        var result = await runner.ActivateAsync(" ABCD-1234 ");

        Assert.Equal(expected, result.Status);
        // After a failed activation the store still holds no key.
        Assert.Null(store.Key);
        Assert.False(LicenseGate.IsOpen);
        // Exactly one request reaches the server for the whole activation.
        Assert.Equal(1, server.Requests);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WithNoServerAHandWrittenStoreLeavesTheGateClosed(bool tokenSignedByAnotherKey)
    {
        // A free port with nothing listening, so every connection attempt fails.
        var nowhere = new Uri($"http://127.0.0.1:{FreePort()}/");
        string path = Path.Combine(TestAppData.Root, Guid.NewGuid().ToString("N"), "license.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The stored token is either JSON null or a token signed by a newly created TestSigning
        // key.
        string token = tokenSignedByAnotherKey ? OtherKeysToken() : "null";
        // In the `$$` raw string, single braces are literal JSON and doubled braces interpolate.
        // lastVerifiedUtc is the current time, so the file claims a fresh verification.
        File.WriteAllText(path, $$"""{"key":"ABCD-1234","token":{{token}},"lastVerifiedUtc":"{{DateTime.UtcNow:O}}"}""");
        using var runner = Runner(nowhere, new LicenseStore(path));

        // A direct key check against the dead address must return NetworkError with a non-empty
        // detail.
        var noAnswer = await new LicenseClient(nowhere).CheckKeyAsync("ABCD-1234", Device);
        var decision = await runner.StartAsync();

        Assert.Equal(LicenseActivationStatus.NetworkError, noAnswer.Status);
        Assert.False(string.IsNullOrEmpty(noAnswer.Detail));
        Assert.False(decision.Allowed);
        // With the server unreachable, neither a null token nor the foreign-signed one opens the
        // gate, and the reason given is ServerUnreachable.
        Assert.Equal(LicenseStopReason.ServerUnreachable, decision.Reason);
        Assert.False(LicenseGate.IsOpen);
    }

    [Fact]
    public async Task ARefusalWhileRunningClosesTheGateAndTellsTheReason()
    {
        // With 23 hours left the server answers `"expired": false`.
        using var server = new RefusingServer { TrialHoursLeft = 23 };
        using var runner = Runner(server.Address, NewStore());
        var stops = new List<LicenseDecision>();
        // Collects each decision the runner reports when it stops processing.
        runner.ProcessingStopped += stops.Add;

        // The server answers the trial as running: the gate opens.
        Assert.True((await runner.StartAsync()).Allowed);
        Assert.True(LicenseGate.IsOpen);

        // TrialHoursLeft is read on each request, so the next check sees the trial as ended.
        server.TrialHoursLeft = -1;
        await runner.StartAsync();

        Assert.False(LicenseGate.IsOpen);
        // Exactly one stop event must arrive, from the second start only.
        Assert.Equal(LicenseStopReason.TrialEnded, Assert.Single(stops).Reason);
    }

    private static LicenseRunner Runner(Uri server, LicenseStore store) => new(new LicenseClient(server), store, Device);

    /// <summary>
    /// Each call points at a new folder under TestAppData.Root, so no store sees another test's
    /// file.
    /// </summary>
    private static LicenseStore NewStore() => new(Path.Combine(TestAppData.Root, Guid.NewGuid().ToString("N"), "license.json"));

    /// <summary>A token for this key and device, signed by a key of the test's own.</summary>
    private static string OtherKeysToken()
    {
        var now = DateTimeOffset.UtcNow;
        // The payload carries the fields for key ABCD-1234 and Device, issued now and expiring in
        // a day.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            product = LicenseTokenVerifier.Product, keyHash = LicenseTokenVerifier.KeyHash("ABCD-1234"), deviceFingerprint = Device,
            status = "activated", issuedAt = now, expiresAt = now.AddDays(1), nonce = "n",
        });
        // Payload bytes and signature are written as base64 strings inside the token object that
        // goes into the store file.
        return $$"""{"payload":"{{Convert.ToBase64String(payload)}}","signature":"{{Convert.ToBase64String(new TestSigning().Sign(payload))}}"}""";
    }

    private static int FreePort()
    {
        // Binding to port 0 makes the OS choose an unused port; the listener is stopped at once
        // and only the number is returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Answers like the stand-in: a key check gets <see cref="KeyAnswer"/> (invalid_key unless
    /// changed; null answers 503), a trial check a trial with <see cref="TrialHoursLeft"/> (ended
    /// unless changed). Counts the requests.
    /// </summary>
    private sealed class RefusingServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// The serving loop increments this with Interlocked, and the test thread reads it through
        /// Requests.
        /// </summary>
        private int _requests;

        public RefusingServer()
        {
            Address = new Uri($"http://127.0.0.1:{FreePort()}/");
            // HttpListener prefixes must end with a slash, which Address does.
            _listener.Prefixes.Add(Address.ToString());
            _listener.Start();
            // The serving loop is started and not awaited; it ends once Dispose closes the
            // listener.
            _ = ServeAsync();
        }

        public Uri Address { get; }
        public string? KeyAnswer { get; set; } = """{"status":"invalid_key"}""";
        public int TrialHoursLeft { get; set; } = -1;
        public int Requests => _requests;

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // Closing the listener makes GetContextAsync throw, which ends the loop.
                    return;
                }
                Interlocked.Increment(ref _requests);
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // Read once, so one answer uses a single value even if the test changes the
                // property meanwhile.
                int left = TrialHoursLeft;
                // The trial path gets an answer built from TrialHoursLeft, and every other path
                // gets KeyAnswer. With 23 hours left, the trial started 1 hour ago and ends in 23,
                // so expired is false. With -1, it started 25 hours ago and ended an hour ago, so
                // expired is true; 0 also counts as expired.
                string? answer = context.Request.Url!.AbsolutePath == "/" + LicenseClient.TrialCheckPath
                    ? $$"""{"startedAt":"{{now.AddHours(left - 24):O}}","expiresAt":"{{now.AddHours(left):O}}","expired":{{(left > 0 ? "false" : "true")}},"serverNow":"{{now:O}}"}"""
                    : KeyAnswer;
                // A null KeyAnswer gives status 503 with an empty body.
                context.Response.StatusCode = answer is null ? 503 : 200;
                if (answer is not null)
                {
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer));
                }
                context.Response.Close();
            }
        }
    }
}

public class LicenseStoreTests
{
    [Fact]
    public void TheStoreKeepsTheKeyTokenAndHighestTimeAcrossInstances()
    {
        string path = Path.Combine(TestAppData.Root, Guid.NewGuid().ToString("N"), "license.json");
        var verified = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        var store = new LicenseStore(path) { Key = "ABCD-1234", Token = new LicenseToken("cGF5bG9hZA==", "c2ln") };
        // The later time is recorded first, and the store keeps the highest, so the earlier second
        // call must not lower it.
        store.RecordSeen(verified.AddHours(2));
        store.RecordSeen(verified.AddHours(1));
        store.Save();

        var reopened = new LicenseStore(path);

        Assert.Equal("ABCD-1234", reopened.Key);
        Assert.Equal(store.Token, reopened.Token);
        Assert.Equal(verified.AddHours(2), reopened.HighestSeenUtc);
        // The reloaded time must come back with DateTimeKind.Utc.
        Assert.Equal(DateTimeKind.Utc, reopened.HighestSeenUtc!.Value.Kind);
    }
}
