using NAudio.Wave;
using QuaneTia.Core.Dsp.Hrir;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Cleans the surround channels of a 7.1 / 7.1.4 stream for the ATK engine, in two parts.
/// <list type="bullet">
/// <item>Correlated-noise rejection on the rear pair (BL/BR, found in the layout): wind and
/// ambience beds are mostly the same signal on both rear speakers, while a positioned sound
/// differs between them. The pair's correlation is measured over a short window and the common
/// part (L+R)/2 is taken out by <see cref="CorrelatedAmount"/> × the correlation, so identical
/// noise sinks and unrelated noise on the two speakers stays as it is.</item>
/// <item>Rear self-suppress: while the own-sound trace of <see cref="OwnSoundRemover"/> is open
/// (the player's own shot and its echo), the channels after the LFE are lowered by
/// <see cref="SelfSuppressAmount"/> × its opening.</item>
/// </list>
/// </summary>
public sealed class RearNoiseRejector : ISampleProvider
{
    private const int Lfe = 3;
    private const float CorrelationMs = 50f;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _left = -1, _right = -1;
    private readonly float _coeff;
    private float _lr, _ll, _rr;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool Enabled { get; set; }

    /// <summary>Share of the rear pair's common part removed when the pair is fully correlated, 0..1.</summary>
    public float CorrelatedAmount { get; set; }

    /// <summary>Share of the surround channels removed while the own sound is open, 0..1.</summary>
    public float SelfSuppressAmount { get; set; }

    /// <summary>The own-sound remover's trace, read at this block's frames; null leaves the rear as is.</summary>
    public OwnSoundTrace? OwnTrace { get; set; }

    public RearNoiseRejector(ISampleProvider source)
    {
        _source = source;
        _channels = Math.Max(1, source.WaveFormat.Channels);
        if (SevenOneFourLayout.ForChannels(_channels) is { } layout)
            for (int c = 0; c < layout.Count; c++)
            {
                if (layout[c].Name == "BL") _left = c;
                else if (layout[c].Name == "BR") _right = c;
            }
        _coeff = MathF.Exp(-1f / (CorrelationMs * 0.001f * source.WaveFormat.SampleRate));
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        int frames = read / _channels;
        if (!Enabled || _left < 0 || frames == 0) return read;
        float cmr = Math.Clamp(CorrelatedAmount, 0f, 1f);
        float self = Math.Clamp(SelfSuppressAmount, 0f, 1f);
        OwnSoundTrace? trace = self > 0f ? OwnTrace : null;
        float a = _coeff, b = 1f - _coeff;

        for (int f = 0; f < frames; f++)
        {
            int i = offset + f * _channels;
            if (cmr > 0f)
            {
                float l = buffer[i + _left], r = buffer[i + _right];
                _lr = a * _lr + b * l * r;
                _ll = a * _ll + b * l * l;
                _rr = a * _rr + b * r * r;
                float correlation = _lr / (MathF.Sqrt(_ll * _rr) + 1e-12f);
                float common = cmr * Math.Clamp(correlation, 0f, 1f) * 0.5f * (l + r);
                buffer[i + _left] = l - common;
                buffer[i + _right] = r - common;
            }
            if (trace != null)
            {
                float gain = 1f - self * trace.OpenAt(f, frames);
                for (int c = Lfe + 1; c < _channels; c++) buffer[i + c] *= gain;
            }
        }
        return read;
    }
}
