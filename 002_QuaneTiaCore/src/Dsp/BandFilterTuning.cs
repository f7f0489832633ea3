using NAudio.Dsp;

namespace QuaneTia.Core.Dsp;

/// <summary>
/// Retunes the two-section thump and presence band filters of every channel in place, so that a
/// band edge set after a stage was built takes effect; each filter keeps its history, so the
/// sound does not click.
/// </summary>
internal static class BandFilterTuning
{
    /// <summary>
    /// Retunes the filters when <paramref name="edges"/> (thump low, thump high, presence low,
    /// presence high) differ from <paramref name="tuned"/>, the edges they were last tuned to.
    /// </summary>
    public static void Retune(ref (float, float, float, float) tuned, (float, float, float, float) edges, int sampleRate,
        BiQuadFilter[][] thumpHighPass, BiQuadFilter[][] thumpLowPass, BiQuadFilter[][] presenceHighPass, BiQuadFilter[][] presenceLowPass)
    {
        if (edges == tuned) return;
        var (thumpLow, thumpHigh, presenceLow, presenceHigh) = edges;
        for (int ch = 0; ch < thumpHighPass.Length; ch++)
        {
            foreach (var stage in thumpHighPass[ch]) stage.SetHighPassFilter(sampleRate, thumpLow, 0.7071f);
            foreach (var stage in thumpLowPass[ch]) stage.SetLowPassFilter(sampleRate, thumpHigh, 0.7071f);
            foreach (var stage in presenceHighPass[ch]) stage.SetHighPassFilter(sampleRate, presenceLow, 0.7071f);
            foreach (var stage in presenceLowPass[ch]) stage.SetLowPassFilter(sampleRate, presenceHigh, 0.7071f);
        }
        tuned = edges;
    }
}
