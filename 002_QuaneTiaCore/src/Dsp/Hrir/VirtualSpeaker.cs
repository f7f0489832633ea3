namespace QuaneTia.Core.Dsp.Hrir;

/// <summary>
/// One speaker of a channel layout. Azimuth in degrees, negative to the left, positive to the
/// right; null marks the LFE, which has no position. Elevation in degrees, positive upwards.
/// </summary>
public sealed record VirtualSpeaker(string Name, float? AzimuthDeg, float ElevationDeg = 0f);
