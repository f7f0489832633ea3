/*
 * Runs one set of biquad coefficients over every channel of an interleaved float buffer, with
 * separate filter history per channel. A Set call fills the shared coefficients first, and then
 * Process filters one block. The history arrays keep their values from one Process call to the
 * next, so consecutive calls continue a single stream. Process sends the block to an AVX path that
 * works on four channels at a time or to a scalar loop.
 */
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// A bank of identical biquads, one per interleaved channel, all channels advanced in
/// lock-step. With AVX and a whole number of 4-channel groups the channels are vectorised
/// 4 at a time (floats widened to double). Each channel runs the same DF1 recurrence in
/// double and is narrowed to float for storage, so both paths give bit-identical output.
/// </summary>
internal sealed class ChannelBiquadBank
{
    // The vector path keeps its per-group coefficient/state arrays on the stack (4 groups of 4).
    private const int MaxVectorChannels = 16;

    /// <summary>
    /// Per channel: _a0.._a2 are the feed-forward taps and _a3, _a4 the feedback taps, all already
    /// divided by the leading denominator term. The feedback taps keep their sign and are
    /// subtracted in the recurrence.
    /// </summary>
    private readonly double[] _a0, _a1, _a2, _a3, _a4;
    /// <summary>
    /// Last two inputs and outputs per channel, kept as float. Output history holds the narrowed
    /// value, so feedback uses exactly what was written out.
    /// </summary>
    private readonly float[] _x1, _x2, _y1, _y2;
    /// <summary>
    /// Channel count, which is also the interleave stride between frames.
    /// </summary>
    private readonly int _n;

    public ChannelBiquadBank(int channels)
    {
        // All arrays start at zero, so history begins as silence and output stays 0 until a Set
        // call fills the coefficients.
        _n = channels;
        _a0 = new double[channels]; _a1 = new double[channels]; _a2 = new double[channels];
        _a3 = new double[channels]; _a4 = new double[channels];
        _x1 = new float[channels]; _x2 = new float[channels]; _y1 = new float[channels]; _y2 = new float[channels];
    }

    private void SetAll(double aa0, double aa1, double aa2, double b0, double b1, double b2)
    {
        // Every channel gets the same values. For example aa0 = 1.2 and b0 = 0.06 store _a0 =
        // 0.05.
        for (int c = 0; c < _n; c++) { _a0[c] = b0 / aa0; _a1[c] = b1 / aa0; _a2[c] = b2 / aa0; _a3[c] = aa1 / aa0; _a4[c] = aa2 / aa0; }
    }

    public void SetLowPassAll(float sampleRate, float cutoffFrequency, float q)
    {
        // Example: a 1000 Hz cutoff at 48000 Hz gives w0 = 2π·1000/48000 ≈ 0.131 rad.
        double w0 = 2 * Math.PI * cutoffFrequency / sampleRate;
        double cosW0 = Math.Cos(w0);
        double alpha = Math.Sin(w0) / (2f * q);
        double b0 = (1d - cosW0) / 2d;
        double b1 = 1d - cosW0;
        double b2 = (1d - cosW0) / 2d;
        SetAll(1d + alpha, -2d * cosW0, 1d - alpha, b0, b1, b2);
    }

    public void SetHighPassAll(float sampleRate, float cutoffFrequency, float q)
    {
        double w0 = 2 * Math.PI * cutoffFrequency / sampleRate;
        double cosW0 = Math.Cos(w0);
        double alpha = Math.Sin(w0) / (2f * q);
        double b0 = (1d + cosW0) / 2d;
        double b1 = -(1d + cosW0);
        double b2 = (1d + cosW0) / 2d;
        SetAll(1d + alpha, -2d * cosW0, 1d - alpha, b0, b1, b2);
    }

    public void SetBandPassConstantPeakGainAll(float sampleRate, float centreFrequency, float q)
    {
        double w0 = 2 * Math.PI * centreFrequency / sampleRate;
        double cosW0 = Math.Cos(w0);
        double alpha = Math.Sin(w0) / (2f * q);
        // Numerator is alpha, 0, -alpha, so b1 is 0 and the response is zero at DC.
        SetAll(1d + alpha, -2d * cosW0, 1d - alpha, alpha, 0d, -alpha);
    }

    public void Process(float[] src, int srcOffset, float[] dst, int dstOffset, int frames)
    {
        // AVX = 4 doubles per Vector256. Needs a whole number of 4-channel groups within the
        // stack cap; anything else falls to the scalar path. Bit-identical either way.
        if (Avx.IsSupported && _n % 4 == 0 && _n <= MaxVectorChannels) { ProcessAvx(src, srcOffset, dst, dstOffset, frames); return; }

        // Copies fields into locals once, so the hot loop reads the references without repeated
        // field access.
        int n = _n;
        var a0 = _a0; var a1 = _a1; var a2 = _a2; var a3 = _a3; var a4 = _a4;
        var x1 = _x1; var x2 = _x2; var y1 = _y1; var y2 = _y2;
        for (int f = 0; f < frames; f++)
        {
            // Frame f starts at offset + f·n. With 6 channels, frame 2 starts at srcOffset + 12.
            int sBase = srcOffset + f * n;
            int dBase = dstOffset + f * n;
            for (int c = 0; c < n; c++)
            {
                float xn = src[sBase + c];
                double yn =
                      a0[c] * xn
                    + a1[c] * x1[c]
                    + a2[c] * x2[c]
                    - a3[c] * y1[c]
                    - a4[c] * y2[c];

                // History shifts before the current values overwrite it. Reversing the order would
                // lose x[n-2] and y[n-2].
                x2[c] = x1[c];
                x1[c] = xn;
                y2[c] = y1[c];
                float yf = (float)yn;
                y1[c] = yf;
                dst[dBase + c] = yf;
            }
        }
    }

    private unsafe void ProcessAvx(float[] src, int srcOffset, float[] dst, int dstOffset, int frames)
    {
        // G is 1 to 4 here because _n is a multiple of 4 and at most 16. For example 8 channels
        // give 2 groups, and 6 channels take the scalar path.
        int G = _n / 4;
        var c0 = stackalloc Vector256<double>[4]; var c1 = stackalloc Vector256<double>[4]; var c2 = stackalloc Vector256<double>[4]; var c3 = stackalloc Vector256<double>[4]; var c4 = stackalloc Vector256<double>[4];
        var sx1 = stackalloc Vector128<float>[4]; var sx2 = stackalloc Vector128<float>[4]; var sy1 = stackalloc Vector128<float>[4]; var sy2 = stackalloc Vector128<float>[4];
        // Pins the coefficient and history arrays so raw pointers stay valid while the block runs.
        fixed (double* pa0 = _a0, pa1 = _a1, pa2 = _a2, pa3 = _a3, pa4 = _a4)
        fixed (float* px1 = _x1, px2 = _x2, py1 = _y1, py2 = _y2)
        {
            for (int g = 0; g < G; g++)
            {
                // Loads coefficients and history into stack vectors once per block instead of once
                // per frame.
                c0[g] = Avx.LoadVector256(pa0 + g * 4); c1[g] = Avx.LoadVector256(pa1 + g * 4); c2[g] = Avx.LoadVector256(pa2 + g * 4); c3[g] = Avx.LoadVector256(pa3 + g * 4); c4[g] = Avx.LoadVector256(pa4 + g * 4);
                sx1[g] = Sse.LoadVector128(px1 + g * 4); sx2[g] = Sse.LoadVector128(px2 + g * 4); sy1[g] = Sse.LoadVector128(py1 + g * 4); sy2[g] = Sse.LoadVector128(py2 + g * 4);
            }
            fixed (float* pSrc = src, pDst = dst)
            {
                // Pointer arithmetic has no bounds checks, so src and dst must each hold frames·_n
                // floats after their offsets.
                float* sBase0 = pSrc + srcOffset;
                float* dBase0 = pDst + dstOffset;
                for (int f = 0; f < frames; f++)
                {
                    for (int g = 0; g < G; g++)
                    {
                        var xn = Sse.LoadVector128(sBase0 + g * 4);
                        var yn = Avx.Subtract(Avx.Subtract(Avx.Add(Avx.Add(                                   // same order as the scalar recurrence
                            Avx.Multiply(c0[g], Avx.ConvertToVector256Double(xn)),
                            Avx.Multiply(c1[g], Avx.ConvertToVector256Double(sx1[g]))),
                            Avx.Multiply(c2[g], Avx.ConvertToVector256Double(sx2[g]))),
                            Avx.Multiply(c3[g], Avx.ConvertToVector256Double(sy1[g]))),
                            Avx.Multiply(c4[g], Avx.ConvertToVector256Double(sy2[g])));

                        sx2[g] = sx1[g];
                        sx1[g] = xn;
                        sy2[g] = sy1[g];
                        var yf = Avx.ConvertToVector128Single(yn);   // narrow to float (like (float)yn)
                        sy1[g] = yf;
                        Sse.Store(dBase0 + g * 4, yf);
                    }
                    // Moves to the next interleaved frame.
                    sBase0 += _n;
                    dBase0 += _n;
                }
            }
            for (int g = 0; g < G; g++)        // write the per-channel state back for the next block
            {
                Sse.Store(px1 + g * 4, sx1[g]); Sse.Store(px2 + g * 4, sx2[g]); Sse.Store(py1 + g * 4, sy1[g]); Sse.Store(py2 + g * 4, sy2[g]);
            }
        }
    }
}
