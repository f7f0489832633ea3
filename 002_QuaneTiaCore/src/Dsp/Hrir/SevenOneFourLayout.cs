namespace QuaneTia.Core.Dsp.Hrir;

/// <summary>
/// Shared station map for 12- or 16-channel in/out buffers: the 7.1 plane plus (for 12ch)
/// four height speakers at +45 deg elevation at azimuths +/-45/+/-135, and for 16ch two more
/// pairs at -30 deg elevation at azimuths +/-30/+/-120.
/// </summary>
public static class SevenOneFourLayout
{
    /// <summary>
    /// The first eight entries place SL/SR before BL/BR, which differs from the 8-channel map.
    /// Channel index 4 is therefore a side speaker here but a back speaker in the 7.1 map.
    /// </summary>
    public static readonly IReadOnlyList<VirtualSpeaker> Speakers = new[]
    {
        new VirtualSpeaker("FL", -30f),
        new VirtualSpeaker("FR", 30f),
        new VirtualSpeaker("FC", 0f),
        new VirtualSpeaker("LFE", null),
        new VirtualSpeaker("SL", -90f),
        new VirtualSpeaker("SR", 90f),
        new VirtualSpeaker("BL", -150f),
        new VirtualSpeaker("BR", 150f),
        new VirtualSpeaker("TFL", -45f, 45f),
        new VirtualSpeaker("TFR", 45f, 45f),
        new VirtualSpeaker("TBL", -135f, 45f),
        new VirtualSpeaker("TBR", 135f, 45f)
    };

    /// <summary>
    /// This is built in the static constructor from Speakers, so its first twelve entries always
    /// match the 12-channel list.
    /// </summary>
    public static readonly IReadOnlyList<VirtualSpeaker> Speakers16;

    // Generic width lookup for every supported station count; null for unsupported widths.
    public static IReadOnlyList<VirtualSpeaker>? ForChannels(int channels) => channels switch
    {
        8 => SevenOneLayout.Speakers,
        12 => Speakers,
        16 => Speakers16,
        _ => null
    };

    /// <summary>
    /// The static constructor runs after the Speakers field initializer, so Speakers is already
    /// populated when it is copied. The four lower speakers are appended as indices 12 to 15.
    /// </summary>
    static SevenOneFourLayout()
    {
        var sixteen = Speakers.ToList();
        sixteen.Add(new VirtualSpeaker("LFL", -30f, -30f));
        sixteen.Add(new VirtualSpeaker("LFR", 30f, -30f));
        sixteen.Add(new VirtualSpeaker("LBL", -120f, -30f));
        sixteen.Add(new VirtualSpeaker("LBR", 120f, -30f));
        Speakers16 = sixteen;
    }
}
