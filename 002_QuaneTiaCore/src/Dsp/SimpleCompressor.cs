/*
 * Compresses interleaved float audio frame by frame and adds back two filtered bands when they are
 * quiet. Each channel is split into an 80–450 Hz band and a 2.2–4.5 kHz band through four cascaded
 * biquads per band. The frame peak drives a soft-knee gain on the dry signal, while a slower
 * envelope of the larger band magnitude decides how much band signal is added on top. The quieter
 * those bands, the closer their total gain moves toward QuietBoostDb. Each enabled read retunes
 * the band edges before processing.
 */
using NAudio.Dsp;
using NAudio.Wave;
using System;

namespace QuaneTia.Core.Dsp
{
    /// <summary>
    /// Soft-knee compressor with a quiet-band lift. The main envelope follows the peak of
    /// all channels and drives the gain. A separate envelope follows the larger of two
    /// band-passed detector signals per channel — a "thump" band (80–450 Hz) and a
    /// "presence" band (2.2–4.5 kHz). As that band level falls from the loud ceiling toward
    /// the quiet floor, the band signals themselves are lifted toward the quiet boost gain,
    /// scaled by <see cref="ProtectedBandProtectionAmount"/>.
    /// </summary>
    public sealed class SimpleCompressor : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _channels;
        private float _envelope;
        private float _protectedEnvelope;

        /// <summary>
        /// Per channel, two identical sections per edge, giving each band edge a steeper slope than
        /// a single biquad.
        /// </summary>
        private readonly BiQuadFilter[][] _thumpHighPass;
        private readonly BiQuadFilter[][] _thumpLowPass;
        private readonly BiQuadFilter[][] _presenceHighPass;
        private readonly BiQuadFilter[][] _presenceLowPass;
        // The band edges the filters were last tuned to.
        private (float, float, float, float) _tunedCutoffs;

        /// <summary>
        /// Band envelope timing (8 ms attack, 120 ms release), independent of AttackMs and
        /// ReleaseMs.
        /// </summary>
        private const float ProtectedEnvAttackMs = 8f;
        private const float ProtectedEnvReleaseMs = 120f;

        public WaveFormat WaveFormat => _source.WaveFormat;

        /// <summary>
        /// Alias of QuietBoostDb; setting either one changes the level the quiet lift reaches.
        /// </summary>
        public float MakeupGainDb
        {
            get => QuietBoostDb;
            set => QuietBoostDb = value;
        }

        /// <summary>
        /// Raise-only setter: a positive value lifts QuietBoostDb to at least that value and never
        /// lowers it, a zero or negative value is ignored, and the getter always reports 0.
        /// </summary>
        public float QuietProtectedLiftDb
        {
            get => 0f;
            set
            {
                if (value > 0f)
                    QuietBoostDb = MathF.Max(QuietBoostDb, value);
            }
        }

        public float LastGiveBack { get; private set; }
        public EventShapeAnalyzer ShapeAnalyzer { get; set; }
        public bool UseShapeJudge { get; set; }

        /// <summary>
        /// Per-frame scratch holding each channel's dry sample and both band outputs; filled in the
        /// first pass and used in the second.
        /// </summary>
        private float[] _dryFrame = Array.Empty<float>();
        private float[] _thumpFrame = Array.Empty<float>();
        private float[] _presenceFrame = Array.Empty<float>();

        public bool Enabled { get; set; } = true;
        public float ThresholdDb { get; set; } = -26f;
        public float Ratio { get; set; } = 6f;
        public float AttackMs { get; set; } = 6f;
        public float ReleaseMs { get; set; } = 140f;
        public float KneeDb { get; set; } = 6f;
        public float QuietBoostDb { get; set; } = 7f;
        public float LastGain { get; private set; } = 1f;
        public float LastProtectedBandDb { get; private set; } = -120f;
        public float ThumpLowCutoffHz { get; set; } = 80f;
        public float ThumpHighCutoffHz { get; set; } = 450f;
        public float PresenceLowCutoffHz { get; set; } = 2200f;
        public float PresenceHighCutoffHz { get; set; } = 4500f;
        /// <summary>
        /// Clamped to 0–1 where it is used.
        /// </summary>
        public float ProtectedBandProtectionAmount { get; set; } = 1f;
        /// <summary>
        /// Band level range mapped to quietness: at −48 dB or below the lift is full, and at −12 dB
        /// or above there is none.
        /// </summary>
        public float QuietFloorDb { get; set; } = -48f;
        public float LoudCeilingDb { get; set; } = -12f;

        public SimpleCompressor(ISampleProvider source)
        {
            _source = source;
            _channels = source.WaveFormat.Channels;
            int sampleRate = source.WaveFormat.SampleRate;
            _thumpHighPass = new BiQuadFilter[_channels][];
            _thumpLowPass = new BiQuadFilter[_channels][];
            _presenceHighPass = new BiQuadFilter[_channels][];
            _presenceLowPass = new BiQuadFilter[_channels][];
            for (int c = 0; c < _channels; c++)
            {
                // Two sections per edge.
                _thumpHighPass[c] = new[]
                {
                    BiQuadFilter.HighPassFilter(sampleRate, ThumpLowCutoffHz, 0.7071f),
                    BiQuadFilter.HighPassFilter(sampleRate, ThumpLowCutoffHz, 0.7071f)
                };
                _thumpLowPass[c] = new[]
                {
                    BiQuadFilter.LowPassFilter(sampleRate, ThumpHighCutoffHz, 0.7071f),
                    BiQuadFilter.LowPassFilter(sampleRate, ThumpHighCutoffHz, 0.7071f)
                };
                _presenceHighPass[c] = new[]
                {
                    BiQuadFilter.HighPassFilter(sampleRate, PresenceLowCutoffHz, 0.7071f),
                    BiQuadFilter.HighPassFilter(sampleRate, PresenceLowCutoffHz, 0.7071f)
                };
                _presenceLowPass[c] = new[]
                {
                    BiQuadFilter.LowPassFilter(sampleRate, PresenceHighCutoffHz, 0.7071f),
                    BiQuadFilter.LowPassFilter(sampleRate, PresenceHighCutoffHz, 0.7071f)
                };
            }
        }

        private static float ApplyBandPass(BiQuadFilter[] highPass, BiQuadFilter[] lowPass, float sample)
        {
            // Each call advances all four filters of one channel by one sample, so it must run
            // exactly once per channel per frame.
            float y = highPass[0].Transform(sample);
            y = highPass[1].Transform(y);
            y = lowPass[0].Transform(y);
            y = lowPass[1].Transform(y);
            return y;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // When disabled, samples pass untouched and no filter or envelope advances, so
            // processing resumes from the state left by the last enabled read.
            int read = _source.Read(buffer, offset, count);
            if (!Enabled) return read;

            // Band edges set after construction take effect here; the first enabled read retunes to the
            // edges the filters were built with, which changes nothing.
            BandFilterTuning.Retune(ref _tunedCutoffs, (ThumpLowCutoffHz, ThumpHighCutoffHz, PresenceLowCutoffHz, PresenceHighCutoffHz),
                WaveFormat.SampleRate, _thumpHighPass, _thumpLowPass, _presenceHighPass, _presenceLowPass);

            // Sized once to the channel count; later reads reuse them.
            if (_dryFrame.Length < _channels)
            {
                _dryFrame = new float[_channels];
                _thumpFrame = new float[_channels];
                _presenceFrame = new float[_channels];
            }

            int sampleRate = WaveFormat.SampleRate;
            // One-pole coefficients: 6 ms at 48000 Hz gives exp(−1/288) ≈ 0.9965.
            float attackCoeff = MathF.Exp(-1f / ((AttackMs / 1000f) * sampleRate));
            float releaseCoeff = MathF.Exp(-1f / ((ReleaseMs / 1000f) * sampleRate));

            float farAttackCoeff = MathF.Exp(-1f / ((ProtectedEnvAttackMs / 1000f) * sampleRate));
            float farReleaseCoeff = MathF.Exp(-1f / ((ProtectedEnvReleaseMs / 1000f) * sampleRate));
            // Linear quiet-boost target, floored at 0 dB: the default of 7 dB gives 2.239.
            float protectedLiftLinear = DbToLinear(MathF.Max(0f, QuietBoostDb));

            int frameCount = read / _channels;
            for (int i = 0; i < frameCount; i++)
            {
                int baseIdx = offset + i * _channels;

                float frameMax = 0f;
                float protectedBandFrameMax = 0f;
                for (int c = 0; c < _channels; c++)
                {
                    float dry = buffer[baseIdx + c];
                    _dryFrame[c] = dry;
                    frameMax = MathF.Max(frameMax, MathF.Abs(dry));

                    // Bands are filtered from the dry sample every frame, even when they add no
                    // lift, which keeps the filter state continuous.
                    float thump = ApplyBandPass(_thumpHighPass[c], _thumpLowPass[c], dry);
                    float presence = ApplyBandPass(_presenceHighPass[c], _presenceLowPass[c], dry);
                    _thumpFrame[c] = thump;
                    _presenceFrame[c] = presence;

                    // Protected band = larger of the thump and presence band magnitudes.
                    protectedBandFrameMax = MathF.Max(protectedBandFrameMax, MathF.Max(MathF.Abs(thump), MathF.Abs(presence)));
                }

                // The main envelope follows the frame's peak across channels, so all channels
                // share one gain.
                _envelope = frameMax > _envelope
                    ? attackCoeff * _envelope + (1f - attackCoeff) * frameMax
                    : releaseCoeff * _envelope + (1f - releaseCoeff) * frameMax;
                _protectedEnvelope = protectedBandFrameMax > _protectedEnvelope
                    ? farAttackCoeff * _protectedEnvelope + (1f - farAttackCoeff) * protectedBandFrameMax
                    : farReleaseCoeff * _protectedEnvelope + (1f - farReleaseCoeff) * protectedBandFrameMax;

                // Example with threshold −26, ratio 6 and knee 6: an envelope at −20 dB is reduced
                // by 5 dB, a gain of 0.562.
                float gainReductionDb = SoftKneeReductionDb(LinearToDb(_envelope), ThresholdDb, Ratio, KneeDb);
                float gain = DbToLinear(-gainReductionDb);

                // Quietness of the protected band: 1 at or below the quiet floor,
                // 0 at or above the loud ceiling.
                float protectedBandDb = LinearToDb(_protectedEnvelope);
                float quietRange = LoudCeilingDb - QuietFloorDb;
                // A ceiling at or below the floor gives a factor of 0 and no lift. Example: a band
                // level of −30 dB gives (−12 + 30)/36 = 0.5.
                float quietFactor = quietRange <= 0f
                    ? 0f
                    : Math.Clamp((LoudCeilingDb - protectedBandDb) / quietRange, 0f, 1f);
                float compressFactor = EventShapeJudge.FootstepAmount(UseShapeJudge, ShapeAnalyzer, quietFactor);
                float protectAmount = Math.Clamp(ProtectedBandProtectionAmount, 0f, 1f);
                // The lift is the gap between the boost and the compressor gain: gain 0.5, boost
                // 2.239 and factor 0.5 give about 0.87. The gain is at most 1 and the boost at
                // least 1, so the gap is never negative.
                float protectedBandLiftLinear = (protectedLiftLinear - gain) * protectAmount * compressFactor;

                LastGain = gain;
                LastGiveBack = protectedBandLiftLinear;
                LastProtectedBandDb = protectedBandDb;
                for (int c = 0; c < _channels; c++)
                {
                    int idx = baseIdx + c;
                    // Both band signals are added, so content in either band gets the lift; at
                    // full lift that content ends up near the boost level rather than the
                    // compressed one.
                    float sustained = _thumpFrame[c] + _presenceFrame[c];
                    float outValue = _dryFrame[c] * gain + sustained * protectedBandLiftLinear;
                    buffer[idx] = Math.Clamp(outValue, -1f, 1f);
                }
            }

            return read;
        }

        private static float SoftKneeReductionDb(float envelopeDb, float thresholdDb, float ratio, float kneeDb)
        {
            // A ratio at or below 1 gives no reduction.
            if (ratio <= 1f) return 0f;

            float knee = MathF.Max(kneeDb, 0f);
            float halfKnee = knee * 0.5f;
            float over = envelopeDb - thresholdDb;
            float effectiveOver;
            // Returns a positive dB reduction. Above the knee it is over·(1 − 1/ratio); inside the
            // knee the overshoot is blended quadratically: at over 0 with knee 6 it is 3²/12 =
            // 0.75, which becomes 0.625 dB at ratio 6.
            if (knee <= 0f || over > halfKnee)
                effectiveOver = MathF.Max(over, 0f);
            else if (over < -halfKnee)
                effectiveOver = 0f;
            else
                effectiveOver = (over + halfKnee) * (over + halfKnee) / (2f * knee);

            if (effectiveOver <= 0f) return 0f;
            return effectiveOver - effectiveOver / ratio;
        }

        private static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);

        /// <summary>
        /// Floored at 1e-6, so silence reads −120 dB, matching LastProtectedBandDb's initial value.
        /// </summary>
        private static float LinearToDb(float linear) => 20f * MathF.Log10(MathF.Max(linear, 1e-6f));
    }
}
