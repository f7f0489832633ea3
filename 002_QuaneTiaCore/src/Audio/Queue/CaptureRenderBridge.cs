using System.Diagnostics;
using NAudio.Wave;

namespace QuaneTia.Core.Audio.Queue;

/// <summary>
/// The queue between the two device clocks: the capture of the virtual cable writes into it, the
/// render to the headphones pulls from it (through the processing chain) as an
/// <see cref="ISampleProvider"/>. The two clocks never run at exactly the same rate, so the read
/// side resamples by a small speed correction (linear interpolation) that keeps the buffered audio
/// near a target cushion: a faster capture is played slightly faster, a slower one slightly slower.
/// A read that finds the queue empty plays silence and counts an underrun; playback then waits for
/// the cushion to fill again. Audio that piled up past a bound (a stalled render) is dropped by
/// <see cref="RecoverCaptureBacklogIfNeeded"/>, so the delay does not stay long.
/// One producer (the capture thread) and one consumer (the render thread) may run at once; the
/// statistics may be read from any other thread.
/// </summary>
public sealed class CaptureRenderBridge : ISampleProvider
{
    // Target of buffered audio, in ms: two 10 ms device periods plus a margin.
    private const double CushionMs = 30;

    // Backlog bound, in ms, past which the oldest audio is dropped.
    private const double BacklogLimitMs = 200;

    /// <summary>Largest speed correction, in percent either way.</summary>
    public const double MaxSpeedPercent = 1.0;

    // Speed correction (percent) per ms of cushion error, and per ms·s of accumulated error: the
    // integral part learns the steady clock drift so the cushion settles on its target. Together
    // they give a nearly critically damped loop with a time constant of about 6 s; a 10 ms jump of
    // the level moves the speed by 0.3 %, far below an audible pitch change.
    private const double ProportionalPercentPerMs = 0.03;
    private const double IntegralPercentPerMsSecond = 0.0025;
    // The buffered level jumps by whole device periods; the regulation follows its average.
    private const double LevelSmoothingMs = 1000;
    // The ring holds this much audio; older audio is dropped when a write would overflow it.
    private const double CapacityMs = 2000;

    private readonly object _lock = new();
    private readonly int _channels;
    private readonly int _sampleRate;
    private readonly Func<double> _clockMs;

    private readonly float[] _ring;
    private readonly int _capacityFrames;
    private int _head;   // frame index of the oldest queued frame
    private int _count;  // queued frames

    // Interpolation state: the output lies between _previous (the last frame taken off the queue)
    // and the queue's head, at _fraction of the way.
    private readonly float[] _previous;
    private double _fraction;
    private bool _primed;

    private double _smoothedMs;
    private double _integral;
    private double _speedPercent;
    private int _underruns;
    private int _backlogDrops;

    private double _lastWriteMs = double.NaN;
    private double _worstRenderMs;
    private double _worstWaitMs;
    private int _lateRenders;
    private int _lateWaits;
    private (int, int) _lateReadContext = (-1, -1);

    /// <param name="channels">Interleaved channels of the captured stream.</param>
    /// <param name="sampleRate">Rate of both sides, in Hz.</param>
    /// <param name="clockMs">Time source in ms for the timing statistics (tests pass a synthetic one).</param>
    public CaptureRenderBridge(int channels, int sampleRate = 48000, Func<double>? clockMs = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(channels, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 1);
        _channels = channels;
        _sampleRate = sampleRate;
        _clockMs = clockMs ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        _capacityFrames = Math.Max(1, (int)(CapacityMs * sampleRate / 1000));
        _ring = new float[_capacityFrames * channels];
        _previous = new float[channels];
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>Audio waiting in the queue right now, in ms.</summary>
    public double CaptureBufferedMs
    {
        get { lock (_lock) return FramesToMs(_count); }
    }

    /// <summary>The cushion the correction regulates: the buffered audio averaged over the last reads, in ms.</summary>
    public double BridgeCushionMs
    {
        get { lock (_lock) return _smoothedMs; }
    }

    /// <summary>The current speed correction in percent: positive plays faster (the capture runs ahead).</summary>
    public double BridgeSpeedPercent
    {
        get { lock (_lock) return _speedPercent; }
    }

    /// <summary>Reads that ran out of audio and played silence.</summary>
    public int BridgeUnderrunCount
    {
        get { lock (_lock) return _underruns; }
    }

    /// <summary>Times stale audio was dropped: a backlog past the bound, or a write into a full queue.</summary>
    public int BridgeBacklogDropCount
    {
        get { lock (_lock) return _backlogDrops; }
    }

    /// <summary>Thread priority and CPU core of the render thread at the last late render (-1, -1 before any).</summary>
    public (int, int) PlaybackLateReadContext
    {
        get { lock (_lock) return _lateReadContext; }
    }

    /// <summary>
    /// The capture side: appends interleaved samples (whole frames) to the queue. The time since
    /// the previous write is the capture wait; a wait longer than the cushion counts as late.
    /// </summary>
    public void Write(ReadOnlySpan<float> samples)
    {
        int frames = samples.Length / _channels;
        double now = _clockMs();
        lock (_lock)
        {
            if (!double.IsNaN(_lastWriteMs))
            {
                double waitMs = now - _lastWriteMs;
                _worstWaitMs = Math.Max(_worstWaitMs, waitMs);
                if (waitMs > CushionMs) _lateWaits++;
            }
            _lastWriteMs = now;
            if (frames == 0) return;

            // More than the ring holds: only the newest part can be kept.
            if (frames > _capacityFrames)
            {
                samples = samples.Slice((frames - _capacityFrames) * _channels);
                frames = _capacityFrames;
            }
            int overflow = _count + frames - _capacityFrames;
            if (overflow > 0)
            {
                DropOldest(overflow);
                _backlogDrops++;
            }

            int tail = (_head + _count) % _capacityFrames;
            int first = Math.Min(frames, _capacityFrames - tail);
            samples.Slice(0, first * _channels).CopyTo(_ring.AsSpan(tail * _channels));
            samples.Slice(first * _channels, (frames - first) * _channels).CopyTo(_ring);
            _count += frames;
        }
    }

    /// <summary>
    /// The render side: fills the whole request, resampled by the speed correction; silence where
    /// the queue ran dry (an underrun) or while the cushion fills at the start and after an underrun.
    /// </summary>
    public int Read(float[] buffer, int offset, int count)
    {
        int frames = count / _channels;
        int written = 0;
        lock (_lock)
        {
            if (!_primed && FramesToMs(_count) >= CushionMs && _count > 0)
            {
                TakeFrame(_previous);
                _fraction = 0;
                _smoothedMs = FramesToMs(_count);
                _primed = true;
            }

            if (_primed && frames > 0)
            {
                UpdateSpeed(FramesToMs(frames));
                double step = 1 + _speedPercent / 100;
                for (; written < frames; written++)
                {
                    while (_fraction >= 1 && _count > 0)
                    {
                        TakeFrame(_previous);
                        _fraction -= 1;
                    }
                    if (_fraction >= 1 || _count == 0)
                    {
                        _underruns++;
                        _primed = false;
                        break;
                    }
                    int next = _head * _channels;
                    float t = (float)_fraction;
                    int o = offset + written * _channels;
                    for (int c = 0; c < _channels; c++)
                        buffer[o + c] = _previous[c] + (_ring[next + c] - _previous[c]) * t;
                    _fraction += step;
                }
            }
        }
        Array.Clear(buffer, offset + written * _channels, count - written * _channels);
        return count;
    }

    /// <summary>
    /// Drops the oldest audio down to the cushion when more than the backlog bound has piled up
    /// (the render stalled while the capture went on), so the delay goes back to normal at once
    /// instead of through seconds of faster playback. Called by the window's timer.
    /// </summary>
    public void RecoverCaptureBacklogIfNeeded()
    {
        lock (_lock)
        {
            if (FramesToMs(_count) <= BacklogLimitMs) return;
            DropOldest(_count - MsToFrames(CushionMs));
            _backlogDrops++;
            // The error that built the backlog says nothing about the clocks' drift.
            _smoothedMs = FramesToMs(_count);
            _integral = 0;
            _speedPercent = 0;
        }
    }

    /// <summary>
    /// Worst render time and worst capture wait (ms), late renders and late waits since the last
    /// call; the call starts a new window.
    /// </summary>
    public (double, double, int, int) PlaybackTimingSnapshot()
    {
        lock (_lock)
        {
            var snapshot = (_worstRenderMs, _worstWaitMs, _lateRenders, _lateWaits);
            _worstRenderMs = _worstWaitMs = 0;
            _lateRenders = _lateWaits = 0;
            return snapshot;
        }
    }

    /// <summary>
    /// Wraps the end of the processing chain so each render pull is timed: the time one pull takes
    /// is the render time, and a pull slower than the audio it produced is late.
    /// </summary>
    public ISampleProvider MeasureRender(ISampleProvider output) => new RenderTimer(this, output);

    private void RecordRender(double elapsedMs, double producedMs)
    {
        bool late = elapsedMs > producedMs;
        var context = late ? ((int)Thread.CurrentThread.Priority, Thread.GetCurrentProcessorId()) : default;
        lock (_lock)
        {
            _worstRenderMs = Math.Max(_worstRenderMs, elapsedMs);
            if (!late) return;
            _lateRenders++;
            _lateReadContext = context;
        }
    }

    /// <summary>One step of the PI regulation of the averaged cushion, before a read of <paramref name="blockMs"/>.</summary>
    private void UpdateSpeed(double blockMs)
    {
        double alpha = 1 - Math.Exp(-blockMs / LevelSmoothingMs);
        _smoothedMs += (FramesToMs(_count) - _smoothedMs) * alpha;
        double error = _smoothedMs - CushionMs;
        double integral = _integral + error * blockMs / 1000;
        double speed = ProportionalPercentPerMs * error + IntegralPercentPerMsSecond * integral;
        // The accumulated error only grows while the correction is not at its limit.
        if (Math.Abs(speed) < MaxSpeedPercent) _integral = integral;
        _speedPercent = Math.Clamp(speed, -MaxSpeedPercent, MaxSpeedPercent);
    }

    private void TakeFrame(float[] into)
    {
        Array.Copy(_ring, _head * _channels, into, 0, _channels);
        _head = (_head + 1) % _capacityFrames;
        _count--;
    }

    private void DropOldest(int frames)
    {
        frames = Math.Clamp(frames, 0, _count);
        _head = (_head + frames) % _capacityFrames;
        _count -= frames;
    }

    private double FramesToMs(int frames) => frames * 1000.0 / _sampleRate;

    private int MsToFrames(double ms) => (int)(ms * _sampleRate / 1000);

    private sealed class RenderTimer(CaptureRenderBridge bridge, ISampleProvider output) : ISampleProvider
    {
        public WaveFormat WaveFormat => output.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            double start = bridge._clockMs();
            int read = output.Read(buffer, offset, count);
            var format = output.WaveFormat;
            double producedMs = (double)count / Math.Max(1, format.Channels) * 1000 / format.SampleRate;
            bridge.RecordRender(bridge._clockMs() - start, producedMs);
            return read;
        }
    }
}
