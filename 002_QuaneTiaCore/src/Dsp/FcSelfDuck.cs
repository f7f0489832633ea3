using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Ducks the front centre (channel 2 of a surround stream) while the player's own sounds play: the
/// gain is 1 − <see cref="Amount"/> × the activity the chain's <see cref="OwnSoundRemover"/>
/// reports for the same frame of the same pull. The remover detects on the undelayed input, so the
/// duck lands slightly ahead of the sound it follows. Streams without a centre pass through.
/// </summary>
public sealed class FcSelfDuck : ISampleProvider
{
    private const int FC = 2;
    /// <summary>Gain smoothing, long enough to keep the duck from clicking.</summary>
    private const float SmoothMs = 2f;

    private readonly ISampleProvider _source;
    private readonly OwnSoundRemover _activity;
    private readonly int _channels;
    private readonly float _smooth;
    private float _gain = 1f;

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Depth of the duck, 0 (off) to 1 (the centre silenced while the own sound is fully active).</summary>
    public float Amount { get; set; }

    public FcSelfDuck(ISampleProvider source, OwnSoundRemover activity)
    {
        _source = source;
        _activity = activity;
        _channels = source.WaveFormat.Channels;
        _smooth = MathF.Exp(-1f / (SmoothMs / 1000f * source.WaveFormat.SampleRate));
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        if (_channels <= FC) return read;
        float amount = Math.Clamp(Amount, 0f, 1f);
        if (amount <= 0f && _gain >= 1f) return read;
        int frames = read / _channels;
        for (int f = 0; f < frames; f++)
        {
            float target = 1f - amount * _activity.ActivityAt(f, frames);
            _gain = target + (_gain - target) * _smooth;
            buffer[offset + f * _channels + FC] *= _gain;
        }
        return read;
    }
}
