using NAudio.Dsp;
using NAudio.Wave;
using QuaneTia.Core.Dsp;
using QuaneTia.Core.Dsp.Hrir;
using QuaneTia.Core.Presets;

namespace QuaneTia.Core;

/// <summary>
/// The audio engine: the processing chain the game's sound runs through between the capture of the
/// virtual cable and the headphones, its settings, its meters and its readouts.
/// <para>
/// This part holds the chain and everything the window sets and reads on it; the device side
/// (Start, Stop, the capture, the render and the bridge between them) is the other part of this
/// class and builds the chain on the capture through <see cref="BuildChain"/>.
/// </para>
/// <para>
/// Settings are written on the UI thread, while stopped (window construction, settings loading)
/// and while running (sliders). Each one is stored, so it is in force on every chain built later,
/// and pushed at once into the stages of the chain built last. The audio thread reads the stages'
/// plain properties; a value written mid-block takes effect from the next frame or block the
/// stage reads it on.
/// </para>
/// </summary>
public sealed partial class AudioProcessingPipeline : IDisposable
{
    /// <summary>The sample rate the engine runs at: the cable is captured and the headphones fed at 48 kHz.</summary>
    public const int TargetSampleRate = 48000;

    /// <summary>Frames of output the spectrum is taken over (a power of two for the FFT).</summary>
    private const int SpectrumFrames = 2048;
    private const int SpectrumLog2 = 11;

    /// <summary>Level events are raised this many times a second.</summary>
    private const int LevelsPerSecond = 20;

    /// <summary>The chain built last; null before the first <see cref="BuildChain"/> and after Dispose.</summary>
    private volatile Chain? _chain;

    /// <summary>User gain per band of <see cref="GraphicEqBands.Defaults"/>, kept for the next chain.</summary>
    private readonly double[] _bandGainsDb = GraphicEqBands.Defaults.Select(b => b.DefaultGainDb).ToArray();
    private string? _headphoneName;

    /// <summary>
    /// Per output channel ([0] = left, [1] = right), the peak of the output since the last event,
    /// linear 0..1. Raised on the audio thread about twenty times a second, a fresh array each time.
    /// </summary>
    public event EventHandler<float[]>? LevelsChanged;

    /// <summary>
    /// Magnitudes in dB (0 dB = a full-scale sine) of the output's channel average, one per FFT bin
    /// from 0 Hz: bin k is centred on k × sample rate / (2 × length), so 1024 bins of 23.4 Hz at
    /// 48 kHz. Raised on the audio thread every 2048 frames, a fresh array each time.
    /// </summary>
    public event EventHandler<float[]>? SpectrumChanged;

    // ---- settings ------------------------------------------------------------------------------
    // Each setter stores its value and pushes every setting into the live chain (Push); a property
    // initializer writes the stored value only. Switches start off and amounts at their neutral
    // value; the other values start at the stage's own default.

    /// <summary>The main compressor (<see cref="SimpleCompressor"/>).</summary>
    public bool CompressorEnabled { get; set { field = value; Push(); } }

    /// <summary>The compressor's quiet floor: footsteps at or under it get the full protected-band lift.</summary>
    public float FootstepQuietThresholdDb { get; set { field = value; Push(); } } = -48f;

    /// <summary>The compressor's loud ceiling: footsteps at or above it get no lift.</summary>
    public float FootstepLoudThresholdDb { get; set { field = value; Push(); } } = -12f;

    /// <summary>How much of the footstep bands the compressor gives back, 0..1.</summary>
    public float FootstepProtectionAmount { get; set { field = value; Push(); } } = 1f;

    public bool NoiseGateEnabled { get; set { field = value; Push(); } }
    public float NoiseGateThresholdDb { get; set { field = value; Push(); } } = -40f;

    /// <summary>The footstep transient boost (<see cref="FootstepBoostTap"/>).</summary>
    public bool TransientBoostEnabled { get; set { field = value; Push(); } }
    public float TransientBoostAmountDb { get; set { field = value; Push(); } } = 40f;

    /// <summary>The footstep boost heard alone, without the game's sound.</summary>
    public bool FootstepBoostSoloEnabled { get; set { field = value; Push(); } }

    /// <summary>Ceiling of the upward lift of quiet enemy sounds on the surround channels; none until above 0.</summary>
    public float StepCurveLiftDb { get; set { field = value; Push(); } }

    public bool MultibandShaperEnabled { get; set { field = value; Push(); } }
    public float MultibandShaperTransientBoostDb { get; set { field = value; Push(); } } = 9f;

    /// <summary>
    /// The low-band "explosion" tamer (<see cref="ResidualTamer"/>): 0 is off; above, the tamer runs
    /// with a ratio of 1 + amount.
    /// </summary>
    public float ExplosionTamerAmount { get; set { field = value; Push(); } }

    /// <summary>The loot-crate / electronic-beep tamer (<see cref="UiSfxTamer"/>): 0 is off; above, ratio 1 + amount.</summary>
    public float UiSfxTamerAmount { get; set { field = value; Push(); } }

    /// <summary>
    /// The gunfire tamer, a second <see cref="UiSfxTamer"/> whose detector listens to the crack of
    /// shots (1.5-8 kHz) and reacts only to loud ones: 0 is off; above, ratio 1 + amount.
    /// </summary>
    public float GunfireTamerAmount { get; set { field = value; Push(); } }

    /// <summary>The band-split compressor (<see cref="MultibandCompressor"/>).</summary>
    public bool MultibandCompressionEnabled { get; set { field = value; Push(); } }
    public float MultibandThresholdDb { get; set { field = value; Push(); } } = -24f;
    public float MultibandRatio { get; set { field = value; Push(); } } = 3f;

    /// <summary>The stereo widener (<see cref="StereoWidener"/>), bass kept centred.</summary>
    public bool StereoWidthEnabled { get; set { field = value; Push(); } }
    public float StereoWidthPercent { get; set { field = value; Push(); } } = 100f;

    /// <summary>How much the player's own sounds duck the front centre, 0..1 (<see cref="FcSelfDuck"/>).</summary>
    public float FcSelfDuckAmount { get; set { field = value; Push(); } }

    /// <summary>Compression ratio of the front pair while the player's own shots sound; 1 is off (<see cref="FrontGunCompressor"/>).</summary>
    public float OwnFrontGunCompressionRatio { get; set { field = value; Push(); } } = 1f;

    /// <summary>
    /// Render a 7.1 / 7.1.4 capture to two ears (<see cref="BinauralRenderer"/>). Read when the chain
    /// is built: it changes the output's channel count, so a change takes effect at the next Start.
    /// </summary>
    public bool BinauralRequested { get; set; }

    /// <summary>Lowers loud centred sounds of a stereo stream (<see cref="SelfSoundSuppressor"/>).</summary>
    public bool SelfSoundSuppressionEnabled { get; set { field = value; Push(); } }
    public float SelfSoundSuppressionAmountDb { get; set { field = value; Push(); } } = 6f;

    /// <summary>Output volume in percent before the final limiter; 100 leaves it as is.</summary>
    public float OutputBoostPercent { get; set { field = value; Push(); } } = 100f;

    /// <summary>
    /// The ATK engine: the shared <see cref="EventShapeAnalyzer"/> judges what each sound is for the
    /// footstep boost, the shaper, the compressor and the explosion tamer, and the
    /// <see cref="RestLeveler"/> levels the loud rest.
    /// </summary>
    public bool UseShapeJudge { get; set { field = value; Push(); } }

    public float AtkLevelerRatio { get; set { field = value; Push(); } } = 4f;
    public float AtkLevelerThresholdDb { get; set { field = value; Push(); } } = -26f;
    public float AtkLowCutHz { get; set { field = value; Push(); } } = 110f;
    public float AtkBackgroundCutDb { get; set { field = value; Push(); } }
    public float AtkMakeupDb { get; set { field = value; Push(); } }
    public float AtkLoudTrebleCutDb { get; set { field = value; Push(); } }

    // The player's own sounds (OwnSoundRemover, 8 channels and more). A depth of 0 dB removes nothing.
    public float OwnShotDepthDb { get; set { field = value; Push(); } }
    public float OwnSelfDepthDb { get; set { field = value; Push(); } }
    public float OwnTailCutDb { get; set { field = value; Push(); } }
    public float OwnTailMs { get; set { field = value; Push(); } } = 500f;
    public float OwnTailReopenDb { get; set { field = value; Push(); } } = 6f;

    /// <summary>
    /// How far the leveler lets the echo of the player's own shot through on the surround channels
    /// (<see cref="RestLeveler.OwnEchoAllowanceDb"/>, reading the remover's trace); 0 is off.
    /// </summary>
    public float OwnBlindEchoDb { get; set { field = value; Push(); } }

    /// <summary>Strength of the background noise reduction of a stereo stream (<see cref="BackgroundReducer"/>); 0 is off.</summary>
    public float BackgroundReductionDb { get; set { field = value; Push(); } }

    // ---- readouts ------------------------------------------------------------------------------

    /// <summary>Level of the footstep "thump" band (80-450 Hz) at the footstep boost, dB.</summary>
    public float FootstepThumpLevelDb => _chain?.Footsteps.ThumpLevelDb ?? -120f;

    /// <summary>Level of the footstep "presence" band (2.2-4.5 kHz) at the footstep boost, dB.</summary>
    public float FootstepPresenceLevelDb => _chain?.Footsteps.PresenceLevelDb ?? -120f;

    /// <summary>True when a chain is built and its compressor is on.</summary>
    public bool CompressorIsEnabledAndAlive => _chain?.Compressor.Enabled ?? false;

    public float CompressorLastGain => _chain?.Compressor.LastGain ?? 1f;
    public float CompressorLastGiveBack => _chain?.Compressor.LastGiveBack ?? 0f;
    public float CompressorLastProtectedBandDb => _chain?.Compressor.LastProtectedBandDb ?? -120f;

    /// <summary>What the explosion tamer takes off at the moment, positive dB; 0 while it is off.</summary>
    public float ExplosionTamerLastReductionDb
        => _chain?.ExplosionTamer is { Enabled: true } t ? -20f * MathF.Log10(MathF.Max(t.LastTameGain, 1e-6f)) : 0f;

    /// <summary>What the gunfire tamer takes off at the moment, positive dB; 0 while it is off.</summary>
    public float GunfireTamerLastReductionDb => _chain?.GunfireTamer is { Enabled: true } t ? t.LastReductionDb : 0f;

    /// <summary>What the UI-sound tamer takes off at the moment, positive dB; 0 while it is off.</summary>
    public float UiSfxTamerLastReductionDb => _chain?.UiSfxTamer is { Enabled: true } t ? t.LastReductionDb : 0f;

    /// <summary>The leveler's gain reduction of the last frame, dB (0 or negative).</summary>
    public float AtkLevelerReductionDb => _chain?.Leveler.LastReductionDb ?? 0f;

    /// <summary>How open the leveler's event gate is, 0..1.</summary>
    public float AtkEventOpen => _chain?.Leveler.LastEventOpen ?? 0f;

    /// <summary>Channel count of the source the chain was built last on; 0 before any.</summary>
    internal int ChainChannelCount => _chain?.Channels ?? 0;

    /// <summary>The chain runs on a surround capture (7.1 and up: 8, 12 or 16 channels).</summary>
    public bool IsSevenOneActive => ChainChannelCount >= 8;

    /// <summary>The chain renders its surround capture to two ears.</summary>
    public bool BinauralActive => _chain?.Binaural is not null;

    /// <summary>
    /// True once the engine has learnt the scene: the shape analyzer has left its uncertain start
    /// and judged a sound with confidence since the chain was built.
    /// </summary>
    public bool IsSceneCalibrated => _chain?.SceneCalibrated ?? false;

    /// <summary>Per-channel peak dBFS of the captured input since the last call; empty without a chain.</summary>
    public float[] ReadRawChannelPeaksDb() => _chain?.RawMeter.ReadAndResetPeaksDb() ?? [];

    /// <summary>
    /// Per-channel peak dBFS after the engine (after the leveler, before any stereo stage) since the
    /// last call; empty without a chain.
    /// </summary>
    public float[] ReadPostEngineChannelPeaksDb() => _chain?.PostMeter.ReadAndResetPeaksDb() ?? [];

    // ---- profile, EQ, headphone correction -----------------------------------------------------

    /// <summary>Takes a profile's EQ (bands it lacks go back to their default) and its slider values.</summary>
    public void ApplyProfile(AudioProfile profile)
    {
        foreach (var band in GraphicEqBands.Defaults)
            SetBandGainDb(band.CenterFrequencyHz,
                profile.BandGainsDb.TryGetValue(band.CenterFrequencyHz, out var gain) ? gain : band.DefaultGainDb);
        TransientBoostEnabled = profile.TransientBoostEnabled;
        TransientBoostAmountDb = profile.TransientBoostAmountDb;
        MultibandShaperEnabled = profile.MultibandShaperEnabled;
        MultibandShaperTransientBoostDb = profile.MultibandShaperBoostDb;
        StereoWidthEnabled = profile.StereoWidthEnabled;
        StereoWidthPercent = profile.StereoWidthPercent;
        ExplosionTamerAmount = profile.ExplosionTamerAmount;
        GunfireTamerAmount = profile.GunfireTamerAmount;
        UiSfxTamerAmount = profile.UiSfxTamerAmount;
        FcSelfDuckAmount = profile.FcSelfDuckPercent / 100f;
        OwnFrontGunCompressionRatio = profile.OwnFrontGunCompressionRatio;
        OutputBoostPercent = profile.OutputBoostPercent;
    }

    /// <summary>Sets the user's gain of the graphic EQ band centred at <paramref name="centerHz"/>; other centres are ignored.</summary>
    public void SetBandGainDb(float centerHz, double gainDb)
    {
        for (int i = 0; i < _bandGainsDb.Length; i++)
            if (GraphicEqBands.Defaults[i].CenterFrequencyHz == centerHz) _bandGainsDb[i] = gainDb;
        _chain?.Eq.SetBandGainDb(centerHz, gainDb);
    }

    /// <summary>
    /// Applies a headphone model's correction curve to the graphic EQ
    /// (<see cref="HeadphoneCorrectionCatalog"/>); <see cref="HeadphoneCorrectionCatalog.GenericName"/> removes it.
    /// </summary>
    public void SetHeadphoneCorrection(string? headphoneName)
    {
        _headphoneName = headphoneName;
        _chain?.Eq.SetHeadphoneCorrection(headphoneName);
    }

    // ---- the chain -----------------------------------------------------------------------------

    /// <summary>
    /// Builds the whole chain on <paramref name="source"/> at its channel count (2, 8, 12 or 16; any
    /// other count runs the stages that need no layout), applies the stored settings to it, makes it
    /// the chain the setters and readouts act on, and returns its last provider. In order: raw peak
    /// meter, own-sound remover (it detects on the undelayed input), shape analyzer, lookahead delay,
    /// the base engine (noise gate, footstep boost, transient shaper, enemy lift on 8/12/16 channels,
    /// compressor, multiband compressor, explosion tamer, UI-sound and gunfire tamers, then on 8
    /// channels and more the front-centre duck and the front-gun compressor driven by the remover),
    /// the ATK solver (rear-noise rejection, band expander, footstep bus and ducker), graphic EQ, rest leveler (it reads the EQ's taps in the same pull), post-engine peak meter,
    /// the binaural renderer when requested on a surround layout, the stereo stages on a stereo
    /// stream (self-sound suppressor, background reducer, widener), output boost, limiter, then the
    /// level and spectrum taps.
    /// </summary>
    internal ISampleProvider BuildChain(ISampleProvider source)
    {
        int channels = source.WaveFormat.Channels;
        var c = new Chain { Channels = channels };
        c.RawMeter = new ChannelPeakMeter(source);
        c.Remover = new OwnSoundRemover(c.RawMeter) { Trace = new OwnSoundTrace() };
        c.Analyzer = new EventShapeAnalyzer(c.Remover);
        var lookahead = new LookaheadDelayLine(c.Analyzer, EventShapeJudge.DefaultLookaheadMs);
        c.Gate = new NoiseGate(lookahead);
        c.Footsteps = new FootstepBoostTap(c.Gate) { ShapeAnalyzer = c.Analyzer };
        c.Shaper = new MultibandTransientShaper(c.Footsteps) { ShapeAnalyzer = c.Analyzer };
        ISampleProvider p = c.Shaper;
        if (channels is 8 or 12 or 16) p = c.Lift = new EnemyUpwardLift(p);
        p = c.Compressor = new SimpleCompressor(p) { ShapeAnalyzer = c.Analyzer };
        p = c.BandCompressor = new MultibandCompressor(p);
        p = c.ExplosionTamer = new ResidualTamer(p) { ShapeAnalyzer = c.Analyzer };
        p = c.UiSfxTamer = new UiSfxTamer(p);
        // Shots are short, loud and crack across the upper mids and treble: the detector listens
        // there, with a fast attack, a high threshold and a short release.
        p = c.GunfireTamer = new UiSfxTamer(p)
        {
            DetectorLowHz = 1500f,
            DetectorHighHz = 8000f,
            ThresholdDb = -20f,
            AttackMs = 0.5f,
            ReleaseMs = 120f,
        };
        if (channels >= 8)
        {
            p = c.FcDuck = new FcSelfDuck(p, c.Remover);
            p = c.FrontGun = new FrontGunCompressor(p, c.Remover);
        }
        p = BuildAtk(c, p);
        p = c.Eq = new GraphicEqChain(p);
        c.Leveler = new RestLeveler(p)
        {
            DetectBefore = c.Eq,
            BoostBusFrom = c.Eq,
            OwnTrace = c.Remover.Trace,
            FootstepBypass = c.Bypass,
        };
        p = c.PostMeter = new ChannelPeakMeter(c.Leveler);
        if (BinauralRequested && SevenOneFourLayout.ForChannels(channels) is { } layout)
            p = c.Binaural = new BinauralRenderer(p, layout);
        if (p.WaveFormat.Channels == 2)
        {
            p = c.SelfSound = new SelfSoundSuppressor(p);
            p = c.Background = new BackgroundReducer(p);
            p = c.Widener = new StereoWidener(p);
        }
        p = c.Output = new OutputBoost(p);
        p = new Limiter(p);
        p = new OutputTap(this, c, p);

        for (int i = 0; i < _bandGainsDb.Length; i++)
            c.Eq.SetBandGainDb(GraphicEqBands.Defaults[i].CenterFrequencyHz, _bandGainsDb[i]);
        c.Eq.SetHeadphoneCorrection(_headphoneName);
        Apply(c);
        _chain = c;
        return p;
    }

    /// <summary>Pushes every stored setting into the live chain, if there is one.</summary>
    private void Push()
    {
        if (_chain is { } c) Apply(c);
    }

    private void Apply(Chain c)
    {
        c.Remover.ShotDepthDb = OwnShotDepthDb;
        c.Remover.SelfDepthDb = OwnSelfDepthDb;
        c.Remover.TailCutDb = OwnTailCutDb;
        c.Remover.TailMs = OwnTailMs;
        c.Remover.TailReopenDb = OwnTailReopenDb;

        c.Gate.Enabled = NoiseGateEnabled;
        c.Gate.ThresholdDb = NoiseGateThresholdDb;

        c.Footsteps.Enabled = TransientBoostEnabled;
        c.Footsteps.TransientBoostAmountDb = TransientBoostAmountDb;
        c.Footsteps.SoloBoost = FootstepBoostSoloEnabled;
        c.Footsteps.UseShapeJudge = UseShapeJudge;

        c.Shaper.Enabled = MultibandShaperEnabled;
        c.Shaper.TransientBoostAmountDb = MultibandShaperTransientBoostDb;
        c.Shaper.UseShapeJudge = UseShapeJudge;

        c.Lift?.CeilingDb = StepCurveLiftDb;

        c.Compressor.Enabled = CompressorEnabled;
        c.Compressor.QuietFloorDb = FootstepQuietThresholdDb;
        c.Compressor.LoudCeilingDb = FootstepLoudThresholdDb;
        c.Compressor.ProtectedBandProtectionAmount = FootstepProtectionAmount;
        c.Compressor.UseShapeJudge = UseShapeJudge;

        c.ExplosionTamer.Enabled = ExplosionTamerAmount > 0f;
        c.ExplosionTamer.Ratio = 1f + MathF.Max(0f, ExplosionTamerAmount);
        c.ExplosionTamer.UseShapeJudge = UseShapeJudge;

        c.BandCompressor.Enabled = MultibandCompressionEnabled;
        c.BandCompressor.ThresholdDb = MultibandThresholdDb;
        c.BandCompressor.Ratio = MultibandRatio;

        c.UiSfxTamer.Enabled = UiSfxTamerAmount > 0f;
        c.UiSfxTamer.Ratio = 1f + MathF.Max(0f, UiSfxTamerAmount);
        c.GunfireTamer.Enabled = GunfireTamerAmount > 0f;
        c.GunfireTamer.Ratio = 1f + MathF.Max(0f, GunfireTamerAmount);

        c.FcDuck?.Amount = FcSelfDuckAmount;
        c.FrontGun?.Ratio = OwnFrontGunCompressionRatio;

        // The leveler's detector reads the input of the EQ only while the leveler runs.
        c.Eq.KeepInputTap = UseShapeJudge;
        c.Leveler.Enabled = UseShapeJudge;
        c.Leveler.Ratio = AtkLevelerRatio;
        c.Leveler.ThresholdDb = AtkLevelerThresholdDb;
        c.Leveler.LowCutHz = AtkLowCutHz;
        c.Leveler.BackgroundCutDb = AtkBackgroundCutDb;
        c.Leveler.MakeupDb = AtkMakeupDb;
        c.Leveler.LoudTrebleCutDb = AtkLoudTrebleCutDb;
        c.Leveler.OwnEchoAllowanceDb = OwnBlindEchoDb;

        c.SelfSound?.Enabled = SelfSoundSuppressionEnabled;
        c.SelfSound?.SuppressionAmountDb = SelfSoundSuppressionAmountDb;
        c.Background?.StrengthDb = BackgroundReductionDb;
        c.Widener?.Enabled = StereoWidthEnabled;
        c.Widener?.WidthPercent = StereoWidthPercent;

        c.Output.GainPercent = OutputBoostPercent;
        ApplyAtk(c);
    }

    /// <summary>Stops the device side, if it runs, and lets the chain go. Safe to call more than once.</summary>
    public void Dispose()
    {
        StopDevices();
        _chain = null;
    }

    /// <summary>The device side's Stop; the device part of this class supplies it, Dispose calls it first.</summary>
    partial void StopDevices();

    /// <summary>The stages of one built chain, for the setters and the readouts.</summary>
    private sealed partial class Chain
    {
        public int Channels;
        public ChannelPeakMeter RawMeter = null!;
        public OwnSoundRemover Remover = null!;
        public EventShapeAnalyzer Analyzer = null!;
        public NoiseGate Gate = null!;
        public FootstepBoostTap Footsteps = null!;
        public MultibandTransientShaper Shaper = null!;
        public EnemyUpwardLift? Lift;
        public SimpleCompressor Compressor = null!;
        public MultibandCompressor BandCompressor = null!;
        public ResidualTamer ExplosionTamer = null!;
        public UiSfxTamer UiSfxTamer = null!;
        public UiSfxTamer GunfireTamer = null!;
        public FcSelfDuck? FcDuck;
        public FrontGunCompressor? FrontGun;
        public GraphicEqChain Eq = null!;
        public RestLeveler Leveler = null!;
        public FootstepBypassBus Bypass = null!;
        public ChannelPeakMeter PostMeter = null!;
        public BinauralRenderer? Binaural;
        public SelfSoundSuppressor? SelfSound;
        public BackgroundReducer? Background;
        public StereoWidener? Widener;
        public OutputBoost Output = null!;
        /// <summary>Set by the output tap once the analyzer has been confident.</summary>
        public volatile bool SceneCalibrated;
    }

    /// <summary>
    /// The last stage: passes the output through, raises <see cref="LevelsChanged"/> and
    /// <see cref="SpectrumChanged"/> from it, and notes when the scene is calibrated.
    /// </summary>
    private sealed class OutputTap : ISampleProvider
    {
        private readonly AudioProcessingPipeline _owner;
        private readonly Chain _chain;
        private readonly ISampleProvider _source;
        private readonly int _channels;
        private readonly int _levelFrames;
        private readonly float[] _peak;
        private int _levelCount;
        private readonly Complex[] _fft = new Complex[SpectrumFrames];
        private readonly float[] _window = new float[SpectrumFrames];
        private int _spectrumCount;

        public OutputTap(AudioProcessingPipeline owner, Chain chain, ISampleProvider source)
        {
            _owner = owner;
            _chain = chain;
            _source = source;
            _channels = Math.Max(1, source.WaveFormat.Channels);
            _levelFrames = Math.Max(1, source.WaveFormat.SampleRate / LevelsPerSecond);
            _peak = new float[_channels];
            for (int i = 0; i < SpectrumFrames; i++)
                _window[i] = (float)FastFourierTransform.HannWindow(i, SpectrumFrames);
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            if (!_chain.SceneCalibrated && !_chain.Analyzer.Uncertain) _chain.SceneCalibrated = true;
            int frames = read / _channels;
            for (int f = 0; f < frames; f++)
            {
                int b = offset + f * _channels;
                float mono = 0f;
                for (int c = 0; c < _channels; c++)
                {
                    float s = buffer[b + c];
                    mono += s;
                    _peak[c] = MathF.Max(_peak[c], MathF.Abs(s));
                }
                if (++_levelCount >= _levelFrames)
                {
                    _levelCount = 0;
                    var levels = new float[_channels];
                    for (int c = 0; c < _channels; c++) { levels[c] = MathF.Min(1f, _peak[c]); _peak[c] = 0f; }
                    _owner.LevelsChanged?.Invoke(_owner, levels);
                }
                _fft[_spectrumCount].X = mono / _channels * _window[_spectrumCount];
                _fft[_spectrumCount].Y = 0f;
                if (++_spectrumCount == SpectrumFrames)
                {
                    _spectrumCount = 0;
                    if (_owner.SpectrumChanged is { } handler) handler(_owner, Spectrum());
                }
            }
            return read;
        }

        /// <summary>
        /// The forward FFT scales by 1/n and the Hann window halves a sine, so a sine of amplitude A
        /// gives A/4 in its bin: ×4 reads full scale as 0 dB.
        /// </summary>
        private float[] Spectrum()
        {
            FastFourierTransform.FFT(true, SpectrumLog2, _fft);
            var db = new float[SpectrumFrames / 2];
            for (int k = 0; k < db.Length; k++)
            {
                float magnitude = 4f * MathF.Sqrt(_fft[k].X * _fft[k].X + _fft[k].Y * _fft[k].Y);
                db[k] = 20f * MathF.Log10(MathF.Max(magnitude, 1e-6f));
            }
            return db;
        }
    }
}
