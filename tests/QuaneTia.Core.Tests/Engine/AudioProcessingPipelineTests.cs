/*
 * Runs the pipeline's processing chain end to end over in-memory buffers. Each test configures an
 * AudioProcessingPipeline, builds its chain on a BufferSource and reads all of the output. It then
 * compares dB levels with and without one setting, or checks the values and events the pipeline
 * exposes. Run and StereoTone are internal so the other engine test classes can reuse them. OutDb
 * measures channel 0 only, from a quarter of the input onward.
 */
using QuaneTia.Core.Dsp;
using QuaneTia.Core.Presets;

namespace QuaneTia.Core.Tests.Engine;

public class AudioProcessingPipelineTests
{
    private const int Second = 48000;

    /// <summary>Builds the pipeline's chain on the input and reads it to the end.</summary>
    internal static float[] Run(AudioProcessingPipeline pipeline, float[] input, int channels = 2)
        => TestAudio.ReadAll(pipeline.BuildChain(new BufferSource(input, channels)), input.Length, 120 * channels);

    /// <summary>The same tone on both channels of a stereo buffer.</summary>
    internal static float[] StereoTone(float hz, float amplitude, int frames = Second / 2)
    {
        var data = TestAudio.Tone(hz, amplitude, frames);
        // Copies each left sample at an even index onto the right sample at the following odd
        // index, treating the array as interleaved stereo of frames * 2 samples.
        for (int f = 0; f < frames; f++) data[f * 2 + 1] = data[f * 2];
        return data;
    }

    private static double OutDb(Action<AudioProcessingPipeline> setup, float[] input, int channels = 2)
    {
        var pipeline = new AudioProcessingPipeline();
        setup(pipeline);
        // The start frame is input.Length / channels / 4: a stereo buffer of 48000 samples is
        // 24000 frames, so measuring starts at frame 6000.
        return TestAudio.Db(TestAudio.Rms(Run(pipeline, input, channels), channels, 0, input.Length / channels / 4));
    }

    [Fact]
    public void FootstepBurstsComeOutLouderWithTheTransientBoost()
    {
        // 30 ms bursts of a 200 Hz thump every 250 ms, at a footstep's level.
        var input = new float[Second];
        // 48000 samples are 24000 stereo frames. `f % 12000 < 1440` keeps the first 30 ms of every
        // 250 ms, which gives two bursts, at frames 0 and 12000.
        for (int f = 0; f < Second / 2; f++)
            input[f * 2] = input[f * 2 + 1] = f % 12000 < 1440 ? 0.05f * MathF.Sin(2f * MathF.PI * 200f * f / Second) : 0f;

        // An empty setup leaves the pipeline at its defaults, so this run is the baseline without
        // the boost.
        double plain = OutDb(_ => { }, input);
        double boosted = OutDb(p => { p.TransientBoostEnabled = true; p.TransientBoostAmountDb = 12f; }, input);

        // The measured span starts at frame 6000 and holds the second burst, which must come out
        // more than 2 dB louder.
        Assert.True(boosted > plain + 2, $"{plain:0.0} dB -> {boosted:0.0} dB");
    }

    [Fact]
    public void BandGainLiftsAToneAtItsBandAndNotOneFarAway()
    {
        // The difference between two runs on the same tone, one with the 1 kHz band set to +12 dB,
        // is the gain that band applies at hz.
        double Gain(float hz) => OutDb(p => p.SetBandGainDb(1000f, 12), StereoTone(hz, 0.05f)) - OutDb(_ => { }, StereoTone(hz, 0.05f));

        // At the band's own frequency 10.5 to 12.5 dB must come through, while at 100 Hz the level
        // must stay within half a dB.
        Assert.InRange(Gain(1000f), 10.5, 12.5);
        Assert.InRange(Gain(100f), -0.5, 0.5);
    }

    [Fact]
    public void HeadphoneCorrectionChangesTheBandsItsCurveCorrects()
    {
        // Both corrections are compared on a 4 kHz tone against the flat run.
        var tone = StereoTone(4000f, 0.05f);
        double flat = OutDb(_ => { }, tone);

        // The legacy curve lifts 4 kHz by 5.4 dB; the generic name is no correction at all.
        Assert.InRange(OutDb(p => p.SetHeadphoneCorrection("HyperX Cloud II"), tone) - flat, 4.5, 6);
        // The generic name must leave the level within 0.1 dB of the flat run.
        Assert.InRange(OutDb(p => p.SetHeadphoneCorrection(HeadphoneCorrectionCatalog.GenericName), tone) - flat, -0.1, 0.1);
    }

    [Fact]
    public void OutputBoostRaisesTheLevelWhileTheLimiterHoldsThePeaks()
    {
        // 200 percent is a gain of 2, or 20·log10(2) ≈ 6.02 dB, so the rise must land in 5.5 to
        // 6.5. The doubled 0.2 tone peaks at 0.4.
        Assert.InRange(OutDb(p => p.OutputBoostPercent = 200f, StereoTone(1000f, 0.2f)) - OutDb(_ => { }, StereoTone(1000f, 0.2f)), 5.5, 6.5);

        var loud = Run(new AudioProcessingPipeline { OutputBoostPercent = 200f }, StereoTone(1000f, 0.8f));
        // A 0.8 tone doubled would reach 1.6. Every output sample must stay at or below
        // 10^(-0.3/20) ≈ 0.966, a -0.3 dB ceiling, with 1e-4 of slack.
        Assert.True(loud.Max(MathF.Abs) <= MathF.Pow(10f, -0.3f / 20f) + 1e-4f);
    }

    [Fact]
    public void NoiseGateLowersAHissUnderItsThreshold()
    {
        // Seeded hiss of 24000 stereo frames, so the open and gated runs process the same samples.
        var random = new Random(3);
        var hiss = new float[Second];
        for (int i = 0; i < hiss.Length; i++) hiss[i] = (float)(random.NextDouble() * 2 - 1) * 0.005f;

        double open = OutDb(_ => { }, hiss);
        double gated = OutDb(p => { p.NoiseGateEnabled = true; p.NoiseGateThresholdDb = -30f; }, hiss);

        // The gate must lower the hiss by more than 10 dB.
        Assert.True(gated < open - 10, $"{open:0.0} dB -> {gated:0.0} dB");
    }

    [Fact]
    public void SettingsMadeBeforeTheChainAreInForceAndKeptAcrossRebuilds()
    {
        // OutputBoostPercent is set before any chain exists, so the first chain must already apply
        // it.
        var pipeline = new AudioProcessingPipeline { OutputBoostPercent = 50f };
        var source = new BufferSource(StereoTone(1000f, 0.2f), 2);
        var chain = pipeline.BuildChain(source);

        // 9600 samples are 4800 stereo frames, or 100 ms.
        var block = new float[9600];
        chain.Read(block, 0, block.Length);
        // 50 percent of a 0.2 tone gives a peak near 0.1.
        Assert.InRange(block.Max(), 0.099f, 0.101f);

        // A change while running reaches the live stage; a new chain keeps it.
        pipeline.OutputBoostPercent = 25f;
        // The same chain, read on after the change, must now peak near 0.05.
        chain.Read(block, 0, block.Length);
        Assert.InRange(block.Max(), 0.049f, 0.051f);
        // A chain built afresh must still apply the 25 percent set on the pipeline.
        pipeline.BuildChain(source).Read(block, 0, block.Length);
        Assert.InRange(block.Max(), 0.049f, 0.051f);
    }

    [Fact]
    public void LevelsChangedGivesEachChannelsLevelInAFreshArray()
    {
        var input = TestAudio.Tone(1000f, 0.5f, Second / 2);
        // Left has amplitude 0.5 and right a fifth of that, 0.1.
        for (int f = 0; f < Second / 2; f++) input[f * 2 + 1] = input[f * 2] * 0.2f;
        var pipeline = new AudioProcessingPipeline();
        var events = new List<float[]>();
        pipeline.LevelsChanged += (_, levels) => events.Add(levels);

        Run(pipeline, input);

        // Half a second of input must yield nine or ten level events.
        Assert.InRange(events.Count, 9, 10);
        // The last two events must be different array instances, so a handler that keeps one is
        // not changed by later reports.
        Assert.NotSame(events[^1], events[^2]);
        // The expected 0.5 and 0.1 are the tone's peak amplitudes, not its RMS, which would be
        // about 0.35 for 0.5.
        Assert.InRange(events[^1][0], 0.49f, 0.51f);
        Assert.InRange(events[^1][1], 0.09f, 0.11f);
    }

    [Fact]
    public void SpectrumChangedPeaksAtTheTonesBin()
    {
        var pipeline = new AudioProcessingPipeline();
        float[]? last = null;
        // Only the latest spectrum is kept.
        pipeline.SpectrumChanged += (_, db) => last = db;

        Run(pipeline, StereoTone(3000f, 0.5f));

        // 1024 bins of 23.4375 Hz: 3 kHz is bin 128; half scale reads -6 dB.
        Assert.Equal(1024, last!.Length);
        // 23.4375 Hz is 48000 / 2048, so 3000 / 23.4375 = 128 exactly.
        int top = Array.IndexOf(last, last.Max());
        Assert.Equal(128, top);
        Assert.InRange(last[top], -7f, -5f);
    }

    [Fact]
    public void RawPeaksOfAnEightChannelInputArePerChannelAndResetOnRead()
    {
        var input = new float[Second / 10 * 8];
        // 4800 frames of 8 channels. Channel c carries (c + 1) · 0.1, with the sign flipped every
        // other frame, so each channel's peak magnitude is (c + 1) · 0.1.
        for (int i = 0; i < input.Length; i++) input[i] = (i % 8 + 1) * 0.1f * ((i / 8) % 2 == 0 ? 1 : -1);
        var pipeline = new AudioProcessingPipeline();

        Run(pipeline, input, 8);
        var peaks = pipeline.ReadRawChannelPeaksDb();

        Assert.Equal(8, peaks.Length);
        // The expected peaks are 20·log10((c + 1) · 0.1), from -20 dB on channel 0 to about -1.94
        // dB on channel 7.
        for (int c = 0; c < 8; c++) Assert.Equal(20 * Math.Log10((c + 1) * 0.1), peaks[c], 0.01);
        // A second read straight after the first reports -100 dB on every channel, because the
        // first read cleared the peaks.
        Assert.All(pipeline.ReadRawChannelPeaksDb(), db => Assert.Equal(-100f, db));
    }

    [Fact]
    public void TheShapeJudgeEngineLevelsALoudPassage()
    {
        // A 0.5-amplitude 1 kHz tone, loud enough for the leveler to act.
        var loud = StereoTone(1000f, 0.5f);
        var off = new AudioProcessingPipeline();
        var on = new AudioProcessingPipeline { UseShapeJudge = true };

        Run(off, loud);
        Run(on, loud);

        // Without the shape judge the leveler reports no reduction at all; with it there must be
        // more than 10 dB.
        Assert.Equal(0f, off.AtkLevelerReductionDb);
        Assert.True(on.AtkLevelerReductionDb < -10f, $"{on.AtkLevelerReductionDb:0.0} dB");
    }

    [Fact]
    public void AProfileSetsTheWholeEqAndTakesItsPercentagesAsFractions()
    {
        var pipeline = new AudioProcessingPipeline();
        // A +12 dB band is set beforehand so the profile has something to overwrite.
        pipeline.SetBandGainDb(1000f, 12);
        pipeline.ApplyProfile(new AudioProfile { FcSelfDuckPercent = 85f, OutputBoostPercent = 50f });

        // 85 percent must arrive as 0.85, to three decimal places.
        Assert.Equal(0.85f, pipeline.FcSelfDuckAmount, 3);
        // The profile's EQ is flat, so the band set before is back at 0 dB; the output is at half.
        Assert.InRange(Run(pipeline, StereoTone(1000f, 0.2f)).Max(), 0.099f, 0.101f);
    }
}
