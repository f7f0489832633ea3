namespace QuaneTia.Core.Dsp;

/// <summary>One graphic EQ band: its centre, its width (Q), its gain limits and its starting gain.</summary>
public sealed record GraphicEqBand(float CenterFrequencyHz, float Q, double MinGainDb, double MaxGainDb, double DefaultGainDb);
