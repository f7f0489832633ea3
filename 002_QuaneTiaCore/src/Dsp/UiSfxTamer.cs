using NAudio.Dsp;
using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Pre-encode daw-style UI sound FX "de-sibilance" brick. Detects sibilant energy inside a
/// strongly tunable high band and applies a soft-knee gain reduction to the whole send buffer
/// when that energy clears the threshold, then (only on the frames it actually reduces) blends
/// in a little thump / presence body from two gently bandpassed side chains. Source-agnostic by
/// design: single-level, not the dual-band frequency-selective gate the broader spec describes.
///
/// Runs once per export, against the preprocessed interleaved send-channel buffer the encoder
/// is about to write, so it works for every encoder path (passthrough, LAME, OPUS, FFmpeg,
/// fdkaac) and stacks after normalization instead of being a per-source starting knob. A consumer
/// UI SFX encode picks in the same range is compressed before it ever reaches the desk; this
/// inserts the protection at encode time instead.
///
/// All side-chain state is stored per channel rather than per sample so the same instance also
/// handles 5.1 and 7.1.4 sends, not just stereo.
/// </summary>
public sealed class UiSfxTamer : ISampleProvider
{
    // ---- detector (the "sense" chain the reduction is computed from) -------------------
    /// <summary>200-20000 Hz; default 3000 Hz.</summary>
    public float DetectorLowHz { get; set; } = 3000f;

    /// <summary>1000-16000 Hz; default 7000 Hz.</summary>
    public float DetectorHighHz { get; set; } = 7000f;

    // ---- shared gate parameters --------------------------------------------------------
    /// <summary>-50 to 0 dB; 3 dB steps; default -30.</summary>
    public float ThresholdDb { get; set; } = -30f;

    /// <summary>1.5-20.0; default 9.</summary>
    public float Ratio { get; set; } = 9f;

    /// <summary>0.1-100 ms; default 2.</summary>
    public float AttackMs { get; set; } = 2f;

    /// <summary>0.0-36 dB; default 6. 0 = hard knee.</summary>
    public float KneeDb { get; set; } = 6f;

    /// <summary>5-5000 ms; default 180.</summary>
    public float ReleaseMs { get; set; } = 180f;

    // ---- protected-body output band bounds (the filters are retuned in Read) -------------
    public float ThumpLowCutoffHz { get; set; } = 80f;
    /// <summary>
    /// Thump and presence bounds, like the detector band, are read again in Read, so changing them
    /// after construction takes effect on the next read.
    /// </summary>
    public float ThumpHighCutoffHz { get; set; } = 450f;
    public float PresenceLowCutoffHz { get; set; } = 2200f;
    public float PresenceHighCutoffHz { get; set; } = 4500f;

    // ---- adaptive protected-band body preservation -------------------------------------
    // The louder the protected body, the less of it gets blended back in; a source already at
    // or past the ceiling gets no body recovered at all. Lerp only, no dedicated enable toggle.
    public float ProtectedBandProtectionAmount { get; set; } = 0.9f;

    /// <summary>Protection math input only; not a user-facing control.</summary>
    public float QuietFloorDb { get; set; } = -42f;

    /// <summary>Protection math input only; not a user-facing control.</summary>
    public float LoudCeilingDb { get; set; } = -18f;

    /// <summary>
    /// Read pulls from this source in place, so the tamer never produces more samples than the
    /// source returned.
    /// </summary>
    private readonly ISampleProvider _source;
    private readonly int _channels;

    // Detector side chain: HP then LP, per channel.
    private readonly BiQuadFilter[][] _detectorHighPass;
    private readonly BiQuadFilter[][] _detectorLowPass;
    // Protected-body side chains, per channel.
    private readonly BiQuadFilter[][] _thumpHighPass;
    private readonly BiQuadFilter[][] _thumpLowPass;
    private readonly BiQuadFilter[][] _presenceHighPass;
    private readonly BiQuadFilter[][] _presenceLowPass;

    // Detector band bounds the filters were last configured for in Read.
    private float _lastDetectorLowHz = -1f;
    private float _lastDetectorHighHz = -1f;
    // The band edges the filters were last tuned to.
    private (float, float, float, float) _tunedCutoffs;

    /// <summary>The gain reduction, in dB, the last frame settled on (before adaptive protection).</summary>
    public float LastReductionDb { get; private set; }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool Enabled { get; set; }

    /// <summary>
    /// One envelope for all channels keeps the gain identical across the send, so a loud high band
    /// in one channel ducks every channel and the image does not shift.
    /// </summary>
    private float _envelope; // linear-amplitude envelope, shared across channels

    // Per-frame scratch (one entry per channel), allocated lazily on the first Read.
    private float[] _dryFrame = System.Array.Empty<float>();
    private float[] _thumpFrame = System.Array.Empty<float>();
    private float[] _presenceFrame = System.Array.Empty<float>();

    public UiSfxTamer(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        var sampleRate = source.WaveFormat.SampleRate;

        _detectorHighPass = new BiQuadFilter[_channels][];
        _detectorLowPass = new BiQuadFilter[_channels][];
        _thumpHighPass = new BiQuadFilter[_channels][];
        _thumpLowPass = new BiQuadFilter[_channels][];
        _presenceHighPass = new BiQuadFilter[_channels][];
        _presenceLowPass = new BiQuadFilter[_channels][];

        for (var ch = 0; ch < _channels; ch++)
        {
            // Each band uses two identical Butterworth-Q (0.7071) stages per side, which doubles
            // the slope to about 24 dB per octave instead of 12.
            _detectorHighPass[ch] = new[]
            {
                BiQuadFilter.HighPassFilter(sampleRate, DetectorLowHz, 0.7071f),
                BiQuadFilter.HighPassFilter(sampleRate, DetectorLowHz, 0.7071f),
            };
            _detectorLowPass[ch] = new[]
            {
                BiQuadFilter.LowPassFilter(sampleRate, DetectorHighHz, 0.7071f),
                BiQuadFilter.LowPassFilter(sampleRate, DetectorHighHz, 0.7071f),
            };
            _thumpHighPass[ch] = new[]
            {
                BiQuadFilter.HighPassFilter(sampleRate, ThumpLowCutoffHz, 0.7071f),
                BiQuadFilter.HighPassFilter(sampleRate, ThumpLowCutoffHz, 0.7071f),
            };
            _thumpLowPass[ch] = new[]
            {
                BiQuadFilter.LowPassFilter(sampleRate, ThumpHighCutoffHz, 0.7071f),
                BiQuadFilter.LowPassFilter(sampleRate, ThumpHighCutoffHz, 0.7071f),
            };
            _presenceHighPass[ch] = new[]
            {
                BiQuadFilter.HighPassFilter(sampleRate, PresenceLowCutoffHz, 0.7071f),
                BiQuadFilter.HighPassFilter(sampleRate, PresenceLowCutoffHz, 0.7071f),
            };
            _presenceLowPass[ch] = new[]
            {
                BiQuadFilter.LowPassFilter(sampleRate, PresenceHighCutoffHz, 0.7071f),
                BiQuadFilter.LowPassFilter(sampleRate, PresenceHighCutoffHz, 0.7071f),
            };
        }
    }

    /// <summary>
    /// Filter state lives in the BiQuadFilter objects, so each array must belong to exactly one
    /// channel; sharing one across channels would mix their histories.
    /// </summary>
    private static float ApplyBandPass(BiQuadFilter[] highPass, BiQuadFilter[] lowPass, float sample)
    {
        // two cascaded high-pass then two cascaded low-pass biquads: 24 dB HP + 24 dB LP
        var result = highPass[0].Transform(sample);
        result = highPass[1].Transform(result);
        result = lowPass[0].Transform(result);
        result = lowPass[1].Transform(result);
        return result;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Samples are read before the Enabled check, so disabling passes audio through untouched
        // but also leaves every filter and the envelope frozen at their last state.
        var samplesRead = _source.Read(buffer, offset, count);
        if (!Enabled)
        {
            return samplesRead;
        }

        // Reconfigure the detector band bounds if they moved since the last Read.
        if (DetectorLowHz != _lastDetectorLowHz || DetectorHighHz != _lastDetectorHighHz)
        {
            for (var ch = 0; ch < _channels; ch++)
            {
                // Set*Filter recalculates the coefficients without recreating the filters, so
                // moving the band mid-stream keeps the existing filter history.
                _detectorHighPass[ch][0].SetHighPassFilter(WaveFormat.SampleRate, DetectorLowHz, 0.7071f);
                _detectorHighPass[ch][1].SetHighPassFilter(WaveFormat.SampleRate, DetectorLowHz, 0.7071f);
                _detectorLowPass[ch][0].SetLowPassFilter(WaveFormat.SampleRate, DetectorHighHz, 0.7071f);
                _detectorLowPass[ch][1].SetLowPassFilter(WaveFormat.SampleRate, DetectorHighHz, 0.7071f);
            }

            _lastDetectorLowHz = DetectorLowHz;
            _lastDetectorHighHz = DetectorHighHz;
        }

        // Band edges set after construction take effect here; the first enabled read retunes to the
        // edges the filters were built with, which changes nothing.
        BandFilterTuning.Retune(ref _tunedCutoffs, (ThumpLowCutoffHz, ThumpHighCutoffHz, PresenceLowCutoffHz, PresenceHighCutoffHz),
            WaveFormat.SampleRate, _thumpHighPass, _thumpLowPass, _presenceHighPass, _presenceLowPass);

        // The scratch frames are sized once and reused; after the first Read no allocations happen
        // per call.
        if (_dryFrame.Length < _channels)
        {
            _dryFrame = new float[_channels];
            _thumpFrame = new float[_channels];
            _presenceFrame = new float[_channels];
        }

        var sampleRate = WaveFormat.SampleRate;
        // Standard one-pole smoothing: at 48 kHz, 2 ms gives exp(-1/96) ≈ 0.9897 and 180 ms gives
        // exp(-1/8640) ≈ 0.99988. An AttackMs or ReleaseMs of zero produces exp(-infinity) = 0, so
        // the envelope jumps straight to the peak.
        var attackCoeff = MathF.Exp(-1f / ((AttackMs / 1000f) * sampleRate));
        var releaseCoeff = MathF.Exp(-1f / ((ReleaseMs / 1000f) * sampleRate));

        // Integer division drops a trailing partial frame; those samples are still counted in the
        // return value but pass through without processing.
        var frames = samplesRead / _channels;
        for (var frame = 0; frame < frames; frame++)
        {
            // offset is added here because buffer indices are absolute, while frames count from
            // the start of this call.
            var baseIndex = offset + (frame * _channels);

            // Per-frame: detector peak across channels drives the shared gain envelope; the
            // thump/presence candidates are measured per channel and blended back per channel.
            var sensePeak = 0f;
            var protectedBodyPeak = 0f;
            for (var ch = 0; ch < _channels; ch++)
            {
                var drySample = buffer[baseIndex + ch];
                _dryFrame[ch] = drySample;

                var senseSignal = ApplyBandPass(_detectorHighPass[ch], _detectorLowPass[ch], drySample);
                sensePeak = MathF.Max(sensePeak, MathF.Abs(senseSignal));

                var thumpSignal = ApplyBandPass(_thumpHighPass[ch], _thumpLowPass[ch], drySample);
                var presenceSignal = ApplyBandPass(_presenceHighPass[ch], _presenceLowPass[ch], drySample);
                _thumpFrame[ch] = thumpSignal;
                _presenceFrame[ch] = presenceSignal;
                protectedBodyPeak = MathF.Max(protectedBodyPeak, MathF.Max(MathF.Abs(thumpSignal), MathF.Abs(presenceSignal)));
            }

            // Asymmetric envelope in the linear-amplitude domain: pick the coefficient on the raw
            // detector peak against the current envelope before updating.
            _envelope = sensePeak > _envelope
                ? (attackCoeff * _envelope) + ((1f - attackCoeff) * sensePeak)
                : (releaseCoeff * _envelope) + ((1f - releaseCoeff) * sensePeak);

            // Worked example with defaults: an envelope at -21 dB is 9 dB over the -30 threshold,
            // which is past the 3 dB half-knee, so the reduction is 9 - 9/9 = 8 dB and the gain is
            // about 0.398.
            var reductionDb = SoftKneeReductionDb(LinearToDb(_envelope), ThresholdDb, Ratio, KneeDb);
            LastReductionDb = reductionDb;
            var gainLinear = DbToLinear(-reductionDb);

            // Adaptive protection is measured off the protected-body side-chain peak against the
            // loudness extremes above.
            var protectedBodyPeakDb = LinearToDb(protectedBodyPeak);
            // Maps body loudness onto 1 at or below QuietFloorDb and 0 at or above LoudCeilingDb.
            // At -30 dB with the defaults, (-18 + 30) / 24 = 0.5. If the floor equals the ceiling,
            // the denominator is zero.
            var normalizedLoudness = System.Math.Clamp(
                (LoudCeilingDb - protectedBodyPeakDb) / (LoudCeilingDb - QuietFloorDb),
                0f,
                1f);
            // The (1 - gain) factor ties the blend to the actual reduction. Continuing the
            // example, 0.9 * 0.5 * 0.602 ≈ 0.27 of the thump plus presence bands is added back.
            var protectedBodyBlend = ProtectedBandProtectionAmount * normalizedLoudness * (1f - gainLinear);

            for (var ch = 0; ch < _channels; ch++)
            {
                var index = baseIndex + ch;
                // The dry path always applies full reduction; the body blend weight below
                // is zero whenever no reduction is applied.
                var reduced = _dryFrame[ch] * gainLinear;
                // A clamp is needed because the reduced signal plus the added body can exceed full
                // scale.
                buffer[index] = System.Math.Clamp(
                    reduced + ((_thumpFrame[ch] + _presenceFrame[ch]) * protectedBodyBlend),
                    -1f,
                    1f);
            }
        }

        return samplesRead;
    }

    // Soft-knee over a detector-level envelope: zero reduction at or below threshold - knee/2,
    // the exact quadratic transition across +/- knee/2 about the threshold, and the plain
    // (1 - 1/ratio) * over slope above threshold + knee/2. knee = 0 degenerates to an ideal
    // hard-knee gate (max(over, 0) * (1 - 1/ratio)).
    private static float SoftKneeReductionDb(float envelopeDb, float thresholdDb, float ratio, float kneeDb)
    {
        // At a ratio of 1 or below there is no compression. This guard also prevents dividing by a
        // zero ratio.
        if (ratio <= 1f)
        {
            return 0f;
        }

        // A negative knee is treated as a hard knee rather than inverting the quadratic.
        var knee = MathF.Max(kneeDb, 0f);
        var halfKnee = knee * 0.5f;
        var over = envelopeDb - thresholdDb;

        float reduction;
        // Above the knee the full overshoot is used, and the ratio slope is applied once at the
        // end for every branch.
        if (knee <= 0f || over > halfKnee)
        {
            reduction = MathF.Max(over, 0f);
        }
        else if (over < -halfKnee)
        {
            reduction = 0f;
        }
        else
        {
            // At over = +halfKnee this gives knee/2 = halfKnee, meeting the linear branch with no
            // step. At over = -halfKnee it gives 0.
            reduction = ((over + halfKnee) * (over + halfKnee)) / (2f * knee);
        }

        if (reduction <= 0f)
        {
            return 0f;
        }

        return reduction - (reduction / ratio);
    }

    private static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);

    /// <summary>
    /// The 1e-6 floor (-120 dB) avoids Log10(0) = -infinity on silence.
    /// </summary>
    private static float LinearToDb(float linear) => 20f * MathF.Log10(MathF.Max(linear, 1e-6f));
}
