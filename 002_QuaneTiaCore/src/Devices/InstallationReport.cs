namespace QuaneTia.Core.Devices;

/// <summary>One thing the Install tab asks the user to fix (each has its InstallIssue* text).</summary>
public enum InstallationIssue
{
    /// <summary>No VB-Audio virtual cable endpoint: nothing can be routed.</summary>
    VirtualCableMissing,

    /// <summary>The cable has no "CABLE In 16ch" input (older driver): stereo only, no 3D sound.</summary>
    VirtualCableOutput16Missing,

    /// <summary>The 16-channel cable input is not at 16 channels, 24 bits, 48 kHz.</summary>
    VirtualCableFormat,

    /// <summary>Windows spatial sound is on for the cable input the game plays into.</summary>
    SpatialAudioCable,

    /// <summary>Windows spatial sound is on for the chosen headphones.</summary>
    SpatialAudioOutputUnavailable,

    /// <summary>The chosen headphones' audio enhancements are on.</summary>
    OsEnhancementsOn,

    /// <summary>The cable became Windows' default playback device: other apps lost their sound.</summary>
    VirtualCableDefaultOutput,
}

/// <summary>The outcome of InstallationChecker.Check, issues in the order the tab numbers them.</summary>
/// <param name="CableFormat">The cable input's current format ("2 ch, 16 bit, 44100 Hz"), or null
/// when there is no 16-channel input or its format cannot be read.</param>
public sealed record InstallationReport(IReadOnlyList<InstallationIssue> Issues, string? CableFormat)
{
    /// <summary>True when nothing needs fixing.</summary>
    public bool Ok => Issues.Count == 0;
}
