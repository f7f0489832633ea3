using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Per-band downward expander, the ATK engine's noise reducer: the signal is split into four
/// bands and, per band and channel, a level under <see cref="ThresholdDb"/> is pushed further
/// down by <see cref="Ratio"/>, so a steady hiss or hum in one band sinks while a sound that
/// stands above the threshold in its band passes untouched.
/// <para>
/// The split is complementary: each band is a low-pass of what the bands below left over and the
/// top band is the final remainder, so the bands add back to the input exactly when no band is
/// lowered.
/// </para>
/// </summary>
public sealed class BandExpander : ISampleProvider
{
    /// <summary>Crossovers between the four bands: rumble / thump, body / presence, presence / air.</summary>
    private static readonly float[] CrossoversHz = [250f, 2000f, 6000f];
    private const int Bands = 4;
    private const float AttackMs = 2f;
    private const float ReleaseMs = 80f;

    /// <summary>Deepest cut one band gets, dB.</summary>
    private const float MaxCutDb = 60f;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly FilterBank[] _lowPass = new FilterBank[Bands - 1];
    private readonly float[][] _envelope = new float[Bands][];
    private readonly float[][] _band = new float[Bands][];
    private readonly float _attack, _release;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool Enabled { get; set; }

    /// <summary>A band whose level stays under this is lowered, dBFS.</summary>
    public float ThresholdDb { get; set; } = -60f;

    /// <summary>Expansion ratio: each dB under the threshold becomes <c>Ratio</c> dB under. 1 or less is off.</summary>
    public float Ratio { get; set; } = 1f;

    public BandExpander(ISampleProvider source)
    {
        _source = source;
        _channels = Math.Max(1, source.WaveFormat.Channels);
        int rate = source.WaveFormat.SampleRate;
        for (int k = 0; k < _lowPass.Length; k++)
        {
            _lowPass[k] = new FilterBank(_channels);
            _lowPass[k].SetLowPassAll(rate, CrossoversHz[k], 0.7071f);
        }
        for (int k = 0; k < Bands; k++)
        {
            _envelope[k] = new float[_channels];
            _band[k] = [];
        }
        _attack = MathF.Exp(-1f / (AttackMs * 0.001f * rate));
        _release = MathF.Exp(-1f / (ReleaseMs * 0.001f * rate));
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        int frames = read / _channels;
        if (!Enabled || Ratio <= 1f || frames == 0) return read;
        int n = frames * _channels;
        if (_band[0].Length < n)
            for (int k = 0; k < Bands; k++) _band[k] = new float[n];

        // Split: band k is the low-pass of the remainder, the top band what is left.
        float[] rest = _band[Bands - 1];
        Array.Copy(buffer, offset, rest, 0, n);
        for (int k = 0; k < Bands - 1; k++)
        {
            _lowPass[k].Process(rest, 0, _band[k], 0, frames, false);
            for (int i = 0; i < n; i++) rest[i] -= _band[k][i];
        }

        float threshold = ThresholdDb, slope = Ratio - 1f;
        for (int i = 0; i < n; i++)
        {
            int c = i % _channels;
            float sum = 0f;
            for (int k = 0; k < Bands; k++)
            {
                float x = _band[k][i];
                float level = MathF.Abs(x);
                ref float env = ref _envelope[k][c];
                env = level > env ? _attack * env + (1f - _attack) * level : _release * env + (1f - _release) * level;
                // Example: 10 dB under the threshold with a ratio of 3 is cut by 20 dB.
                float underDb = threshold - 20f * MathF.Log10(env + 1e-9f);
                sum += underDb > 0f ? x * MathF.Pow(10f, -MathF.Min(underDb * slope, MaxCutDb) / 20f) : x;
            }
            buffer[offset + i] = sum;
        }
        return read;
    }
}
