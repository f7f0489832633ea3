using NAudio.Wave;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// The graphic EQ over the multichannel stream: the fifteen <see cref="GraphicEqBands.Defaults"/>
/// bands as peaking biquads, each at the user's gain plus the headphone correction, clamped to the
/// band's limits. The stream itself only gets the cuts; what the boosts add is written to
/// <see cref="BoostBus"/>, which <see cref="RestLeveler"/> adds back after its compression, so a
/// boosted band is not compressed away. With <see cref="KeepInputTap"/>, the input before the EQ is
/// kept in <see cref="InputTap"/> for the leveler's detector.
/// </summary>
public sealed class GraphicEqChain : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly IReadOnlyList<GraphicEqBand> _bands = GraphicEqBands.Defaults;
    private readonly double[] _userGainDb;
    private readonly double[] _correctionDb;
    private readonly BiquadBank[] _cut;
    private readonly BiquadBank[] _full;
    private volatile bool _dirty = true;
    private bool _anyCut;
    private bool _anyBoost;

    public GraphicEqChain(ISampleProvider source)
    {
        _source = source;
        _channels = Math.Max(1, source.WaveFormat.Channels);
        _userGainDb = _bands.Select(b => b.DefaultGainDb).ToArray();
        _correctionDb = new double[_bands.Count];
        _cut = _bands.Select(_ => new BiquadBank(_channels)).ToArray();
        _full = _bands.Select(_ => new BiquadBank(_channels)).ToArray();
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>When true, each read copies its input to <see cref="InputTap"/> before the EQ.</summary>
    public bool KeepInputTap { get; set; }

    /// <summary>The pre-EQ input of the last read, interleaved from index 0.</summary>
    public float[] InputTap { get; private set; } = Array.Empty<float>();

    /// <summary>Samples of the last read held in <see cref="InputTap"/>; 0 when the tap is off.</summary>
    public int InputTapCount { get; private set; }

    /// <summary>What the boosted bands add to the last read, interleaved from index 0.</summary>
    public float[] BoostBus { get; private set; } = Array.Empty<float>();

    /// <summary>Samples of the last read held in <see cref="BoostBus"/>; 0 when no band boosts.</summary>
    public int BoostBusCount { get; private set; }

    /// <summary>Sets the user's gain of the band centred at <paramref name="centerHz"/>; other centres are ignored.</summary>
    public void SetBandGainDb(float centerHz, double gainDb)
    {
        for (int i = 0; i < _bands.Count; i++)
        {
            if (_bands[i].CenterFrequencyHz == centerHz)
            {
                _userGainDb[i] = gainDb;
                _dirty = true;
            }
        }
    }

    /// <summary>Applies a headphone model's correction curve; the generic name or null removes it.</summary>
    public void SetHeadphoneCorrection(string? headphoneName)
    {
        for (int i = 0; i < _bands.Count; i++)
            _correctionDb[i] = HeadphoneCorrectionCatalog.GetGainDb(headphoneName, _bands[i].CenterFrequencyHz);
        _dirty = true;
    }

    /// <summary>A band's gain as applied: user gain plus correction, clamped to its limits.</summary>
    private double EffectiveGainDb(int band)
        => Math.Clamp(_userGainDb[band] + _correctionDb[band], _bands[band].MinGainDb, _bands[band].MaxGainDb);

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        InputTapCount = 0;
        BoostBusCount = 0;
        if (read <= 0) return read;
        if (KeepInputTap)
        {
            if (InputTap.Length < read) InputTap = new float[read];
            Array.Copy(buffer, offset, InputTap, 0, read);
            InputTapCount = read;
        }
        if (_dirty) Retune();
        int frames = read / _channels;
        if (_anyBoost)
        {
            // The full curve runs on a copy; its difference from the cut-only stream is the boost share.
            if (BoostBus.Length < read) BoostBus = new float[read];
            Array.Copy(buffer, offset, BoostBus, 0, read);
            foreach (var bank in _full) bank.Process(BoostBus, 0, frames);
        }
        if (_anyCut)
            foreach (var bank in _cut) bank.Process(buffer, offset, frames);
        if (_anyBoost)
        {
            for (int i = 0; i < read; i++) BoostBus[i] -= buffer[offset + i];
            BoostBusCount = read;
        }
        return read;
    }

    private void Retune()
    {
        _dirty = false;
        float rate = _source.WaveFormat.SampleRate;
        bool anyCut = false, anyBoost = false;
        for (int i = 0; i < _bands.Count; i++)
        {
            double gain = EffectiveGainDb(i);
            anyCut |= gain < 0;
            anyBoost |= gain > 0;
            _cut[i].SetPeakingEqAll(rate, _bands[i].CenterFrequencyHz, _bands[i].Q, (float)Math.Min(gain, 0));
            _full[i].SetPeakingEqAll(rate, _bands[i].CenterFrequencyHz, _bands[i].Q, (float)gain);
        }
        _anyCut = anyCut;
        _anyBoost = anyBoost;
    }
}
