using NAudio.Dsp;
using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
///     Réducteur du résiduel grave. Un détecteur passe-bas alimente une enveloppe, puis un compresseur à coude
///     souple. Ce compresseur abaisse le résiduel du signal. Les bandes de transitoire et de présence passent
///     intactes.
/// </summary>
public sealed class ResidualTamer : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly BiQuadFilter[] _detectorLowPass;
    private readonly BiQuadFilter[][] _thumpHighPass;
    private readonly BiQuadFilter[][] _thumpLowPass;
    private readonly BiQuadFilter[][] _presenceHighPass;
    private readonly BiQuadFilter[][] _presenceLowPass;
    private float _envelope;
    private float _lastDetectorCutoffHz = -1f;
    // The band edges the filters were last tuned to.
    private (float, float, float, float) _tunedCutoffs;
    private float[] _dryFrame = Array.Empty<float>();
    private float[] _thumpFrame = Array.Empty<float>();
    private float[] _presenceFrame = Array.Empty<float>();
    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Fréquence de coupure du détecteur passe-bas.</summary>
    public float DetectorCutoffHz { get; set; } = 200f;

    /// <summary>Seuil d'enveloppe de présence grave en dB.</summary>
    public float ThresholdDb { get; set; } = -15f;

    /// <summary>Ratio de compression du traitement.</summary>
    public float Ratio { get; set; } = 9f;
    /// <summary>Temps d'attaque de l'enveloppe de détection, en ms.</summary>
    public float AttackMs { get; set; } = 5f;
    /// <summary>Largeur du coude souple autour du seuil, en dB.</summary>
    public float KneeDb { get; set; } = 6f;
    /// <summary>Temps de relâchement de l'enveloppe de détection, en ms.</summary>
    public float ReleaseMs { get; set; } = 550f;

    /// <summary>Active le traitement.</summary>
    public bool Enabled { get; set; }

    /// <summary>Laisse l'analyseur de forme piloter la quantité de réduction.</summary>
    public bool UseShapeJudge { get; set; }
    /// <summary>Analyseur de forme dont la certitude pilote la réduction.</summary>
    public EventShapeAnalyzer? ShapeAnalyzer { get; set; }

    /// <summary>Atténuation plancher du résiduel, en dB, appliquée quand la forme est certaine.</summary>
    public float ShapeFloorTameDb { get; set; } = 8f;

    /// <summary>Fréquence basse de la bande de transitoire préservée.</summary>
    public float ThumpLowCutoffHz { get; set; } = 80f;

    /// <summary>Fréquence haute de la bande de transitoire préservée.</summary>
    public float ThumpHighCutoffHz { get; set; } = 450f;

    /// <summary>Fréquence basse de la bande de présence préservée.</summary>
    public float PresenceLowCutoffHz { get; set; } = 2200f;

    /// <summary>Fréquence haute de la bande de présence préservée.</summary>
    public float PresenceHighCutoffHz { get; set; } = 4500f;

    public ResidualTamer(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        var sampleRate = source.WaveFormat.SampleRate;

        _detectorLowPass = new BiQuadFilter[_channels];
        _thumpHighPass = new BiQuadFilter[_channels][];
        _thumpLowPass = new BiQuadFilter[_channels][];
        _presenceHighPass = new BiQuadFilter[_channels][];
        _presenceLowPass = new BiQuadFilter[_channels][];
        for (var channel = 0; channel < _channels; channel++)
        {
            // The filters are built with the property defaults; Read retunes them when a cutoff
            // is set after construction.
            _detectorLowPass[channel] = BiQuadFilter.LowPassFilter(sampleRate, DetectorCutoffHz, 0.7071f);
            // Two cascaded 0.7071-Q stages per edge give a steeper slope than a single biquad.
            _thumpHighPass[channel] = new[]
            {
                BiQuadFilter.HighPassFilter(sampleRate, ThumpLowCutoffHz, 0.7071f),
                BiQuadFilter.HighPassFilter(sampleRate, ThumpLowCutoffHz, 0.7071f),
            };
            _thumpLowPass[channel] = new[]
            {
                BiQuadFilter.LowPassFilter(sampleRate, ThumpHighCutoffHz, 0.7071f),
                BiQuadFilter.LowPassFilter(sampleRate, ThumpHighCutoffHz, 0.7071f),
            };
            _presenceHighPass[channel] = new[]
            {
                BiQuadFilter.HighPassFilter(sampleRate, PresenceLowCutoffHz, 0.7071f),
                BiQuadFilter.HighPassFilter(sampleRate, PresenceLowCutoffHz, 0.7071f),
            };
            _presenceLowPass[channel] = new[]
            {
                BiQuadFilter.LowPassFilter(sampleRate, PresenceHighCutoffHz, 0.7071f),
                BiQuadFilter.LowPassFilter(sampleRate, PresenceHighCutoffHz, 0.7071f),
            };
        }
    }

    private static float ApplyBandPass(BiQuadFilter[] highPass, BiQuadFilter[] lowPass, float sample)
    {
        var value = highPass[0].Transform(sample);
        value = highPass[1].Transform(value);
        value = lowPass[0].Transform(value);
        value = lowPass[1].Transform(value);
        return value;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        if (!Enabled) return read;

        // The detector cutoff can change at run time. The comparison against −1 forces one rebuild
        // on the first enabled read.
        if (DetectorCutoffHz != _lastDetectorCutoffHz)
        {
            for (var channel = 0; channel < _channels; channel++)
            {
                _detectorLowPass[channel].SetLowPassFilter(WaveFormat.SampleRate, DetectorCutoffHz, 0.7071f);
            }
            _lastDetectorCutoffHz = DetectorCutoffHz;
        }

        // Band edges set after construction take effect here; the first enabled read retunes to the
        // edges the filters were built with, which changes nothing.
        BandFilterTuning.Retune(ref _tunedCutoffs, (ThumpLowCutoffHz, ThumpHighCutoffHz, PresenceLowCutoffHz, PresenceHighCutoffHz),
            WaveFormat.SampleRate, _thumpHighPass, _thumpLowPass, _presenceHighPass, _presenceLowPass);

        if (_dryFrame.Length < _channels)
        {
            _dryFrame = new float[_channels];
            _thumpFrame = new float[_channels];
            _presenceFrame = new float[_channels];
        }

        var sampleRate = WaveFormat.SampleRate;
        // Coefficients de l'enveloppe de détection (attaque / relâchement).
        var attackCoeff = MathF.Exp(-1f / ((AttackMs / 1000f) * sampleRate));
        var releaseCoeff = MathF.Exp(-1f / ((ReleaseMs / 1000f) * sampleRate));
        // A trailing partial frame, if read is not a multiple of channels, is left unprocessed.
        var frames = read / _channels;
        for (var frame = 0; frame < frames; frame++)
        {
            var frameBase = offset + frame * _channels;
            var framePeakEnv = 0f;
            for (var channel = 0; channel < _channels; channel++)
            {
                var sample = buffer[frameBase + channel];
                _dryFrame[channel] = sample;
                var detector = _detectorLowPass[channel].Transform(sample);
                // The envelope is linked across channels through the loudest channel's low-passed
                // peak. Every channel gets the same gain, so the stereo image stays put.
                framePeakEnv = MathF.Max(framePeakEnv, MathF.Abs(detector));
                _thumpFrame[channel] = ApplyBandPass(_thumpHighPass[channel], _thumpLowPass[channel], sample);
                _presenceFrame[channel] = ApplyBandPass(
                    _presenceHighPass[channel],
                    _presenceLowPass[channel],
                    sample);
            }

            _envelope = framePeakEnv > _envelope
                ? attackCoeff * _envelope + (1f - attackCoeff) * framePeakEnv
                : releaseCoeff * _envelope + (1f - releaseCoeff) * framePeakEnv;
            // Réduction à coude souple autour du seuil.
            var gain = DbToLinear(-SoftKneeReductionDb(LinearToDb(_envelope), ThresholdDb, Ratio, KneeDb));
            // La quantité de réduction vient de l'analyseur de forme ; le plancher ne s'applique que si la
            // forme est certaine.
            var tameAmount = EventShapeJudge.ResidualTameAmount(UseShapeJudge, ShapeAnalyzer, 1f);
            var shapeFloorTameDb = 0f;
            if (UseShapeJudge && ShapeAnalyzer is { Uncertain: false })
                shapeFloorTameDb = ShapeFloorTameDb * tameAmount;
            var floorGain = DbToLinear(-shapeFloorTameDb);
            // The deeper of the compressor gain and the shape floor wins.
            var effectiveGain = MathF.Min(gain, floorGain);
            // tameAmount blends between dry and full reduction. At 0 the gain is 1, and at 1 it is
            // effectiveGain.
            var resolvedGain = 1f - tameAmount * (1f - effectiveGain);
            LastTameGain = resolvedGain;
            for (var channel = 0; channel < _channels; channel++)
            {
                var thump = _thumpFrame[channel];
                var presence = _presenceFrame[channel];
                // Only what is left after removing the thump and presence bands gets scaled, so
                // those bands pass at their original level.
                var residual = _dryFrame[channel] - thump - presence;
                // Clamping to ±1 keeps the band recombination from pushing samples out of range.
                buffer[frameBase + channel] = Math.Clamp(residual * resolvedGain + thump + presence, -1f, 1f);
            }
        }

        return read;
    }

    private static float SoftKneeReductionDb(float envelopeDb, float thresholdDb, float ratio, float kneeDb)
    {
        // A ratio of 1 or less means no compression, so zero reduction is returned.
        if (ratio <= 1f) return 0f;
        var halfKnee = MathF.Max(kneeDb, 0f) * 0.5f;
        var overDb = envelopeDb - thresholdDb;
        float overShoot;
        if (kneeDb <= 0f || overDb > halfKnee) overShoot = MathF.Max(overDb, 0f);
        else if (overDb < -halfKnee) overShoot = 0f;
        else overShoot = (overDb + halfKnee) * (overDb + halfKnee) / (2f * kneeDb);
        if (overShoot <= 0f) return 0f;
        return overShoot - overShoot / ratio;
    }

    private static float DbToLinear(float db) => MathF.Pow(10f, db / 20f);

    /// <summary>
    /// The 1e-6 clamp caps the silence floor at −120 dB and avoids Log10(0).
    /// </summary>
    private static float LinearToDb(float linear) => 20f * MathF.Log10(MathF.Max(linear, 1e-6f));

    /// <summary>
    ///     Gain de résiduel appliqué à la dernière trame traitée. 1 = intact, &lt; 1 = résiduel abaissé.
    /// </summary>
    public float LastTameGain { get; private set; } = 1f;
}
