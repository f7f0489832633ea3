using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Ligne de retard "look-ahead" (type SteelSeries Sonar).
/// Chaque sample passant par ce provider est restitué <see cref="DelayMs"/> ms plus tard.
/// Grâce à un buffer circulaire unique partagé sur toutes les voies du flux,
/// les canaux NE se décalent PAS entre eux (pas de désynchro interne),
/// puisque les samples de la même trame (frame) sortent simultanément.
/// </summary>
public sealed class LookaheadDelayLine : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _sampleRate;

    private float _delayMs;
    private int _delayFrames;
    private float[]? _ring;
    private int _pos;
    private bool _rebuild = true;

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Retard en millisecondes (0 = bypass complet). Reconstruit le buffer au besoin.</summary>
    public float DelayMs
    {
        get => _delayMs;
        set
        {
            var clamped = MathF.Max(0f, value);
            // Skips an unchanged value unless a rebuild is already pending; a real change only
            // marks the buffer, the rebuild happens on the next Read.
            if (MathF.Abs(clamped - _delayMs) < 1e-6f && !_rebuild) return;
            _delayMs = clamped;
            _rebuild = true;
        }
    }

    /// <summary>Retard effectif en frames (taille du buffer circulaire).</summary>
    public int DelayFrames => _delayFrames;

    /// <summary>Vrai quand aucun retard n'est actif (pass-through pur).</summary>
    public bool IsBypassed => _ring is null && _delayFrames == 0;

    public LookaheadDelayLine(ISampleProvider source, float delayMs = 5f)
    {
        _source = source;
        // At least one channel, so the buffer size never collapses to zero from a malformed
        // format.
        _channels = Math.Max(1, source.WaveFormat.Channels);
        _sampleRate = source.WaveFormat.SampleRate;
        DelayMs = delayMs;
        RebuildIfNeeded();
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // Rebuilding before reading applies a new delay on the audio thread; the buffer restarts
        // as silence, so a change produces a short gap of zeros.
        RebuildIfNeeded();
        var read = _source.Read(buffer, offset, count);
        // With no buffer the samples pass through untouched.
        if (read <= 0 || _ring is null || _delayFrames <= 0) return read;

        var ring = _ring;
        var pos = _pos;
        var size = ring.Length;

        // The buffer holds whole frames and is walked sample by sample, so each sample leaves
        // exactly delayFrames frames later in its own channel slot, keeping channels aligned.
        for (var i = 0; i < read; i++)
        {
            var index = offset + i;
            var input = buffer[index];
            // Swap: emit the oldest stored sample, then store the new one in its place.
            buffer[index] = ring[pos];
            ring[pos] = input;
            pos++;
            if (pos == size) pos = 0;
        }

        _pos = pos;
        return read;
    }

    private void RebuildIfNeeded()
    {
        if (!_rebuild) return;
        _rebuild = false;

        // Example: 5 ms at 48000 Hz gives 240 frames, i.e. a 480-float buffer in stereo.
        _delayFrames = (int)Math.Round(_delayMs * 0.001 * _sampleRate);
        if (_delayFrames <= 0)
        {
            _delayFrames = 0;
            _ring = null;
            _pos = 0;
            return;
        }

        _ring = new float[_delayFrames * _channels];
        _pos = 0;
    }
}
