namespace QuaneTia.Core.Dsp;

/// <summary>
/// A bounded queue of extra samples for footstep boosts, kept apart from the main mix.
/// Holds at most one second of audio; when full, the oldest sample is dropped.
/// </summary>
public sealed class FootstepBypassBus(int channels, int sampleRate)
{
    private readonly Queue<float> _queue = new();
    /// <summary>
    /// One second of interleaved samples: 2 channels at 48000 Hz gives 96000 entries.
    /// </summary>
    private readonly int _max = channels * sampleRate;

    public int Channels { get; } = channels;

    /// <summary>Gain of this bus, in dB.</summary>
    public float GainDb { get; set; }

    public void Write(float sample)
    {
        // Drops the oldest sample so writes never block, keeping only the newest second.
        if (_queue.Count >= _max)
            _queue.Dequeue();
        _queue.Enqueue(sample);
    }

    /// <summary>
    /// Returns silence on underrun so a reader can always pull without waiting.
    /// </summary>
    public float ReadOrZero() => _queue.Count > 0 ? _queue.Dequeue() : 0f;
}
