using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace QuaneTia.Core.Audio;

/// <summary>
/// WASAPI shared-mode, event-driven playback of the processed stream on the chosen output device,
/// with a buffer of the given latency. The stream is handed over as 32-bit float in an extensible
/// format (any channel count); WASAPI converts to the device's mix format. A failure of the
/// playback thread is kept in <see cref="LastError"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class HeadphoneRender : IDisposable
{
    private readonly WasapiOut _output;
    private readonly FloatWaveProvider _provider;
    private volatile Exception? _lastError;

    public HeadphoneRender(MMDevice outputDevice, int latencyMs, ISampleProvider source)
    {
        _output = new WasapiOut(outputDevice, AudioClientShareMode.Shared, useEventSync: true, latencyMs);
        _output.PlaybackStopped += (_, e) =>
        {
            if (e.Exception is not null) _lastError = e.Exception;
        };
        _provider = new FloatWaveProvider(source);
        _output.Init(_provider);
    }

    /// <summary>The failure that stopped playback, or null.</summary>
    public Exception? LastError => _lastError;

    public void Start() => _output.Play();

    /// <summary>
    /// Stops playback, waits for the playback thread and releases the device. Never throws. Called
    /// on the playback thread itself (from a handler of an event the chain raises there), the wait
    /// would never end, so the release is left to a pool thread.
    /// </summary>
    public void Dispose()
    {
        if (Environment.CurrentManagedThreadId == _provider.ReaderThreadId)
            ThreadPool.QueueUserWorkItem(_ => Release());
        else
            Release();
    }

    private void Release()
    {
        try
        {
            _output.Dispose();
        }
        catch
        {
            // The device may already be gone.
        }
    }

    /// <summary>Presents float samples as the bytes WasapiOut reads, in an extensible float format.</summary>
    private sealed class FloatWaveProvider(ISampleProvider source) : IWaveProvider
    {
        private float[] _samples = [];

        /// <summary>Managed id of the thread that last read (the playback thread), 0 before any read.</summary>
        public volatile int ReaderThreadId;

        public WaveFormat WaveFormat { get; } =
            new WaveFormatExtensible(source.WaveFormat.SampleRate, 32, source.WaveFormat.Channels);

        public int Read(byte[] buffer, int offset, int count)
        {
            ReaderThreadId = Environment.CurrentManagedThreadId;
            int wanted = count / sizeof(float);
            if (_samples.Length < wanted) _samples = new float[wanted];
            int read = source.Read(_samples, 0, wanted);
            MemoryMarshal.AsBytes(_samples.AsSpan(0, read)).CopyTo(buffer.AsSpan(offset));
            return read * sizeof(float);
        }
    }
}
