using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// The ATK engine's footstep solver and ducker. Per block it:
/// <list type="bullet">
/// <item>runs a solo <see cref="FootstepBoostTap"/> (judged by the shared shape analyzer) over a
/// copy of the block and writes what it emits, the footstep bands of what the analyzer takes for a
/// footstep, into the <see cref="FootstepBypassBus"/>; the rest leveler mixes that bus after
/// everything at the bus's <see cref="FootstepBypassBus.GainDb"/>, so the boost is neither ducked,
/// compressed nor cut;</item>
/// <item>ducks the rest by <see cref="GunDuckDb"/> × the analyzer's gun score;</item>
/// <item>lowers the rest by <see cref="RestAttenuationDb"/> × how open the footstep bus is.</item>
/// </list>
/// The tap's gate threshold (the level a footstep must reach to open the bus), loud ceiling (no
/// boost at and above it) and shape make-up (the extra transient boost of a sure footstep) are set
/// on <see cref="Tap"/>. The readouts give the state at the end of the last block.
/// </summary>
public sealed class AtkFootstepSolver : ISampleProvider
{
    private const int Lfe = 3;

    /// <summary>
    /// The tap's boost: its output is the band times (gain − 1), so 6.02 dB makes a sure, fully
    /// open footstep a unity copy of its bands before the bus gain and the shape make-up.
    /// </summary>
    private const float UnityCopyDb = 6.0206f;

    private const float EnvelopeAttackMs = 1f, EnvelopeReleaseMs = 150f;
    private const float DuckAttackMs = 2f, DuckReleaseMs = 80f;

    /// <summary>The bus opens from the tap's gate threshold and is fully open this far above it.</summary>
    private const float OpenSpanDb = 12f;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _front;
    private readonly BlockSource _block;
    private readonly EventShapeAnalyzer? _analyzer;
    private readonly float _envAttack, _envRelease, _duckAttack, _duckRelease;
    private float[] _boost = [];
    private float _frontEnv, _surroundEnv, _duck = 1f;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool Enabled { get; set; }

    /// <summary>The solo footstep boost feeding the bus.</summary>
    public FootstepBoostTap Tap { get; }

    public FootstepBypassBus Bus { get; }

    /// <summary>Gain of the rest at a gun score of 1, dB (0 or negative).</summary>
    public float GunDuckDb { get; set; }

    /// <summary>Gain of the rest while the footstep bus is fully open, dB (0 or negative).</summary>
    public float RestAttenuationDb { get; set; }

    /// <summary>Envelope of the bus on the front channels (FL, FR, FC; every channel below 8), linear after the bus gain.</summary>
    public float LastBoostEnv { get; private set; }

    /// <summary>Envelope of the bus on the channels after the LFE (8 channels and more), linear after the bus gain.</summary>
    public float LastSurroundBoostEnv { get; private set; }

    /// <summary>Peak of the solver's input in the last block, dBFS.</summary>
    public float LastPeakDb { get; private set; } = -120f;

    /// <summary>The gun duck's gain on the rest, linear (1 = none).</summary>
    public float LastDuckGain { get; private set; } = 1f;

    /// <summary>How open the footstep bus is, 0..1.</summary>
    public float LastBusOpen { get; private set; }

    /// <summary>The rest attenuation's gain on the rest, linear (1 = none).</summary>
    public float LastRestFocus { get; private set; } = 1f;

    public AtkFootstepSolver(ISampleProvider source, FootstepBypassBus bus, EventShapeAnalyzer? analyzer)
    {
        _source = source;
        _channels = Math.Max(1, source.WaveFormat.Channels);
        _front = _channels >= 8 ? Lfe : _channels;
        _analyzer = analyzer;
        Bus = bus;
        _block = new BlockSource(source.WaveFormat);
        Tap = new FootstepBoostTap(_block)
        {
            Enabled = true,
            SoloBoost = true,
            TransientBoostAmountDb = UnityCopyDb,
            ShapeAnalyzer = analyzer,
            UseShapeJudge = true,
        };
        int rate = source.WaveFormat.SampleRate;
        float Coeff(float ms) => MathF.Exp(-1f / (ms * 0.001f * rate));
        _envAttack = Coeff(EnvelopeAttackMs);
        _envRelease = Coeff(EnvelopeReleaseMs);
        _duckAttack = Coeff(DuckAttackMs);
        _duckRelease = Coeff(DuckReleaseMs);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        int frames = read / _channels;
        if (!Enabled || frames == 0)
        {
            LastBoostEnv = LastSurroundBoostEnv = LastBusOpen = 0f;
            LastDuckGain = LastRestFocus = 1f;
            LastPeakDb = -120f;
            return read;
        }

        // The tap works in place on a copy; what it leaves is the boost alone.
        if (_boost.Length < read) _boost = new float[read];
        _block.Set(buffer, offset, read);
        Tap.Read(_boost, 0, read);
        Array.Clear(_boost, frames * _channels, read - frames * _channels);

        float busGain = MathF.Pow(10f, Bus.GainDb / 20f);
        float gun = _analyzer is { Uncertain: false } a ? a.GunScore : 0f;
        float duckTarget = MathF.Pow(10f, MathF.Min(0f, GunDuckDb) * gun / 20f);
        float restDb = MathF.Min(0f, RestAttenuationDb);
        float openFloorDb = Tap.GateThresholdDb;
        float peak = 0f, open = 0f, rest = 1f;

        for (int f = 0; f < frames; f++)
        {
            int i = offset + f * _channels, j = f * _channels;
            float front = 0f, surround = 0f;
            for (int c = 0; c < _channels; c++)
            {
                float level = MathF.Abs(_boost[j + c]);
                if (c < _front) front = MathF.Max(front, level);
                else if (c > Lfe) surround = MathF.Max(surround, level);
                peak = MathF.Max(peak, MathF.Abs(buffer[i + c]));
            }
            _frontEnv = Follow(_frontEnv, front, _envAttack, _envRelease);
            _surroundEnv = Follow(_surroundEnv, surround, _envAttack, _envRelease);
            _duck = Follow(_duck, duckTarget, _duckRelease, _duckAttack);

            // Example: with the gate at -60 dB a bus at -54 dBFS is half open, and halfway a -6 dB
            // attenuation gives -3 dB.
            float envDb = 20f * MathF.Log10(MathF.Max(_frontEnv, _surroundEnv) + 1e-9f);
            open = Math.Clamp((envDb - openFloorDb) / OpenSpanDb, 0f, 1f);
            rest = restDb < 0f ? MathF.Pow(10f, restDb * open / 20f) : 1f;
            float gain = _duck * rest;
            for (int c = 0; c < _channels; c++) buffer[i + c] *= gain;
        }
        for (int k = 0; k < read; k++) Bus.Write(_boost[k]);

        LastBoostEnv = _frontEnv * busGain;
        LastSurroundBoostEnv = _surroundEnv * busGain;
        LastPeakDb = 20f * MathF.Log10(MathF.Max(peak, 1e-6f));
        LastDuckGain = _duck;
        LastBusOpen = open;
        LastRestFocus = rest;
        return read;
    }

    /// <summary>One-pole follower: <paramref name="up"/> while rising, <paramref name="down"/> while falling.</summary>
    private static float Follow(float envelope, float level, float up, float down)
        => level > envelope ? up * envelope + (1f - up) * level : down * envelope + (1f - down) * level;

    /// <summary>Hands the tap a copy of the current block.</summary>
    private sealed class BlockSource(WaveFormat format) : ISampleProvider
    {
        private float[] _samples = [];
        private int _count;

        public WaveFormat WaveFormat => format;

        public void Set(float[] buffer, int offset, int count)
        {
            if (_samples.Length < count) _samples = new float[count];
            Array.Copy(buffer, offset, _samples, 0, count);
            _count = count;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int n = Math.Min(count, _count);
            Array.Copy(_samples, 0, buffer, offset, n);
            _count = 0;
            return n;
        }
    }
}
