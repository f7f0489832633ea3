using NAudio.Wave;
using QuaneTia.Core.Dsp;

namespace QuaneTia.Core.Tests.Dsp;

/// <summary>The stages that split the sound into bands of their own: their band edges and their channels.</summary>
public class BandStagesTests
{
    private const int Second = 48000;

    /// <summary>Each stage with its thump band's upper edge set in the initializer, after the constructor.</summary>
    public static TheoryData<Func<ISampleProvider, float, ISampleProvider>> StagesWithAThumpBand => new()
    {
        (source, edgeHz) => new FootstepBoostTap(source) { Enabled = true, ThumpHighCutoffHz = edgeHz },
        (source, edgeHz) => new MultibandTransientShaper(source) { Enabled = true, ThumpHighCutoffHz = edgeHz },
        (source, edgeHz) => new SimpleCompressor(source) { ThumpHighCutoffHz = edgeHz },
        (source, edgeHz) => new ResidualTamer(source) { Enabled = true, ThumpHighCutoffHz = edgeHz },
        (source, edgeHz) => new UiSfxTamer(source) { Enabled = true, ThumpHighCutoffHz = edgeHz },
    };

    [Theory]
    [MemberData(nameof(StagesWithAThumpBand))]
    public void ABandEdgeSetAfterConstructionMovesTheBand(Func<ISampleProvider, float, ISampleProvider> stage)
    {
        // Bursts of a loud 300 Hz tone with a 5 kHz one, 50 ms every 250 ms: 300 Hz lies in the
        // default 80-450 Hz thump band and outside an 80-150 Hz one, so the output changes.
        var input = new float[Second * 2];
        for (int f = 0; f < Second; f++)
            input[f * 2] = input[f * 2 + 1] = f % (Second / 4) < Second / 20
                ? 0.6f * MathF.Sin(2f * MathF.PI * 300f * f / Second) + 0.2f * MathF.Sin(2f * MathF.PI * 5000f * f / Second)
                : 0f;
        float[] Run(float edgeHz) => TestAudio.ReadAll(stage(new BufferSource(input, 2), edgeHz), input.Length);

        var atDefault = Run(450f);
        var moved = Run(150f);
        var difference = atDefault.Select((sample, i) => sample - moved[i]).ToArray();
        double share = TestAudio.Rms(difference, 2, 0) / TestAudio.Rms(atDefault, 2, 0);
        Assert.True(share > 0.05, $"the outputs differ by {share:P1}");
    }

    [Fact]
    public void TheOwnTailIsLoweredOnEveryChannelFrontLeftIncluded()
    {
        // 8 channels of steady quiet noise for 1 s (the floor is learnt), then 0.5 s of loud noise
        // while the player's own sound arms the suppressor.
        var tail = new OwnTailSuppressor(8, Second) { CutDb = 18f };
        var random = new Random(3);
        var frame = new float[8];
        var before = new double[8];
        var after = new double[8];
        for (int f = 0; f < Second * 3 / 2; f++)
        {
            bool own = f >= Second;
            for (int c = 0; c < 8; c++) frame[c] = (float)(random.NextDouble() * 2 - 1) * (own ? 0.3f : 0.01f);
            if (f >= Second + Second / 10)
                for (int c = 0; c < 8; c++) before[c] += frame[c] * frame[c];
            tail.Process(frame, 0, own ? 1f : 0f, own ? 0f : -100f);
            if (f >= Second + Second / 10)
                for (int c = 0; c < 8; c++) after[c] += frame[c] * frame[c];
        }

        for (int c = 0; c < 8; c++)
            Assert.True(after[c] < before[c] * 0.1, $"channel {c}: {TestAudio.Db(Math.Sqrt(after[c] / before[c])):0.0} dB");
    }
}
