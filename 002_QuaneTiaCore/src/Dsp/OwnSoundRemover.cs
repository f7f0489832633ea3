/*
 * For streams with at least 8 channels, detects frames where the front pair (indexes 0 and 1)
 * carries a centered sound louder than its side difference and the remaining channels, and ducks
 * that pair's mid component. Read runs envelope followers on the undelayed input, picks a target
 * gain, and smooths it with an instant drop and an 80 ms recovery. It then passes the audio
 * through a lookahead ring buffer, so detection runs ahead of the audio it ducks. It also records
 * per-frame activity, optionally fills Trace windows, and, when TailCutDb is positive, hands the
 * block to a tail processor.
 */
using System;
using System.Runtime.CompilerServices;
using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

public sealed class OwnSoundRemover : ISampleProvider
{
    private const int FL = 0;
    private const int FR = 1;
    private const int LFE = 3;

    public bool Enabled { get; set; } = true;
    public float ShotDepthDb { get; set; } = -40f;
    public float SelfDepthDb { get; set; } = -40f;
    public float SideFloorDb { get; set; } = -20f;
    public float MidOverSideDb { get; set; } = 3f;
    public float OverRestDb { get; set; } = 9f;

    public float TailCutDb { get; set; } = 0f;
    public float TailMs { get; set; } = 500f;
    public float TailReopenDb { get; set; } = 6f;
    public OwnSoundTrace? Trace { get; set; }

    public int ActivityFrames { get; private set; }

    public WaveFormat WaveFormat => _source.WaveFormat;

    // 供外部按帧查询;帧索引按比例映射到本块，无数据时返回 0。
    public float ActivityAt(int frame, int framesInBuffer)
    {
        if (ActivityFrames == 0) return 0f;
        // Maps frames proportionally; frame 5 of 10 against 20 stored frames reads index 10, and
        // the index is clamped to the stored range.
        int idx = (int)((long)frame * ActivityFrames / Math.Max(1, framesInBuffer));
        return Activity[Math.Clamp(idx, 0, ActivityFrames - 1)];
    }
    
    public float[] Activity { get; private set; } = Array.Empty<float>();

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _sampleRate;
    private readonly float _att1;
    private readonly float _rel40;
    private readonly float _attLfe;
    private readonly float _relLfe;
    private readonly float _attLfeSlow;
    private readonly float _relLfeSlow;
    private readonly float _gainRelease;
    private readonly float _activityRelease;

    private readonly float[] _ring;
    private readonly int _delayFrames;
    private int _pos;

    public OwnSoundRemover(ISampleProvider source, float lookaheadMs = 3f)
    {
        // C captures _sampleRate, so it must only be called after _sampleRate is assigned below.
        float C(float ms) => MathF.Exp(-1f / (ms / 1000f * _sampleRate));
        _source = source;
        _channels = source.WaveFormat.Channels;
        _sampleRate = source.WaveFormat.SampleRate;
        _att1 = C(1f);
        _rel40 = C(40f);
        _attLfe = C(2f);
        _relLfe = C(60f);
        _attLfeSlow = C(200f);
        _relLfeSlow = C(400f);
        _gainRelease = C(80f);
        _activityRelease = C(150f);
        // With the default 3 ms at 48 kHz the delay is 144 frames; the ring always holds at least
        // one frame.
        _delayFrames = Math.Max(0, (int)MathF.Round(lookaheadMs / 1000f * _sampleRate));
        _ring = new float[Math.Max(1, _delayFrames) * _channels];
        _restUp = new float[_channels];
        _restDn = new float[_channels];
    }

    /// <summary>
    /// Both followers update on every call, one with the fast coefficient and one with the slow
    /// one; callers take their maximum, so the envelope rises quickly and falls slowly.
    /// </summary>
    private static void Follow(ref float up, ref float dn, float x, float a, float r)
    {
        up = a * up + (1f - a) * x;
        dn = r * dn + (1f - r) * x;
    }

    private float _midUp, _midDn, _sideUp, _sideDn;
    private float _lUp, _lDn, _rUp, _rDn;
    private float _lfeUp, _lfeDn;
    private float _lfeSlowUp, _lfeSlowDn;
    private readonly float[] _restUp, _restDn;
    private float _activity;

    /// <summary>
    /// The 1e-9 offset keeps the logarithm finite for silent input.
    /// </summary>
    private static float Db(float v) => 20f * MathF.Log10(v + 1e-9f);

    private float _gain = 1f;
    private OwnTailFast? _tail;
    private OwnTailSuppressor? _tailLegacy;
    /// <summary>
    /// Evaluated once per process; setting either variable selects OwnTailSuppressor instead of
    /// OwnTailFast.
    /// </summary>
    private static readonly bool UseLegacyTail =
        Environment.GetEnvironmentVariable("WZ_OWNTAIL_DEBUG") != null ||
        Environment.GetEnvironmentVariable("WZ_OWNTAIL_SKIP") != null;
    private float[] _tailOwn = Array.Empty<float>();
    private float[] _tailMid = Array.Empty<float>();

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        int frames = read / _channels;
        // Activity only grows, and ActivityFrames marks how much of it belongs to this block.
        if (Activity.Length < frames) Activity = new float[frames];
        ActivityFrames = frames;
        if (Trace != null) Trace.Frames = 0;

        // Below 8 channels, or when disabled, audio passes without delay, activity is zeroed and
        // the ring does not advance.
        if (!Enabled || _channels < 8 || frames == 0)
        {
            Array.Clear(Activity, 0, frames);
            _activity = 0f;
            return read;
        }
        Trace?.Ensure(frames);

        // Tail settings are copied every Read, so property changes apply from the next block.
        if (TailCutDb > 0f)
        {
            if (UseLegacyTail)
            {
                _tailLegacy ??= new OwnTailSuppressor(_channels, _sampleRate);
                _tailLegacy.CutDb = TailCutDb;
                _tailLegacy.TailMs = TailMs;
                _tailLegacy.OnsetDb = TailReopenDb;
            }
            else
            {
                _tail ??= new OwnTailFast(_channels, _sampleRate);
                _tail.CutDb = TailCutDb;
                _tail.TailMs = TailMs;
                _tail.OnsetDb = TailReopenDb;
            }
            if (_tailOwn.Length < frames) { _tailOwn = new float[frames]; _tailMid = new float[frames]; }
        }
        var tailEnabled = TailCutDb > 0f;

        var gateKeep = MathF.Pow(10f, ShotDepthDb / 20f);
        var selfKeep = MathF.Pow(10f, SelfDepthDb / 20f);
        var sideFloor = MathF.Pow(10f, SideFloorDb / 20f);
        // LFE is scaled only when the gain falls 1 dB below SelfDepthDb, which the targets reach
        // only if ShotDepthDb is set lower than that; at the defaults of -40 dB for both, LFE is
        // left unscaled.
        var quietSelfKeep = MathF.Pow(10f, (SelfDepthDb - 1f) / 20f);

        const float tailReleaseMs = 100f;
        const float tailAttackMs = 60f;
        // These two coefficients shape only the Trace windows and do not affect the audio.
        var winRelease = MathF.Exp(-1f / (tailReleaseMs / 1000f * _sampleRate));
        var atkRelease = MathF.Exp(-1f / (tailAttackMs / 1000f * _sampleRate));

        for (var f = 0; f < frames; f++)
        {
            var b = offset + f * _channels;
            float L = buffer[b + FL], R = buffer[b + FR];
            var mid = 0.5f * (L + R);
            var side = 0.5f * (L - R);

            // All detection uses the input before the delay line.
            Follow(ref _midUp, ref _midDn, MathF.Abs(mid), _att1, _rel40);
            Follow(ref _sideUp, ref _sideDn, MathF.Abs(side), _att1, _rel40);
            Follow(ref _lUp, ref _lDn, MathF.Abs(L), _att1, _rel40);
            Follow(ref _rUp, ref _rDn, MathF.Abs(R), _att1, _rel40);

            var lfe = MathF.Abs(buffer[b + LFE]);
            Follow(ref _lfeUp, ref _lfeDn, lfe, _attLfe, _relLfe);
            Follow(ref _lfeSlowUp, ref _lfeSlowDn, lfe, _attLfeSlow, _relLfeSlow);

            float rest = 0f; int nr = 0;
            // Channel 2 and channels 4 onward are combined as the RMS of their envelopes; channel
            // 3 is excluded.
            for (var c = 2; c < _channels; c++)
            {
                if (c == LFE) continue;
                Follow(ref _restUp[c], ref _restDn[c], MathF.Abs(buffer[b + c]), _att1, _rel40);
                var rev = MathF.Max(_restUp[c], _restDn[c]);
                rest += rev * rev; nr++;
            }

            var mid_db = Db(MathF.Max(_midUp, _midDn));
            var side_db = Db(MathF.Max(_sideUp, _sideDn));
            var rest_rms = MathF.Sqrt(rest / Math.Max(1, nr));
            var rest_db = Db(rest_rms);
            var l_db = Db(MathF.Max(_lUp, _lDn));
            var r_db = Db(MathF.Max(_rUp, _rDn));

            // Example: mid -20 dB, side -30 dB, rest -35 dB and a 1 dB left/right difference pass
            // all four tests and count as a shot.
            var shot = mid_db - side_db > MidOverSideDb
                       && mid_db - rest_db > OverRestDb
                       && MathF.Abs(l_db - r_db) < 6f
                       && mid_db > -60f;

            // A shot escalates to the deeper ShotDepthDb target when the fast LFE envelope exceeds
            // the slow one by more than 6 dB or the mid level is above -25 dB.
            var lfeSpike = shot
                           && (Db(MathF.Max(_lfeUp, _lfeDn))
                               - Db(MathF.Max(_lfeSlowUp, _lfeSlowDn)) > 6f
                               || mid_db > -25f);

            var target = lfeSpike ? gateKeep : (shot ? selfKeep : 1f);
            // The gain drops immediately to a lower target and rises back toward a higher one with
            // an 80 ms release.
            _gain = target < _gain ? target : target + (_gain - target) * _gainRelease;

            // Activity jumps to 1 on a shot and then decays with a 150 ms time constant.
            _activity = shot ? 1f : _activity * _activityRelease;
            Activity[f] = _activity;

            var bo = _pos * _channels;
            for (var c = 0; c < _channels; c++)
            {
                var x = buffer[b + c];
                // Each channel outputs the sample stored _delayFrames frames earlier; with no
                // delay the input passes through while still being stored.
                buffer[b + c] = _delayFrames > 0 ? _ring[bo + c] : x;
                _ring[bo + c] = x;
            }
            if (_delayFrames > 0 && ++_pos >= _delayFrames) _pos = 0;

            var L2 = buffer[b + FL];
            var R2 = buffer[b + FR];
            var mid2 = 0.5f * (L2 + R2);
            // The side part is kept at no less than SideFloorDb (-20 dB by default) while the mid
            // part follows the full gain; L and R are rebuilt as mid ± side.
            var side2 = 0.5f * (L2 - R2) * MathF.Max(_gain, sideFloor);
            buffer[b + FL] = _gain * mid2 + side2;
            buffer[b + FR] = _gain * mid2 - side2;
            if (_gain < quietSelfKeep)
                buffer[b + LFE] *= _gain;

            // An LFE-backed shot holds the tail marker for 20 ms, for example 960 frames at 48
            // kHz.
            _shotHold = lfeSpike
                ? (int)(0.02f * _sampleRate)
                : Math.Max(0, _shotHold - 1);
            if (tailEnabled)
            {
                // These per-frame markers are handed to the tail processor after the loop.
                _tailOwn[f] = _shotHold > 0 ? 1f : (shot ? 0.6f : 0f);
                _tailMid[f] = _shotHold > 0 ? 0f : -100f;
            }

            if (Trace != null)
            {
                // The trace window stays open for TailMs after an LFE-backed shot, or at least 150
                // ms after a plain shot, and then decays.
                if (_shotHold > 0)
                    _windowHold = (int)(TailMs * 0.001f * _sampleRate);
                else if (shot) _windowHold = Math.Max(_windowHold,
                    (int)(0.15f * _sampleRate));
                if (_windowHold > 0)
                {
                    _windowHold--;
                    _window = 1f;
                }
                else _window *= winRelease;
                _attackHeld = _shotHold > 0 || shot
                    ? 1f : _attackHeld * atkRelease;
                Trace.Open[f] = _window;
                Trace.Tail[f] = _window * (1f - _attackHeld);
            }
        }

        // Tail suppression runs over the whole block after the ducking loop, so it sees the
        // delayed and ducked audio.
        if (tailEnabled)
        {
            if (UseLegacyTail)
            {
                for (var f = 0; f < frames; f++)
                    _tailLegacy!.Process(buffer, offset + f * _channels, _tailOwn[f], _tailMid[f]);
            }
            else
            {
                _tail!.ProcessBlock(buffer, offset, frames, _tailOwn, _tailMid);
            }
        }
        // Frames was cleared at the start of Read and is set only after the arrays are filled, so
        // readers get zeros for a block that is incomplete.
        if (Trace != null) Trace.Frames = frames;

        return read;
    }

    private int _shotHold;
    private int _windowHold;
    private float _window;
    private float _attackHeld;
}

/// <summary>
/// Holds the per-frame Open and Tail windows written by OwnSoundRemover for the most recent block.
/// </summary>
public sealed class OwnSoundTrace
{
    public float[] Open { get; private set; } = Array.Empty<float>();
    public float[] Tail { get; private set; } = Array.Empty<float>();
    public int Frames { get; set; }
    public void Ensure(int frames)
    {
        // Only Tail's length is checked, but both arrays are always reallocated together.
        if (Tail.Length < frames)
        {
            Open = new float[frames];
            Tail = new float[frames];
        }
    }
    public float TailAt(int frame, int framesInBuffer)
    {
        // Returns 0 unless the last block covered at least framesInBuffer frames and the index
        // lies inside it.
        if (Frames < framesInBuffer || frame >= Frames) return 0f;
        return Tail[frame];
    }
    public float OpenAt(int frame, int framesInBuffer)
    {
        if (Frames < framesInBuffer || frame >= Frames) return 0f;
        return Open[frame];
    }
}
