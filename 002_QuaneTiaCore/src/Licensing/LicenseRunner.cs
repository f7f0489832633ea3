namespace QuaneTia.Core.Licensing;

/// <summary>
/// Runs the licence for the program: starts it from the stored key (or from the trial when none
/// is stored), takes a key the user typed, and polls <see cref="LicenseMonitor.RunAsync"/> every
/// <see cref="PollInterval"/>. After every step <see cref="LicenseGate.IsOpen"/> equals "the monitor
/// runs and allows".
///
/// <see cref="StartAsync"/> and <see cref="ActivateAsync"/> hand their outcome back to the caller
/// (for the trial and key windows). <see cref="ProcessingStopped"/> tells of a decision that closed
/// an open gate (for the end-of-licence notice), and <see cref="LicenseInfoChanged"/> of any change
/// in what the licence reports. Both may be raised on a timer thread.
/// </summary>
public sealed class LicenseRunner : IDisposable
{
    /// <summary>
    /// How long a plain or dated key runs on without the server, counted from the issue time the
    /// server signed into the stored token, when that token verifies for this key and this device
    /// (see <see cref="OfflineGracePolicy"/>); without such a token there is no grace.
    /// </summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    /// <summary>
    /// How often the timer polls the monitor; the monitor itself decides when the server is asked.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    private readonly LicenseClient _client;
    private readonly LicenseStore _store;
    private readonly string _deviceFingerprint;
    private readonly LicenseMonitor _monitor;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly Timer _timer;
    private bool _open;

    /// <summary>The server from the setting, the store under %APPDATA%\QuaneTia, this device.</summary>
    public LicenseRunner() : this(new LicenseClient(), new LicenseStore(), DeviceFingerprint.Current)
    {
    }

    internal LicenseRunner(LicenseClient client, LicenseStore store, string deviceFingerprint)
    {
        _client = client;
        _store = store;
        _deviceFingerprint = deviceFingerprint;
        // No time is given to the check, so an expired token still carries its signed issue time.
        _monitor = new LicenseMonitor(offlineGrace: now => VerifyStoredToken(nowUtc: null) is { IsValid: true } signed
            && OfflineGracePolicy.Allows(signed.IssuedAtUtc, _store.HighestSeenUtc, now, OfflineGrace));
        _timer = new Timer(_ => _ = PollAsync(), null, PollInterval, PollInterval);
    }

    /// <summary>The licence kind, its running state or its end date changed.</summary>
    public event Action? LicenseInfoChanged;

    /// <summary>
    /// A decision closed the open gate: processing must stop. The decision carries the reason
    /// (for the LicenseEnded* and LicenseError* texts) and, when the server answered, its result.
    /// </summary>
    public event Action<LicenseDecision>? ProcessingStopped;

    /// <summary>A key was activated on this device before; <see cref="StartAsync"/> starts from it.</summary>
    public bool HasStoredKey => !string.IsNullOrWhiteSpace(_store.Key);

    /// <summary>The kind the monitor runs, or last ran, on.</summary>
    public LicenseKind Kind => _monitor.Kind;

    /// <summary>A subscription is running.</summary>
    public bool IsSubscription => _monitor.IsRunning && _monitor.IsSubscription;

    /// <summary>While running: the trial's end or the key's own expiry, when there is one.</summary>
    public DateTime? AccessUntilUtc => _monitor.IsRunning ? _monitor.AccessUntilUtc : null;

    /// <summary>
    /// Start the licence: from the stored key, checked with the server at once (when it cannot
    /// be reached, the offline policy decides); without a stored key, from the trial. The decision
    /// says whether it runs: a trial that ended is <see cref="LicenseStopReason.TrialEnded"/>, a
    /// trial that could not be checked <see cref="LicenseStopReason.ServerUnreachable"/>.
    /// </summary>
    public async Task<LicenseDecision> StartAsync()
        => (await SettleAsync(async () =>
        {
            if (HasStoredKey)
            {
                // Verified with no nonce: the stored token proves an earlier activation, not this one.
                _monitor.StartKey(VerifyStoredToken(DateTime.UtcNow), verifiedJustNow: false);
                return await PollMonitorAsync();
            }

            _monitor.Stop();
            TrialStatus trial = await _client.CheckTrialAsync(_deviceFingerprint);
            if (!trial.Reachable)
            {
                return new LicenseDecision(false, LicenseStopReason.ServerUnreachable);
            }
            if (trial.Expired)
            {
                return new LicenseDecision(false, LicenseStopReason.TrialEnded);
            }
            _monitor.StartTrial(trial.ExpiresAtUtc, trial.ServerNowUtc);
            return _monitor.Tick();
        }))!;

    /// <summary>
    /// Activate a key the user typed (the key window refuses a blank one before calling). An
    /// activated key is stored and the licence runs on it; any other answer changes nothing, and
    /// its status and detail are for the key window.
    /// </summary>
    public async Task<LicenseActivationResult> ActivateAsync(string key)
    {
        LicenseActivationResult result = null!;
        await SettleAsync(async () =>
        {
            result = await CheckKeyAsync(key.Trim());
            if (result.Status != LicenseActivationStatus.Activated)
            {
                return null;
            }
            _monitor.StartKey(VerifyStoredToken(DateTime.UtcNow), verifiedJustNow: true);
            return _monitor.Tick();
        });
        return result;
    }

    /// <summary>Stop polling and close the gate.</summary>
    public void Dispose()
    {
        _timer.Dispose();
        _monitor.Stop();
        _open = false;
        LicenseGate.IsOpen = false;
    }

    private async Task PollAsync()
    {
        if (_monitor.IsRunning)
        {
            await SettleAsync(PollMonitorAsync);
        }
    }

    private Task<LicenseDecision?> PollMonitorAsync()
        => _monitor.RunAsync(() => CheckKeyAsync(_store.Key ?? ""), () => _client.CheckTrialAsync(_deviceFingerprint))!;

    /// <summary>
    /// One step at a time: record the time seen, run the step, set the gate from its decision
    /// (null: the step changed nothing), then raise the events outside the lock.
    /// </summary>
    private async Task<LicenseDecision?> SettleAsync(Func<Task<LicenseDecision?>> step)
    {
        LicenseDecision? decision;
        bool wasOpen;
        var before = Info();
        await _lock.WaitAsync();
        try
        {
            wasOpen = _open;
            _store.RecordSeen(DateTime.UtcNow);
            _store.Save();
            decision = await step();
            _open = _monitor.IsRunning && (decision?.Allowed ?? _open);
            LicenseGate.IsOpen = _open;
        }
        finally
        {
            _lock.Release();
        }

        if (wasOpen && !_open && decision is { Allowed: false })
        {
            ProcessingStopped?.Invoke(decision);
        }
        if (Info() != before)
        {
            LicenseInfoChanged?.Invoke();
        }
        return decision;
    }

    private (bool, LicenseKind, bool, DateTime?) Info() => (_monitor.IsRunning, Kind, IsSubscription, AccessUntilUtc);

    /// <summary>Ask the server about a key; an activation is stored with its token.</summary>
    private async Task<LicenseActivationResult> CheckKeyAsync(string key)
    {
        LicenseActivationResult result = await _client.CheckKeyAsync(key, _deviceFingerprint);
        if (result.Status == LicenseActivationStatus.Activated)
        {
            _store.Key = key;
            _store.Token = result.Token;
            _store.Save();
        }
        return result;
    }

    private LicenseTokenVerification VerifyStoredToken(DateTime? nowUtc)
        => LicenseTokenVerifier.Verify(_store.Token!, LicenseSigningPublicKey.Bytes, _store.Key ?? "",
            _deviceFingerprint, expectedNonce: null, nowUtc);
}
