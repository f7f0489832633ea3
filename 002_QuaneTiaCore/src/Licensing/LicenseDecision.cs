namespace QuaneTia.Core.Licensing;

/// <summary>
/// What the app should do right now, given the license state. The UI acts on this; the monitor has
/// already stopped running if it said no.
/// </summary>
public sealed record LicenseDecision(bool Allowed, LicenseStopReason Reason = LicenseStopReason.None,
    LicenseActivationResult? Result = null)
{
    /// <summary>
    /// Shared by every caller, which is sound only because a positional record's properties are
    /// init-only and cannot be changed after construction.
    /// </summary>
    public static readonly LicenseDecision Ok = new(true);
}
