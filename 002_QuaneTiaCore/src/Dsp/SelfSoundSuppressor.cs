using System;
using System.Runtime.CompilerServices;
using NAudio.Dsp;
using NAudio.Wave;

namespace QuaneTia.Core.Dsp
{
    /// <summary>
    /// Lowers loud, center-dominant stereo content (mono-like, L/R nearly equal), such as a
    /// voice panned dead-center, while leaving wide stereo content untouched. Center dominance
    /// is measured as the difference between the Mid and Side envelopes.
    /// </summary>
    public sealed class SelfSoundSuppressor : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly int _channels;
        private float _midEnvelope;
        private float _sideEnvelope;
        private float _peakEnvelope;

        private const float FastAttackMs = 2f;
        private const float FastReleaseMs = 80f;

        private float _currentGain = 1f;

        public WaveFormat WaveFormat => _source.WaveFormat;
        public bool Enabled { get; set; }

        /// <summary>Mid−Side envelope difference (dB) above which a frame counts as center-dominant.</summary>
        public float CenterThresholdDb { get; set; } = 12f;

        /// <summary>Peak envelope level (dB) above which a frame counts as loud.</summary>
        public float LoudnessThresholdDb { get; set; } = -10f;

        /// <summary>Attenuation (dB) applied while both conditions hold.</summary>
        public float SuppressionAmountDb { get; set; } = 6f;
        public SelfSoundSuppressor(ISampleProvider source)
        {
            _source = source;
            _channels = source.WaveFormat.Channels;
            // Only two channels are accepted; anything else throws at construction.
            if (_channels != 2)
                throw new ArgumentException(
                    "SelfSoundSuppressor needs a stereo (2-channel) source — " +
                    "Mid/Side decomposition isn't meaningful otherwise.");
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            if (!Enabled) return read;

            int sampleRate = WaveFormat.SampleRate;
            // The same 2 ms / 80 ms coefficients serve the envelopes and the gain smoothing.
            float attackCoeff = MathF.Exp(-1f / ((FastAttackMs / 1000f) * sampleRate));
            float releaseCoeff = MathF.Exp(-1f / ((FastReleaseMs / 1000f) * sampleRate));

            int frameCount = read / _channels;
            for (int i = 0; i < frameCount; i++)
            {
                int baseIdx = offset + i * _channels;
                float left = buffer[baseIdx];
                float right = buffer[baseIdx + 1];

                // Mid/Side decomposition: Mid = (L+R)/2, Side = (L-R)/2. "Center-dominant"
                // here means Mid and Side differ substantially — a sound present equally
                // in both channels shows up almost entirely in Mid and almost nothing in
                // Side, while genuine stereo content splits energy between both.
                float mid = MathF.Abs((left + right) * 0.5f);
                float side = MathF.Abs((left - right) * 0.5f);
                float framePeak = MathF.Max(MathF.Abs(left), MathF.Abs(right));

                _midEnvelope = Follow(_midEnvelope, mid, attackCoeff, releaseCoeff);
                _sideEnvelope = Follow(_sideEnvelope, side, attackCoeff, releaseCoeff);
                _peakEnvelope = Follow(_peakEnvelope, framePeak, attackCoeff, releaseCoeff);

                float midDb = 20f * MathF.Log10(MathF.Max(_midEnvelope, 1e-6f));
                float sideDb = 20f * MathF.Log10(MathF.Max(_sideEnvelope, 1e-6f));
                float peakDb = 20f * MathF.Log10(MathF.Max(_peakEnvelope, 1e-6f));

                // Example: mid at -6 dB and side at -20 dB differ by 14 dB, above the default 12,
                // so the frame counts as centred.
                bool isCenterDominant = (midDb - sideDb) > CenterThresholdDb;
                bool isLoud = peakDb > LoudnessThresholdDb;

                float target = (isCenterDominant && isLoud)
                    ? MathF.Pow(10f, -SuppressionAmountDb / 20f)
                    : 1f;

                // Faster reaction when cutting, slower when lifting back toward unity.
                _currentGain = target < _currentGain
                    ? attackCoeff * _currentGain + (1f - attackCoeff) * target
                    : releaseCoeff * _currentGain + (1f - releaseCoeff) * target;

                buffer[baseIdx] = Math.Clamp(left * _currentGain, -1f, 1f);
                buffer[baseIdx + 1] = Math.Clamp(right * _currentGain, -1f, 1f);
            }

            return read;
        }

        // One-pole attack/release follower.
        private static float Follow(float envelope, float input, float attackCoeff, float releaseCoeff) =>
            input > envelope
                ? attackCoeff * envelope + (1f - attackCoeff) * input
                : releaseCoeff * envelope + (1f - releaseCoeff) * input;
    }
}
