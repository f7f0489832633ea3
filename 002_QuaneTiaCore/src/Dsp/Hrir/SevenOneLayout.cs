namespace QuaneTia.Core.Dsp.Hrir;

/// <summary>
/// Shared station map for 8-channel in/out buffers, matching ffmpeg's AV_CHANNEL_LAYOUT_7POINT1
/// mask order (FL FR FC LFE BL BR SL SR).
/// </summary>
public static class SevenOneLayout
{
    /// <summary>
    /// The index order is the interleaved channel order, so reordering these entries remaps the
    /// buffers. A null azimuth marks LFE as having no position.
    /// </summary>
    public static readonly IReadOnlyList<VirtualSpeaker> Speakers = new[]
    {
        new VirtualSpeaker("FL", -30f),
        new VirtualSpeaker("FR", 30f),
        new VirtualSpeaker("FC", 0f),
        new VirtualSpeaker("LFE", null),
        new VirtualSpeaker("BL", -150f),
        new VirtualSpeaker("BR", 150f),
        new VirtualSpeaker("SL", -90f),
        new VirtualSpeaker("SR", 90f)
    };
}
