using System;
using NAudio.Dsp;
using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Passive event-shape detector. Audio passes through unchanged; the analyzer only
/// computes scores that can be read from its properties.
///
/// Two channel views are maintained:
///   - the per-frame peak across channels drives the fast/slow envelopes, and a MONO
///     downmix drives the band-split spectral fractions.
///   - a PER-CHANNEL rectified envelope per source channel (8 or more channels are treated
///     as 7.1 with the LFE at index 3; 2 or more as stereo; else mono) drives a spatial
///     estimator that estimates whether the event is point-like, wide, or diffuse.
///
/// Scores:
///   - GunScore: fast attack, spiky short-window crest, deep fast/slow extinction.
///   - FootstepScore: thump/presence-led event with a moderate attack ramp.
///   - ExplosionScore: sub-led event with a low crest and shallow extinction, above a level
///     floor.
///
/// The spatial layer is heuristic, not a true position solve: the point estimate lifts the
/// footstep score and the wide estimate lifts the explosion score.
/// </summary>
public sealed class EventShapeAnalyzer : ISampleProvider
{
    // Fast/slow envelope time constants (ms).
    private const float FastAttackMs = 1f;
    private const float FastReleaseMs = 15f;
    private const float SlowAttackMs = 100f;
    private const float SlowReleaseMs = 400f;

    // Short crest window and attack history window.
    private const float ShortWindowMs = 5f;
    private const float AttackWindowMs = 16f;

    // Held-score behavior.
    private const float ScoreHoldMs = 20f;
    private const float ScoreDecayMs = 15f;

    // Spectral band edges.
    private const float SubCutoffHz = 80f;
    private const float ThumpLowHz = 80f;
    private const float ThumpHighHz = 450f;
    private const float PresenceLowHz = 2200f;
    private const float PresenceHighHz = 4500f;
    private const float CrackCutoffHz = 5000f;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _sampleRate;

    // Biquad chains run on the MONO feature signal, not per channel.
    private readonly BiQuadFilter[] _subLp;       // 80 Hz low-pass (Sub band)
    private readonly BiQuadFilter[] _thumpHp;     // 80 Hz high-pass
    private readonly BiQuadFilter[] _thumpLp;     // 450 Hz low-pass
    private readonly BiQuadFilter[] _presenceHp;  // 2.2 kHz high-pass
    private readonly BiQuadFilter[] _presenceLp;  // 4.5 kHz low-pass
    private readonly BiQuadFilter[] _crackHp;     // 5 kHz high-pass

    // Ring buffers for the short-term crest window and the 16 ms attack history.
    private readonly float[] _shortAbs;
    private readonly float[] _attackEnv;
    private int _shortPos;
    private int _attackPos;

    // Envelope followers.
    private float _fastEnv;
    private float _slowEnv;
    private float _subEnv;
    private float _thumpEnv;
    private float _presenceEnv;
    private float _crackEnv;

    // Per-event held (instant-capture / slow-release) scores.
    private float _gunHold;
    private float _footHold;
    private float _explHold;
    private int _gunHoldAge;
    private int _footHoldAge;
    private int _explHoldAge;
    private readonly int _holdSamples;
    private readonly float _holdDecay;

    // Spatial layer: an envelope per SOURCE channel of the raw rectified signal.
    private readonly float[] _chEnv;
    private float _pointEnv;     // one channel (or channel pair) dominates
    private float _wideEnv;      // LFE-led, spread energy
    private float _diffuseEnv;   // energy spread evenly across channels

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Held footstep-shape score in [0,1].</summary>
    public float FootstepScore { get; private set; }

    /// <summary>Held gun/shot-shape score in [0,1].</summary>
    public float GunScore { get; private set; }

    /// <summary>Held explosion/burst-shape score in [0,1].</summary>
    public float ExplosionScore { get; private set; }

    /// <summary>
    /// Gun/explosion energy that the footstep score does not cover, clamped to [0,1].
    /// Nothing here acts on it.
    /// </summary>
    public float ResidualTameAmount { get; private set; }

    // Test-only override: freezes scores at authored values.
    internal bool TestLockScores { get; set; }

    internal void LockScoresForTests(float footstep, float gun, float explosion, bool uncertain)
    {
        TestLockScores = true;
        FootstepScore = Math.Clamp(footstep, 0f, 1f);
        GunScore = Math.Clamp(gun, 0f, 1f);
        ExplosionScore = Math.Clamp(explosion, 0f, 1f);
        ResidualTameAmount = ComputeResidualTame(FootstepScore, GunScore, ExplosionScore);
        Uncertain = uncertain;
    }

    /// <summary>
    /// True when no label scores strongly or two labels are close competitors.
    /// Starts true (no event seen yet).
    /// </summary>
    public bool Uncertain { get; private set; } = true;

    /// <summary>Short-window peak-to-RMS ratio (~5 ms), linear.</summary>
    public float LastCrest { get; private set; } = 1f;

    /// <summary>Extinction depth: fast envelope over the slow envelope, in dB.</summary>
    public float LastExtinctionDb { get; private set; }

    /// <summary>Sub band (0-80 Hz) fraction of the sub/thump/presence/crack energy sum.</summary>
    public float LastSubFrac { get; private set; }

    public float LastThumpFrac { get; private set; }
    public float LastPresenceFrac { get; private set; }
    public float LastCrackFrac { get; private set; }

    /// <summary>Point-source estimate in [0,1]: one channel dominates.</summary>
    public float LastPointSourceScore { get; private set; }

    /// <summary>LFE-led / wide estimate in [0,1].</summary>
    public float LastWideExplosionScore { get; private set; }

    /// <summary>Diffuse estimate in [0,1]: energy spread evenly across channels.</summary>
    public float LastDiffuseScore { get; private set; }

    /// <summary>
    /// When false, passes audio through untouched and freezes all scores. Default on.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>10-90% envelope rise of the attack, in milliseconds.</summary>
    public float LastAttackMs { get; private set; } = SlowAttackMs;

    public EventShapeAnalyzer(ISampleProvider source)
    {
        _source = source;
        _channels = Math.Max(1, source.WaveFormat.Channels);
        _sampleRate = source.WaveFormat.SampleRate;

        // Two second-order Butterworth stages (Q 0.7071) per band edge.
        _subLp = new[]
        {
            BiQuadFilter.LowPassFilter(_sampleRate, SubCutoffHz, 0.7071f),
            BiQuadFilter.LowPassFilter(_sampleRate, SubCutoffHz, 0.7071f),
        };
        _thumpHp = new[]
        {
            BiQuadFilter.HighPassFilter(_sampleRate, SubCutoffHz, 0.7071f),
            BiQuadFilter.HighPassFilter(_sampleRate, SubCutoffHz, 0.7071f),
        };
        _thumpLp = new[]
        {
            BiQuadFilter.LowPassFilter(_sampleRate, ThumpHighHz, 0.7071f),
            BiQuadFilter.LowPassFilter(_sampleRate, ThumpHighHz, 0.7071f),
        };
        _presenceHp = new[]
        {
            BiQuadFilter.HighPassFilter(_sampleRate, PresenceLowHz, 0.7071f),
            BiQuadFilter.HighPassFilter(_sampleRate, PresenceLowHz, 0.7071f),
        };
        _presenceLp = new[]
        {
            BiQuadFilter.LowPassFilter(_sampleRate, PresenceHighHz, 0.7071f),
            BiQuadFilter.LowPassFilter(_sampleRate, PresenceHighHz, 0.7071f),
        };
        _crackHp = new[]
        {
            BiQuadFilter.HighPassFilter(_sampleRate, CrackCutoffHz, 0.7071f),
            BiQuadFilter.HighPassFilter(_sampleRate, CrackCutoffHz, 0.7071f),
        };

        int shortWin = Math.Max(8, (int)Math.Round(ShortWindowMs / 1000.0 * _sampleRate));
        int attackWin = Math.Max(shortWin, (int)Math.Round(AttackWindowMs / 1000.0 * _sampleRate));
        _shortAbs = new float[shortWin];
        _attackEnv = new float[attackWin];

        _holdSamples = Math.Max(1, (int)Math.Round(ScoreHoldMs / 1000.0 * _sampleRate));
        _holdDecay = MathF.Exp(-1f / (ScoreDecayMs / 1000f * _sampleRate));

        _chEnv = new float[_channels];
    }

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        if (read <= 0 || !Enabled)
        {
            // Disabled (or end of stream): pass audio through and hold the last scores.
            return read;
        }

        // Coeff(1f) uses a literal that equals FastAttackMs; coefficients are rebuilt on every
        // Read from the fixed sample rate, so changing the constants takes effect without
        // rebuilding the analyzer.
        float fastAtk = Coeff(1f);
        float fastRel = Coeff(FastReleaseMs);
        float slowAtk = Coeff(SlowAttackMs);
        float slowRel = Coeff(SlowReleaseMs);
        // Band and per-channel followers: 3 ms attack / 18 ms release.
        float bandAtk = Coeff(3f);
        float bandRel = Coeff(18f);

        // Integer division drops any trailing partial frame, whose samples are returned but never
        // analysed, and the per-channel state assumes every read starts on a frame boundary.
        int frames = read / _channels;
        for (int i = 0; i < frames; i++)
        {
            int baseIdx = offset + i * _channels;

            // Peak across channels, mono downmix, and per-channel envelopes for the spatial estimator.
            float peakAbs = 0f;
            float mono = 0f;
            float heroSum = 0f;
            float heroMax = 0f;
            float heroMax2 = 0f;
            float lfeAbs = 0f;
            for (int ch = 0; ch < _channels; ch++)
            {
                float sample = buffer[baseIdx + ch];
                float absSample = MathF.Abs(sample);
                peakAbs = MathF.Max(peakAbs, absSample);
                mono += sample;

                _chEnv[ch] = Follow(_chEnv[ch], absSample, bandAtk, bandRel);
                float chEnv = _chEnv[ch];
                heroSum += chEnv;
                // The >= test makes a tie for the top envelope push the old maximum into second
                // place, so two equal channels give heroMax2 == heroMax rather than losing one.
                if (chEnv >= heroMax)
                {
                    heroMax2 = heroMax;
                    heroMax = chEnv;
                }
                else if (chEnv > heroMax2)
                {
                    heroMax2 = chEnv;
                }
                // The LFE is read at index 3 only for 8 or more channels; on 6-channel input the
                // same index feeds nothing here and lfeAbs stays 0.
                if (ch == 3 && _channels >= 8)
                {
                    lfeAbs = chEnv;
                }
            }
            // Averaging, not summing, keeps the downmix in the source range; opposite-polarity
            // channels cancel here even though peakAbs still sees them.
            mono /= _channels;

            UpdateSpatial(heroSum, heroMax, heroMax2, lfeAbs, bandAtk, bandRel);

            // Band energies: sub (<80 Hz), thump (80-450 Hz), presence (2.2-4.5 kHz),
            // crack (>5 kHz).
            float subL = MathF.Abs(Cascade(_subLp, mono));
            float thumpL = MathF.Abs(ApplyBandPass(_thumpHp, _thumpLp, mono));
            float presenceL = MathF.Abs(ApplyBandPass(_presenceHp, _presenceLp, mono));
            float crackL = MathF.Abs(Cascade(_crackHp, mono));

            _subEnv = Follow(_subEnv, subL, bandAtk, bandRel);
            _thumpEnv = Follow(_thumpEnv, thumpL, bandAtk, bandRel);
            _presenceEnv = Follow(_presenceEnv, presenceL, bandAtk, bandRel);
            _crackEnv = Follow(_crackEnv, crackL, bandAtk, bandRel);

            _fastEnv = Follow(_fastEnv, peakAbs, fastAtk, fastRel);
            _slowEnv = Follow(_slowEnv, peakAbs, slowAtk, slowRel);

            // The crest ring stores the cross-channel peak, not the mono downmix, so crest tracks
            // the loudest channel.
            _shortAbs[_shortPos] = peakAbs;
            _shortPos = (_shortPos + 1) % _shortAbs.Length;
            // The attack ring stores the already smoothed fast envelope, so the measured rise
            // includes its 1 ms attack lag.
            _attackEnv[_attackPos] = _fastEnv;
            _attackPos = (_attackPos + 1) % _attackEnv.Length;

            float crest = ComputeCrest();
            float attackMs = ComputeAttackMs();
            float extDb = LinDb(_fastEnv) - LinDb(_slowEnv);

            // The 1e-8 term keeps the fractions finite on digital silence; with all bands at zero
            // every fraction reads 0 instead of NaN.
            float specTotal = _subEnv + _thumpEnv + _presenceEnv + _crackEnv + 1e-8f;
            float subFrac = _subEnv / specTotal;
            float thumpFrac = _thumpEnv / specTotal;
            float presenceFrac = _presenceEnv / specTotal;
            float crackFrac = _crackEnv / specTotal;

            LastAttackMs = attackMs;
            LastCrest = crest;
            LastExtinctionDb = extDb;
            LastSubFrac = subFrac;
            LastThumpFrac = thumpFrac;
            LastPresenceFrac = presenceFrac;
            LastCrackFrac = crackFrac;
            LastPointSourceScore = _pointEnv;
            LastWideExplosionScore = _wideEnv;
            LastDiffuseScore = _diffuseEnv;

            ScoreFrame(peakAbs, attackMs, crest, extDb,
                subFrac, thumpFrac, presenceFrac, crackFrac);
        }

        return read;
    }

    /// <summary>
    /// Per-sample score update. Each event class has an instant capture and a held,
    /// slowly decaying release.
    /// </summary>
    private void ScoreFrame(float peakAbs, float attackMs, float crest, float extDb,
        float subFrac, float thumpFrac, float presenceFrac, float crackFrac)
    {
        // Silence gate: with no input and a decayed fast envelope, instant scores are forced to 0
        // so the holds run their normal hold-then-decay instead of being fed by the fraction
        // ratios of noise-level bands.
        if (peakAbs < 1e-5f && _fastEnv < 1e-5f)
        {
            Hold(ref _gunHold, ref _gunHoldAge, 0f);
            Hold(ref _footHold, ref _footHoldAge, 0f);
            Hold(ref _explHold, ref _explHoldAge, 0f);
            Publish();
            return;
        }

        // Gun: very fast attack, spiky short-window crest or deep extinction, and not
        // thump-led.
        float cAtk = Fall(attackMs, 0.4f, 3.5f);
        float shortP = Rise(crest, 4.5f, 10f);           // short-peak spikiness
        float fastE = Rise(extDb, 3f, 9f);               // extinction depth
        // Extinction alone can only reach 0.65 of the gun capture; a full score needs crest
        // spikiness. For example crest 7.25 gives shortP 0.5, and extDb 9 gives 0.65, so gunC =
        // cAtk * 0.65.
        float gunC = cAtk * MathF.Max(shortP, fastE * 0.65f);
        gunC *= Fall(thumpFrac, 0.4f, 0.75f);            // suppress for thump-led events

        // Footstep: a moderate attack ramp on a thump/presence-led event with little sub
        // and crack energy.
        float shortAtk = Peak(attackMs, 3.5f, 10f, 18f);
        float thumpLed = Rise(thumpFrac + presenceFrac, 0.3f, 0.65f)
            * Fall(subFrac, 0.22f, 0.55f)
            * Fall(crackFrac, 0.28f, 0.6f);
        // A clearly thump/presence-led spectrum overrides the attack-shape test, lifting it to at
        // least 0.85 even when the measured rise falls outside the 3.5-18 ms triangle.
        if (thumpLed > 0.4f)
        {
            shortAtk = MathF.Max(shortAtk, 0.85f);
        }

        // Extinction gate with a floor of 0.35.
        float footGate = MathF.Max(Rise(extDb, 1.2f, 6f), 0.35f);
        float footC = shortAtk * thumpLed * footGate;

        // Explosion: sub-led, low crest, shallow extinction, and not near silence.
        float subRise = Rise(subFrac, 0.38f, 0.68f);
        float explShort = Fall(crest, 2.3f, 5.5f);
        float explFlat = Fall(extDb, 1f, 6f);
        // The level test reads the slow envelope in dBFS, which follows the event itself within
        // about 100 ms: it rises from 0 at -58 dB to 1 at -36 dB, so a faint rumble never scores as
        // an explosion.
        float explQuiet = Rise(LinDb(_slowEnv), -58f, -36f);
        // Flatness is floored at 0.45, so a deep extinction lowers the explosion capture but never
        // removes it.
        float explC = subRise * explShort * explQuiet * MathF.Max(0.45f, explFlat);

        // Spatial nudge: only reinforces scores that the temporal shape already produced.
        footC = MathF.Min(1f, footC * (1f + 0.18f * _pointEnv));
        explC = MathF.Min(1f, explC * (1f + 0.18f * _wideEnv));

        Hold(ref _gunHold, ref _gunHoldAge, gunC);
        Hold(ref _footHold, ref _footHoldAge, footC);
        Hold(ref _explHold, ref _explHoldAge, explC);
        Publish();
    }

    /// <summary>Update point/wide/diffuse envelopes from the per-channel estimate.</summary>
    private void UpdateSpatial(float energySum, float energyMax, float energySecond,
        float lfeAbs, float bandAtk, float bandRel)
    {
        // Raw instantaneous estimates, then the same envelope smoothing the band stage uses.
        float pointNow;
        float wideNow;
        float diffuseNow;

        float total = energySum + 1e-8f;
        if (_channels >= 8)
        {
            // 7.1 (LFE at index 3): point = top channel pair dominant with little LFE;
            // wide = LFE share high with no single dominant channel;
            // diffuse = energy spread across everything with little LFE.
            float maxPairShare = (energyMax + energySecond) / total;
            float maxShare = energyMax / total;
            float lfeShare = lfeAbs / total;
            pointNow = Rise(maxPairShare, 0.4f, 0.85f) * Fall(lfeShare, 0.15f, 0.45f);
            wideNow = Rise(lfeShare, 0.08f, 0.3f) * Fall(maxShare, 0.22f, 0.55f);
            diffuseNow = Fall(maxShare, 0.18f, 0.5f) * Fall(lfeShare, 0.08f, 0.28f);
        }
        else if (_channels >= 2)
        {
            // Stereo: estimates from the L/R envelope difference and the dominant share.
            float left = _chEnv[0];
            float right = _chEnv[1];
            // These are magnitudes of rectified envelopes, not signed samples, so side01 measures
            // level imbalance between L and R, not phase width; equal levels give 0, one silent
            // side gives 1.
            float mid = MathF.Abs(left + right) * 0.5f;
            float side = MathF.Abs(left - right) * 0.5f;
            float side01 = side / (mid + side + 1e-8f);
            float maxShare = energyMax / total;
            pointNow = Rise(side01, 0.08f, 0.45f) * Rise(maxShare, 0.45f, 0.85f);
            // Wide in stereo means balanced L/R levels, which also matches a centred mono source.
            wideNow = Fall(side01, 0.08f, 0.4f);
            diffuseNow = Rise(side01, 0.35f, 0.8f) * Fall(maxShare, 0.4f, 0.75f);
        }
        else
        {
            pointNow = 0f;
            wideNow = 0f;
            diffuseNow = 0f;
        }

        _pointEnv = Follow(_pointEnv, pointNow, bandAtk, bandRel);
        _wideEnv = Follow(_wideEnv, wideNow, bandAtk, bandRel);
        _diffuseEnv = Follow(_diffuseEnv, diffuseNow, bandAtk, bandRel);
    }

    /// <summary>
    /// Publishes held scores and recomputes the residual-tame amount and the
    /// uncertainty flag.
    /// </summary>
    private void Publish()
    {
        // When locked, the authored values and Uncertain stay frozen while the internal holds keep
        // updating underneath.
        if (TestLockScores)
        {
            return;
        }

        GunScore = Math.Clamp(_gunHold, 0f, 1f);
        FootstepScore = Math.Clamp(_footHold, 0f, 1f);
        ExplosionScore = Math.Clamp(_explHold, 0f, 1f);
        ResidualTameAmount = ComputeResidualTame(FootstepScore, GunScore, ExplosionScore);

        float top = MathF.Max(GunScore, MathF.Max(FootstepScore, ExplosionScore));
        float second = SecondHighest(GunScore, FootstepScore, ExplosionScore);
        Uncertain =
            top < 0.32f ||                     // nothing scored strongly enough to trust
            (second > top * 0.72f && top < 0.75f); // a real contest for the label
    }

    // --------------------------------------------------------------------------------------
    // Helpers
    // --------------------------------------------------------------------------------------

    /// <summary>Instant capture on attack, hold, then exponential decay.</summary>
    private void Hold(ref float hold, ref int age, float instant)
    {
        // A value at or above the hold replaces it at once and restarts the hold timer, so
        // repeated equal inputs keep the score pinned.
        if (instant >= hold)
        {
            hold = instant;
            age = 0;
            return;
        }

        // For _holdSamples samples (about 20 ms) the held value is kept as is, then it decays with
        // a 15 ms time constant but never below the current instant value.
        if (age < _holdSamples)
        {
            age += 1;
            return;
        }

        hold *= _holdDecay;
        if (hold < instant)
        {
            hold = instant;
        }
    }
    /// <summary>Peak / RMS over the short window (crest factor).</summary>
    private float ComputeCrest()
    {
        int n = _shortAbs.Length;
        float peak = 0f;
        float sumSq = 0f;
        for (int k = 0; k < n; k++)
        {
            float v = _shortAbs[k];
            if (v > peak)
            {
                peak = v;
            }
            sumSq += v * v;
        }
        float rms = MathF.Sqrt(sumSq / n);
        // A window of identical nonzero values gives 1; a single spike in an otherwise silent
        // window of n samples gives sqrt(n), about 15.5 for a 240-sample window at 48 kHz.
        return peak / MathF.Max(rms, 1e-8f);
    }

    /// <summary>
    /// 10-90% rise time of the fast envelope inside the attack window, in ms.
    /// Finds where the envelope crosses 10% and 90% of the window's peak level.
    /// </summary>
    private float ComputeAttackMs()
    {
        int n = _attackEnv.Length;
        float peak = 0f;
        float min = float.MaxValue;
        for (int k = 0; k < n; k++)
        {
            float v = _attackEnv[k];
            if (v > peak)
            {
                peak = v;
            }
            if (v < min)
            {
                min = v;
            }
        }

        // Histories under 1e-5 and flat ones both report the slow 100 ms attack, which keeps gun
        // and footstep attack terms near zero.
        if (peak < 1e-5f)
        {
            return SlowAttackMs;
        }

        // Flat history (minimum above 85% of the peak): no attack to measure.
        float flatAttack = 0.85f * peak;
        if (min > flatAttack)
        {
            return SlowAttackMs;
        }

        float t10 = 0.1f * peak;
        float t90 = 0.9f * peak;
        int cross10 = -1;
        int cross90 = -1;
        // Chronological walk oldest -> newest inside the ring.
        int start = _attackPos;
        for (int step = 0; step < n; step++)
        {
            int idx = start + step;
            if (idx >= n)
            {
                idx -= n;
            }
            float v = _attackEnv[idx];
            if (cross10 < 0 && v >= t10)
            {
                cross10 = step;
            }
            // The 90% crossing is searched only after the 10% crossing, and the first hit ends the
            // walk, so a later, larger rise in the same window is not measured.
            if (cross10 >= 0 && cross90 < 0 && v >= t90)
            {
                cross90 = step;
                break;
            }
        }

        if (cross10 < 0 || cross90 < 0)
        {
            return SlowAttackMs;
        }

        int deltaSamples = cross90 - cross10;
        // At 48 kHz a 96-sample gap between the crossings gives 2 ms; the result cannot exceed the
        // 16 ms window length.
        return deltaSamples * 1000f / _sampleRate;
    }

    private float Coeff(float ms)
    {
        // Times under 0.1 ms are clamped to stop the exponent blowing up; at 48 kHz 15 ms gives
        // exp(-1/720), about 0.9986.
        float sec = MathF.Max(ms, 0.1f) / 1000f;
        return MathF.Exp(-1f / (sec * _sampleRate));
    }

    /// <summary>Envelope follower with separate attack and release coefficients.</summary>
    private static float Follow(float env, float level, float atk, float rel)
    {
        // One-pole smoothing: a larger coefficient holds more of the previous value, so the level
        // changes more slowly.
        return level > env
            ? atk * env + (1f - atk) * level
            : rel * env + (1f - rel) * level;
    }

    private static float Cascade(BiQuadFilter[] stages, float x)
    {
        for (int i = 0; i < stages.Length; i++)
        {
            x = stages[i].Transform(x);
        }
        return x;
    }

    private static float ApplyBandPass(BiQuadFilter[] highPass, BiQuadFilter[] lowPass, float sample)
    {
        // Both stages of each chain run on every sample, so each filter keeps its own continuous
        // state and must not be shared between bands.
        float x = highPass[0].Transform(sample);
        x = highPass[1].Transform(x);
        x = lowPass[0].Transform(x);
        x = lowPass[1].Transform(x);
        return x;
    }

    /// <summary>Linear amplitude to dB (20*log10).</summary>
    private static float LinDb(float lin)
    {
        // The 1e-6 floor caps the output at -120 dB, so silence gives a finite extinction value
        // instead of negative infinity.
        return 20f * MathF.Log10(MathF.Max(lin, 1e-6f));
    }

    /// <summary>0 below a, 1 above b, linear in between.</summary>
    private static float Rise(float x, float a, float b)
    {
        if (b <= a)
        {
            // A reversed or empty range acts as a hard step at b.
            return x >= b ? 1f : 0f;
        }
        return Math.Clamp((x - a) / (b - a), 0f, 1f);
    }

    private static float Fall(float x, float a, float b)
    {
        return 1f - Rise(x, a, b);
    }

    /// <summary>
    /// Triangle: 0 at or below lo, rising to 1 at mid, 0 at or above hi.
    /// </summary>
    private static float Peak(float x, float lo, float mid, float hi)
    {
        // A triangle over exactly lo or hi returns 0, so an attack of 3.5 ms or 18 ms scores
        // nothing.
        if (x <= lo || x >= hi)
        {
            return 0f;
        }
        return x <= mid ? Rise(x, lo, mid) : Fall(x, mid, hi);
    }

    /// <summary>
    /// Residual-balance tame: gun/explosion energy that the footstep score does not cover.
    /// </summary>
    private static float ComputeResidualTame(float foot, float gun, float expl)
    {
        // Gun is weighted 0.75 against explosion; a footstep score of 1 zeroes the amount.
        return Math.Clamp(MathF.Max(gun * 0.75f, expl) * (1f - foot), 0f, 1f);
    }

    private static float SecondHighest(float a, float b, float c)
    {
        // The second value in descending order.
        if (a >= b && a >= c)
        {
            return MathF.Max(b, c);
        }
        if (b >= a && b >= c)
        {
            return MathF.Max(a, c);
        }
        return MathF.Max(a, b);
    }
}
