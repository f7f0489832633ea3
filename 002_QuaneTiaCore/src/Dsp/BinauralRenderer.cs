using NAudio.Wave;
using QuaneTia.Core.Dsp.Hrir;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Renders a multichannel stream (one channel per <see cref="VirtualSpeaker"/> of its layout, e.g.
/// <see cref="SevenOneFourLayout.ForChannels"/>) to two ears with a spherical head model computed
/// from each speaker's angles; no measured HRIR is used. Per speaker and ear:
/// <list type="bullet">
/// <item>the interaural delay: the extra path around a head of radius <see cref="HeadRadiusM"/> to
/// an ear facing away from the speaker (at most about 0.66 ms), read with linear interpolation;</item>
/// <item>the head shadow: a first-order shelf, flat in the bass, that lifts the treble up to 6 dB at
/// an ear facing the speaker and cuts it up to 20 dB at an ear turned away.</item>
/// </list>
/// The angle between the speaker and each ear's axis drives both (elevation included), after the
/// Brown–Duda structural model. The LFE, which has no position, goes to both ears at −3 dB.
/// </summary>
public sealed class BinauralRenderer : ISampleProvider
{
    public const float HeadRadiusM = 0.0875f;
    private const float SpeedOfSound = 343f;
    private const float LfeGain = 0.7071f;
    /// <summary>Shadow at the ear turned away from the speaker (Brown–Duda's α min and θ min).</summary>
    private const float AlphaMin = 0.1f, ThetaMinDeg = 150f;
    /// <summary>Delay line length per speaker, a power of two above the longest delay.</summary>
    private const int Ring = 64;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly bool[] _isLfe;
    // Per speaker, per ear (index speaker * 2 + ear, ear 0 = left): delay in samples and the
    // shelf's coefficients and state (y = b0 x + b1 x1 − a1 y1).
    private readonly float[] _delay, _b0, _b1, _a1, _x1, _y1;
    private readonly float[] _ring;
    private int _pos;
    private float[] _input = Array.Empty<float>();

    public WaveFormat WaveFormat { get; }

    public BinauralRenderer(ISampleProvider source, IReadOnlyList<VirtualSpeaker> speakers)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        if (speakers.Count != _channels)
            throw new ArgumentException($"The layout has {speakers.Count} speakers for {_channels} channels.", nameof(speakers));
        int rate = source.WaveFormat.SampleRate;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 2);
        _isLfe = new bool[_channels];
        _delay = new float[_channels * 2];
        _b0 = new float[_channels * 2];
        _b1 = new float[_channels * 2];
        _a1 = new float[_channels * 2];
        _x1 = new float[_channels * 2];
        _y1 = new float[_channels * 2];
        _ring = new float[_channels * Ring];

        float headTime = HeadRadiusM / SpeedOfSound;
        // Bilinear transform of (1 + α s / 2ω0) / (1 + s / 2ω0), ω0 = c / a.
        float t = rate * headTime;
        for (int s = 0; s < _channels; s++)
        {
            var speaker = speakers[s];
            if (speaker.AzimuthDeg is not float azimuth)
            {
                _isLfe[s] = true;
                continue;
            }
            float az = azimuth * MathF.PI / 180f, el = speaker.ElevationDeg * MathF.PI / 180f;
            // x points right: the cosine between the speaker and the right ear's axis.
            float lateral = MathF.Cos(el) * MathF.Sin(az);
            for (int ear = 0; ear < 2; ear++)
            {
                float theta = MathF.Acos(Math.Clamp(ear == 0 ? -lateral : lateral, -1f, 1f));
                // Path to the ear relative to the head's centre: −a/c cos θ on the lit side, around
                // the head beyond 90°; shifted so the nearest ear gets no delay.
                float path = theta < MathF.PI / 2f ? -MathF.Cos(theta) : theta - MathF.PI / 2f;
                float alpha = 1f + AlphaMin / 2f + (1f - AlphaMin / 2f) * MathF.Cos(theta * 180f / ThetaMinDeg);
                int i = s * 2 + ear;
                _delay[i] = (path + 1f) * headTime * rate;
                _b0[i] = (1f + alpha * t) / (1f + t);
                _b1[i] = (1f - alpha * t) / (1f + t);
                _a1[i] = (1f - t) / (1f + t);
            }
        }
    }

    /// <summary>Reads the frames of <paramref name="count"/> stereo samples from the source and renders them.</summary>
    public int Read(float[] buffer, int offset, int count)
    {
        int wanted = count / 2 * _channels;
        if (_input.Length < wanted) _input = new float[wanted];
        int frames = _source.Read(_input, 0, wanted) / _channels;
        for (int f = 0; f < frames; f++)
        {
            float left = 0f, right = 0f;
            int b = f * _channels;
            for (int s = 0; s < _channels; s++)
            {
                float x = _input[b + s];
                if (_isLfe[s])
                {
                    left += x * LfeGain;
                    right += x * LfeGain;
                    continue;
                }
                _ring[s * Ring + _pos] = x;
                left += Ear(s * 2, s * Ring);
                right += Ear(s * 2 + 1, s * Ring);
            }
            _pos = (_pos + 1) & (Ring - 1);
            buffer[offset + f * 2] = left;
            buffer[offset + f * 2 + 1] = right;
        }
        return frames * 2;
    }

    /// <summary>One speaker heard at one ear: its delayed sample through the ear's shadow shelf.</summary>
    private float Ear(int i, int ringBase)
    {
        float d = _delay[i];
        int whole = (int)d;
        float frac = d - whole;
        float a = _ring[ringBase + ((_pos - whole) & (Ring - 1))];
        float b = _ring[ringBase + ((_pos - whole - 1) & (Ring - 1))];
        float x = a + (b - a) * frac;
        float y = _b0[i] * x + _b1[i] * _x1[i] - _a1[i] * _y1[i];
        _x1[i] = x;
        _y1[i] = y;
        return y;
    }
}
