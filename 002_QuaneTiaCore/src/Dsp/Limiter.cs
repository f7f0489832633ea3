/*
 * Caps per-frame peaks of the wrapped stream near CeilingDb. An envelope follows the loudest
 * channel of each frame. When the envelope exceeds the ceiling, every channel is scaled by
 * ceiling/envelope, then clamped to ±1.
 */
using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>Limiteur de crête à enveloppe (protection finale), sans distorsion lente.</summary>
public sealed class Limiter : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private float _envelope;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public float CeilingDb { get; set; } = -0.3f;
    public float ReleaseMs { get; set; } = 90f;

    public Limiter(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        var sampleRate = WaveFormat.SampleRate;
        // Per-sample release coefficient: 90 ms at 48 kHz gives exp(-1/4320).
        var release = MathF.Exp(-1f / (ReleaseMs / 1000f * sampleRate));
        var ceiling = MathF.Pow(10f, CeilingDb / 20f);

        for (var i = 0; i < read / _channels; i++)
        {
            var baseIndex = offset + i * _channels;
            var peak = 0f;
            for (var c = 0; c < _channels; c++) peak = MathF.Max(peak, MathF.Abs(buffer[baseIndex + c]));

            // Rising peaks are taken at once and falling ones decay slowly, so gain recovers
            // gradually.
            _envelope = peak > _envelope ? peak : release * _envelope + (1f - release) * peak;
            var gain = _envelope > ceiling ? ceiling / _envelope : 1f;

            for (var c = 0; c < _channels; c++)
            {
                var index = baseIndex + c;
                buffer[index] = Math.Clamp(buffer[index] * gain, -1f, 1f);
            }
        }

        return read;
    }
}
