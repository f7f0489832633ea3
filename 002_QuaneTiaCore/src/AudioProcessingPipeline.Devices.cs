using NAudio.CoreAudioApi;
using QuaneTia.Core.Audio;
using QuaneTia.Core.Audio.Queue;
using QuaneTia.Core.Audio.Session;
using QuaneTia.Core.Devices;
using QuaneTia.Core.Presets;

namespace QuaneTia.Core;

/// <summary>
/// The device side of the engine: the game's audio session routed to the virtual cable, the
/// cable captured into the capture-to-render bridge, the chain built on the bridge, and the
/// result rendered to the headphones. WASAPI and the routing run on Windows only.
/// </summary>
public sealed partial class AudioProcessingPipeline
{
    private readonly object _startLock = new();
    private GameAudioRoute? _route;
    private CableCapture? _capture;
    private CaptureRenderBridge? _bridge;
    private HeadphoneRender? _render;
    private volatile bool _isRunning;

    public bool IsRunning => _isRunning;

    /// <summary>The latency target given to the last Start.</summary>
    public int LatencyMs { get; private set; }

    /// <summary>The cable's channel count while running (2, 8, 12 or 16); 0 when unknown.</summary>
    public int CaptureChannelCount => _capture?.ChannelCount ?? 0;

    /// <summary>Why the capture or the render stopped on its own, if it did.</summary>
    public Exception? LastCaptureError => _capture?.LastError ?? _render?.LastError;

    public double CaptureBufferedMs => _bridge?.CaptureBufferedMs ?? 0;
    public double BridgeCushionMs => _bridge?.BridgeCushionMs ?? 0;
    public double BridgeSpeedPercent => _bridge?.BridgeSpeedPercent ?? 0;
    public int BridgeUnderrunCount => _bridge?.BridgeUnderrunCount ?? 0;
    public int BridgeBacklogDropCount => _bridge?.BridgeBacklogDropCount ?? 0;

    /// <summary>Drops stale captured audio past the bridge's bound (the window calls it every 300 ms).</summary>
    public void RecoverCaptureBacklogIfNeeded() => _bridge?.RecoverCaptureBacklogIfNeeded();

    /// <summary>Worst render ms, worst capture-wait ms, late renders, late waits since the last call.</summary>
    public (double, double, int, int) PlaybackTimingSnapshot() => _bridge?.PlaybackTimingSnapshot() ?? default;

    /// <summary>Thread priority and CPU core at the last late read; (-1, -1) before any.</summary>
    public (int, int) PlaybackLateReadContext => _bridge?.PlaybackLateReadContext ?? (-1, -1);

    /// <summary>
    /// Applies the profile, routes the game's audio to the cable, captures the cable, builds the
    /// chain on it and plays it to <paramref name="outputDevice"/>. Throws
    /// PerAppAudioRoutingException when the game has no audio session; any failure leaves the
    /// pipeline stopped.
    /// </summary>
    public void Start(int processId, MMDevice outputDevice, AudioProfile profile, int latencyMs)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Audio processing runs on Windows only.");
        lock (_startLock)
        {
            Stop();
            ApplyProfile(profile);
            LatencyMs = latencyMs;
            try
            {
                var cable = AudioDeviceCatalog.GetVirtualCableInputDevice()
                    ?? throw new InvalidOperationException("Virtual cable not found.");
                var cableRecording = CableCapture.FindCableCaptureDevice(cable)
                    ?? throw new InvalidOperationException("The cable's recording side is not active.");
                _route = GameAudioRoute.Apply(processId, cable);
                _capture = new CableCapture(cableRecording);
                _bridge = new CaptureRenderBridge(_capture.ChannelCount, TargetSampleRate);
                var chain = BuildChain(_bridge);
                _render = new HeadphoneRender(outputDevice, latencyMs, _bridge.MeasureRender(chain));
                _capture.Start(_bridge);
                _render.Start();
                _isRunning = true;
            }
            catch
            {
                Stop();
                throw;
            }
        }
    }

    /// <summary>
    /// Stops render and capture and undoes the routing. Idempotent, never throws, safe after a
    /// failed Start and from any thread (no lock: a Stop on the render thread must not wait for a
    /// Stop that is joining that thread).
    /// </summary>
    public void Stop()
    {
        _isRunning = false;
        Interlocked.Exchange(ref _render, null)?.Dispose();
        Interlocked.Exchange(ref _capture, null)?.Dispose();
        Interlocked.Exchange(ref _route, null)?.Undo();
        _bridge = null;
    }

    partial void StopDevices() => Stop();
}
