namespace QuaneTia.Core.Presets;

/// <summary>
/// A named sound profile: the graphic EQ gains (keyed by band centre, as in
/// GraphicEqBands.Defaults) and the slider values the window saves with it. A new profile is
/// neutral: flat EQ, effects off, front-gun compression off (ratio 1), output at 100 %.
/// </summary>
public sealed class AudioProfile
{
    public string Name { get; set; } = string.Empty;

    public Dictionary<float, double> BandGainsDb { get; set; } = new();

    public bool TransientBoostEnabled { get; set; }
    public float TransientBoostAmountDb { get; set; }
    public bool MultibandShaperEnabled { get; set; }
    public float MultibandShaperBoostDb { get; set; }
    public bool StereoWidthEnabled { get; set; }
    public float StereoWidthPercent { get; set; }
    public float ExplosionTamerAmount { get; set; }
    public float GunfireTamerAmount { get; set; }
    public float UiSfxTamerAmount { get; set; }

    /// <summary>How much the player's own sounds duck the front centre, 0 to 100.</summary>
    public float FcSelfDuckPercent { get; set; }

    /// <summary>Compression ratio of the front pair while the player's own shots sound; 1 is off.</summary>
    public float OwnFrontGunCompressionRatio { get; set; } = 1f;

    public float OutputBoostPercent { get; set; } = 100f;
}
