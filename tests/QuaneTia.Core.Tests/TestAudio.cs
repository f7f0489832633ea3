using NAudio.Wave;

namespace QuaneTia.Core.Tests;

/// <summary>Test helpers: an interleaved float buffer as an ISampleProvider, and level measures.</summary>
internal sealed class BufferSource(float[] samples, int channels, int sampleRate = 48000) : ISampleProvider
{
    private int _position;

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);

    public int Read(float[] buffer, int offset, int count)
    {
        int n = Math.Min(count, samples.Length - _position);
        Array.Copy(samples, _position, buffer, offset, n);
        _position += n;
        return n;
    }
}

internal static class TestAudio
{
    /// <summary>A sine of the given frequency and amplitude on one channel of an interleaved buffer.</summary>
    public static float[] Tone(float hz, float amplitude, int frames, int channels = 2, int channel = 0, int sampleRate = 48000)
    {
        var data = new float[frames * channels];
        for (int f = 0; f < frames; f++)
            data[f * channels + channel] = amplitude * MathF.Sin(2f * MathF.PI * hz * f / sampleRate);
        return data;
    }

    /// <summary>Reads a provider to its end in blocks of the given size.</summary>
    public static float[] ReadAll(ISampleProvider provider, int total, int block = 960)
    {
        var output = new float[total];
        int done = 0;
        while (done < total)
        {
            int read = provider.Read(output, done, Math.Min(block, total - done));
            if (read <= 0) break;
            done += read;
        }
        return output;
    }

    /// <summary>RMS of one channel over the frames from <paramref name="fromFrame"/> on.</summary>
    public static double Rms(float[] data, int channels, int channel, int fromFrame = 0)
    {
        double sum = 0;
        int count = 0;
        for (int i = fromFrame * channels + channel; i < data.Length; i += channels)
        {
            sum += data[i] * data[i];
            count++;
        }
        return Math.Sqrt(sum / Math.Max(1, count));
    }

    public static double Db(double linear) => 20 * Math.Log10(Math.Max(linear, 1e-12));
}
