namespace QuaneTia.Core.Updates;

/// <summary>What an update check found: a newer signed version, nothing newer, or a failure.</summary>
public enum UpdateCheckStatus
{
    UpToDate,
    UpdateAvailable,
    Error
}

/// <summary>
/// The outcome of <see cref="UpdateClient.CheckForUpdateAsync"/>. <see cref="Manifest"/> is set only
/// when an update is available; <see cref="Detail"/> says why the check failed on Error.
/// </summary>
public sealed record UpdateCheckResult(UpdateCheckStatus Status, UpdateManifest? Manifest = null, string? Detail = null);
