namespace QuaneTia.Core.Devices;

/// <summary>How the automatic VB-Cable install ended.</summary>
public enum VBCableInstallStatus
{
    LaunchedInstaller,
    DownloadFailed,
    ExtractFailed,
    InstallerNotFound,
    ElevationDeclined,
    LaunchFailed
}

/// <summary>The install's outcome; <paramref name="Detail"/> holds the exception message, if any.</summary>
public sealed record VBCableInstallResult(VBCableInstallStatus Status, string? Detail);
