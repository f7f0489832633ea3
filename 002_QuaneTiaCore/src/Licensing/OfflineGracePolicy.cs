namespace QuaneTia.Core.Licensing;

/// <summary>
/// How long a license that passed an online check may keep working without any
/// further network check. The grace is measured from the last successful re-verify (the
/// issue time the server signed into its token), never from the activation date, and is a
/// FIXED window — it never extends.
/// </summary>
/// <remarks>
/// A clock-rolled license is rejected FAIL-CLOSED: a last-verify timestamp too far
/// in the future, or a wall clock that has moved backwards past
/// <see cref="ClockTolerance"/> relative to the highest timestamp seen, is refused.
/// </remarks>
public static class OfflineGracePolicy
{
    /// <summary>
    /// Slack allowed between a "future" timestamp and "now" before it counts as a
    /// clock roll. Absorbs clock skew between the user's machine and the server
    /// without opening a meaningful tampering window.
    /// </summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// True when the license is still inside its offline grace window,
    /// measured from the last successful re-verify.
    /// </summary>
    public static bool Allows(
        DateTime? lastVerifiedUtc,
        DateTime? highestSeenUtc,
        DateTime nowUtc,
        TimeSpan grace)
    {
        // A license that was never verified online gets no offline grace at all.
        if (lastVerifiedUtc is not { } last)
            return false;

        // A last-verify "in the future" beyond tolerance is a clock roll: fail closed.
        if (last > nowUtc + ClockTolerance)
            return false;

        // Backwards-roll guard: the wall clock moved backwards past tolerance relative
        // to the last timestamp we ever saw — fail closed.
        if (highestSeenUtc is { } high && nowUtc < high - ClockTolerance)
            return false;

        // Strict less-than, so a check exactly one grace period old is already refused. Example:
        // grace of 7 days, last verify at day 0, now at day 7 means refused, now at day 6.9 is
        // allowed. A zero or negative grace refuses every call.
        return nowUtc - last < grace;
    }
}
