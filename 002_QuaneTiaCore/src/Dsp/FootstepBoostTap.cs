using NAudio.Dsp;
using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Footstep clarity boost — the transient version of <see cref="CalmingBandCut"/>.
/// Detects fast transients (footsteps, crawlers) in dual bands — a low "thump" band
/// (80–450Hz) for body and a high "presence" band (2.2k–4.5kHz) for step tone — and
/// adds a gated boost on top, making them audible above killstreak chaos. A gate prevents
/// the boost from firing on quiet noise; a fast/slow envelope pair catches only transients.
/// </summary>
public sealed class FootstepBoostTap : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _sampleRate;

    public WaveFormat WaveFormat => _source.WaveFormat;
    public bool Enabled { get; set; }

    /// <summary>When true, the output is the boost alone, without the source signal.</summary>
    public bool SoloBoost { get; set; }

    /// <summary>Low "thump" band — gaits and body movement (80–450Hz).</summary>
    public float ThumpLowCutoffHz { get; set; } = 80f;
    public float ThumpHighCutoffHz { get; set; } = 450f;

    /// <summary>High "presence" band — the step tone that makes a step actually audible:
    /// clack, scrape, wood-step (2.2k–4.5kHz), without the sibilance/hiss above.</summary>
    public float PresenceLowCutoffHz { get; set; } = 2200f;
    public float PresenceHighCutoffHz { get; set; } = 4500f;

    /// <summary>
    /// Reports channel 0 only; the 1e-6 floor caps silence at -120 dB instead of taking log of
    /// zero.
    /// </summary>
    public float ThumpLevelDb => 20 * MathF.Log10(MathF.Max(_fastEnvelope[0][Thump], 1e-6f));
    public float PresenceLevelDb => 20 * MathF.Log10(MathF.Max(_fastEnvelope[0][Presence], 1e-6f));

    public float GateThresholdDb { get; set; } = -60f;
    public float GateRatio { get; set; } = 3f;
    public float TransientBoostAmountDb { get; set; } = 40f;

    /// <summary>Context judge: when on and the shape analyzer is set, the boost depends
    /// on what the sound is, not just that it is small and transient.</summary>
    public EventShapeAnalyzer? ShapeAnalyzer { get; set; }
    public bool UseShapeJudge { get; set; }

    /// <summary>Extra dB added to the boost, scaled by the footstep amount, when the shape
    /// judge is in use and the analyzer is confident.</summary>
    public float ShapeActuatorMakeupDb { get; set; } = 14f;

    // Loudness window: quiet = the footstep range,
    // ceiling = where boosting a sound stops being right (weapons/explosions live up here).
    public float QuietFloorDb { get; set; } = -35f;
    public float LoudCeilingDb { get; set; } = -12f;

    private const int BandCount = 2;
    private const int Thump = 0, Presence = 1;
    // Gate envelope time constants.
    private const float GateAttackMs = 3f;    // a real footstep transient is a few ms
    /// <summary>
    /// Slow release keeps the gate open between the heel and toe hits of one step.
    /// </summary>
    private const float GateReleaseMs = 150f; // long enough to not pump on the double-bounce

    // Fast envelope — tracks current levels. Attack must be faster than the transient's
    // own attack so it reacts in time — hence 1ms. The moment the fast envelope rises
    // above the slow one, a transient is present.
    private const float FastAttackMs = 1f;
    private const float FastReleaseMs = 15f;
    // Slow envelope — tracks baseline levels. Barely changes during a 30ms transient.
    private const float SlowAttackMs = 100f;
    private const float SlowReleaseMs = 400f;

    // Boost when fast envelope exceeds slow by this amount (dB).
    private const float TransientDetectionThresholdDb = 2f;

    // Per channel, per band (Thump/Presence) state.
    private readonly BiQuadFilter[][] _thumpHighPass;
    private readonly BiQuadFilter[][] _thumpLowPass;
    private readonly BiQuadFilter[][] _presenceHighPass;
    private readonly BiQuadFilter[][] _presenceLowPass;
    private readonly float[][] _gateEnvelope;
    private readonly float[][] _fastEnvelope;
    private readonly float[][] _slowEnvelope;
    private readonly float[][] _currentGain;
    // The band edges the filters were last tuned to.
    private (float, float, float, float) _tunedCutoffs;

    public FootstepBoostTap(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        _sampleRate = source.WaveFormat.SampleRate;

        _thumpHighPass = new BiQuadFilter[_channels][];
        _thumpLowPass = new BiQuadFilter[_channels][];
        _presenceHighPass = new BiQuadFilter[_channels][];
        _presenceLowPass = new BiQuadFilter[_channels][];
        _gateEnvelope = new float[_channels][];
        _fastEnvelope = new float[_channels][];
        _slowEnvelope = new float[_channels][];
        _currentGain = new float[_channels][];

        for (int ch = 0; ch < _channels; ch++)
        {
            // Q=0.7071 = Butterworth (flat passband); applied twice per band below =
            // 24 dB/oct, so each band holds its range instead of bleeding across.
            _thumpHighPass[ch] =
            [
                BiQuadFilter.HighPassFilter(_sampleRate, ThumpLowCutoffHz, 0.7071f),
                BiQuadFilter.HighPassFilter(_sampleRate, ThumpLowCutoffHz, 0.7071f),
            ];
            _thumpLowPass[ch] =
            [
                BiQuadFilter.LowPassFilter(_sampleRate, ThumpHighCutoffHz, 0.7071f),
                BiQuadFilter.LowPassFilter(_sampleRate, ThumpHighCutoffHz, 0.7071f),
            ];
            _presenceHighPass[ch] =
            [
                BiQuadFilter.HighPassFilter(_sampleRate, PresenceLowCutoffHz, 0.7071f),
                BiQuadFilter.HighPassFilter(_sampleRate, PresenceLowCutoffHz, 0.7071f),
            ];
            _presenceLowPass[ch] =
            [
                BiQuadFilter.LowPassFilter(_sampleRate, PresenceHighCutoffHz, 0.7071f),
                BiQuadFilter.LowPassFilter(_sampleRate, PresenceHighCutoffHz, 0.7071f),
            ];
            _gateEnvelope[ch] = new float[BandCount];
            _fastEnvelope[ch] = new float[BandCount];
            _slowEnvelope[ch] = new float[BandCount];
            // Unity means no boost, since Read subtracts 1 before mixing the band in.
            _currentGain[ch] = [1f, 1f];
        }
    }

    private static float ApplyBandPass(BiQuadFilter[] highPass, BiQuadFilter[] lowPass, float sample)
    {
        // Two cascaded biquads per side: each a Butterworth (Q=0.7071) at the band's corner,
        // giving 24 dB/oct. HPF→LPF cascade = bandpass.
        float x = highPass[0].Transform(sample);
        x = highPass[1].Transform(x);
        x = lowPass[0].Transform(x);
        x = lowPass[1].Transform(x);
        return x;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // A partial trailing frame is left untouched.
        int frames = _channels > 0 ? read / _channels : 0;
        int sr = WaveFormat.SampleRate;

        // Time constants → per-sample coefficients.
        float gateAttackCoeff = MathF.Exp(-1f / (GateAttackMs * 0.001f * sr));
        float gateReleaseCoeff = MathF.Exp(-1f / (GateReleaseMs * 0.001f * sr));
        float fastAttackCoeff = MathF.Exp(-1f / (FastAttackMs * 0.001f * sr));
        float fastReleaseCoeff = MathF.Exp(-1f / (FastReleaseMs * 0.001f * sr));
        float slowAttackCoeff = MathF.Exp(-1f / (SlowAttackMs * 0.001f * sr));
        float slowReleaseCoeff = MathF.Exp(-1f / (SlowReleaseMs * 0.001f * sr));

        // Disabled passes audio through but also freezes envelopes and filters, so re-enabling
        // resumes with old gain state.
        if (!Enabled)
            return read;

        // Band edges set after construction take effect here; the first enabled read retunes to the
        // edges the filters were built with, which changes nothing.
        BandFilterTuning.Retune(ref _tunedCutoffs, (ThumpLowCutoffHz, ThumpHighCutoffHz, PresenceLowCutoffHz, PresenceHighCutoffHz),
            WaveFormat.SampleRate, _thumpHighPass, _thumpLowPass, _presenceHighPass, _presenceLowPass);

        for (int f = 0; f < frames; f++)
        {
            int offset0 = offset + f * _channels;
            for (int ch = 0; ch < _channels; ch++)
            {
                float sample = buffer[offset0 + ch];

                // Band split: thump (80–450Hz) + presence (2.2k–4.5kHz).
                float thump = ApplyBandPass(_thumpHighPass[ch], _thumpLowPass[ch], sample);
                float presence = ApplyBandPass(_presenceHighPass[ch], _presenceLowPass[ch], sample);

                // Apply current gains. The gain state is "boost above unity" — 0
                // means nothing added. SOLO emits the boost alone;
                // otherwise the boost is added onto the source.
                float thumpGain = _currentGain[ch][Thump] - 1f;
                float presenceGain = _currentGain[ch][Presence] - 1f;
                // Gains come from the previous sample's envelopes, so the boost lags detection by
                // one sample.
                float boosted = thump * thumpGain + presence * presenceGain;

                // Clamp to [-1, 1] stops a 40 dB boost from producing out-of-range float samples.
                buffer[offset0 + ch] = Math.Clamp(
                    SoloBoost ? boosted : sample + boosted, -1f, 1f);

                // Update envelopes and gain for both bands.
                UpdateEnvelopesAndGain(ch, Thump, MathF.Abs(thump),
                    gateAttackCoeff, gateReleaseCoeff,
                    fastAttackCoeff, fastReleaseCoeff,
                    slowAttackCoeff, slowReleaseCoeff);
                UpdateEnvelopesAndGain(ch, Presence, MathF.Abs(presence),
                    gateAttackCoeff, gateReleaseCoeff,
                    fastAttackCoeff, fastReleaseCoeff,
                    slowAttackCoeff, slowReleaseCoeff);
            }
        }

        return read;
    }

    private void UpdateEnvelopesAndGain(
        int ch, int band, float peak,
        float gateAttackCoeff, float gateReleaseCoeff,
        float fastAttackCoeff, float fastReleaseCoeff,
        float slowAttackCoeff, float slowReleaseCoeff)
    {
        var gateEnv = _gateEnvelope[ch];
        var fastEnv = _fastEnvelope[ch];
        var slowEnv = _slowEnvelope[ch];

        gateEnv[band] = peak > gateEnv[band]
            ? gateAttackCoeff * gateEnv[band] + (1 - gateAttackCoeff) * peak
            : gateReleaseCoeff * gateEnv[band] + (1 - gateReleaseCoeff) * peak;

        fastEnv[band] = peak > fastEnv[band]
            ? fastAttackCoeff * fastEnv[band] + (1 - fastAttackCoeff) * peak
            : fastReleaseCoeff * fastEnv[band] + (1 - fastReleaseCoeff) * peak;

        slowEnv[band] = peak > slowEnv[band]
            ? slowAttackCoeff * slowEnv[band] + (1 - slowAttackCoeff) * peak
            : slowReleaseCoeff * slowEnv[band] + (1 - slowReleaseCoeff) * peak;

        float gateLevelDb = 20 * MathF.Log10(MathF.Max(gateEnv[band], 1e-6f));
        // Each dB below the threshold closes the gate linearly over 12 dB; 6 dB under gives 0.5
        // openness.
        float overDb = GateThresholdDb - gateLevelDb;
        float gateOpenness = overDb <= 0 ? 1f :
            overDb >= 12 ? 0f : 1 - overDb / 12f;

        float fastDb = 20 * MathF.Log10(MathF.Max(fastEnv[band], 1e-6f));
        float slowDb = 20 * MathF.Log10(MathF.Max(slowEnv[band], 1e-6f));

        // Sound shape: judged on the fast envelope. Quiet → full boost; at the
        // loud ceiling → none. The footstep amount also caps the transient
        // boost below.
        float quietScale = Math.Clamp(
            (LoudCeilingDb - fastDb) / (LoudCeilingDb - QuietFloorDb), 0f, 1f);
        float footstepAmount = EventShapeJudge.FootstepAmount(
            UseShapeJudge, ShapeAnalyzer, quietScale);
        float maxTransientGain = TransientBoostAmountDb * footstepAmount;
        float transientGainDb;
        if (UseShapeJudge && ShapeAnalyzer is { Uncertain: false })
        {
            // Confident shape judge: the boost follows a fixed formula
            // (TransientBoostAmountDb + ShapeActuatorMakeupDb, scaled by the
            // footstep amount) instead of the fast/slow transient margin.
            // Below the loud ceiling it applies fully; between the ceiling and
            // -6dB it rolls off to zero; at or above -6dB there is none.
            float dryness = TransientBoostAmountDb + ShapeActuatorMakeupDb * footstepAmount;
            // With the default ceiling this is 6 dB; the 0.001 floor below avoids division by zero
            // if the ceiling is set to -6 dB or above.
            float spanToCeilingDb = -6f - LoudCeilingDb;
            float tailRolloff = fastDb >= -6f
                ? 0f
                : fastDb < LoudCeilingDb
                    ? 1f
                    : Math.Clamp((-6f - fastDb) / MathF.Max(0.001f, spanToCeilingDb), 0f, 1f);
            // footstepAmount scales the makeup inside dryness and the total again here, so the
            // makeup grows with its square.
            transientGainDb = dryness * footstepAmount * gateOpenness * tailRolloff;
        }
        else
        {
            // Boost by how far the fast envelope exceeds the slow one beyond the
            // detection margin, capped and scaled by the gate openness.
            transientGainDb = Math.Clamp(fastDb - slowDb - TransientDetectionThresholdDb,
                0f, maxTransientGain) * gateOpenness;
        }

        // Convert dB gain to linear multiplier.
        _currentGain[ch][band] = MathF.Pow(10f, transientGainDb / 20f);
    }
}
