using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Multi-channel biquad bank over interleaved buffers, sample-major (process all
/// channels of a frame, advance a frame). Two coefficient kinds:
/// <para>• RBJ peaking EQ (audio-EQ-cookbook).</para>
/// <para>• Constant-peak-gain band-pass: unity gain at the centre frequency,
/// DC blocked (b0 = α/(1+α), b1 = 0, b2 = −b0).</para>
/// Coefficients are computed and applied in double, stored normalized (÷ a0);
/// the per-channel history is float.
/// </summary>
public sealed class BiquadBank
{
    private readonly int _n;
    private readonly double[] _a0, _a1, _a2, _a3, _a4;
    private readonly float[] _x1, _x2, _y1, _y2;

    /// <summary>
    /// The stack buffers hold 4 vectors of 4 channels each, so the AVX path is limited to 16
    /// channels.
    /// </summary>
    private const int MaxVectorChannels = 16; // vector state kept on the stack

    public BiquadBank(int channels)
    {
        _n = channels;
        _a0 = new double[channels]; _a1 = new double[channels]; _a2 = new double[channels];
        _a3 = new double[channels]; _a4 = new double[channels];
        _x1 = new float[channels]; _x2 = new float[channels];
        _y1 = new float[channels]; _y2 = new float[channels];
    }

    /// <summary>Stores the coefficients after dividing by aa0.</summary>
    private void SetCoefficients(int ch, double aa0, double aa1, double aa2, double b0, double b1, double b2)
    {
        _a0[ch] = b0 / aa0; _a1[ch] = b1 / aa0; _a2[ch] = b2 / aa0;
        _a3[ch] = aa1 / aa0; _a4[ch] = aa2 / aa0;
    }

    /// <summary>RBJ peaking EQ (audio-EQ-cookbook) for one channel.</summary>
    public void SetPeakingEq(int ch, float sampleRate, float centreFrequency, float q, float dbGain)
    {
        double w = 2.0 * Math.PI * centreFrequency / sampleRate;
        double cos = Math.Cos(w);
        double alpha = Math.Sin(w) / (2.0 * q);
        // A = 10^(dB/40) is the square root of the linear gain, as the peaking form needs.
        double A = Math.Pow(10.0, dbGain / 40f);
        SetCoefficients(ch, 1.0 + alpha / A, -2.0 * cos, 1.0 - alpha / A,
            1.0 + alpha * A, -2.0 * cos, 1.0 - alpha * A);
    }

    /// <summary>Sets the same peaking-EQ coefficients on every channel for one band.</summary>
    public void SetPeakingEqAll(float sampleRate, float centreFrequency, float q, float dbGain)
    {
        for (int ch = 0; ch < _n; ch++) SetPeakingEq(ch, sampleRate, centreFrequency, q, dbGain);
    }

    /// <summary>
    /// Constant-peak-gain band-pass on every channel: the denominator matches the
    /// RBJ peak, the feedforward is α·(1 − z^-2), so the gain is unity at the
    /// centre frequency and zero at DC.
    /// </summary>
    public void SetBandPassConstantPeakGainAll(float sampleRate, float centreFrequency, float q)
    {
        double w = 2.0 * Math.PI * centreFrequency / sampleRate;
        double cos = Math.Cos(w);
        double alpha = Math.Sin(w) / (2.0 * q);
        for (int ch = 0; ch < _n; ch++)
            SetCoefficients(ch, 1.0 + alpha, -2.0 * cos, 1.0 - alpha,
                alpha, 0.0, -alpha);
    }

    /// <summary>In-place filter of an interleaved buffer (stride = channel count).</summary>
    public void Process(float[] buf, int offset, int frames)
        => Process(buf, offset, buf, offset, frames, false);

    /// <summary>Source→destination, with an optional absolute value on the output.</summary>
    public void Process(float[] src, int srcOffset, float[] dst, int dstOffset, int frames, bool abs)
    {
        // AVX is used only when the channel count is a multiple of 4 and at most 16. Otherwise the
        // scalar loop runs with the same maths.
        if (Avx.IsSupported && _n % 4 == 0 && _n <= MaxVectorChannels)
        {
            ProcessAvx(src, srcOffset, dst, dstOffset, frames, abs);
            return;
        }

        int n = _n;
        var a0 = _a0; var a1 = _a1; var a2 = _a2; var a3 = _a3; var a4 = _a4;
        var x1 = _x1; var x2 = _x2; var y1 = _y1; var y2 = _y2;

        for (int f = 0; f < frames; f++)
        {
            int si = srcOffset + f * n;
            int di = dstOffset + f * n;
            for (int ch = 0; ch < n; ch++)
            {
                float cur = src[si + ch];
                double o = a0[ch] * cur + a1[ch] * x1[ch] + a2[ch] * x2[ch]
                         - a3[ch] * y1[ch] - a4[ch] * y2[ch];
                // Input history stores the raw float input, and output history stores the output
                // rounded to float, so both paths keep the same state.
                x2[ch] = x1[ch]; x1[ch] = cur;
                y2[ch] = y1[ch];
                // y1 keeps the signed output even when abs is set, so rectification never feeds
                // back into the filter.
                var output = (float)o; y1[ch] = output; dst[di + ch] = abs ? MathF.Abs(output) : output;
            }
        }
    }

    /// <summary>AVX path: 4 channels per vector, same double-precision arithmetic
    /// as the scalar path.</summary>
    private unsafe void ProcessAvx(float[] src, int srcOffset, float[] dst, int dstOffset, int frames, bool abs)
    {
        int vc = _n / 4;
        Vector256<double>* avA0 = stackalloc Vector256<double>[4], avA1 = stackalloc Vector256<double>[4],
                avA2 = stackalloc Vector256<double>[4], avA3 = stackalloc Vector256<double>[4],
                avA4 = stackalloc Vector256<double>[4];
        Vector128<float>* vx1 = stackalloc Vector128<float>[4], vx2 = stackalloc Vector128<float>[4],
                          vy1 = stackalloc Vector128<float>[4], vy2 = stackalloc Vector128<float>[4];

        fixed (double* pa0 = _a0, pa1 = _a1, pa2 = _a2, pa3 = _a3, pa4 = _a4)
        fixed (float* px1 = _x1, px2 = _x2, py1 = _y1, py2 = _y2)
        {
            for (int k = 0; k < vc; k++)
            {
                avA0[k] = Avx.LoadVector256(pa0 + k * 4);
                avA1[k] = Avx.LoadVector256(pa1 + k * 4);
                avA2[k] = Avx.LoadVector256(pa2 + k * 4);
                avA3[k] = Avx.LoadVector256(pa3 + k * 4);
                avA4[k] = Avx.LoadVector256(pa4 + k * 4);
                vx1[k] = Sse.LoadVector128(px1 + k * 4);
                vx2[k] = Sse.LoadVector128(px2 + k * 4);
                vy1[k] = Sse.LoadVector128(py1 + k * 4);
                vy2[k] = Sse.LoadVector128(py2 + k * 4);
            }

            // Clearing the sign bit gives the absolute value of each float lane.
            var absMask = Vector128.AsSingle(Vector128.Create(int.MaxValue));
            fixed (float* fs = src, fd = dst)
            {
                float* s = fs + srcOffset;
                float* d = fd + dstOffset;
                for (int f = 0; f < frames; f++)
                {
                    for (int k = 0; k < vc; k++)
                    {
                        var cur = Sse.LoadVector128(s + k * 4);
                        var o = Avx.Subtract(Avx.Subtract(Avx.Add(Avx.Add(
                                    Avx.Multiply(avA0[k], Avx.ConvertToVector256Double(cur)),
                                    Avx.Multiply(avA1[k], Avx.ConvertToVector256Double(vx1[k]))),
                                    Avx.Multiply(avA2[k], Avx.ConvertToVector256Double(vx2[k]))),
                                    Avx.Multiply(avA3[k], Avx.ConvertToVector256Double(vy1[k]))),
                                    Avx.Multiply(avA4[k], Avx.ConvertToVector256Double(vy2[k])));
                        vx2[k] = vx1[k];
                        vx1[k] = cur;
                        vy2[k] = vy1[k];
                        var nv = Avx.ConvertToVector128Single(o);
                        vy1[k] = nv;
                        Sse.Store(d + k * 4, abs ? Sse.And(nv, absMask) : nv);
                    }
                    s += _n; d += _n;
                }
            }

            // Register state is written back to the arrays, so the scalar and vector paths can be
            // swapped between calls.
            for (int k = 0; k < vc; k++)
            {
                Sse.Store(px1 + k * 4, vx1[k]);
                Sse.Store(px2 + k * 4, vx2[k]);
                Sse.Store(py1 + k * 4, vy1[k]);
                Sse.Store(py2 + k * 4, vy2[k]);
            }
        }
    }
}
