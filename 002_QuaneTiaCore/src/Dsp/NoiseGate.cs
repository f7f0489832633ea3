/*
 * Attenuates all channels of a frame together when the frame's level stays below ThresholdDb. Read
 * takes the peak across channels, smooths it with a one-pole follower using AttackMs and
 * ReleaseMs, and scales the whole frame by a gain derived from the envelope's distance below the
 * threshold.
 */
using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Peak noise gate with linear-gain (not true power-ratio) reduction below threshold.
///
/// Gain below threshold = DbToLinear(-(ThresholdDb - InputLevelDb) * (Ratio - 1)),
/// i.e. a subtractive dB cut scaled by (Ratio - 1) — not a power-domain ratio.
///
/// ⚡ 按帧处理，所有声道共用同一增益。
/// </summary>
public sealed class NoiseGate : ISampleProvider
{
    public bool Enabled { get; set; }
    public float ThresholdDb { get; set; } = -40f;
    public float Ratio { get; set; } = 4f;
    public float AttackMs { get; set; } = 5f;
    public float ReleaseMs { get; set; } = 150f;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private float _envelope;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public NoiseGate(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int samplesRead = _source.Read(buffer, offset, count);
        // While disabled, samples pass untouched and the envelope keeps its last value.
        if (!Enabled) return samplesRead;

        int sampleRate = WaveFormat.SampleRate;
        float attackCoeff = MathF.Exp(-1.0f / (AttackMs / 1000f * sampleRate));
        float releaseCoeff = MathF.Exp(-1.0f / (ReleaseMs / 1000f * sampleRate));
        float threshold = DbToLinear(ThresholdDb);

        // A trailing partial frame is left unprocessed.
        int frames = samplesRead / _channels;

        for (int frame = 0; frame < frames; frame++)
        {
            int baseIdx = offset + frame * _channels;

            // 计算此帧峰值（所有声道）
            float peak = 0f;
            for (int ch = 0; ch < _channels; ch++)
                peak = MathF.Max(peak, MathF.Abs(buffer[baseIdx + ch]));

            // 更新包络
            _envelope = peak > _envelope
                ? attackCoeff * _envelope + (1 - attackCoeff) * peak
                : releaseCoeff * _envelope + (1 - releaseCoeff) * peak;

            // 计算增益（门控）
            float gain = 1f;
            // An envelope of exactly zero keeps unity gain. Example: threshold -40 dB, level -50
            // dB and Ratio 4 give a cut of -30 dB, a linear gain of about 0.0316.
            if (_envelope < threshold && _envelope > 0)
            {
                float levelDb = LinearToDb(_envelope);
                gain = DbToLinear(-((ThresholdDb - levelDb) * (Ratio - 1)));
            }

            // 应用增益到所有声道（逐样本保持完整 float32 分辨率）
            for (int ch = 0; ch < _channels; ch++)
            {
                int idx = baseIdx + ch;
                // The clamp only bites on input already beyond full scale, because gain here never
                // exceeds 1.
                buffer[idx] = Math.Clamp(buffer[idx] * gain, -1f, 1f);
            }
        }

        return samplesRead;
    }

    private static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);
    /// <summary>
    /// The 1e-6 floor limits the result to -120 dB.
    /// </summary>
    private static float LinearToDb(float linear) => 20f * MathF.Log10(MathF.Max(linear, 1e-6f));
}
