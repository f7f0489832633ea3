using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Real-time background noise reduction on a live stereo stream. A sqrt-Hann
/// overlap-add spectral processor driven in 256-sample frames / 128-sample hop,
/// with a minimum-statistics noise estimate, a smoothed Wiener-style gain per
/// bin, a level gate and click-free dry/wet fades.
///
/// Both channels share one complex FFT (left in the real part, right in the
/// imaginary part). Stateful across calls.
/// </summary>
public sealed class BackgroundReducer : ISampleProvider
{
    // ---- processing FFT ----

    private const int N = 256, Half = N / 2;
    /// <summary>
    /// With a 256-point sqrt-Hann window, a 128-sample hop makes the squared windows sum to a
    /// constant, so analysis and synthesis windows together rebuild the input. Changing it without
    /// changing _olaNorm alters the output level.
    /// </summary>
    private const int Hop = 128;           // N/2: 50% overlap
    /// <summary>
    /// The ring keeps one frame plus two extra hops, so StartWet can reach back two frames that
    /// overlap by a hop from any point inside the current hop.
    /// </summary>
    private const int RingLen = N + Half + Hop;
    private const int FadeSamples = 256;   // dry->wet fade
    private const int GateBlock = 16;

    // ---- gate ----

    private const float DryLookaheadWeight = 0.5f;

    // ---- noise estimator ----

    private const float NoiseBias = 3f;
    /// <summary>
    /// This is compared with a total computed from unnormalised FFT powers, so it is scaled by N*N
    /// before use.
    /// </summary>
    private const float NoiseCeilingMs = 2e-6f; // RMS²

    private readonly float[] _cos = new float[128], _sin = new float[128];
    private readonly int[] _rev = new int[N];
    private readonly float[] _re = new float[N], _im = new float[N], _win = new float[N];
    private readonly float[] _ringL = new float[RingLen], _ringR = new float[RingLen];
    private readonly float[] _olaL = new float[N], _olaR = new float[N];
    private readonly float[] _blockL = new float[Hop], _blockR = new float[Hop];
    private readonly float[] _smoothP = new float[Half + 1];
    private readonly float[] _noise = new float[Half + 1];
    private readonly float[] _pg = new float[Half + 1];
    private readonly float[] _gainPrev = new float[Half + 1], _gainRaw = new float[Half + 1];
    /// <summary>
    /// Holds 6 rows of Half + 1 minima. With SubHops = 94, each row covers 94 hops, about 0.25 s at
    /// 48 kHz, and the six rows together cover about 1.5 s of minimum tracking.
    /// </summary>
    private readonly float[] _subMin = new float[6 * (Half + 1)];
    private readonly float[] _curMin = new float[Half + 1], _subAll = new float[Half + 1];
    private readonly float _pgRise = 0.4f, _pgFall = 0.9f;

    private int _ringPos, _sinceFrame;
    private readonly float _olaNorm;

    // float gate state, so no per-output-sample double conversions
    private float _gateGain = 1f, _gateTarget = 1f;

    // effective levels, derived from strength on every read
    private float _ceilingMs = NoiseCeilingMs;
    private float _bias = NoiseBias;
    private float _gateThrDb = -47.9588f;
    private float _gateOpen = 0.0057f;

    /// <summary>
    /// Volatile because another thread may set this while Read runs. Read copies it once per call,
    /// so a whole buffer uses one strength.
    /// </summary>
    private volatile float _strengthDb = 20f;
    private volatile bool _enabled = true;

    // ---- recursive noise estimator ----
    private bool _noiseInit;
    private const int SubWindows = 6, SubHops = 94;
    private int _subIdx, _subCount;
    private readonly float _smoothCoef;

    // ---- per-bin gain release, 10 ms ----
    private readonly float _gainRelease;

    // ---- fast level detector for the gate ----
    private float _detEnv;
    private int _gateCount;
    private readonly float _detDecay, _gateAtk, _gateRel;

    // ---- click-free entry fades ----
    private float _mix;
    private bool _wetRunning;

    // ---- aggression-derived effective levels beyond strength 20 ----
    private const float ExtraCeilingDb = 32f;
    private const float ExtraGateDb = 12f;
    private const float ExtraBias = 2f;

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>Reduction strength in dB, clamped 0..30, applied live.</summary>
    public float StrengthDb
    {
        get => _strengthDb;
        // A NaN would pass through Math.Clamp, so it is mapped to 0, which counts as off.
        set => _strengthDb = float.IsNaN(value) ? 0f : Math.Clamp(value, 0f, 30f);
    }

    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    /// <summary>Constant latency this stage adds, in samples, for renderer
    /// delay compensation.</summary>
    public static int LatencySamples => N;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _sampleRate;

    // per-sub-window minima, row-major [SubWindows, Half + 1].
    // _curMin accumulates within the current sub-window. _subAll = min over rows.

    public BackgroundReducer(ISampleProvider source)
    {
        _source = source;
        _channels = source.WaveFormat.Channels;
        _sampleRate = source.WaveFormat.SampleRate;

        for (int k = 0; k < Half; k++)
        {
            double a = -2.0 * Math.PI * k / N;
            _cos[k] = (float)Math.Cos(a);
            _sin[k] = (float)Math.Sin(a);
        }

        // bit-reversal table for the radix-2 FFT
        int log2N = (int)Math.Log2(N);
        for (int i = 0; i < N; i++)
        {
            int r = 0;
            for (int b = 0; b < log2N; b++) if ((i & (1 << b)) != 0) r |= 1 << (log2N - 1 - b);
            _rev[i] = r;
        }

        double sum = 0;
        for (int i = 0; i < N; i++)
        {
            // The square root of Hann is used for both analysis and synthesis, so their product is
            // a full Hann window.
            double w = Math.Sqrt(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / N)); // Hann-sqrt
            _win[i] = (float)w;
        }
        // Sums w² at offsets 0 and 128: sin²+cos² at matching points gives 1 + 0 = 1, so _olaNorm
        // is 1 here. It is kept general in case the hop changes.
        for (int off = 0; off + Hop <= N; off += Hop) sum += (double)_win[off] * _win[off];
        _olaNorm = (float)(1.0 / sum);

        // smoothing 40 ms, gain release 10 ms (per hop)
        float td = Hop / (float)_sampleRate;
        _smoothCoef = MathF.Exp(-td / 0.04f);
        _gainRelease = MathF.Exp(-td / 0.01f);

        // detector decay 10 ms, gate attack 3 ms, gate release 200 ms (per sample)
        _detDecay = MathF.Exp(-1f / (0.010f * _sampleRate));
        _gateAtk = 1f - MathF.Exp(-1f / (0.003f * _sampleRate));
        _gateRel = 1f - MathF.Exp(-1f / (0.200f * _sampleRate));
    }

    /// <summary>ISampleProvider read. Only interleaved stereo is processed;
    /// any other channel count passes through untouched.</summary>
    public int Read(float[] buffer, int offset, int count)
    {
        int n = _source.Read(buffer, offset, count);
        // Only stereo is processed because the shared complex FFT needs exactly two channels.
        if (_channels != 2) return n;

        float strengthDb = _strengthDb;
        bool active = _enabled && strengthDb >= 0.05f;
        int frames = n / 2;

        // This path runs only once the fade-out has reached zero. Until then, the wet path keeps
        // running so turning off does not click.
        if (!active && _mix <= 0f && !_wetRunning)
        {
            // Off-path: still feed the ring so engaging mid-stream analyses real audio.
            for (int f = 0; f < frames; f++)
            {
                PushRing(buffer[offset + 2 * f], buffer[offset + 2 * f + 1]);
                // Keeps the hop phase moving, so StartWet knows where the newest frame ends in the
                // ring.
                if (++_sinceFrame == Hop) _sinceFrame = 0;
            }
            return n;
        }

        // Effective level beyond strength 20: 0 at s<=20, 1 at the 30 maximum.
        float gFloor = MathF.Pow(10f, -strengthDb / 20f);
        float baseAggr = MathF.Min(strengthDb / 20f, 1f);
        float extraAggr = MathF.Max(0f, (strengthDb - 20f) / 10f);
        // Gate range in dB, deepening with strength.
        float moodFloor = -10.4576f * baseAggr * (1f + 0.5f * extraAggr);
        if (extraAggr > 0f)
        {
            // At strength 30, extraAggr is 1, which raises the ceiling by 32 dB and the gate
            // threshold to about -35.96 dB.
            _ceilingMs = NoiseCeilingMs * MathF.Pow(10f, extraAggr * ExtraCeilingDb / 10f);
            _bias = NoiseBias * (1f + ExtraBias * extraAggr);
            _gateThrDb = -47.9588f + extraAggr * ExtraGateDb;
            _gateOpen = MathF.Pow(10f, (_gateThrDb + 3f) / 20f);
        }
        else
        {
            _ceilingMs = NoiseCeilingMs;
            _bias = NoiseBias;
            _gateThrDb = -47.9588f;
            _gateOpen = 0.0057f;
        }

        for (int f = 0; f < frames; f++)
        {
            int i = offset + 2 * f;
            float inL = buffer[i], inR = buffer[i + 1];

            // Runs at most once per engagement. It resets all estimator state and primes the
            // output block from the ring.
            if (!_wetRunning) StartWet(gFloor);

            PushRing(inL, inR);
            int block = _sinceFrame;
            // Output comes from the block one hop behind the input. Together with the window this
            // gives the fixed latency of N samples.
            float outL = _blockL[block], outR = _blockR[block];

            if (++_sinceFrame == Hop)
            {
                _sinceFrame = 0;
                ProcessFrame(RingLen - N, gFloor, emit: true);
            }

            // Keyed on the dry input too, so an onset the output still holds back opens the gate
            // in time.
            Gate(ref outL, ref outR, moodFloor, MathF.Max(MathF.Abs(inL), MathF.Abs(inR)));

            // 256 samples from 0 to 1, about 5.3 ms at 48 kHz.
            _mix = active ? Math.Min(1f, _mix + 1f / FadeSamples)
                          : Math.Max(0f, _mix - 1f / FadeSamples);
            if (_mix >= 1f)
            {
                buffer[i] = outL;
                buffer[i + 1] = outR;
            }
            else
            {
                buffer[i] = inL + (outL - inL) * _mix;
                buffer[i + 1] = inR + (outR - inR) * _mix;
            }
            if (!active && _mix <= 0f) _wetRunning = false;
        }

        return n;
    }

    private void PushRing(float l, float r)
    {
        _ringL[_ringPos] = l;
        _ringR[_ringPos] = r;
        if (++_ringPos == RingLen) _ringPos = 0;
    }

    private void StartWet(float floorGain)
    {
        _wetRunning = true;
        _noiseInit = false;
        Array.Fill(_subMin, float.MaxValue);
        Array.Fill(_subAll, float.MaxValue);
        Array.Fill(_curMin, float.MaxValue);
        _subIdx = 0; _subCount = 0;
        Array.Clear(_olaL); Array.Clear(_olaR);
        Array.Clear(_blockL); Array.Clear(_blockR);
        Array.Clear(_gainPrev);
        Array.Clear(_pg);
        _detEnv = 0f; _gateGain = 1f; _gateTarget = 1f; _gateCount = 0;

        // Two lead-in frames from the ring, oldest first; only the newer one emits.
        int first = RingLen - _sinceFrame - N;
        for (int back = 2; back >= 1; back--)
        {
            int s = first - (back - 1) * Hop;
            // Only the newer frame emits. The older one just seeds the overlap-add tail and the
            // trackers.
            if (s >= 0) ProcessFrame(s, floorGain, emit: back == 1);
        }
    }

    private void ProcessFrame(int start, float floorGain, bool emit)
    {
        int s0 = _ringPos;
        for (int i = 0; i < N; i++)
        {
            int r = s0 + start + i;
            if (r >= RingLen) r -= RingLen;
            float w = _win[i];
            int rv = _rev[i];
            _re[rv] = _ringL[r] * w;
            _im[rv] = _ringR[r] * w;
        }
        Fft();

        float cs = _smoothCoef;
        for (int k = 0; k <= Half; k++)
        {
            // split the shared transform into the left and right spectra
            int km = (N - k) & (N - 1);
            float xr = _re[k], xi = _im[k], xrm = _re[km], xim = _im[km];
            float lr = 0.5f * (xr + xrm), li = 0.5f * (xi - xim);
            float ls = 0.5f * (xi + xim), lj = -0.5f * (xr - xrm);
            // Adding 1e-20 keeps the power above zero, so _pg can never be zero when it is later
            // used as a divisor.
            float p = lr * lr + li * li + ls * ls + lj * lj + 1e-20f;

            // The first frame takes p directly, so the recursive average does not start from zero.
            float sp = _noiseInit ? cs * _smoothP[k] + (1f - cs) * p : p;

            if (sp < _curMin[k]) _curMin[k] = sp;
            float cm = _curMin[k], a = _subAll[k];
            // The noise estimate is the lowest smoothed power across the stored sub-windows and
            // the current one.
            _noise[k] = a < cm ? a : cm;
            if (_noise[k] < 1e-14f) _noise[k] = 1e-14f;
            _smoothP[k] = sp;

            // asymmetric power tracker: fast rise, slow fall
            float pgv = p > _pg[k] ? _pgRise * _pg[k] + (1 - _pgRise) * p
                                   : _pgFall * _pg[k] + (1 - _pgFall) * p;
            _pg[k] = pgv;
        }
        _noiseInit = true;

        // Every 94 hops, the current minimum replaces the oldest row. A bin's old minimum can then
        // age out after six sub-windows.
        if (++_subCount >= SubHops)
        {
            _subCount = 0;
            Array.Copy(_curMin, 0, _subMin, _subIdx * (Half + 1), Half + 1);
            _subIdx = (_subIdx + 1) % SubWindows;
            for (int k = 0; k <= Half; k++)
            {
                float m = float.MaxValue;
                for (int t = 0; t < SubWindows; t++)
                {
                    float v = _subMin[t * (Half + 1) + k];
                    if (v < m) m = v;
                }
                _subAll[k] = m;
            }
            Array.Fill(_curMin, float.MaxValue);
        }

        // E = sum over bins of w_k * noise, w = 1 (DC/Nyq) | 2 (interior)

        double E = 0;
        for (int k = 0; k <= Half; k++)
            E += _noise[k] * (k == 0 || k == Half ? 1 : 2);

        // cap the total noise estimate at the ceiling
        float ceiling = _ceilingMs * (N * N);
        if (E > ceiling)
        {
            float k = (float)(ceiling / E);
            for (int j = 0; j <= Half; j++) _noise[j] *= k;
        }

        // Wiener-style gain, smoothed across bins with a 1/4, 1/2, 1/4 kernel.

        for (int k = 0; k <= Half; k++)
        {
            // A gain of sqrt(1 - bias·noise/power) goes to zero where the noise, times the bias,
            // reaches the tracked power.
            float x = 1f - _noise[k] * _bias / _pg[k];
            _gainRaw[k] = x > 0f ? MathF.Sqrt(x) : 0f;
        }
        for (int k = 0; k <= Half; k++)
        {
            float l = _gainRaw[k > 0 ? k - 1 : 0], c = _gainRaw[k], r = _gainRaw[k < Half ? k + 1 : Half];
            float gn = 0.25f * l + 0.5f * c + 0.25f * r;
            if (gn < floorGain) gn = floorGain;
            // A gain may drop no faster than the 10 ms release, which limits musical-noise
            // flicker.
            float prev = _gainPrev[k] * _gainRelease;
            if (gn < prev) gn = prev;     // 10 ms release
            if (gn < floorGain) gn = floorGain; // hard floor over the release tail
            _gainPrev[k] = gn;
            int km = (N - k) & (N - 1);
            _re[k] *= gn; _im[k] *= gn;
            // Scaling both bin k and its mirror N-k keeps the spectrum conjugate-symmetric, so the
            // left and right channels stay real after the inverse transform.
            if (km != k) { _re[km] *= gn; _im[km] *= gn; }
        }

        // inverse transform via swapped real/imaginary parts and the forward FFT

        for (int k = 0; k < N; k++) (_re[k], _im[k]) = (_im[k], _re[k]);
        // Fft expects its input in bit-reversed order, so the data is permuted again. Swapping
        // only where r > k keeps each pair from being swapped twice.
        for (int k = 0; k < N; k++)
        {
            int r = _rev[k];
            if (r > k)
            {
                (_re[k], _re[r]) = (_re[r], _re[k]);
                (_im[k], _im[r]) = (_im[r], _im[k]);
            }
        }
        Fft();

        float escl = _olaNorm / N;
        for (int j = 0; j < N; j++)
        {
            // After the swap trick, _im holds the real part, which is left, and _re holds the
            // imaginary part, which is right.
            float yr = _im[j] * escl * _win[j];
            float yi = _re[j] * escl * _win[j];
            _olaL[j] += yr;
            _olaR[j] += yi;
        }

        if (emit)
        {
            Array.Copy(_olaL, 0, _blockL, 0, Hop);
            Array.Copy(_olaR, 0, _blockR, 0, Hop);
        }
        // The overlap-add buffer shifts by one hop, and its upper half is cleared for the next
        // frame's tail.
        Array.Copy(_olaL, Hop, _olaL, 0, Half);
        Array.Copy(_olaR, Hop, _olaR, 0, Half);
        Array.Clear(_olaL, Half, Half);
        Array.Clear(_olaR, Half, Half);
    }

    /// <summary>In-place forward radix-2 transform of (_re, _im); the input
    /// must already be in bit-reversed order. No normalisation.</summary>
    private void Fft()
    {
        var re = _re;
        var im = _im;
        for (int size = 2; size <= N; size <<= 1)
        {
            int half = size >> 1;
            int stride = N / size;
            for (int i = 0; i < N; i += size)
            {
                for (int j = 0; j < half; j++)
                {
                    float wr = _cos[j * stride];
                    float wi = _sin[j * stride]; // forward twiddle
                    int i1 = i + j, i2 = i1 + half;
                    float tr = re[i2] * wr - im[i2] * wi;
                    float ti = re[i2] * wi + im[i2] * wr;
                    re[i2] = re[i1] - tr; im[i2] = im[i1] - ti;
                    re[i1] += tr; im[i1] += ti;
                }
            }
        }
    }

    /// <summary>Level gate on the processed output, keyed by the output peak and
    /// half of the dry input peak. The target is recomputed every GateBlock
    /// samples; attack 3 ms, release 200 ms.</summary>
    private void Gate(ref float l, ref float r, float rangeDb, float dryPk)
    {
        float inPk = MathF.Max(MathF.Max(MathF.Abs(l), MathF.Abs(r)),
                               DryLookaheadWeight * dryPk);
        _detEnv = inPk > _detEnv ? inPk : _detEnv * _detDecay;
        if (_detEnv < 1e-10f) _detEnv = 0f;

        // The level is re-evaluated only every GateBlock samples, to save the log and pow. Above
        // _gateOpen, the gate opens at once.
        if (_gateCount == 0 && _detEnv > _gateOpen) _gateTarget = 1f;
        else if (_gateCount == 0)
        {
            float thr = _gateThrDb; // already carries any aggression rise
            float lvl = 20f * MathF.Log10(_detEnv + 1e-10f);
            float x = lvl - (thr + 3f);
            // Within the 6 dB knee below threshold + 3, the gain curves as -x²/12, reaching -3 dB
            // at x = -6. Below the knee it follows lvl - thr, so the drop is 1:1 with the level,
            // and it is then limited by rangeDb.
            float gain = x >= 0f ? 0f : x > -6f ? -1f * x * x / ExtraGateDb : 1f * (lvl - thr);
            if (gain < rangeDb) gain = rangeDb;
            _gateTarget = MathF.Pow(10.0f, gain / 20.0f);
        }
        if (++_gateCount == GateBlock) _gateCount = 0;

        // fully open: bypass
        if (_gateTarget == 1f && _gateGain > 0.99999f) { _gateGain = 1f; return; }
        _gateGain += (_gateTarget - _gateGain) * (_gateTarget > _gateGain ? _gateAtk : _gateRel);
        l = l * _gateGain;
        r = r * _gateGain;
    }
}
