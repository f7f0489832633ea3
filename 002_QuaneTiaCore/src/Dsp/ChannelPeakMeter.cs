using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// A pass-through <see cref="ISampleProvider"/> that records the maximum absolute sample value
/// (normalized float, 0..1+) it has passed per channel since the last reset, giving per-channel
/// peak dBFS without a separate analysis pass.
/// </summary>
public sealed class ChannelPeakMeter : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly float[] _peak;   // max |sample| per channel

    public WaveFormat WaveFormat => _source.WaveFormat;

    public ChannelPeakMeter(ISampleProvider source)
    {
        _source = source;
        // At least one slot, so i % ch below never divides by zero.
        _peak = new float[Math.Max(1, source.WaveFormat.Channels)];
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int n = _source.Read(buffer, offset, count);
        int ch = _peak.Length;
        for (int i = 0; i < n; i++)
        {
            // Channel comes from the sample's index past offset, so offset and every read count
            // must fall on frame boundaries or channels swap.
            int c = i % ch;
            float a = MathF.Abs(buffer[offset + i]);
            if (a > _peak[c]) _peak[c] = a;
        }
        return n;
    }

    /// <summary>Returns the per-channel peak (in dBFS, 0 = full scale) accumulated since the last
    /// call, and resets. A peak of exactly 0 (a silent channel) is reported as <c>-100</c> dB.</summary>
    public float[] ReadAndResetPeaksDb()
    {
        var dbs = new float[_peak.Length];
        for (int c = 0; c < _peak.Length; c++)
        {
            // Example: a peak of 0.5 gives 20*log10(0.5) ≈ -6.02 dBFS; a peak above 1 gives a
            // positive value.
            dbs[c] = _peak[c] > 0f ? 20f * MathF.Log10(_peak[c]) : -100f;
            // Reset leaves the meter at zero so the next interval's peak starts fresh.
            _peak[c] = 0f;
        }
        return dbs;
    }
}
