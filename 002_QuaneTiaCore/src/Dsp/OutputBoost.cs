/*
 * Scales every sample by GainPercent/100, so 50% halves the level and 200% doubles it.
 */
using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// 输出增益适配器 (Output Gain Adapter)
/// 将 0~200% 的用户增益映射为线性音量缩放 (0% = 静音, 100% = 1.0, 200% = 2.0)
/// </summary>
public sealed class OutputBoost : ISampleProvider
{
    public float GainPercent { get; set; } = 100f;
    private readonly ISampleProvider _source;

    public OutputBoost(ISampleProvider source) => _source = source;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(float[] buffer, int offset, int count)
    {
        int samplesRead = _source.Read(buffer, offset, count);
        // No clamping is applied, so percentages above 100 can push samples beyond ±1, and a
        // negative percentage inverts the polarity.
        float linearGain = GainPercent / 100f;
        // At exactly 100% the buffer is returned without touching any sample.
        if (linearGain == 1.0f) return samplesRead;

        // 应用简单线性增益
        for (int i = 0; i < samplesRead; i++)
            buffer[offset + i] *= linearGain;

        return samplesRead;
    }
}
