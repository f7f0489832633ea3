using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using QuaneTia.Core.Audio.Queue;

namespace QuaneTia.Core.Audio;

/// <summary>
/// WASAPI shared-mode capture of the virtual cable's recording side (what the routed game plays
/// into the cable comes out there), as 32-bit float at 48 kHz with the endpoint's own channel
/// count, written into a <see cref="CaptureRenderBridge"/>. A failure of the capture thread is kept
/// in <see cref="LastError"/> rather than thrown, since it happens on that thread.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CableCapture : IDisposable
{
    // Length of the WASAPI capture buffer, in ms: room for a few device periods.
    private const int BufferMs = 50;

    private readonly WasapiCapture _capture;
    private CaptureRenderBridge? _bridge;
    private volatile Exception? _lastError;

    public CableCapture(MMDevice captureDevice)
    {
        _capture = new WasapiCapture(captureDevice, useEventSync: true, BufferMs);
        // The engine's mix format keeps its channel layout; only a rate or sample type other than
        // 48 kHz float is asked for, and WASAPI converts.
        var mix = _capture.WaveFormat;
        if (mix.SampleRate != AudioProcessingPipeline.TargetSampleRate || mix.Encoding != WaveFormatEncoding.IeeeFloat || mix.BitsPerSample != 32)
            _capture.WaveFormat = new WaveFormatExtensible(AudioProcessingPipeline.TargetSampleRate, 32, mix.Channels);
        ChannelCount = mix.Channels;
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;
    }

    /// <summary>Channels of the captured stream (2, 8, 12 or 16 for the cable).</summary>
    public int ChannelCount { get; }

    /// <summary>The failure that stopped the capture, or null while it runs or stopped normally.</summary>
    public Exception? LastError => _lastError;

    /// <summary>Starts capturing into <paramref name="bridge"/> (which has <see cref="ChannelCount"/> channels).</summary>
    public void Start(CaptureRenderBridge bridge)
    {
        _bridge = bridge;
        _capture.StartRecording();
    }

    /// <summary>Stops and waits for the capture thread, then releases the device. Never throws.</summary>
    public void Dispose()
    {
        try
        {
            _capture.Dispose();
        }
        catch
        {
            // The device may already be gone.
        }
    }

    /// <summary>
    /// The recording endpoint of the same virtual cable as <paramref name="cableRender"/>: both
    /// endpoints belong to one device, whose name (not the endpoints' own, which can be renamed)
    /// they share. Null when the cable has no active recording endpoint.
    /// </summary>
    public static MMDevice? FindCableCaptureDevice(MMDevice cableRender)
    {
        string device = cableRender.DeviceFriendlyName;
        using var enumerator = new MMDeviceEnumerator();
        foreach (var capture in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            if (string.Equals(capture.DeviceFriendlyName, device, StringComparison.OrdinalIgnoreCase))
                return capture;
            capture.Dispose();
        }
        return null;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        _bridge?.Write(MemoryMarshal.Cast<byte, float>(e.Buffer.AsSpan(0, e.BytesRecorded)));
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null) _lastError = e.Exception;
    }
}
