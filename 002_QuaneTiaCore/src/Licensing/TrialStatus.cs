namespace QuaneTia.Core.Licensing;

/// <summary>
/// The server's decision for a trial. <see cref="Reachable"/> distinguishes
/// "the server answered" from an unreachable server. <see cref="ServerNowUtc"/>
/// is the server's current time, when it sent one.
/// </summary>
public sealed record TrialStatus(
    bool Reachable,
    DateTime StartedAtUtc,
    DateTime ExpiresAtUtc,
    bool Expired,
    DateTime? ServerNowUtc = null);
