using NAudio.Wave;
using QuaneTia.Core.Dsp;

namespace QuaneTia.Core;

/// <summary>
/// The ATK engine's footstep solver and ducker: its settings, its readouts and its stages, built
/// into every chain at the end of the base engine (before the graphic EQ) and run while
/// <see cref="UseShapeJudge"/> is on. In order: the rear cleaner (7.1 and wider: correlated-noise
/// rejection on the rear pair, rear self-suppress from the own-sound trace), the per-band noise
/// reducer, then the solver (the footstep bus fed by a solo footstep boost, the gun duck and the
/// rest attenuation). The rest leveler mixes the footstep bus after everything.
/// </summary>
public sealed partial class AudioProcessingPipeline
{
    // ---- settings ------------------------------------------------------------------------------

    /// <summary>Gain of the footstep bus (<see cref="FootstepBypassBus.GainDb"/>), dB: 0 adds a sure footstep's bands once more.</summary>
    public float AtkFootstepBoostDb { get; set { field = value; Push(); } }

    /// <summary>Gain of the rest at a full gun score, dB (sent negative; 0 is off).</summary>
    public float AtkGunDuckDb { get; set { field = value; Push(); } }

    /// <summary>Anti-saturation threshold: footsteps at or above it are not boosted (the solo tap's loud ceiling), dBFS.</summary>
    public float AtkRejectThreshDb { get; set { field = value; Push(); } } = -12f;

    /// <summary>Opening threshold: the level a footstep band must reach to open the bus (the solo tap's gate), dBFS.</summary>
    public float AtkGateThreshDb { get; set { field = value; Push(); } } = -60f;

    /// <summary>The per-band noise reducer: a band staying under this is lowered, dBFS.</summary>
    public float AtkExpThreshDb { get; set { field = value; Push(); } } = -60f;

    /// <summary>The per-band noise reducer's ratio; 1 is off.</summary>
    public float AtkExpRatio { get; set { field = value; Push(); } } = 1f;

    /// <summary>Correlated-noise rejection on the rear pair, 0..1 (wind, rear ambience).</summary>
    public float AtkCmrAmount { get; set { field = value; Push(); } }

    /// <summary>How much the surround channels are lowered while the own sound is open, 0..1.</summary>
    public float AtkSelfSuppressAmount { get; set { field = value; Push(); } }

    /// <summary>Gain of the rest while the footstep bus is fully open, dB (sent negative; 0 is off).</summary>
    public float AtkRestAttenuationDb { get; set { field = value; Push(); } }

    /// <summary>Extra transient boost of a sure footstep on the bus (the solo tap's shape make-up), dB.</summary>
    public float AtkFocusBoostDb { get; set { field = value; Push(); } }

    // ---- readouts: the solver at the end of the last block -------------------------------------

    /// <summary>Envelope of the footstep bus on the front channels, linear.</summary>
    public float AtkLastBoostEnv => _chain?.AtkSolver.LastBoostEnv ?? 0f;

    /// <summary>Envelope of the footstep bus on the surround channels, linear.</summary>
    public float AtkLastSurrBoostEnv => _chain?.AtkSolver.LastSurroundBoostEnv ?? 0f;

    /// <summary>Peak of the solver's input, dBFS.</summary>
    public float AtkLastPeakDb => _chain?.AtkSolver.LastPeakDb ?? -120f;

    /// <summary>The gun duck's gain on the rest, linear (1 = none).</summary>
    public float AtkLastDuckGain => _chain?.AtkSolver.LastDuckGain ?? 1f;

    /// <summary>How open the footstep bus is, 0..1.</summary>
    public float AtkLastBusOpen => _chain?.AtkSolver.LastBusOpen ?? 0f;

    /// <summary>The rest attenuation's gain on the rest, linear (1 = none).</summary>
    public float AtkLastRestFocus => _chain?.AtkSolver.LastRestFocus ?? 1f;

    /// <summary>The shared shape analyzer of the chain built last, for tests that lock its scores.</summary>
    internal EventShapeAnalyzer? ChainShapeAnalyzer => _chain?.Analyzer;

    // ---- wiring --------------------------------------------------------------------------------

    /// <summary>Builds the solver's stages on <paramref name="p"/>, with the chain's footstep bus, and returns the last.</summary>
    private static ISampleProvider BuildAtk(Chain c, ISampleProvider p)
    {
        if (c.Channels is 8 or 12 or 16) p = c.AtkRear = new RearNoiseRejector(p) { OwnTrace = c.Remover.Trace };
        p = c.AtkExpander = new BandExpander(p);
        c.Bypass = new FootstepBypassBus(c.Channels, p.WaveFormat.SampleRate);
        return c.AtkSolver = new AtkFootstepSolver(p, c.Bypass, c.Analyzer);
    }

    private void ApplyAtk(Chain c)
    {
        c.AtkRear?.Enabled = UseShapeJudge;
        c.AtkRear?.CorrelatedAmount = AtkCmrAmount;
        c.AtkRear?.SelfSuppressAmount = AtkSelfSuppressAmount;

        c.AtkExpander.Enabled = UseShapeJudge;
        c.AtkExpander.ThresholdDb = AtkExpThreshDb;
        c.AtkExpander.Ratio = AtkExpRatio;

        c.AtkSolver.Enabled = UseShapeJudge;
        c.AtkSolver.GunDuckDb = AtkGunDuckDb;
        c.AtkSolver.RestAttenuationDb = AtkRestAttenuationDb;
        c.AtkSolver.Tap.GateThresholdDb = AtkGateThreshDb;
        c.AtkSolver.Tap.LoudCeilingDb = AtkRejectThreshDb;
        c.AtkSolver.Tap.ShapeActuatorMakeupDb = AtkFocusBoostDb;
        c.Bypass.GainDb = AtkFootstepBoostDb;
    }

    private sealed partial class Chain
    {
        public RearNoiseRejector? AtkRear;
        public BandExpander AtkExpander = null!;
        public AtkFootstepSolver AtkSolver = null!;
    }
}
