using NAudio.Dsp;
using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Mid/side widener of a stereo stream: the side signal (L − R) / 2 is scaled by
/// <see cref="WidthPercent"/> (0 % = mono, 100 % = as is, 200 % = twice as wide) and added back to
/// the mid. The side's bass, under <see cref="BassCutoffHz"/>, is taken out, so the low end stays
/// centred whatever the width. Any other channel count passes through.
/// </summary>
public sealed class StereoWidener : ISampleProvider
{
    public const float BassCutoffHz = 150f;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    // Two Butterworth sections (24 dB/oct) high-pass the side signal.
    private readonly BiQuadFilter[] _sideHighPass;

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Off by default: the stream passes untouched.</summary>
    public bool Enabled { get; set; }

    /// <summary>Side level in percent of the original; negative values count as 0.</summary>
    public float WidthPercent { get; set; } = 100f;

    public StereoWidener(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        int rate = source.WaveFormat.SampleRate;
        _sideHighPass =
        [
            BiQuadFilter.HighPassFilter(rate, BassCutoffHz, 0.7071f),
            BiQuadFilter.HighPassFilter(rate, BassCutoffHz, 0.7071f),
        ];
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        if (!Enabled || _channels != 2) return read;
        float width = MathF.Max(0f, WidthPercent) / 100f;
        for (int i = offset; i + 1 < offset + read; i += 2)
        {
            float left = buffer[i], right = buffer[i + 1];
            float mid = 0.5f * (left + right);
            float side = _sideHighPass[1].Transform(_sideHighPass[0].Transform(0.5f * (left - right))) * width;
            buffer[i] = Math.Clamp(mid + side, -1f, 1f);
            buffer[i + 1] = Math.Clamp(mid - side, -1f, 1f);
        }
        return read;
    }
}
