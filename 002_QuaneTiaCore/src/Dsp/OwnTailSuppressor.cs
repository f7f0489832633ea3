namespace QuaneTia.Core.Dsp;

/// <summary>
///     Réducteur de traîne par bandes, traité trame par trame. Le signal propre arme la suppression pendant
///     <see cref="TailMs" />. Pendant ce temps, chaque bande est ramenée vers le plancher appris hors armement,
///     sauf pendant une courte ouverture après une attaque nette. Version scalaire de <see cref="OwnTailFast" />.
/// </summary>
internal sealed class OwnTailSuppressor
{
    private const int Bands = 7;

    private static readonly float[] Edges = { 250f, 600f, 1200f, 2500f, 5000f, 9000f };

    private readonly int _channels;
    private readonly int _sampleRate;
    private readonly NAudio.Dsp.BiQuadFilter[][] _split;
    private readonly float[][] _band;
    private readonly float[][] _env;
    private readonly float[][] _floor;
    private readonly float[][] _slow;
    private readonly float[][] _gain;
    private readonly int[][] _open;

    /// <summary>
    ///     One low-pass per band edge and per channel; every envelope starts at zero and every band
    ///     gain at unity, so the first frames pass unchanged. Margin and arming threshold start at the
    ///     values of <see cref="OwnTailFast" />.
    /// </summary>
    public OwnTailSuppressor(int channels, int sampleRate)
    {
        _channels = channels;
        _sampleRate = sampleRate;
        MarginDb = 3f;
        OnsetDb = 6f;
        ArmFromDb = -30f;
        TailMs = 1200f;
        _split = new NAudio.Dsp.BiQuadFilter[channels][];
        _band = new float[channels][];
        _env = new float[channels][];
        _floor = new float[channels][];
        _slow = new float[channels][];
        _gain = new float[channels][];
        _open = new int[channels][];
        for (var c = 0; c < channels; c++)
        {
            _split[c] = Edges.Select(hz => NAudio.Dsp.BiQuadFilter.LowPassFilter(sampleRate, hz, 0.7071f)).ToArray();
            _band[c] = new float[Bands];
            _env[c] = new float[Bands];
            _floor[c] = new float[Bands];
            _slow[c] = new float[Bands];
            _gain[c] = Enumerable.Repeat(1f, Bands).ToArray();
            _open[c] = new int[Bands];
        }
    }

    /// <summary>
    ///     Profondeur maximale de l'atténuation, en dB. Une valeur nulle ou négative désactive le traitement.
    /// </summary>
    public float CutDb { get; set; }
    public float TailMs { get; set; }
    public float MarginDb { get; set; }
    public float OnsetDb { get; set; }
    public float ArmFromDb { get; set; }

    private int _armed;
    private long _dbgFrames;

    private readonly int _dbgSkip = -1;
    public bool IsArmed => _armed > 0;

    /// <summary>
    /// Processes one interleaved frame at offset o. The call has to be made once per frame in time
    /// order, because the arming countdown and every envelope advance once per call.
    /// </summary>
    public void Process(float[] buffer, int o, float own, float ownMidDb)
    {
        if (CutDb <= 0f) return;
        _dbgFrames++;
        // This arms the same way as OwnTailFast: the score must be above 0.5 and the mid level
        // above ArmFromDb, and the full tail length is reloaded.
        if (own > 0.5f && ownMidDb > ArmFromDb)
        {
            if (_armed == 0 && Environment.GetEnvironmentVariable("WZ_OWNTAIL_DEBUG") != null)
                Console.Error.WriteLine($"arme {_dbgFrames / (float)_sampleRate:F2} s  mid {ownMidDb:F1} dB");
            _armed = (int)(TailMs * 0.001f * _sampleRate);
        }

        // The debug print fires every tenth of a second of frames while armed. For example, at 48
        // kHz that is every 4800 frames.
        if (_armed > 0 && Environment.GetEnvironmentVariable("WZ_OWNTAIL_DEBUG") != null && _dbgFrames % (_sampleRate / 10) == 0)
        {
            var minG = 0f;
            for (var c = 0; c < _channels; c++)
                for (var b = 0; b < Bands; b++) minG += 20f * MathF.Log10(MathF.Max(_gain[c][b], 1e-6f));
            Console.Error.WriteLine($"   {_dbgFrames / (float)_sampleRate:F2} s  gain moyen {minG / (_channels * Bands):F1} dB  FL bandes {string.Join(' ', _gain[0].Select(g => (20 * MathF.Log10(MathF.Max(g, 1e-6f))).ToString("F0")))}");
        }
        // The current frame counts as armed before the decrement, which matches the block version.
        var active = _armed > 0;
        if (active) _armed--;

        var envAtk = Coeff(1f);
        var envRel = Coeff(40f);
        var floorK = Coeff(200f);
        var slowAtk = Coeff(40f);
        var slowRel = Coeff(150f);
        var close = Coeff(3f);
        var reopen = Coeff(30f);

        var margin = MathF.Pow(10f, MarginDb / 20f);
        var minGain = MathF.Pow(10f, -CutDb / 20f);
        var onsetRatio = MathF.Pow(10f, OnsetDb / 20f);
        var openLen = (int)(0.06f * _sampleRate);

        for (var c = 0; c < _channels; c++)
        {
            // A channel with index _dbgSkip would be left untouched (neither split nor rewritten);
            // at -1 no channel is skipped.
            if (c == _dbgSkip) continue;
            var x = buffer[o + c];
            var band = _band[c];

            // Scission en bandes : chaque passe-bas retire sa bande du reste, la dernière bande reçoit le reste.
            for (var b = 0; b < Edges.Length; b++)
            {
                band[b] = _split[c][b].Transform(x);
                x -= band[b];
            }
            band[Bands - 1] = x;

            var sum = 0f;
            for (var b = 0; b < Bands; b++)
            {
                var level = _env[c][b] = Follow(_env[c][b], MathF.Abs(band[b]), envAtk, envRel);
                var instant = 1f;
                if (active)
                {
                    // A reopen needs the own-sound score below 0.3 plus both the OnsetDb jump over
                    // the slow envelope and clearance of the margin above the floor.
                    if (own < 0.3f && level > _slow[c][b] * onsetRatio && level > _floor[c][b] * margin) _open[c][b] = openLen;
                    if (_open[c][b] > 0) _open[c][b]--;
                    else if (level > 1e-7f) instant = Math.Clamp(_floor[c][b] * margin / level, minGain, 1f);
                }
                else
                {
                    // The floor learns only while unarmed, so one's own tail never raises it.
                    _floor[c][b] = floorK * _floor[c][b] + (1f - floorK) * level;
                    _open[c][b] = 0;
                }
                _slow[c][b] = Follow(_slow[c][b], level, slowAtk, slowRel);
                var prev = _gain[c][b];
                // Attenuation engages on a 3 ms constant and releases on a 30 ms one.
                _gain[c][b] = instant < prev
                    ? close * prev + (1f - close) * instant
                    : reopen * prev + (1f - reopen) * instant;
                sum += band[b] * _gain[c][b];
            }
            buffer[o + c] = sum;
        }
    }

    private static float Follow(float env, float level, float atk, float rel) =>
        level > env ? atk * env + (1f - atk) * level : rel * env + (1f - rel) * level;

    private float Coeff(float ms) => MathF.Exp(-1f / (MathF.Max(ms, 0.01f) * 0.001f * _sampleRate));
    private static float DbLin(float db) => MathF.Pow(10f, db / 20f);
}
