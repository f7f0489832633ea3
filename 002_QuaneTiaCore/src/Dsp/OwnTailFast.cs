/*
 * Reduces per-band tails in place in an interleaved multichannel buffer, working in chunks of up
 * to 256 frames. For each chunk, ProcessBlock first runs the arming countdown from the per-frame
 * own and ownMidDb values into _armedFrame. It then splits every sample into seven bands and
 * passes them to RunAvx or RunScalar. Both paths keep the same per-band state (fast envelope,
 * learned floor, slow envelope, opening counter, smoothed gain) and write back the gain-weighted
 * sum of the bands. The floor is learned only while unarmed. While armed, each band is pulled
 * toward floor × margin / level, bounded by the cut depth, except during an opening after an
 * attack.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace QuaneTia.Core.Dsp;

/// <summary>
///     Le même réducteur résiduel que <see cref="OwnTailSuppressor" />, traité par blocs. La scission en bandes passe
///     par des biquads (<see cref="FilterBank" />). Les enveloppes et le calcul de gain passent par des registres
///     Vector256, 8 canaux à la fois, quand AVX est disponible et que le nombre de canaux est multiple de 4.
///     Sinon, ils passent par une boucle scalaire.
///     Constantes : enveloppe 1 ms / 40 ms, plancher 200 ms, enveloppe lente 40 ms / 150 ms, pente de gain
///     3 ms / 30 ms, ouverture de 60 ms après une attaque, maintien de <see cref="TailMs" />.
/// </summary>
internal sealed class OwnTailFast
{
    /// <summary>
    /// Six low-pass edges give six bands, plus a seventh band that holds whatever remains above the
    /// last edge.
    /// </summary>
    private const int Bands = 7;
    /// <summary>
    /// Frames per inner pass; this bounds the size of the band buffers and of _armedFrame.
    /// </summary>
    private const int Chunk = 256;

    /// <summary>
    /// Ascending cutoffs in Hz, one per split stage; stage k removes everything below Edges[k] from
    /// the running remainder.
    /// </summary>
    private static readonly float[] Edges = { 250f, 600f, 1200f, 2500f, 5000f, 9000f };

    private readonly int _n;
    /// <summary>
    /// Channel count rounded up to a multiple of 8, so each band's state row holds whole Vector256
    /// groups: 6 channels give 8, 10 give 16.
    /// </summary>
    private readonly int _p;
    private readonly int _sampleRate;

    /// <summary>
    /// One filter bank per edge, each covering all channels of the interleaved chunk.
    /// </summary>
    private readonly FilterBank[] _split;
    private readonly float[][] _band;

    /// <summary>
    /// State arrays use index band × _p + channel; slots at or beyond _n are only touched by the
    /// AVX path.
    /// </summary>
    private readonly float[] _env;    // [7][P]
    private readonly float[] _floor;  // [7][P]
    private readonly float[] _slow;   // [7][P]
    private readonly float[] _gain;   // [7][P]
    private readonly float[] _open;   // [7][P]
    /// <summary>
    /// Arming flag per frame of the current chunk, filled before the split so both processing paths
    /// see the same schedule.
    /// </summary>
    private readonly bool[] _armedFrame = new bool[Chunk];
    /// <summary>
    /// Frames left in the current arming window; reset to the full tail each time the arming
    /// condition holds.
    /// </summary>
    private int _armed;

    /// <summary>
    ///     Profondeur maximale de l'atténuation, en dB. Une valeur nulle ou négative désactive le traitement.
    /// </summary>
    public float CutDb { get; set; }
    public float TailMs { get; set; } = 1200f;
    /// <summary>
    /// Headroom above the learned floor that a band may keep while armed, in dB.
    /// </summary>
    public float MarginDb { get; set; } = 3f;
    /// <summary>
    /// Rise of the fast envelope over the slow one, in dB, that counts as an attack and opens the
    /// band.
    /// </summary>
    public float OnsetDb { get; set; } = 6f;
    /// <summary>
    /// Threshold that ownMidDb must exceed, together with own &gt; 0.5, to arm.
    /// </summary>
    public float ArmFromDb { get; set; } = -30f;

    public OwnTailFast(int channels, int sampleRate)
    {
        _n = channels;
        _sampleRate = sampleRate;
        _p = (channels + 7) / 8 * 8;

        // Les seuils restent surchargeables par variable d'environnement.
        if (float.TryParse(Environment.GetEnvironmentVariable("WZ_OT_ARM"),
                System.Globalization.CultureInfo.InvariantCulture, out var arm)) ArmFromDb = arm;
        if (float.TryParse(Environment.GetEnvironmentVariable("WZ_OT_MARGIN"),
                System.Globalization.CultureInfo.InvariantCulture, out var mg)) MarginDb = mg;
        if (float.TryParse(Environment.GetEnvironmentVariable("WZ_OT_ONSET"),
                System.Globalization.CultureInfo.InvariantCulture, out var ons)) OnsetDb = ons;

        _split = new FilterBank[Edges.Length];
        for (var i = 0; i < Edges.Length; i++)
        {
            _split[i] = new FilterBank(channels);
            _split[i].SetLowPassAll(sampleRate, Edges[i], 0.7071f);
        }

        _band = new float[Bands][];
        for (var i = 0; i < Bands; i++) _band[i] = GC.AllocateArray<float>(Chunk * channels + 8, pinned: true);

        _env = GC.AllocateArray<float>(Bands * _p, pinned: true);
        _floor = GC.AllocateArray<float>(Bands * _p, pinned: true);
        _slow = GC.AllocateArray<float>(Bands * _p, pinned: true);
        _gain = GC.AllocateArray<float>(Bands * _p, pinned: true);
        _open = GC.AllocateArray<float>(Bands * _p, pinned: true);
        // Gains start at unity and envelopes and floors at zero. If arming comes before any
        // unarmed frame, the floor is still zero, so the instant gain clamps straight to the cut
        // depth.
        Array.Fill(_gain, 1f);
    }

    public bool IsArmed => _armed > 0;

    /// <summary>
    ///     Traite un bloc entrelacé. <paramref name="own" /> et <paramref name="ownMidDb" /> donnent une
    ///     valeur par trame.
    /// </summary>
    public void ProcessBlock(float[] buffer, int offset, int frames, float[] own, float[] ownMidDb)
    {
        // The buffer is left untouched and no state advances, not even the arming countdown.
        if (CutDb <= 0f) return;

        // Coefficients are recomputed on every call, so property changes take effect on the next
        // block.
        var envAtk = Coeff(1f);
        var envRel = Coeff(40f);
        var floorK = Coeff(200f);
        var slowAtk = Coeff(40f);
        var slowRel = Coeff(150f);
        var close = Coeff(3f);
        var reopen = Coeff(30f);

        // dB to linear: 3 dB gives about 1.41, a CutDb of 12 gives a minGain of about 0.25, and 6
        // dB gives about 2.0.
        var margin = MathF.Pow(10f, MarginDb / 20f);
        var minGain = MathF.Pow(10f, -CutDb / 20f);
        var onsetRatio = MathF.Pow(10f, OnsetDb / 20f);
        // 60 ms of opening: 2880 frames at 48 kHz.
        var openLen = (int)(0.06f * _sampleRate);
        // At 48 kHz, the default 1200 ms gives 57600 frames.
        var tailFrames = (int)(TailMs * 0.001f * _sampleRate);

        var n = _n;
        for (var f = 0; f < frames; f += Chunk)
        {
            // The last chunk may be shorter: 600 frames run as 256, 256 and 88.
            var cf = Math.Min(Chunk, frames - f);

            // Détecteur : le signal propre au-dessus du seuil d'armement arme la suppression pour TailMs.
            for (var i = 0; i < cf; i++)
            {
                // The own and ownMidDb arrays are indexed from the start of the block, so each
                // needs at least frames entries.
                if (own[f + i] > 0.5f && ownMidDb[f + i] > ArmFromDb) _armed = tailFrames;
                var am = _armed > 0;
                // The arming frame itself counts, so one trigger keeps exactly tailFrames frames
                // armed.
                if (am) _armed--;
                _armedFrame[i] = am;
            }

            // Scission en bandes du bloc : chaque passe-bas retire sa bande du reste, la dernière bande reçoit
            // ce qui reste. Les tampons sont dimensionnés Chunk × n + 8 pour les lectures AVX qui débordent.
            var block = offset + f * n;
            var bn = cf * n;
            _split[0].Process(buffer, block, _band[0], 0, cf, false);
            // The last band buffer serves as the running remainder, so after the loop it holds the
            // top band. The seven bands add back to the input, and all-unity gains reproduce it.
            var tmp = _band[Bands - 1];
            for (var i = 0; i < bn; i++) tmp[i] = buffer[block + i] - _band[0][i];
            for (var k = 1; k < Edges.Length; k++)
            {
                _split[k].Process(tmp, 0, _band[k], 0, cf, false);
                var b = _band[k];
                for (var i = 0; i < bn; i++) tmp[i] -= b[i];
            }

            // The AVX path needs n to be a multiple of 4, because each group stores either all 8
            // lanes or only the lower 4.
            if (Avx.IsSupported && n % 4 == 0)
                RunAvx(buffer, block, cf, f, own, envAtk, envRel, floorK, slowAtk, slowRel,
                    close, reopen, margin, minGain, onsetRatio, openLen);
            else
                RunScalar(buffer, block, cf, f, own, envAtk, envRel, floorK, slowAtk, slowRel,
                    close, reopen, margin, minGain, onsetRatio, openLen);
        }
    }

    private void RunScalar(float[] buffer, int start, int cf, int f0, float[] own,
        float envAtk, float envRel, float floorK, float slowAtk, float slowRel,
        float close, float reopen, float margin, float minGain, float onsetRatio, int openLen)
    {
        var n = _n;
        var p = _p;
        for (var i = 0; i < cf; i++)
        {
            var am = _armedFrame[i];
            // Attack openings are only allowed on frames where own is below 0.3.
            var certain = own[f0 + i] < 0.3f;
            for (var c = 0; c < n; c++)
            {
                var sum = 0f;
                for (var b = 0; b < Bands; b++)
                {
                    var qi = b * p + c;
                    var sample = _band[b][i * n + c];
                    var level = _env[qi] = Follow(_env[qi], MathF.Abs(sample), envAtk, envRel);
                    var instant = 1f;
                    if (am)
                    {
                        // A new attack restarts the full opening; while it counts down, the
                        // instant gain stays at unity.
                        if (certain && level > _slow[qi] * onsetRatio && level > _floor[qi] * margin) _open[qi] = openLen;
                        if (_open[qi] > 0f) _open[qi]--;
                        else if (level > 1e-7f) instant = Math.Clamp(_floor[qi] * margin / level, minGain, 1f);
                    }
                    else
                    {
                        _floor[qi] = floorK * _floor[qi] + (1f - floorK) * level;
                        _open[qi] = 0f;
                    }
                    _slow[qi] = Follow(_slow[qi], level, slowAtk, slowRel);
                    var prev = _gain[qi];
                    // The gain falls with the 3 ms coefficient and rises with the 30 ms one. With
                    // floor 0.01, margin 1.41 and level 0.05, the target is about 0.28.
                    _gain[qi] = instant < prev ? close * prev + (1f - close) * instant : reopen * prev + (1f - reopen) * instant;
                    sum += sample * _gain[qi];
                }
                // The input sample was already copied into the bands, so it is overwritten in
                // place.
                buffer[start + i * n + c] = sum;
            }
        }
    }

    private unsafe void RunAvx(float[] buffer, int start, int cc, int f0, float[] own,
        float envAtk, float envRel, float floorK, float slowAtk, float slowRel,
        float close, float reopen, float margin, float minGain, float onsetRatio, int openLen)
    {
        var n = _n;
        var p = _p;
        // Number of 8-channel groups per frame; _p is always a multiple of 8.
        var groups = p >> 3;

        var zero = Vector256<float>.Zero;
        var one = Vector256.Create(1f);
        // The mask clears the sign bit, which gives the absolute value of each lane.
        var absMask = Vector256.Create(int.MaxValue).AsSingle();
        var vEnvAtk = Vector256.Create(envAtk);
        var vEnvRelN = Vector256.Create(1f - envAtk);
        var vEnvRel = Vector256.Create(envRel);
        var vEnvRelN2 = Vector256.Create(1f - envRel);
        var vFloorK = Vector256.Create(floorK);
        var vFloorN = Vector256.Create(1f - floorK);
        var vSlowAtk = Vector256.Create(slowAtk);
        var vSlowAtkN = Vector256.Create(1f - slowAtk);
        var vSlowRel = Vector256.Create(slowRel);
        var vSlowRelN = Vector256.Create(1f - slowRel);
        var vClose = Vector256.Create(close);
        var vCloseN = Vector256.Create(1f - close);
        var vReopen = Vector256.Create(reopen);
        var vReopenN = Vector256.Create(1f - reopen);
        var vMargin = Vector256.Create(margin);
        var vMinGain = Vector256.Create(minGain);
        var vOnset = Vector256.Create(onsetRatio);
        var vOpenLen = Vector256.Create((float)openLen);
        var vTiny = Vector256.Create(1e-7f);

        // Each buffer is fixed to get a pointer for the vector loads and stores.
        fixed (float* fb = buffer)
        fixed (float* fe = _env)
        fixed (float* ff = _floor)
        fixed (float* fs = _slow)
        fixed (float* fg = _gain)
        fixed (float* fo = _open)
        fixed (float* b0 = _band[0], b1 = _band[1], b2 = _band[2], b3 = _band[3], b4 = _band[4], b5 = _band[5], b6 = _band[6])
        {
            // Pointer table so the band loop can index the seven band buffers by number.
            float** bp = stackalloc float*[Bands];
            bp[0] = b0;
            bp[1] = b1;
            bp[2] = b2;
            bp[3] = b3;
            bp[4] = b4;
            bp[5] = b5;
            bp[6] = b6;

            for (var i = 0; i < cc; i++)
            {
                var am = _armedFrame[i];
                var certainOnly = own[f0 + i] < 0.3f;
                var row = fb + start + i * n;

                for (var g = 0; g < groups; g++)
                {
                    var c = g * 8;
                    var sum = zero;
                    for (var b = 0; b < Bands; b++)
                    {
                        var qi = b * p + c;
                        // With n = 4, the upper lanes read the next frame's samples; the buffer
                        // padding covers the last frame.
                        var x = Avx.LoadVector256(bp[b] + i * n + c);
                        var a = Avx.And(x, absMask);

                        var e = Avx.LoadVector256(fe + qi);
                        var et = Avx.Add(Avx.Multiply(vEnvRel, e), Avx.Multiply(vEnvRelN2, a));
                        var ea = Avx.Add(Avx.Multiply(vEnvAtk, e), Avx.Multiply(vEnvRelN, a));
                        // The attack coefficient is taken where |x| exceeds the envelope, as in
                        // Follow.
                        var level = Avx.BlendVariable(et, ea, Avx.CompareGreaterThan(a, e));
                        Avx.Store(fe + qi, level);

                        var instant = one;
                        var floor = Avx.LoadVector256(ff + qi);
                        var slow = Avx.LoadVector256(fs + qi);
                        if (am)
                        {
                            var open = Avx.LoadVector256(fo + qi);
                            if (certainOnly)
                            {
                                var onset = Avx.And(Avx.CompareGreaterThan(level, Avx.Multiply(slow, vOnset)),
                                    Avx.CompareGreaterThan(level, Avx.Multiply(floor, vMargin)));
                                open = Avx.BlendVariable(open, vOpenLen, onset);
                            }
                            // The mask is taken before the decrement, so a lane at 1 drops to 0
                            // but still counts as held this frame, matching the scalar branch.
                            var dec = Avx.CompareGreaterThan(open, zero);
                            open = Avx.BlendVariable(open, Avx.Subtract(open, one), dec);
                            Avx.Store(fo + qi, open);

                            // Lanes with a zero level give an infinite ratio in raw, but the live
                            // mask discards them.
                            var live = Avx.AndNot(dec, Avx.CompareGreaterThan(level, vTiny));
                            var raw = Avx.Divide(Avx.Multiply(floor, vMargin), level);
                            // The two blends clamp the ratio to the range from minGain to 1.
                            var ins = Avx.BlendVariable(raw, vMinGain, Avx.CompareLessThan(raw, vMinGain));
                            ins = Avx.BlendVariable(ins, one, Avx.CompareGreaterThan(raw, one));
                            instant = Avx.BlendVariable(one, ins, live);
                        }
                        else
                        {
                            // The floor is a 200 ms one-pole average of the level, updated only
                            // while unarmed; the opening is cleared.
                            floor = Avx.Add(Avx.Multiply(vFloorK, floor), Avx.Multiply(vFloorN, level));
                            Avx.Store(ff + qi, floor);
                            Avx.Store(fo + qi, zero);
                        }
                        var slowT = Avx.Add(Avx.Multiply(vSlowRel, slow), Avx.Multiply(vSlowRelN, level));
                        var slowA = Avx.Add(Avx.Multiply(vSlowAtk, slow), Avx.Multiply(vSlowAtkN, level));
                        // The slow envelope follows on every frame, armed or not.
                        Avx.Store(fs + qi, Avx.BlendVariable(slowT, slowA, Avx.CompareGreaterThan(level, slow)));

                        var prev = Avx.LoadVector256(fg + qi);
                        var gT = Avx.Add(Avx.Multiply(vReopen, prev), Avx.Multiply(vReopenN, instant));
                        var gA = Avx.Add(Avx.Multiply(vClose, prev), Avx.Multiply(vCloseN, instant));
                        // Falling targets use the close coefficient and rising ones use reopen, as
                        // in the scalar path.
                        var gain = Avx.BlendVariable(gT, gA, Avx.CompareLessThan(instant, prev));
                        Avx.Store(fg + qi, gain);

                        sum = Avx.Add(sum, Avx.Multiply(x, gain));
                    }
                    // Quand le dernier groupe dépasse le nombre de canaux (n multiple de 4 mais pas de 8),
                    // seules les quatre voies basses sont écrites.
                    if (c + 8 <= n)
                        Avx.Store(row + c, sum);
                    else
                        Sse.Store(row + c, Vector256.GetLower(sum));
                }
            }
        }
    }

    /// <summary>
    /// The attack coefficient applies when the input is above the envelope, the release coefficient
    /// otherwise.
    /// </summary>
    private static float Follow(float env, float level, float atk, float rel) =>
        level > env ? atk * env + (1f - atk) * level : rel * env + (1f - rel) * level;

    /// <summary>
    /// One-pole coefficient for a time constant: 1 ms at 48 kHz gives exp(-1/48), about 0.979. The
    /// 0.01 ms floor keeps a zero or negative time from dividing by zero.
    /// </summary>
    private float Coeff(float ms) => MathF.Exp(-1f / (MathF.Max(ms, 0.01f) * 0.001f * _sampleRate));
    private static float DbLin(float db) => MathF.Pow(10f, db / 20f);
}
