using NAudio.CoreAudioApi;

namespace QuaneTia.Core.Devices;

/// <summary>
/// Sets the cable's 16-channel input to 16 channels, 24 bits, 48 kHz, the format the engine
/// captures 7.1 (and beyond) from, as the Advanced tab of the Sound control panel would.
/// </summary>
public static class CableFormatFixer
{
    /// <summary>All 16 speaker positions from front-left to top-back-left.</summary>
    private const int SixteenChannelMask = 0xFFFF;

    /// <summary>
    /// True when the input now runs at the target format, read back from Windows after the change.
    /// False without a 16-channel input or when the driver refuses every layout tried.
    /// </summary>
    public static bool TryFix()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            List<MMDevice> cables = AudioDeviceCatalog.GetRenderDevices().Where(VirtualCable.IsCable).ToList();
            MMDevice? cable = VirtualCable.SixteenChannelEndpoint(cables);
            if (cable is null)
            {
                return false;
            }

            string id = cable.ID;
            EndpointFormat? current = CoreAudioInterop.ReadDeviceFormat(cable);
            if (current is { IsCableTarget: true })
            {
                return true;
            }

            // The driver's own 16-channel mask first when it already had one; 24 bits packed, then
            // 24 valid bits in a 32-bit container, since drivers offer one or the other.
            int[] masks = current is { Channels: 16, ChannelMask: not 0 } known
                ? [known.ChannelMask, SixteenChannelMask]
                : [SixteenChannelMask];

            foreach (int mask in masks.Distinct())
            {
                foreach (int container in new[] { 24, 32 })
                {
                    if (CoreAudioInterop.SetDeviceFormat(id, 16, 48000, container, 24, mask) && ReadBack(id) is { IsCableTarget: true })
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The format as Windows now holds it, through a fresh endpoint object.</summary>
    private static EndpointFormat? ReadBack(string id)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        using var enumerator = new MMDeviceEnumerator();
        return CoreAudioInterop.ReadDeviceFormat(enumerator.GetDevice(id));
    }
}
