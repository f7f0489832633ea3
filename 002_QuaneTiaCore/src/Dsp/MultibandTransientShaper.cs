/*
 * Boosts footstep-like transients in a low "thump" band and a 2–4.5 kHz presence band of a
 * multichannel stream while the rest of the signal passes at unity. Read band-passes every
 * channel, takes each band's peak across channels, and passes those peaks to
 * UpdateEnvelopesAndGain. That method updates gate, fast and slow envelopes and stores one linear
 * gain per band. The gain is applied on the following frame: it is rounded to 0.1 dB and retunes a
 * 220 Hz and a 3 kHz peaking filter that run on the dry signal. Band-edge properties are pushed to
 * the filters through BandFilterTuning.Retune at the start of every enabled Read.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// 多频带瞬态整形器 (Multiband Transient Shaper)
/// 
/// 适用于 MapleStory / StringSound 的专用设计:
///   - 频段分离:Low-Mid (Thump)(80-450Hz)與 Mid-High (Presence) (2.2-4.5kHz)
///   - 噪声门 (Noise Gate):低频与存在感频段独立门控
///   - 快速包络跟踪:1ms 攻击 / 15ms 释放,检测瞬态
///   - 慢速包络跟踪:100ms 攻击 / 400ms 释放,仅提供瞬态基准参考
///   - 仅提升超过慢速基准的瞬态增益（默认 9 dB）
///
/// 设计原则:
///   1. 足够快 - 仅 1-15ms，音效脚步几乎是即时爆发
///   2. 频段隔离 - 仅提升脚步频带，不影响背景音乐/环境音
///   3. 噪声门防误报 - 只对门控频段应用增益
///   4. 暂态与持续音差 - 暂态消退后自动衰减至零增益
///   
/// ⚡ 性能: 增益量化到 0.1dB，仅在增益变化时重设峰值 EQ 系数
/// </summary>
public sealed class MultibandTransientShaper : ISampleProvider
{
    public bool Enabled { get; set; }

    private const int BandCount = 2;
    /// <summary>
    /// Index into the per-band envelope and gain arrays, which hold BandCount entries.
    /// </summary>
    private const int Thump = 0;
    private const int Presence = 1;

    /// <summary>
    /// Read turns these times into one-pole coefficients as exp(-1 / (ms/1000 * rate)); at 48 kHz a
    /// 1 ms time gives exp(-1/48) ≈ 0.979.
    /// </summary>
    private const float GateAttackMs = 3f;
    private const float GateReleaseMs = 150f;
    private const float FastAttackMs = 1f;
    private const float FastReleaseMs = 15f;
    private const float SlowAttackMs = 100f;
    private const float SlowReleaseMs = 400f;
    /// <summary>
    /// In the fast-minus-slow path, the first 2 dB of the difference is ignored; fast -20 dB
    /// against slow -26 dB yields a 4 dB boost before the cap.
    /// </summary>
    private const float TransientDetectionThresholdDb = 2f;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _sampleRate;

    // 高频通 + 低频通滤波器 (每声道，双 biquad 级联以获得更清晰的频段分离)
    private readonly BiQuadFilter[][] _thumpHighPass;
    private readonly BiQuadFilter[][] _thumpLowPass;
    private readonly BiQuadFilter[][] _presenceHighPass;
    private readonly BiQuadFilter[][] _presenceLowPass;
    // The band edges the filters were last tuned to.
    private (float, float, float, float) _tunedCutoffs;

    // 峰值滤波器 (峰值EQ/提升频段,增益由 gain control 动态控制)
    private readonly BiQuadFilter[] _thumpPeak;
    private readonly BiQuadFilter[] _presencePeak;

    // 电平指标（快速包络，dB）
    public float ThumpLevelDb => 20f * MathF.Log10(MathF.Max(_fastEnvelope[Thump], 1e-6f));
    public float PresenceLevelDb => 20f * MathF.Log10(MathF.Max(_fastEnvelope[Presence], 1e-6f));

    public WaveFormat WaveFormat => _source.WaveFormat;

    // ⚡ 增益对量化记忆化: 四舍五入到 0.1dB 避免浮点噪声触发重设
    private float _thumpPeakDb = float.NaN;
    private float _presencePeakDb = float.NaN;

    /// <summary>
    /// The shape-driven gain path is taken only when UseShapeJudge is set and this analyzer is
    /// non-null with Uncertain false; otherwise the fast/slow path runs.
    /// </summary>
    public EventShapeAnalyzer? ShapeAnalyzer { get; set; }
    public bool UseShapeJudge { get; set; }

    // ── 频段边界定义 ──────────────────────
    public float ThumpLowCutoffHz { get; set; } = 80f;
    public float ThumpHighCutoffHz { get; set; } = 450f;
    public float PresenceLowCutoffHz { get; set; } = 2200f;
    public float PresenceHighCutoffHz { get; set; } = 4500f;

    // ── 噪声门参数 (可调) ──────────────────────
    public float GateThresholdDb { get; set; } = -60f;
    public float GateRatio { get; set; } = 3f;

    // ── 瞬态增益参数 ──────────────────────
    public float TransientBoostAmountDb { get; set; } = 9f;
    public float ShapeActuatorMakeupDb { get; set; } = 14f;
    /// <summary>
    /// With LoudCeilingDb, this maps the fast envelope to a 0..1 loudness: -12 dB gives 0, -35 dB
    /// gives 1 and -23.5 dB gives 0.5.
    /// </summary>
    public float QuietFloorDb { get; set; } = -35f;
    public float LoudCeilingDb { get; set; } = -12f;

    // 包络状态
    private readonly float[] _gateEnvelope = new float[BandCount];       // 噪声门触发包络
    private readonly float[] _fastEnvelope = new float[BandCount];       // 快速包络(跟随1ms)
    private readonly float[] _slowEnvelope = new float[BandCount];       // 慢速包络(跟随100ms)
    /// <summary>
    /// Starting at unity means the first frame tunes both peaking filters to 0 dB.
    /// </summary>
    private readonly float[] _currentGain = new float[BandCount] { 1f, 1f }; // 当前瞬态增益线性值

    /// <summary>
    /// Each channel gets its own filter instances so biquad state never mixes between channels; the
    /// 0.7071 Q gives Butterworth sections, and peaking filters start at 0 dB.
    /// </summary>
    public MultibandTransientShaper(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        _sampleRate = source.WaveFormat.SampleRate;

        _thumpHighPass = new BiQuadFilter[_channels][];
        _thumpLowPass = new BiQuadFilter[_channels][];
        _presenceHighPass = new BiQuadFilter[_channels][];
        _presenceLowPass = new BiQuadFilter[_channels][];
        _thumpPeak = new BiQuadFilter[_channels];
        _presencePeak = new BiQuadFilter[_channels];

        for (int ch = 0; ch < _channels; ch++)
        {
            _thumpHighPass[ch] = new BiQuadFilter[] {
                BiQuadFilter.HighPassFilter(_sampleRate, ThumpLowCutoffHz, 0.7071f),
                BiQuadFilter.HighPassFilter(_sampleRate, ThumpLowCutoffHz, 0.7071f),
            };
            _thumpLowPass[ch] = new BiQuadFilter[] {
                BiQuadFilter.LowPassFilter(_sampleRate, ThumpHighCutoffHz, 0.7071f),
                BiQuadFilter.LowPassFilter(_sampleRate, ThumpHighCutoffHz, 0.7071f),
            };
            _presenceHighPass[ch] = new BiQuadFilter[] {
                BiQuadFilter.HighPassFilter(_sampleRate, PresenceLowCutoffHz, 0.7071f),
                BiQuadFilter.HighPassFilter(_sampleRate, PresenceLowCutoffHz, 0.7071f),
            };
            _presenceLowPass[ch] = new BiQuadFilter[] {
                BiQuadFilter.LowPassFilter(_sampleRate, PresenceHighCutoffHz, 0.7071f),
                BiQuadFilter.LowPassFilter(_sampleRate, PresenceHighCutoffHz, 0.7071f),
            };

            // 峰值EQ: 脚步 thump band (220Hz center) + step presence (3kHz center)
            _thumpPeak[ch] = BiQuadFilter.PeakingEQ(_sampleRate, 220f, 1.1f, 0f);
            _presencePeak[ch] = BiQuadFilter.PeakingEQ(_sampleRate, 3000f, 0.95f, 0f);
        }
    }

    /// <summary>
    /// 频段分离: 双级联 BiQuad (24dB/oct 斜率) 隔离目标频段
    /// </summary>
    private static float ApplyBandPass(BiQuadFilter[] highPass, BiQuadFilter[] lowPass, float sample)
    {
        // Each filter keeps its state between calls, so every frame must pass the same channel's
        // arrays in this fixed order.
        float result = highPass[0].Transform(sample);
        result = highPass[1].Transform(result);
        result = lowPass[0].Transform(result);
        result = lowPass[1].Transform(result);
        return result;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int samplesRead = _source.Read(buffer, offset, count);
        // While disabled, the filters and envelopes do not advance, so re-enabling continues from
        // the state they held when processing stopped.
        if (!Enabled) return samplesRead;

        // Band edges set after construction take effect here; the first enabled read retunes to the
        // edges the filters were built with, which changes nothing.
        BandFilterTuning.Retune(ref _tunedCutoffs, (ThumpLowCutoffHz, ThumpHighCutoffHz, PresenceLowCutoffHz, PresenceHighCutoffHz),
            WaveFormat.SampleRate, _thumpHighPass, _thumpLowPass, _presenceHighPass, _presenceLowPass);

        // 每帧缓冲区重用
        if (_dryFrame.Length < _channels)
        {
            _dryFrame = new float[_channels];
            _thumpFrame = new float[_channels];
            _presenceFrame = new float[_channels];
        }

        int sampleRate = WaveFormat.SampleRate;
        // Coefficients are recomputed on every Read from the current sample rate, so their cost is
        // per block rather than per sample.
        float gateAttackCoeff = MathF.Exp(-1.0f / (GateAttackMs / 1000f * sampleRate));
        float gateReleaseCoeff = MathF.Exp(-1.0f / (GateReleaseMs / 1000f * sampleRate));
        float fastAttackCoeff = MathF.Exp(-1.0f / (FastAttackMs / 1000f * sampleRate));
        float fastReleaseCoeff = MathF.Exp(-1.0f / (FastReleaseMs / 1000f * sampleRate));
        float slowAttackCoeff = MathF.Exp(-1.0f / (SlowAttackMs / 1000f * sampleRate));
        float slowReleaseCoeff = MathF.Exp(-1.0f / (SlowReleaseMs / 1000f * sampleRate));

        // Integer division leaves any trailing partial frame unprocessed.
        int frames = samplesRead / _channels;

        for (int frame = 0; frame < frames; frame++)
        {
            int baseIdx = offset + frame * _channels;
            float thumpPeak = 0f;
            float presencePeak = 0f;

            // 第一遍: 频段滤波 + 峰值检测（缓存 dry + band-filtered）
            for (int ch = 0; ch < _channels; ch++)
            {
                float dry = buffer[baseIdx + ch];
                _dryFrame[ch] = dry;
                float thumpSample = ApplyBandPass(_thumpHighPass[ch], _thumpLowPass[ch], dry);
                float presenceSample = ApplyBandPass(_presenceHighPass[ch], _presenceLowPass[ch], dry);
                _thumpFrame[ch] = thumpSample;
                _presenceFrame[ch] = presenceSample;
                // Taking the maximum across channels gives one detection value per band, so all
                // channels receive the same gain.
                thumpPeak = MathF.Max(thumpPeak, MathF.Abs(thumpSample));
                presencePeak = MathF.Max(presencePeak, MathF.Abs(presenceSample));
            }

            // ⚡ 量化到 0.1dB 判断增益对是否需要重设，并同时应用到所有声道。
            float thumpDb = MathF.Round(20f * MathF.Log10(MathF.Max(_currentGain[Thump], 1f)) * 10f) / 10f;
            float presenceDb = MathF.Round(20f * MathF.Log10(MathF.Max(_currentGain[Presence], 1f)) * 10f) / 10f;
            // Filters are retuned only when the rounded value changes, and always for all channels
            // together.
            if (thumpDb != _thumpPeakDb)
            {
                _thumpPeakDb = thumpDb;
                for (int ch = 0; ch < _channels; ch++)
                    _thumpPeak[ch].SetPeakingEq(_sampleRate, 220f, 1.10f, thumpDb);
            }
            if (presenceDb != _presencePeakDb)
            {
                _presencePeakDb = presenceDb;
                for (int ch = 0; ch < _channels; ch++)
                    _presencePeak[ch].SetPeakingEq(_sampleRate, 3000f, 0.95f, presenceDb);
            }

            // 第二遍: 用当前增益对处理每声道
            for (int ch = 0; ch < _channels; ch++)
            {
                float dry = _dryFrame[ch];
                float processedThump = _thumpPeak[ch].Transform(dry);
                float processedPresence = _presencePeak[ch].Transform(dry);
                // At 0 dB each peaking filter passes the dry signal unchanged, so adding both
                // outputs and subtracting dry once leaves the dry signal plus each band's boost.
                float processed = processedThump + processedPresence - dry;
                // Summed boosts can exceed full scale, and this hard-clips them.
                buffer[baseIdx + ch] = Math.Clamp(processed, -1f, 1f);
            }

            // 更新包络与计算增益（下一帧生效，1 帧因果延迟）
            UpdateEnvelopesAndGain(Thump, thumpPeak, gateAttackCoeff, gateReleaseCoeff, fastAttackCoeff, fastReleaseCoeff, slowAttackCoeff, slowReleaseCoeff);
            UpdateEnvelopesAndGain(Presence, presencePeak, gateAttackCoeff, gateReleaseCoeff, fastAttackCoeff, fastReleaseCoeff, slowAttackCoeff, slowReleaseCoeff);
        }

        return samplesRead;
    }

    private float[] _dryFrame = Array.Empty<float>();
    private float[] _thumpFrame = Array.Empty<float>();
    private float[] _presenceFrame = Array.Empty<float>();

    private void UpdateEnvelopesAndGain(int band, float peak,
        float gateAttackCoeff, float gateReleaseCoeff,
        float fastAttackCoeff, float fastReleaseCoeff,
        float slowAttackCoeff, float slowReleaseCoeff)
    {
        // Each follower uses its attack coefficient while the peak is rising above it and its
        // release coefficient otherwise.
        _gateEnvelope[band] = peak > _gateEnvelope[band]
            ? gateAttackCoeff * _gateEnvelope[band] + (1 - gateAttackCoeff) * peak
            : gateReleaseCoeff * _gateEnvelope[band] + (1 - gateReleaseCoeff) * peak;

        _fastEnvelope[band] = peak > _fastEnvelope[band]
            ? fastAttackCoeff * _fastEnvelope[band] + (1 - fastAttackCoeff) * peak
            : fastReleaseCoeff * _fastEnvelope[band] + (1 - fastReleaseCoeff) * peak;

        _slowEnvelope[band] = peak > _slowEnvelope[band]
            ? slowAttackCoeff * _slowEnvelope[band] + (1 - slowAttackCoeff) * peak
            : slowReleaseCoeff * _slowEnvelope[band] + (1 - slowReleaseCoeff) * peak;

        float gateLevelDb = 20f * MathF.Log10(MathF.Max(_gateEnvelope[band], 1e-6f));
        // Example: with a -60 dB threshold and a gate level of -66 dB, the difference is 6 and the
        // mask is 1 - 6/12 = 0.5; at 12 dB or more below, the mask is 0.
        float thresholdRatio = GateThresholdDb - gateLevelDb;
        float gateMask = thresholdRatio <= 0 ? 1f : 0f;
        if (thresholdRatio > 0 && thresholdRatio < 12)
            gateMask = 1f - thresholdRatio / 12f;

        float fastDb = 20f * MathF.Log10(MathF.Max(_fastEnvelope[band], 1e-6f));
        float slowDb = 20f * MathF.Log10(MathF.Max(_slowEnvelope[band], 1e-6f));
        // A louder fast envelope gives a lower value; the result is clamped to 0..1.
        float loudness = Math.Clamp((LoudCeilingDb - fastDb) / (LoudCeilingDb - QuietFloorDb), 0f, 1f);
        // The footstep weight from the judge scales the legacy boost cap and, in the shape path,
        // both the makeup and the final gain.
        float footstepAmount = EventShapeJudge.FootstepAmount(UseShapeJudge, ShapeAnalyzer, loudness);
        float legacyAmountDb = TransientBoostAmountDb * footstepAmount;

        float gainDb;
        if (UseShapeJudge && ShapeAnalyzer is { Uncertain: false })
        {
            // 形状判断确定时: 按脚步概率直接驱动增益，接近满刻度时逐渐收回
            float shapeAmountDb = TransientBoostAmountDb + ShapeActuatorMakeupDb * footstepAmount;
            // Pulls the gain back near full scale: at -6 dB or above it is 0, at -9 dB it is
            // (−6+9)/6 = 0.5, and below LoudCeilingDb it is 1.
            float loudCut = fastDb >= -6f
                ? 0f
                : fastDb >= LoudCeilingDb
                    ? Math.Clamp((-6f - fastDb) / MathF.Max(0.001f, -6f - LoudCeilingDb), 0f, 1f)
                    : 1f;
            // With footstepAmount, gateMask and loudCut all 1 and default settings, the gain is (9
            // + 14) × 1 = 23 dB.
            gainDb = shapeAmountDb * footstepAmount * gateMask * loudCut;
        }
        else
        {
            // 快慢差瞬态整形，形状分析只提供脚步概率权重。
            gainDb = Math.Clamp(fastDb - slowDb - TransientDetectionThresholdDb, 0f, legacyAmountDb) * gateMask;
        }

        // Converts back to linear; 0 dB gives 1, and 6 dB gives about 2.
        _currentGain[band] = MathF.Pow(10f, gainDb / 20f);
    }
}
