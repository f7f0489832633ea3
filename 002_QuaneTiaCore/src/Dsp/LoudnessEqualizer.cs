using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Égaliseur "de loudness" à action régulatrice : une boucle de contrôle estime un gain visé
/// puis applique ici la réduction du gain de crête avec un attack rapide et un release lent, pour maîtriser le niveau perçu sans casser dynamiques.
/// </summary>
public sealed class LoudnessEqualizer : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;

    /// <summary>
    /// Start just above zero rather than at zero, so the first gain ratio does not start from an
    /// empty envelope.
    /// </summary>
    private float _peakEnv = 0.0001f;
    private float _sceneEnv = 0.0001f;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public bool Enabled { get; set; } = true;

    /// <summary>Décalage appliqué au niveau de scène courant pour obtenir le niveau visé.</summary>
    public float TargetOffsetDb { get; set; } = -3f;

    public float TargetDb { get; set; } = -18f;

    public float MinTargetDb { get; set; } = -32f;
    public float MaxTargetDb { get; set; } = -10f;

    public float MaxBoostDb { get; set; } = 10f;

    public float MaxCutDb { get; set; } = 16f;

    /// <summary>Attaque rapide pour attraper les pics.</summary>
    public float AttackMs { get; set; } = 3f;
    /// <summary>Release lent pour eviter le pompage.</summary>
    public float ReleaseMs { get; set; } = 200f;

    /// <summary>Temps d'integration long pour le niveau de scene (gain applique).</summary>
    public float SceneAttackMs { get; set; } = 2000f;
    /// <summary>Release lent de la scene : revient a la normale pendant les silences.</summary>
    public float SceneReleaseMs { get; set; } = 10000f;

    public float LastGain { get; private set; } = 1f;

    public LoudnessEqualizer(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        if (!Enabled || read <= 0) return read;

        var sampleRate = WaveFormat.SampleRate;
        // Four one-pole coefficients from time constants; e.g. 3 ms at 48000 Hz gives 144 frames,
        // about 0.9931.
        var attackPeak = MathF.Exp(-1f / (AttackMs / 1000f * sampleRate));
        var releasePeak = MathF.Exp(-1f / (ReleaseMs / 1000f * sampleRate));
        var attackScene = MathF.Exp(-1f / (SceneAttackMs / 1000f * sampleRate));
        var releaseScene = MathF.Exp(-1f / (SceneReleaseMs / 1000f * sampleRate));
        var maxBoost = MathF.Pow(10f, MaxBoostDb / 20f);
        // Lowest allowed gain: 16 dB of cut is about 0.158 linear; 10 dB of boost is about 3.16.
        var maxCut = MathF.Pow(10f, -MaxCutDb / 20f);
        var targetOffset = MathF.Pow(10f, TargetOffsetDb / 20f);
        var minTarget = MathF.Pow(10f, MinTargetDb / 20f);
        var maxTarget = MathF.Pow(10f, MaxTargetDb / 20f);

        for (var i = 0; i < read / _channels; i++)
        {
            var baseIndex = offset + i * _channels;
            var peak = 0f;
            for (var c = 0; c < _channels; c++) peak = MathF.Max(peak, MathF.Abs(buffer[baseIndex + c]));

            // Both envelopes smooth the per-frame peak, the fast one for the instantaneous level
            // and the slow one for the overall scene level.
            _peakEnv = peak > _peakEnv ? attackPeak * _peakEnv + (1f - attackPeak) * peak : releasePeak * _peakEnv + (1f - releasePeak) * peak;
            _sceneEnv = peak > _sceneEnv ? attackScene * _sceneEnv + (1f - attackScene) * peak : releaseScene * _sceneEnv + (1f - releaseScene) * peak;

            // Niveau visé borné entre MinTargetDb et MaxTargetDb, en gain linéaire.
            var targetScene = Math.Clamp(_sceneEnv * targetOffset, minTarget, maxTarget);
            // Floor avoids division by zero in silence; the gain clamp then caps the boost at
            // MaxBoostDb.
            var den = MathF.Max(_peakEnv, 1e-6f);
            var gain = Math.Clamp(targetScene / den, maxCut, maxBoost);
            // Holds the gain of the last frame only, for display or monitoring.
            LastGain = gain;

            for (var c = 0; c < _channels; c++)
            {
                var index = baseIndex + c;
                // Boost can push peaks over full scale; the clamp hard-limits them to [-1, 1].
                buffer[index] = Math.Clamp(buffer[index] * gain, -1f, 1f);
            }
        }

        return read;
    }
}
