using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Upward lift of quiet enemy sounds, per frequency band. Pass-through over an interleaved
/// float sample stream.
/// <para>
/// Each enemy channel is split into five band-pass bands, each tracked by an attack/release
/// envelope in dB. A band whose level lies between <see cref="SilenceDb"/> and
/// <see cref="UnityDb"/> is lifted by <c>(UnityDb - level) * (1 - 1/Ratio)</c>, capped at
/// <see cref="CeilingDb"/> and ramped in over the 6 dB above the silence floor. If at least
/// <see cref="DiffuseFrom"/> enemy channels are within 6 dB of the loudest one in a band, that
/// band is treated as diffuse and not lifted. Pure pass-through until <see cref="CeilingDb"/>
/// is above 0.
/// </para>
/// </summary>
public sealed class EnemyUpwardLift : ISampleProvider
{
    // Detection / carrier bands (Hz), applied to every enemy channel.
    private const int Bands = 5;
    private static readonly float[] BandHz = { 250f, 700f, 1600f, 3200f, 6000f };
    // Q of each band-pass filter.
    private static readonly float[] BandQ = { 0.9f, 0.9f, 1.0f, 1.0f, 0.9f };

    private readonly ISampleProvider _source;
    private readonly int _channels;
    /// <summary>
    /// Channels 0..3 are never enemy channels; any count other than 8, 12 or 16 gives an empty list
    /// and the effect stays pass-through.
    /// </summary>
    private readonly int[] _enemy;       // zero-based channel indexes, e.g. [4,5,6,7]
    private readonly BiquadBank[] _bank; // per-band band-pass filters over all channels
    private readonly float[][] _bandBuf; // per-band filtered channel samples for the block
    private readonly float[] _env;       // envelope [enemy*Bands + band]
    private readonly float[] _gainDb;    // smoothed lift gain per enemy band
    /// <summary>
    /// NaN fill of _lvlIn guarantees the first comparison fails, since NaN equals nothing, so the
    /// first level is always computed.
    /// </summary>
    private readonly float[] _lvl, _lvlIn, _lvlOut;     // per-variable level (dB) and its memo of the last conversion

    /// <summary>Level (dB) at and above which no lift is applied.</summary>
    public float UnityDb { get; set; } = -30f;
    /// <summary>Silence floor (dB); at or below this no lift is applied.</summary>
    public float SilenceDb { get; set; } = -62f;
    /// <summary>Ratio of the upward lift below <see cref="UnityDb"/>.</summary>
    public float Ratio { get; set; } = 3f;
    public float AttackMs { get; set; } = 5f;
    public float ReleaseMs { get; set; } = 120f;
    /// <summary>
    /// Number of enemy channels within 6 dB of the loudest one in a band from which that band
    /// is treated as a diffuse event and gets no lift.
    /// </summary>
    public int DiffuseFrom { get; set; } = 4;

    public EnemyUpwardLift(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        _enemy = _channels switch
        {
            12 => new[] { 4, 5, 6, 7, 8, 9, 10, 11 },
            16 => new[] { 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 },
            8 => new[] { 4, 5, 6, 7 },
            _ => Array.Empty<int>(),
        };
        float sr = source.WaveFormat.SampleRate;
        _env = new float[_enemy.Length * Bands];
        _gainDb = new float[_enemy.Length * Bands];
        _lvl = new float[_enemy.Length * Bands];
        _lvlIn = new float[_enemy.Length * Bands]; Array.Fill(_lvlIn, float.NaN);
        _lvlOut = new float[_enemy.Length * Bands];
        _bank = new BiquadBank[Bands];
        _bandBuf = new float[Bands][];
        for (int b = 0; b < Bands; b++)
        {
            _bandBuf[b] = Array.Empty<float>();
            // With no enemy channels the banks stay null; Read returns before using them.
            if (_enemy.Length == 0) continue;
            _bank[b] = new BiquadBank(_channels);
            _bank[b].SetBandPassConstantPeakGainAll(sr, BandHz[b], BandQ[b]);
        }
    }

    public WaveFormat WaveFormat => _source.WaveFormat;
    /// <summary>Maximum lift (dB). No lift until this is above 0 (pass-through).</summary>
    public float CeilingDb { get; set; }
    /// <summary>Largest smoothed lift (dB) reached in the last block.</summary>
    public float LastMaxLiftDb { get; private set; }

    public int Read(float[] buffer, int offset, int count)
    {
        int available = _source.Read(buffer, offset, count);
        if (CeilingDb <= 0f || _enemy.Length == 0 || available <= 0) return available; // pass-through

        int sampleRate = WaveFormat.SampleRate;
        // One-pole coefficient: 5 ms at 48000 Hz is 240 samples, giving exp(-1/240) ≈ 0.9958.
        float attackCoef = MathF.Exp(-1f / (AttackMs * 0.001f * sampleRate));
        float relCoef = MathF.Exp(-1f / (ReleaseMs * 0.001f * sampleRate));
        float meanCoef = MathF.Exp(-1f / (0.060f * sampleRate)); // ~60 ms smoothing for a rising lift

        // Ratio is floored at 1.01 so the factor stays above zero; Ratio 3 gives 1 - 1/3 ≈ 0.667.
        float ratioInv = 1f - 1f / MathF.Max(Ratio, 1.01f);

        // A trailing partial frame is left unprocessed but still returned in the count.
        int frames = available / _channels;
        float maxLiftDb = 0f;

        int channels = _channels;
        int enemyCount = _enemy.Length;
        int[] enemy = _enemy;
        float[] env = _env;
        float[] gainDb = _gainDb;
        float[] lvl = _lvl;
        float[] lvlIn = _lvlIn;
        float[] lvlOut = _lvlOut;
        float ceilingDb = CeilingDb;
        float unityDb = UnityDb;
        float silenceDb = SilenceDb;
        int diffuseFrom = DiffuseFrom;

        // Scratch: per frame, the loudest envelope of each band across the enemy channels, and
        // per band the cached count of enemy channels within 6 dB of it (-1 = not yet counted).
        Span<float> bandEnv = stackalloc float[Bands];
        Span<int> above = stackalloc int[Bands];
        float[][] bandBuf = _bandBuf;

        for (int b = 0; b < Bands; b++)
        {
            // Band buffers only grow, so a smaller block reuses the larger array.
            if (bandBuf[b].Length < frames * channels) bandBuf[b] = new float[frames * channels];
            _bank[b].Process(buffer, offset, bandBuf[b], 0, frames, false);
        }

        for (int f = 0; f < frames; f++)
        {
            int sampleBase = offset + f * channels;
            int bb = f * channels;

            bandEnv.Clear();    // the per-frame maximum needs a zero seed.

            for (int ei = 0; ei < enemyCount; ei++)
            {
                int ch = enemy[ei];
                for (int bnd = 0; bnd < Bands; bnd++)
                {
                    float s = bandBuf[bnd][bb + ch];
                    int ix = ei * Bands + bnd;
                    // Smoothed magnitude envelope (attack on rise, release on fall).
                    float a = MathF.Abs(s);
                    float prevEnv = env[ix];
                    float env0 = a > prevEnv ? attackCoef * prevEnv + (1f - attackCoef) * a : relCoef * prevEnv + (1f - relCoef) * a;
                    env[ix] = env0;
                    bandEnv[bnd] = MathF.Max(bandEnv[bnd], env0);
                    // Floor at 1e-7 keeps log10 finite for a silent band; it maps to -140 dB,
                    // below the silence floor.
                    float levelDb = MathF.Max(env0, 1e-7f);
                    // log10 only when the envelope value changed since the last conversion.
                    if (levelDb == lvlIn[ix]) levelDb = lvlOut[ix];
                    else { float lv = 20f * MathF.Log10(levelDb); lvlIn[ix] = levelDb; lvlOut[ix] = lv; levelDb = lv; }
                    lvl[ix] = levelDb;
                }
            }

            // Per-enemy, per-band lift.
            for (int bnd = 0; bnd < Bands; bnd++) above[bnd] = -1;
            for (int ei = 0; ei < enemyCount; ei++)
            {
                int ch = enemy[ei];
                float s = buffer[sampleBase + ch];
                float inputLift = 0f;
                for (int bnd = 0; bnd < Bands; bnd++)
                {
                    int ix = ei * Bands + bnd;
                    float lv = lvl[ix];
                    float candLift = 0f;
                    if (lv > silenceDb && lv < unityDb)
                    {
                        // Example with defaults: a level of -50 dB gives (-30 + 50) * 0.667 ≈ 13.3
                        // dB before the ceiling cap.
                        candLift = MathF.Min(ceilingDb, (unityDb - lv) * ratioInv);
                        // Example: 3 dB above -62 gives a factor of 0.5; 6 dB or more gives full
                        // lift.
                        candLift *= Math.Clamp((lv - silenceDb) / 6f, 0f, 1f);   // gentle ramp above the silence floor
                        // Diffuse gate: count the enemy channels within 6 dB of the loudest one
                        // in this band; if too many are live at once, the band gets no lift.
                        int live = above[bnd];
                        if (live < 0)
                        {
                            live = 0;
                            float maxE = MathF.Max(bandEnv[bnd], 1e-7f);
                            float top = 20f * MathF.Log10(maxE);
                            for (int jj = 0; jj < enemyCount; jj++)
                                if (lvl[jj * Bands + bnd] > top - 6f) live++;
                            above[bnd] = live;
                        }
                        if (live >= diffuseFrom) candLift = 0f;
                    }
                    float ratePrev = gainDb[ix];
                    // A falling target is taken at once, so the lift never exceeds the current
                    // target; only rises are smoothed over about 60 ms.
                    float rate = candLift < ratePrev ? candLift
                                                     : meanCoef * ratePrev + (1f - meanCoef) * candLift;
                    gainDb[ix] = rate;
                    maxLiftDb = MathF.Max(maxLiftDb, rate);

                    // Add the band's filtered signal scaled by (linear gain - 1), raising the band by `rate` dB.
                    float t = rate == 0f ? 0f : MathF.Pow(10f, rate / 20f) - 1f;
                    inputLift += bandBuf[bnd][bb + ch] * t;
                }
                // Bands overlap, so lifts can stack; the sum is clamped to full scale.
                buffer[sampleBase + ch] = Math.Clamp(s + inputLift, -1f, 1f);
            }
        }
        LastMaxLiftDb = maxLiftDb;

        return available;
    }
}
