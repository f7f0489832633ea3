/*
 * Runs one second-order IIR filter per channel over interleaved float frames, every channel
 * sharing the coefficients set by SetLowPassAll or SetHighPassAll. The per-channel input and
 * output history persists between Process calls, so consecutive blocks filter as one stream.
 * Process uses an AVX path, four channels per vector, when it can and a scalar loop otherwise;
 * both update the same state arrays. Until a Set method runs, all coefficients are zero and the
 * output is silence.
 */
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace QuaneTia.Core.Dsp;

internal sealed class FilterBank
{
    private readonly int _n;
    private readonly int _groups;
    /// <summary>
    /// Feedforward terms are _a0.._a2 and feedback terms are _a3, _a4, all already divided by the
    /// leading feedback term.
    /// </summary>
    private readonly double[] _a0, _a1, _a2, _a3, _a4;
    private readonly float[] _x1, _x2, _y1, _y2;

    public FilterBank(int channels)
    {
        _n = channels;
        // Counts only whole four-channel groups, so leftover channels are not covered; this is why
        // the AVX path also requires _n % 4 == 0.
        _groups = channels / 4;
        _a0 = new double[channels]; _a1 = new double[channels]; _a2 = new double[channels];
        _a3 = new double[channels]; _a4 = new double[channels];
        _x1 = new float[channels]; _x2 = new float[channels];
        _y1 = new float[channels]; _y2 = new float[channels];
    }

    private void SetAll(double aa0, double aa1, double aa2, double b0, double b1, double b2)
    {
        // Dividing by aa0 leaves the recurrence without a leading coefficient; aa1 and aa2 become
        // a3 and a4, which Process subtracts.
        double a0 = b0 / aa0, a1 = b1 / aa0, a2 = b2 / aa0, a3 = aa1 / aa0, a4 = aa2 / aa0;
        for (int i = 0; i < _n; i++) { _a0[i] = a0; _a1[i] = a1; _a2[i] = a2; _a3[i] = a3; _a4[i] = a4; }
    }

    public void SetLowPassAll(float sampleRate, float cutoffFrequency, float q)
    {
        double w0 = 2 * Math.PI * cutoffFrequency / sampleRate;
        double cosw0 = Math.Cos(w0);
        double alpha = Math.Sin(w0) / (2 * q);
        // At 48000 Hz with a 12000 Hz cutoff, w0 is pi/2 and cosw0 is 0; with q 0.7071, alpha is
        // about 0.7071, so b0 0.5, b1 1, b2 0.5 over a0 1.7071 store as about 0.293, 0.586, 0.293.
        double a0 = 1 + alpha; double a1 = -2 * cosw0; double a2 = 1 - alpha;
        double b0 = (1 - cosw0) / 2; double b1 = 1 - cosw0; double b2 = (1 - cosw0) / 2;
        SetAll(a0, a1, a2, b0, b1, b2);
    }

    public void SetHighPassAll(float sampleRate, float cutoffFrequency, float q)
    {
        double w0 = 2 * Math.PI * cutoffFrequency / sampleRate;
        double cosw0 = Math.Cos(w0);
        double alpha = Math.Sin(w0) / (2 * q);
        double a0 = 1 + alpha; double a1 = -2 * cosw0; double a2 = 1 - alpha;
        double b0 = (1 + cosw0) / 2; double b1 = -(1 + cosw0); double b2 = (1 + cosw0) / 2;
        SetAll(a0, a1, a2, b0, b1, b2);
    }

    /// <summary>
    /// Frame f, channel c sits at offset + f * channels + c, so both buffers must hold frames *
    /// channels samples from their offsets; equal offsets allow in-place use, since each sample is
    /// read before written.
    /// </summary>
    public void Process(float[] src, int srcOffset, float[] dst, int dstOffset, int frames, bool abs)
    {
        // The AVX stack buffers hold four groups, so that path runs only for 4, 8, 12 or 16
        // channels (or none); 6 or 20 channels take the scalar loop.
        if (Avx.IsSupported && _n % 4 == 0 && _groups <= 4)
        {
            ProcessAvx(src, srcOffset, dst, dstOffset, frames, abs);
            return;
        }
        int n = _n;
        for (int f = 0; f < frames; f++)
        {
            int si = srcOffset + f * n;
            int di = dstOffset + f * n;
            for (int c = 0; c < n; c++)
            {
                float x0 = src[si + c];
                double y = _a0[c] * x0 + _a1[c] * _x1[c] + _a2[c] * _x2[c] - _a3[c] * _y1[c] - _a4[c] * _y2[c];
                _x2[c] = _x1[c]; _x1[c] = x0;
                // The output is rounded to float before it is saved as feedback, so later samples
                // see the value written out; the AVX path converts to float before saving too.
                _y2[c] = _y1[c]; float fy = (float)y; _y1[c] = fy;
                dst[di + c] = abs ? MathF.Abs(fy) : fy;
            }
        }
    }

    private unsafe void ProcessAvx(float[] src, int srcOffset, float[] dst, int dstOffset, int frames, bool abs)
    {
        int groups = _groups;

        Vector256<double>* va0 = stackalloc Vector256<double>[4];
        Vector256<double>* va1 = stackalloc Vector256<double>[4];
        Vector256<double>* va2 = stackalloc Vector256<double>[4];
        Vector256<double>* va3 = stackalloc Vector256<double>[4];
        Vector256<double>* va4 = stackalloc Vector256<double>[4];
        Vector128<float>* vx1 = stackalloc Vector128<float>[4];
        Vector128<float>* vx2 = stackalloc Vector128<float>[4];
        Vector128<float>* vy1 = stackalloc Vector128<float>[4];
        Vector128<float>* vy2 = stackalloc Vector128<float>[4];

        fixed (double* pa0 = _a0, pa1 = _a1, pa2 = _a2, pa3 = _a3, pa4 = _a4)
        fixed (float* px1 = _x1, px2 = _x2, py1 = _y1, py2 = _y2)
        {
            for (int g = 0; g < groups; g++)
            {
                va0[g] = Avx.LoadVector256(pa0 + g * 4);
                va1[g] = Avx.LoadVector256(pa1 + g * 4);
                va2[g] = Avx.LoadVector256(pa2 + g * 4);
                va3[g] = Avx.LoadVector256(pa3 + g * 4);
                va4[g] = Avx.LoadVector256(pa4 + g * 4);
                vx1[g] = Sse.LoadVector128(px1 + g * 4);
                vx2[g] = Sse.LoadVector128(px2 + g * 4);
                vy1[g] = Sse.LoadVector128(py1 + g * 4);
                vy2[g] = Sse.LoadVector128(py2 + g * 4);
            }
            // Each lane holds the bits of int.MaxValue, so ANDing clears only the sign bit,
            // matching MathF.Abs in the scalar loop.
            Vector128<float> absMask = Vector128.AsSingle(Vector128.Create(int.MaxValue));

            fixed (float* pSrc = src, pDst = dst)
            {
                float* pIn = pSrc + srcOffset;
                float* pOut = pDst + dstOffset;

                for (int f = 0; f < frames; f++)
                {
                    for (int g = 0; g < groups; g++)
                    {
                        Vector128<float> x0 = Sse.LoadVector128(pIn + g * 4);
                        Vector256<double> y = Avx.Subtract(Avx.Subtract(Avx.Add(Avx.Add(
                            Avx.Multiply(va0[g], Avx.ConvertToVector256Double(x0)),
                            Avx.Multiply(va1[g], Avx.ConvertToVector256Double(vx1[g]))),
                            Avx.Multiply(va2[g], Avx.ConvertToVector256Double(vx2[g]))),
                            Avx.Multiply(va3[g], Avx.ConvertToVector256Double(vy1[g]))),
                            Avx.Multiply(va4[g], Avx.ConvertToVector256Double(vy2[g])));

                        vx2[g] = vx1[g]; vx1[g] = x0;
                        vy2[g] = vy1[g];
                        Vector128<float> fy = Avx.ConvertToVector128Single(y);
                        vy1[g] = fy;
                        Vector128<float> result = abs ? Sse.And(fy, absMask) : fy;
                        Sse.Store(pOut + g * 4, result);
                    }
                    // Here _n equals groups * 4, so one frame step covers every channel.
                    pIn += _n; pOut += _n;
                }
            }

            // Writing the history back lets the next call, on either path, continue from this
            // block's last samples.
            for (int g = 0; g < groups; g++)
            {
                Sse.Store(px1 + g * 4, vx1[g]);
                Sse.Store(px2 + g * 4, vx2[g]);
                Sse.Store(py1 + g * 4, vy1[g]);
                Sse.Store(py2 + g * 4, vy2[g]);
            }
        }
    }
}
