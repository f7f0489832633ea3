/*
 * Processes interleaved float audio from a source in blocks of up to 256 frames. An optional
 * background gate scales each channel between a fixed floor and unity, opening a channel when its
 * 1.5–6 kHz band-passed copy jumps above its own slow average. An optional low cut then replaces
 * the output of every channel except the LFE, which is scaled to a quarter instead. A detector fed
 * by that signal, or by an equaliser's input tap, drives one or two soft-knee gain lanes, which
 * also set a treble tilt, makeup and a mixed-in boost bus. A high-band crack limiter follows, and
 * a footstep bypass bus is added last.
 */
using NAudio.Dsp;
using NAudio.Wave;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;

namespace QuaneTia.Core.Dsp
{
    /// <summary>
    /// Levels the room rest with a shared soft-knee compressor. A band-passed copy drives
    /// per-channel event followers that open a background gate; the detector runs on a
    /// low-cut (optionally K-weighted) copy, and loud passages also get a treble tilt and
    /// a crack limiter.
    /// </summary>
    public sealed partial class RestLeveler : ISampleProvider
    {
        /// <summary>
        /// Index of the LFE channel, which gets special handling only when there are at least eight
        /// channels: the detector skips it, the gate gives it a fixed cut, and the low cut scales
        /// it by 0.25 instead of filtering it.
        /// </summary>
        private const int ChLfe = 3;

        private readonly ISampleProvider _source;
        private readonly int _channels;
        private readonly int _sampleRate;
        private readonly bool _hasLfe;
        /// <summary>
        /// Frames per processing block. ReadCore walks the buffer in blocks of this size, so the
        /// block-filtered scratch copies stay bounded at 256 times the channel count.
        /// </summary>
        private const int Chunk = 256;

        /// <summary>
        /// Two cascaded high-pass sections per channel at Q 0.7071 give the low cut its slope; the
        /// second section writes into _lowY, which becomes the output. The side pair does the same
        /// for the equaliser input tap.
        /// </summary>
        private readonly FilterBank _lowCut0;
        private readonly FilterBank _lowCut1;
        private readonly FilterBank _sideLowCut0;
        private readonly FilterBank _sideLowCut1;
        /// <summary>
        /// Band-pass pair (1.5 kHz high-pass, then 6 kHz low-pass) feeding the event followers; it
        /// filters a scratch copy and never writes the output directly.
        /// </summary>
        private readonly FilterBank _eventHp;
        private readonly FilterBank _eventLp;
        /// <summary>
        /// Lane-0 reduction captured on the first frame the own sound opens (OpenAt at or above
        /// 0.01), held until it falls below 0.01 again; it serves as a floor for the rear channels'
        /// relief.
        /// </summary>
        private float _frozenRestDb;
        private bool _restFrozen;

        // K-weighting per channel.
        private readonly BiQuadFilter[] _kShelf;
        /// <summary>
        /// Per-channel K-weighting: a 38 Hz high-pass followed by a +4 dB high shelf near 1682 Hz.
        /// It runs only in mean-square mode and only on channels the detector reads, so its state
        /// pauses while the window is zero.
        /// </summary>
        private readonly BiQuadFilter[] _kHighPass;

        public GraphicEqChain DetectBefore { get; set; }
        public GraphicEqChain BoostBusFrom { get; set; }
        public bool SplitFrontGroup { get; set; }
        public float OwnEchoAllowanceDb { get; set; }
        public OwnSoundTrace OwnTrace { get; set; }
        public float OwnRestDuckDb { get; set; }
        public float LoudnessWindowMs { get; set; }
        private static float Square(float x) => x * x;
        public float CrackMaxCutDb { get; set; }
        public WaveFormat WaveFormat => _source.WaveFormat;
        public bool Enabled { get; set; }
        public float BackgroundCutDb { get; set; }
        public float MakeupDb { get; set; }
        public float LoudTrebleCutDb { get; set; }
        private const float EventLowHz = 1500f;
        private const float EventHighHz = 6000f;
        /// <summary>
        /// Fast/slow ratios bounding the gate opening: at 1.259 the target opening is 0, at 2.239
        /// it is 1, and at 1.749 it is 0.5.
        /// </summary>
        private const float EventRatioStart = 1.259f;   // +2dB
        private const float EventRatioFull = 2.239f;    // +7dB
        /// <summary>
        /// Per-channel event state kept across reads: the fast level, its slow average, and the
        /// smoothed gate opening from 0 to 1.
        /// </summary>
        private readonly float[] _eventFast;
        private readonly float[] _eventSlow;
        private readonly float[] _eventOpen;
        private readonly float[] _trebleLow;
        private float[] _eventActive;
        public float LastEventOpen { get; private set; }
        public float LastReductionDb { get; private set; }
        /// <summary>
        /// Block scratch buffers, grown on demand and reused; _tmp holds the dithered copy that is
        /// fed to each filter bank in turn.
        /// </summary>
        private float[] _tmp = Array.Empty<float>();
        private float[] _lowY = Array.Empty<float>();
        private float[] _sideY = Array.Empty<float>();
        /// <summary>
        /// At infinity the boost bus only ever gets makeup. A finite value makes the bus follow the
        /// rest gain only beyond that many dB of reduction.
        /// </summary>
        public float BusMaxEscapeDb { get; set; } = float.PositiveInfinity;
        public float OwnReliefMaxDb { get; set; } = float.PositiveInfinity;
        public bool OwnFreeze { get; set; } = true;

        /// <summary>
        /// Running mean square per gain lane (0 for the front or all channels, 1 for the split rear
        /// lane or the own-sound lane), used only when LoudnessWindowMs is positive.
        /// </summary>
        private readonly float[] _meanSquare = new float[2];

        public float CrackThresholdDb { get; set; } = -24f;

        public float CrackHz { get; set; } = 3000f;

        /// <summary>
        /// Per-lane envelope of the high-band crack limiter; the matching linear gains below start
        /// at unity.
        /// </summary>
        private readonly float[] _crackEnvelope = new float[2];

        private readonly float[] _crackGain = { 1f, 1f };

        private float[] _crackLow = Array.Empty<float>();

        /// <summary>
        /// Starts at NaN, which compares unequal to everything, so the first enabled read with a
        /// positive LowCutHz always retunes. It stores the requested value rather than the clamped
        /// one, so an out-of-range setting retunes only once.
        /// </summary>
        private float _appliedLowCutHz = float.NaN;
        private readonly float[] _envelope = new float[2];
        private readonly float[] _groupReductionDb = new float[2];
        /// <summary>
        /// Tiny offset added to filter inputs. Its sign flips every frame, so it averages out while
        /// keeping silent input off exact zero.
        /// </summary>
        private float _dither = 1e-18f;

        public float ThresholdDb { get; set; } = -26f;
        public float Ratio { get; set; } = 4f;
        public float KneeDb { get; set; } = 6f;
        public float AttackMs { get; set; } = 1.5f;
        public float ReleaseMs { get; set; } = 150f;
        public float LowCutHz { get; set; } = 110f;

        public float BackgroundHoldMs { get; set; } = 250f;

        public float LoudTrebleHz { get; set; } = 2000f;

        public float LoudTrebleShare { get; set; } = 0.75f;

        public RestLeveler(ISampleProvider source)
        {
            _source = source;
            // At least one channel, so the frame division in ReadCore never divides by zero. Eight
            // or more channels are treated as carrying an LFE at index 3.
            _channels = Math.Max(1, source.WaveFormat.Channels);
            _sampleRate = source.WaveFormat.SampleRate;
            _hasLfe = _channels >= 8;
            _lowCut0 = new FilterBank(_channels);
            _lowCut1 = new FilterBank(_channels);
            _sideLowCut0 = new FilterBank(_channels);
            _sideLowCut1 = new FilterBank(_channels);
            _eventHp = new FilterBank(_channels);
            _eventLp = new FilterBank(_channels);
            // The low-cut banks start at 110 Hz, the LowCutHz default, but _appliedLowCutHz stays
            // NaN, so the first read retunes them anyway.
            _lowCut0.SetHighPassAll(_sampleRate, 110f, 0.7071f);
            _lowCut1.SetHighPassAll(_sampleRate, 110f, 0.7071f);
            _sideLowCut0.SetHighPassAll(_sampleRate, 110f, 0.7071f);
            _sideLowCut1.SetHighPassAll(_sampleRate, 110f, 0.7071f);
            _eventHp.SetHighPassAll(_sampleRate, EventLowHz, 0.7071f);
            _eventLp.SetLowPassAll(_sampleRate, EventHighHz, 0.7071f);
            _eventFast = new float[_channels];
            _eventSlow = new float[_channels];
            _eventOpen = new float[_channels];
            _trebleLow = new float[_channels];
            _crackLow = new float[_channels];

            _kShelf = new BiQuadFilter[_channels];
            _kHighPass = new BiQuadFilter[_channels];
            for (int a = 0; a < _channels; a++)
            {
                // A separate filter object per channel, because each keeps its own sample history.
                _kShelf[a] = BiQuadFilter.HighShelf(_sampleRate, 1681.97f, 1f, 4f);
                _kHighPass[a] = BiQuadFilter.HighPassFilter(_sampleRate, 38f, 0.5f);
            }
        }
        public FootstepBypassBus FootstepBypass { get; set; }
        /// <summary>
        /// Levels the block through ReadCore and then mixes in the footstep bypass bus, so that bus
        /// skips every stage here, including the crack limiter and the Enabled switch.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            int produced = ReadCore(buffer, offset, count);
            FootstepBypassBus f = FootstepBypass;
            // The bus is mixed only when its channel count matches. Each interleaved sample gets
            // one ReadOrZero value, scaled by GainDb (−6 dB gives 0.501), and the sum is clamped
            // to ±1.
            if (f != null && f.Channels == _channels && produced > 0)
            {
                float g = MathF.Pow(10f, f.GainDb / 20f);
                for (int b = 0; b < produced; b++)
                    buffer[offset + b] = Math.Clamp(
                        buffer[offset + b] + f.ReadOrZero() * g, -1f, 1f);
            }
            return produced;
        }

        private int ReadCore(float[] buffer, int offset, int count)
        {
            // Everything below works in place on the samples just read. The boost bus and the
            // input tap are indexed from zero, relative to the read rather than to the buffer
            // offset.
            int read = _source.Read(buffer, offset, count);
            float[] boost;
            {
                GraphicEqChain gb = BoostBusFrom;
                // The boost bus is used only if it holds at least as many samples as were read;
                // otherwise it is ignored for the whole call.
                boost = gb != null && read > 0 && gb.BoostBusCount >= read
                    ? gb.BoostBus : null;
            }
            if (!Enabled || read <= 0)
            {
                // When off, the boost bus is still mixed in.
                for (int f = 0; boost != null && f < read; f++) buffer[offset + f] += boost[f];
                LastReductionDb = 0f;
                return read;
            }
            // A LowCutHz at or below zero skips both the low cut and the LFE quarter scaling, and
            // the detector then reads the unfiltered output.
            bool detect = LowCutHz > 0f;
            // Retune the low cut when its frequency changes.
            if (detect && LowCutHz != _appliedLowCutHz)
            {
                // Clamped to 20–400 Hz for tuning, while the raw value is kept for the change
                // test.
                float hz = Math.Clamp(LowCutHz, 20f, 400f);
                _lowCut0.SetHighPassAll(_sampleRate, hz, 0.7071f);
                _lowCut1.SetHighPassAll(_sampleRate, hz, 0.7071f);
                _sideLowCut0.SetHighPassAll(_sampleRate, hz, 0.7071f);
                _sideLowCut1.SetHighPassAll(_sampleRate, hz, 0.7071f);
                _appliedLowCutHz = LowCutHz;
            }
            // One-pole coefficient exp(−1/(ms·rate/1000)); at 48000 Hz, 1.5 ms gives exp(−1/72) ≈
            // 0.986. Attack is floored at 0.1 ms and release at 1 ms.
            float attackCoeff = MathF.Exp(-1f /
                (MathF.Max(AttackMs, 0.1f) / 1000f * _sampleRate));
            float releaseCoeff = MathF.Exp(-1f /
                (MathF.Max(ReleaseMs, 1f) / 1000f * _sampleRate));
            bool compress = Ratio > 1f;
            float slopeF = compress ? 1f - 1f / Ratio : 0f;
            float kneeF = MathF.Max(KneeDb, 0f);

            bool background = BackgroundCutDb > 0f;
            // Linear floor of the gate: BackgroundCutDb 12 gives 0.251, so a closed gate lowers a
            // channel by 12 dB.
            float backgroundCut = background ? MathF.Pow(10f, -BackgroundCutDb / 20f) : 1f;
            // The fast level follows the rectified band with 1 ms attack and 20 ms release. The
            // slow level follows the fast one with 150/600 ms. The opening rises in 2 ms and falls
            // over BackgroundHoldMs.
            float baseAttack = Coefficient(1f), baseRelease = Coefficient(20f);
            float eventAttack = Coefficient(150f), eventRelease = Coefficient(600f);
            float eventOpenAttack = Coefficient(2f), eventOpenRelease = Coefficient(BackgroundHoldMs);
            // Makeup can only boost; a zero or negative MakeupDb leaves unity.
            float makeup = MakeupDb > 0f ? MathF.Pow(10f, MakeupDb / 20f) : 1f;
            bool tilt = compress && LoudTrebleCutDb > 0f;
            // Coefficient of a one-pole low-pass that splits low from treble: at 48000 Hz and 2000
            // Hz, 1 − exp(−0.262) ≈ 0.230.
            float treble = 1f - MathF.Exp(-6.2831855f * Math.Clamp(LoudTrebleHz, 500f, 8000f) / _sampleRate);
            GraphicEqChain detectBefore = DetectBefore;
            // The equaliser's input tap replaces this output as the detector source, but only if
            // the tap is kept and holds at least one read's worth of samples.
            float[] side = detectBefore != null && detectBefore.KeepInputTap && detectBefore.InputTapCount >= read ? detectBefore.InputTap : null;
            // Splitting needs the LFE layout; channels above index 3 then form their own gain
            // lane.
            bool split = SplitFrontGroup && _hasLfe;
            OwnSoundTrace own = OwnTrace;
            // Own-sound protection needs a positive allowance, a trace and the LFE layout, and it
            // stays off while splitting, so the two never share lane 1.
            bool protectOwn = OwnEchoAllowanceDb > 0f && own != null && _hasLfe && !split;
            // A positive window switches the detector to a K-weighted mean square.
            bool squareLoudness = LoudnessWindowMs > 0f;
            float meanCoeff = squareLoudness ? Coefficient(LoudnessWindowMs) : 0f;
            float crackTreble = 1f - MathF.Exp(-6.2831855f * Math.Clamp(CrackHz, 1000f, 8000f) / _sampleRate);
            float crackAttack = Coefficient(0.5f), crackRelease = Coefficient(80f);

            // The samples of a trailing partial frame are left as read.
            int frames = read / _channels;
            int n = _channels;
            // Gains are recomputed only when their dB value changes.
            float lastGainDb = float.NaN, lastOwnDb = float.NaN;
            float ownLin = 1f;
            float restGain = 1f;
            float trebleGain = 1f, busGain = 1f;

            // Each block runs the gate over all its frames, then the low cut, then the per-frame
            // detector and gains, so later stages see the gated signal.
            for (int done = 0; done < frames; done += Chunk)
            {
                int cf = Math.Min(Chunk, frames - done);
                int cn = cf * n;
                int start = offset + done * n;
                float dither = _dither;

                // The buffers only grow, never shrink, and all three grow together because they
                // share the block size.
                if (_tmp.Length < cn)
                {
                    _tmp = new float[cn];
                    _lowY = new float[cn];
                    _sideY = new float[cn];
                }
                float[] t = _tmp;
                if (background)
                {
                    // The gate reads a dithered, band-passed copy in t and writes its gain onto
                    // the real samples in buffer.
                    AddDither(buffer, start, t, cf, n, dither);
                    _eventHp.Process(t, 0, t, 0, cf, false);
                    _eventLp.Process(t, 0, t, 0, cf, false);
                    // Vector path for channel counts divisible by four; the loop below is the
                    // general form.
                    if (Sse41.IsSupported && n % 4 == 0)
                    {
                        EventPassSimd(t, buffer, start, cf,
                            baseAttack, baseRelease, eventAttack, eventRelease,
                            eventOpenAttack, eventOpenRelease, backgroundCut);
                    }
                    else
                    {
                        for (int f = 0; f < cf; f++)
                        {
                            float roomOpen = 0f;
                            for (int c = 0; c < n; c++)
                            {
                                bool lfe = _hasLfe && c == ChLfe;
                                if (!lfe)
                                {
                                    // The tiny floor keeps the follower input strictly positive.
                                    float lin = MathF.Abs(t[f * n + c]) + 1e-15f;
                                    _eventFast[c] = Follow(_eventFast[c], lin, baseAttack, baseRelease);
                                    _eventSlow[c] = Follow(_eventSlow[c], _eventFast[c], eventAttack, eventRelease);
                                    // Example: a fast level of 0.02 over a slow level of 0.01 is a
                                    // ratio of 2.0, which maps to (2.0 − 1.259)/0.98 ≈ 0.76.
                                    float open = Math.Clamp((_eventFast[c] / MathF.Max(_eventSlow[c], 1e-9f) - EventRatioStart)
                                        / (EventRatioFull - EventRatioStart), 0f, 1f);
                                    _eventOpen[c] = Follow(_eventOpen[c], open, eventOpenAttack, eventOpenRelease);
                                    roomOpen = MathF.Max(roomOpen, _eventOpen[c]);
                                }
                                float s = buffer[start + f * n + c];
                                // The gain runs from the floor up to 1 with the opening: with a
                                // floor of 0.251 and an opening of 0.5, it is 0.251 + 0.749·0.5 ≈
                                // 0.626. The LFE's opening stays 0, so it always gets the floor.
                                s *= lfe ? backgroundCut : backgroundCut + (1f - backgroundCut) * _eventOpen[c];
                                buffer[start + f * n + c] = s;
                            }
                            // Set every frame, so after the block it holds the widest channel
                            // opening of the block's last frame.
                            LastEventOpen = roomOpen;
                        }
                    }
                }
                else LastEventOpen = 0f;
                if (detect)
                {
                    // The low cut filters the already gated samples, re-dithered with the same
                    // sign pattern.
                    AddDither(buffer, start, t, cf, n, dither);
                    _lowCut0.Process(t, 0, t, 0, cf, false);
                    _lowCut1.Process(t, 0, _lowY, 0, cf, false);
                    if (side != null)
                    {
                        // The tap is read at done·n because it is indexed relative to the read. It
                        // has its own filter pair, so its state never mixes with the output's.
                        AddDither(side, done * n, t, cf, n, dither);
                        _sideLowCut0.Process(t, 0, t, 0, cf, false);
                        _sideLowCut1.Process(t, 0, _sideY, 0, cf, false);
                    }
                }

                for (int fi = 0; fi < cf; fi++)
                {
                    int frame = done + fi;
                    int fBase = offset + frame * n;
                    // Flipped every frame; the tilt and crack low-pass states add this offset too.
                    _dither = -_dither;

                    float revealed = 0f, lane = 0f, music = 0f;
                    for (int c = 0; c < n; c++)
                    {
                        float s = buffer[fBase + c];
                        if (detect)
                        {
                            // LFE skips the low cut and is lowered to a quarter.
                            s = _hasLfe && c == ChLfe ? s * 0.25f : _lowY[fi * n + c];
                            // The low-cut signal replaces the output sample, so the cut is heard
                            // and not only used for detection.
                            buffer[fBase + c] = s;
                        }
                        if (_hasLfe && c == 3) continue;
                        // Detector source: the output sample, or the tap sample, which is taken
                        // low-cut when the low cut is on.
                        float hard = side == null ? s
                            : detect ? _sideY[fi * n + c] : side[frame * _channels + c];
                        // Mean-square mode sums squared K-weighted samples across channels; peak
                        // mode takes the largest magnitude.
                        float weighted = squareLoudness ? Square(_kShelf[c].Transform(_kHighPass[c].Transform(hard))) : MathF.Abs(hard);
                        if (split && c > ChLfe) lane = squareLoudness ? lane + weighted : MathF.Max(lane, weighted);
                        else revealed = squareLoudness ? revealed + weighted : MathF.Max(revealed, weighted);
                        // With protection on, the rear channels also collect into music, which
                        // then becomes lane 1 below.
                        if (protectOwn && c > ChLfe) music = squareLoudness ? music + weighted : MathF.Max(music, weighted);
                    }
                    // With a ratio at or below 1 there is no gain computing, only makeup and the
                    // boost bus, clamped; the readout shows no reduction.
                    if (!compress)
                    {
                        LastReductionDb = 0f;
                        // Only when there is a boost bus or makeup above unity; otherwise the
                        // frame passes untouched.
                        if (makeup > 1f || boost != null)
                        {
                            for (int c = 0; c < _channels; c++)
                            {
                                float add = boost == null ? 0f : boost[frame * _channels + c];
                                buffer[fBase + c] = Math.Clamp((buffer[fBase + c] + add) * makeup, -1f, 1f);
                            }
                        }
                        continue;
                    }

                    // Per-frame scalars from the trace: rule scales the rear relief and the lane-1
                    // attenuation, and ownT drives the freeze and the extra duck.
                    float rule = protectOwn ? own.TailAt(frame, frames) : 0f;
                    float ownT = protectOwn ? own.OpenAt(frame, frames) : 0f;
                    if (protectOwn)
                    {
                        // ownDb already holds dB/20, the power of ten used below: a 6 dB allowance
                        // with rule 1 gives 10^−0.3 ≈ 0.501. Lane 1 is music lowered by that
                        // factor, squared in mean-square mode because levels there are powers.
                        float ownDb = -OwnEchoAllowanceDb * rule / 20f, rdb = ownDb;
                        if (ownDb != lastOwnDb)
                        {
                            lastOwnDb = rdb;
                            ownLin = MathF.Pow(10f, rdb);
                        }
                        float ownGain = ownLin;
                        lane = music * (squareLoudness ? ownGain * ownGain : ownGain);
                    }
                    // Two independent follower/gain pairs; run the second only
                    // when either splitting or own-sound protection needs lane 1.
                    int groupsResolved = split || protectOwn ? 2 : 1;
                    for (int group = 0; group < groupsResolved; group++)
                    {
                        // The 1e-15 keeps the envelope and its log strictly positive.
                        float level = (group == 0 ? revealed : lane) + 1e-15f;
                        if (squareLoudness)
                        {
                            // One-pole average of the summed power, then a square root back to an
                            // RMS-style level.
                            _meanSquare[group] = meanCoeff * _meanSquare[group] + (1f - meanCoeff) * level;
                            level = MathF.Sqrt(_meanSquare[group]) + 1e-15f;
                        }
                        // Single-pole follower.
                        _envelope[group] = level > _envelope[group]
                            ? attackCoeff * _envelope[group] + (1f - attackCoeff) * level
                            : releaseCoeff * _envelope[group] + (1f - releaseCoeff) * level;

                        float envDb = 20f * MathF.Log10(MathF.Max(_envelope[group], 1e-6f));
                        float overDb = envDb - ThresholdDb;
                        // Soft knee: below −knee/2 there is no cut, above +knee/2 the cut is
                        // over·(1 − 1/Ratio), and in between a quadratic blend. With threshold
                        // −26, knee 6 and ratio 4, an envelope at −20 dB gives −4.5 dB and one at
                        // −26 dB gives −0.5625 dB.
                        _groupReductionDb[group] = overDb <= -kneeF * 0.5f ? 0f
                            : overDb >= kneeF * 0.5f || kneeF <= 0f ? -overDb * slopeF
                            : -slopeF * (overDb + kneeF * 0.5f) * (overDb + kneeF * 0.5f) / (2f * kneeF);
                    }
                    // The readout shows the deeper of the two lanes when split; otherwise it shows
                    // lane 0, even while the own-sound lane is active.
                    LastReductionDb = split ? MathF.Min(_groupReductionDb[0], _groupReductionDb[1]) : _groupReductionDb[0];
                    float ownFloor = 0f;
                    if (protectOwn)
                    {
                        // The freeze captures lane 0 once per opening and holds it while ownT
                        // stays at or above 0.01.
                        if (ownT < 0.01f) _restFrozen = false;
                        else if (!_restFrozen) { _frozenRestDb = _groupReductionDb[0]; _restFrozen = true; }
                        // The floor is the lower of the frozen front reduction and the own-sound
                        // lane, or just the lane when OwnFreeze is off.
                        ownFloor = OwnFreeze ? MathF.Min(_frozenRestDb, _groupReductionDb[1]) : _groupReductionDb[1];
                    }

                    for (int c = 0; c < n; c++)
                    {
                        // Holds a dB reduction (zero or negative), converted to linear only when
                        // it changes.
                        float glin = _groupReductionDb[(split && c > ChLfe) ? 1 : 0];
                        if (protectOwn && c > ChLfe)
                        {
                            // Rear channels get relief while the own sound plays.
                            float relief = MathF.Min(ownFloor - glin, OwnReliefMaxDb);
                            // Moves a rear channel toward ownFloor in proportion to rule, capped
                            // at OwnReliefMaxDb: with glin −6, floor −2 and rule 0.5, glin becomes
                            // −4. Any amount by which ownT exceeds rule also ducks the channel by
                            // OwnRestDuckDb per unit.
                            glin += relief * rule;
                            glin -= OwnRestDuckDb * MathF.Max(0f, ownT - rule);
                        }
                        // The cache is shared by all channels, so consecutive channels with the
                        // same reduction reuse the same gains.
                        if (glin != lastGainDb)
                        {
                            lastGainDb = glin;
                            if (tilt)
                            {
                                // The treble cut tracks a share of the reduction, capped by
                                // LoudTrebleCutDb: a −4 dB reduction with share 0.75 gives a 3 dB
                                // cut, a treble gain of 0.708.
                                float cut = MathF.Min(LoudTrebleCutDb, -glin * LoudTrebleShare);
                                trebleGain = cut > 0f ? MathF.Pow(10f, -cut / 20f) : 1f;
                            }
                            if (glin < 0f || makeup > 1f || boost != null)
                            {
                                restGain = (glin < 0f ? MathF.Pow(10f, glin / 20f) : 1f) * makeup;
                                // With BusMaxEscapeDb 3 and a −8 dB reduction, the bus is cut by 5
                                // dB (0.562 times makeup); the default of infinity leaves it at
                                // makeup.
                                busGain = glin < -BusMaxEscapeDb ? makeup * MathF.Pow(10f, (glin + BusMaxEscapeDb) / 20f) : makeup;
                            }
                        }
                        if (tilt)
                        {
                            float sample = buffer[fBase + c];
                            // The sample is split into a one-pole low part and the rest, and only
                            // the rest is scaled by trebleGain.
                            _trebleLow[c] += treble * (sample - _trebleLow[c]) + _dither;
                            buffer[fBase + c] = _trebleLow[c] + (sample - _trebleLow[c]) * trebleGain;
                        }
                        // With no reduction, no makeup and no bus, the sample skips both the gain
                        // and the clamp.
                        if (glin < 0f || makeup > 1f || boost != null)
                        {
                            float add = boost == null ? 0f : boost[frame * _channels + c] * busGain;
                            buffer[fBase + c] = Math.Clamp(buffer[fBase + c] * restGain + add, -1f, 1f);
                        }
                    }
                    // The crack limiter runs after levelling, on every channel including the LFE.
                    if (CrackMaxCutDb > 0f)
                    {
                        float cracking = 0f, crackingSide = 0f;
                        for (int c = 0; c < _channels; c++)
                        {
                            float x = buffer[fBase + c];
                            // The high part is the sample minus its one-pole low part at CrackHz,
                            // clamped to 1–8 kHz.
                            _crackLow[c] += crackTreble * (x - _crackLow[c]) + _dither;
                            float high = MathF.Abs(x - _crackLow[c]);
                            if (split && c > ChLfe) crackingSide = MathF.Max(crackingSide, high);
                            else cracking = MathF.Max(cracking, high);
                        }
                        for (int g = 0; g < (split ? 2 : 1); g++)
                        {
                            float crackLevel = g == 0 ? cracking : crackingSide;
                            _crackEnvelope[g] = crackLevel > _crackEnvelope[g]
                                ? crackAttack * _crackEnvelope[g] + (1f - crackAttack) * crackLevel
                                : crackRelease * _crackEnvelope[g] + (1f - crackRelease) * crackLevel;
                            // The cut is three quarters of the overshoot, capped at CrackMaxCutDb:
                            // 8 dB over −24 gives a 6 dB cut, a gain of 0.501.
                            float over = 20f * MathF.Log10(MathF.Max(_crackEnvelope[g], 1e-6f)) - CrackThresholdDb;
                            _crackGain[g] = over > 0f
                                ? MathF.Pow(10f, -MathF.Min(CrackMaxCutDb, over * 0.75f) / 20f)
                                : 1f;
                        }
                        for (int c = 0; c < _channels; c++)
                        {
                            float gain = _crackGain[split && c > ChLfe ? 1 : 0];
                            // Only the high part is scaled; the low part passes at full level.
                            if (gain < 1f)
                                buffer[fBase + c] = _crackLow[c] + (buffer[fBase + c] - _crackLow[c]) * gain;
                        }
                    }
                }
            }
            return read;
        }

        // Copies cf frames of n channels into dst, adding a tiny offset whose sign
        // alternates per frame.
        private static void AddDither(float[] src, int srcOffset, float[] dst,
            int cf, int n, float d0)
        {
            // Even frames get −d0 and odd frames +d0, counted from the start of the block.
            for (int f = 0; f < cf; f++)
            {
                float d = (f & 1) == 0 ? -d0 : d0;
                var s = src.AsSpan(srcOffset + f * n, n);
                var d2 = dst.AsSpan(f * n, n);
                int i = 0;
                // Vector-width chunks first, then a scalar tail for the remaining channels.
                if (Vector.IsHardwareAccelerated)
                {
                    var vd = new Vector<float>(d);
                    for (; i <= n - Vector<float>.Count; i += Vector<float>.Count)
                        (new Vector<float>(s.Slice(i)) + vd).CopyTo(d2.Slice(i));
                }
                for (; i < n; i++) d2[i] = s[i] + d;
            }
        }

        /// <summary>
        /// Same one-pole form as the attack coefficient, floored at 0.1 ms: 20 ms at 48000 Hz gives
        /// exp(−1/960) ≈ 0.99896.
        /// </summary>
        private float Coefficient(float ms) => MathF.Exp(-1f / (MathF.Max(ms, 0.1f) / 1000f * _sampleRate));
        /// <summary>
        /// Rising input uses the attack coefficient; falling or equal input uses the release
        /// coefficient.
        /// </summary>
        private static float Follow(float envelope, float level, float attack, float release) =>
            level > envelope ? attack * envelope + (1f - attack) * level
            : release * envelope + (1f - release) * level;
    }
}
