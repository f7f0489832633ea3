using NAudio.CoreAudioApi;

namespace QuaneTia.Core.Devices;

/// <summary>
/// The playback endpoints Windows offers: the list the output picker shows, the default output it
/// follows and the cable input the game is routed to. Empty or null where Core Audio is missing.
/// </summary>
public static class AudioDeviceCatalog
{
    /// <summary>Every active playback endpoint, virtual cables included (the window tells them
    /// apart with VirtualCable.IsCable).</summary>
    public static IReadOnlyList<MMDevice> GetRenderDevices()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        try
        {
            // The endpoints keep their own COM references, so they outlive the enumerator.
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>The id of Windows' default playback endpoint (the multimedia role, the one games and
    /// players use), or null when there is none.</summary>
    public static string? DefaultRenderDeviceId()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The cable's input endpoint the game's audio is routed to ("Priravio Studio" once set
    /// up), or null when no virtual cable is installed.</summary>
    public static MMDevice? GetVirtualCableInputDevice()
        => VirtualCable.InputEndpoint(GetRenderDevices().Where(VirtualCable.IsCable).ToList());
}
