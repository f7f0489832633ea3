namespace QuaneTia.Core.Licensing;

/// <summary>
/// The license as something that runs *while* the stream does, rather than a box ticked once at
/// launch. Every <see cref="CheckInterval"/> of a running stream it asks the server, and the
/// instant the answer is no — subscription not current, key revoked or expired, used on another
/// device — it reports a stop.
///
/// While the server is merely unreachable it runs on <b>policy</b>: a <b>subscription</b> falls
/// back to the signed access token it was issued with, valid only for that token's lifetime; a
/// <b>trial</b> runs until its own expiry; any other key runs only while the injected offline
/// grace allows it.
///
/// <b>Temporary keys</b> are keys whose activation carried an expiry. What turns them off is the
/// date itself.
/// </summary>
public sealed class LicenseMonitor
{
    /// <summary>How often a running stream asks.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(15);

    /// <summary>A sooner check after a question went unanswered.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(2);

    private readonly Func<DateTime> _utcNow;
    private readonly Func<DateTime, bool> _offlineGrace;
    private readonly Func<long> _monotonicMs;

    /// <summary>
    /// Set by Apply from the token or answer, except a trial, which StartTrial sets directly.
    /// </summary>
    private LicenseKind _kind;

    /// <summary>
    /// How long after the anchor the run may go on — measured against the monotonic clock as well
    /// as UTC, so winding the clock back does not buy more time.
    /// </summary>
    private TimeSpan? _tokenRemaining;

    /// <summary>
    /// Anchor pair, taken together so the UTC and monotonic deltas measure the same span.
    /// </summary>
    private DateTime _anchorUtc;
    private long _anchorMonoMs;

    /// <summary>The UTC hard stop: the trial expiry, or the key's own expiry.</summary>
    private DateTime? _keyExpiresAtUtc;

    private bool _running;

    /// <summary>The clocks and the offline grace policy can be injected for tests.</summary>
    public LicenseMonitor(Func<DateTime>? utcNow = null, Func<DateTime, bool>? offlineGrace = null,
        Func<long>? monotonicMs = null)
    {
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _offlineGrace = offlineGrace ?? (_ => false);
        _monotonicMs = monotonicMs ?? (() => Environment.TickCount64);
    }

    public DateTime NextCheckUtc { get; private set; }
    public bool IsCheckDue => _running && _utcNow() >= NextCheckUtc;
    public LicenseKind Kind => _kind;
    public bool IsRunning => _running;

    /// <summary>True when <see cref="Kind"/> is a subscription.</summary>
    public bool IsSubscription => _kind == LicenseKind.Subscription;

    /// <summary>
    /// When this run stops serving, if known: the trial's expiry or the key's own expiry.
    /// </summary>
    public DateTime? AccessUntilUtc => _keyExpiresAtUtc;

    /// <summary>
    /// Seed a key license: start the running clock from a token that has been verified, and — when
    /// it was verified just now — schedule the next check; otherwise a check is due at once.
    /// </summary>
    public void StartKey(LicenseTokenVerification token, bool verifiedJustNow)
    {
        bool ok = token is not null && token.IsValid;
        bool subscription = ok && token!.IsSubscription;
        // A dated key is the temporary kind; its date is the UTC hard stop.
        DateTime? keyExpiresAtUtc = ok ? token!.KeyExpiresAtUtc : null;
        DateTime? tokenExpiresAtUtc = ok ? (DateTime?)token!.ExpiresAtUtc : null;
        bool tokenKnown = ok;
        // A token read from storage has an issue time that may lie long in the past, so its
        // lifetime is counted from now instead. A check is then due at once and re-dates it.
        DateTime? tokenIssuedAtUtc = verifiedJustNow && ok ? token!.IssuedAtUtc : null;

        Apply(subscription, keyExpiresAtUtc, tokenExpiresAtUtc, tokenKnown, tokenIssuedAtUtc);
        // Without a fresh verification, the next poll checks at once.
        NextCheckUtc = verifiedJustNow ? _utcNow() + CheckInterval : _utcNow();
        _running = true;
    }

    /// <summary>
    /// Seed a trial: the hard stop is the expiry the server reported, measured from the server's
    /// own clock (<paramref name="serverNowUtc"/>) when given. The first check follows
    /// <see cref="CheckInterval"/> after the answer.
    /// </summary>
    public void StartTrial(DateTime expiresAtUtc, DateTime? serverNowUtc = null)
    {
        _kind = LicenseKind.Trial;
        AnchorTrial(expiresAtUtc, serverNowUtc);
        NextCheckUtc = _utcNow() + CheckInterval;
        _running = true;
    }

    public void Stop() => _running = false;

    /// <summary>Check on the next <see cref="IsCheckDue"/> poll rather than waiting out the interval.</summary>
    public void CheckSoon() => NextCheckUtc = _utcNow();

    /// <summary>
    /// Ask the questions that local rules can settle right now. Called both from the timer's own
    /// poll and after every check.
    /// </summary>
    public LicenseDecision Tick()
    {
        LicenseDecision decision = Evaluate();
        if (!decision.Allowed)
        {
            // Refuse leaves _running alone, so this is the one place an Evaluate refusal stops the
            // run.
            _running = false; // The stream stops once; ticking on must not re-report it.
        }
        return decision;
    }

    private LicenseDecision Evaluate()
    {
        if (!_running)
        {
            return LicenseDecision.Ok;
        }

        DateTime now = _utcNow();

        switch (_kind)
        {
            case LicenseKind.Trial:
                // Two limits apply to a trial: the UTC expiry, and the server-measured span
                // counted on both clocks from the anchor. For example, if the server says expiry
                // is two days off but the local clock runs a day behind, the span still ends the
                // run after two days.
                if ((_keyExpiresAtUtc is { } until && now >= until) || _tokenRemaining is { } remaining && Elapsed(now) >= remaining)
                {
                    return Refuse(LicenseStopReason.TrialEnded);
                }
                return LicenseDecision.Ok;

            case LicenseKind.Subscription:
                // Past the hard stop the license does not serve until a check says otherwise.
                if (_keyExpiresAtUtc is { } expires && now >= expires)
                {
                    // ServerUnreachable makes RunAsync check on every poll, so a renewal can lift
                    // this stop.
                    return Refuse(LicenseStopReason.ServerUnreachable);
                }
                // An unreachable server falls back to the signed token, and its lifetime is the limit.
                if (_tokenRemaining is { } tokenLeft && Elapsed(now) >= tokenLeft)
                {
                    return Refuse(LicenseStopReason.ServerUnreachable);
                }
                return LicenseDecision.Ok;

            case LicenseKind.Temporary:
                // Only the date itself decides.
                if (_keyExpiresAtUtc is { } tempExpires && now >= tempExpires)
                {
                    return Refuse(LicenseStopReason.Expired);
                }
                return LicenseDecision.Ok;

            default:
                // With Key or None kind, only a server answer or offline grace can stop the run.
                return LicenseDecision.Ok;
        }
    }

    /// <summary>Apply the server's current answer for a key to the running clock.</summary>
    public LicenseDecision OnKeyResult(LicenseActivationResult result)
    {
        DateTime now = _utcNow();
        switch (result.Status)
        {
            case LicenseActivationStatus.Activated:
                // Every renewal is `Activated`; the answer's expiry and token re-date the key.
                bool renewing = result.IsSubscription;
                Apply(renewing, result.ExpiresAtUtc, result.TokenExpiresAtUtc, tokenKnown: true,
                    tokenIssuedAtUtc: result.TokenIssuedAtUtc);
                NextCheckUtc = now + CheckInterval;
                return new LicenseDecision(Allowed: true, Result: result);

            // The answer to "is this plan still current" was no.
            case LicenseActivationStatus.SubscriptionEnded:
                return Stopped(LicenseStopReason.SubscriptionEnded, result);
            case LicenseActivationStatus.PaymentFailed:
                return Stopped(LicenseStopReason.PaymentFailed, result);

            // An expired subscription has ended; any other key has expired.
            case LicenseActivationStatus.Expired:
                // The kind is the one held before this answer, so a subscription that expires
                // reports SubscriptionEnded.
                return Stopped(_kind == LicenseKind.Subscription ? LicenseStopReason.SubscriptionEnded : LicenseStopReason.Expired, result);
            case LicenseActivationStatus.Revoked:
                return Stopped(LicenseStopReason.Revoked, result);
            case LicenseActivationStatus.InvalidKey:
                return Stopped(LicenseStopReason.InvalidKey, result);

            // Not a temporary outage: the key is bound to another device. Stopped rather than
            // retried, which would fail identically.
            case LicenseActivationStatus.UsedOnAnotherDevice:
                return Stopped(LicenseStopReason.UsedOnAnotherDevice, result);

            default:
                // No answer. Retry soon, then run on policy: a subscription on its token, a trial
                // on its own hard stop, any other key only while the offline grace allows.
                NextCheckUtc = now + RetryInterval;
                // Tick refuses first when a local limit has already passed, so offline grace is
                // never asked to cover an expired key.
                LicenseDecision decision = Tick();
                if (!decision.Allowed)
                {
                    return decision;
                }

                if (_kind == LicenseKind.Subscription)
                {
                    return LicenseDecision.Ok;
                }

                if (_kind == LicenseKind.Trial)
                {
                    return LicenseDecision.Ok; // Trial has its own hard stop (UTC expiry / session anchor).
                }

                // Grace is asked on each unanswered check for a plain or dated key, so the policy
                // can end the run at any later failure.
                if (!_offlineGrace(now))
                {
                    // A stop here records no result, because there was no answer.
                    return Stopped(LicenseStopReason.ServerUnreachable);
                }
                return LicenseDecision.Ok;
        }
    }

    /// <summary>
    /// Apply a trial check. A reached answer re-anchors the hard stop on the server's own clock;
    /// an unreachable server leaves the trial running until its last known expiry.
    /// </summary>
    public LicenseDecision OnTrialResult(TrialStatus status)
    {
        DateTime now = _utcNow();
        if (!status.Reachable)
        {
            NextCheckUtc = now + RetryInterval;
            // A stop found here also clears _running through Tick.
            return Tick(); // The anchored expiry alone decides, now and at the next anchored poll.
        }

        if (status.Expired)
        {
            // Stopped clears _running itself, so the stop is reported only once.
            return Stopped(LicenseStopReason.TrialEnded);
        }

        // This replaces both the expiry and the remaining span with the server's current view.
        AnchorTrial(status.ExpiresAtUtc, status.ServerNowUtc);
        NextCheckUtc = now + CheckInterval;
        return Tick();
    }

    /// <summary>
    /// The timer's whole body: ask the server when a check is due (or when the server could not be
    /// heard), apply the answer, and hand back the decision the UI should act on. The two
    /// question-askers are injected so the monitor never learns what an endpoint looks like, and
    /// each runs at most once per call.
    /// </summary>
    public async Task<LicenseDecision> RunAsync(Func<Task<LicenseActivationResult>> keyCheck, Func<Task<TrialStatus>> trialCheck)
    {
        LicenseDecision current = Evaluate();
        // An offline refusal forces a check even before the interval is up, so a server that comes
        // back can revive a subscription whose token ran out.
        bool due = IsCheckDue || current.Reason == LicenseStopReason.ServerUnreachable;
        // A stopped monitor never calls the server; Tick then answers Ok, because Evaluate is Ok
        // when not running.
        if (!due || !_running)
        {
            return Tick();
        }

        if (_kind == LicenseKind.Trial)
        {
            return OnTrialResult(await trialCheck());
        }

        return OnKeyResult(await keyCheck());
    }

    private void Apply(bool subscription, DateTime? keyExpiresAtUtc, DateTime? tokenExpiresAtUtc, bool tokenKnown,
        DateTime? tokenIssuedAtUtc = null)
    {
        _keyExpiresAtUtc = keyExpiresAtUtc;
        _anchorUtc = _utcNow();
        _anchorMonoMs = _monotonicMs();
        // The offline limit is the token's own lifetime, counted from the anchor.
        _tokenRemaining = tokenExpiresAtUtc is { } expiresAt ? expiresAt - (tokenIssuedAtUtc ?? _anchorUtc) : null;
        _kind = subscription ? LicenseKind.Subscription
            : keyExpiresAtUtc is not null ? LicenseKind.Temporary // A dated key, temporary by construction.
            : tokenKnown ? LicenseKind.Key
            : LicenseKind.None;
    }

    private TimeSpan Elapsed(DateTime now)
    {
        // The larger of the UTC delta and the monotonic delta, so winding the clock back does not
        // buy more time.
        TimeSpan utc = now - _anchorUtc;
        // Environment.TickCount64 restarts with the machine, so a reboot resets this delta, and
        // the UTC delta is then the only one that counts.
        TimeSpan mono = TimeSpan.FromMilliseconds(_monotonicMs() - _anchorMonoMs);
        return TimeSpan.FromTicks(Math.Max(utc.Ticks, mono.Ticks));
    }

    private void AnchorTrial(DateTime expiresAtUtc, DateTime? serverNowUtc)
    {
        _keyExpiresAtUtc = expiresAtUtc;
        _anchorUtc = _utcNow();
        _anchorMonoMs = _monotonicMs();
        _tokenRemaining = expiresAtUtc - (serverNowUtc ?? _anchorUtc);
    }

    private static LicenseDecision Refuse(LicenseStopReason reason) => new(false, reason);

    private LicenseDecision Stopped(LicenseStopReason reason, LicenseActivationResult? result = null)
    {
        _running = false;
        return new LicenseDecision(false, reason, result);
    }
}
