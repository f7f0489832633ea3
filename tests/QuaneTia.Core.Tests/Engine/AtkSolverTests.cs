/*
 * Checks the ATK stage of the pipeline with the shape judge switched on. Each test builds a chain
 * over an in-memory buffer and fixes the shape analyzer's footstep and gun scores. It then reads
 * the whole output and compares RMS levels in dB, or the gain values the pipeline reports once the
 * input has been processed. Levels are measured from a start frame, so the first part of the
 * output does not count toward the figure.
 */
namespace QuaneTia.Core.Tests.Engine;

public class AtkSolverTests
{
    /// <summary>
    /// Frames per second at the 48 kHz rate these tests assume; Second / 4 is 12000 frames, or 250
    /// ms.
    /// </summary>
    private const int Second = 48000;

    /// <summary>
    /// Builds the chain with the ATK engine on, locks the shape analyzer's scores (sure, not
    /// uncertain), runs the input through and returns the output.
    /// </summary>
    private static float[] Run(AudioProcessingPipeline pipeline, float[] input, int channels, float footstep = 0f, float gun = 0f)
    {
        // This must be set before BuildChain, because the next step reaches the analyzer through
        // ChainShapeAnalyzer and the null-forgiving operator assumes the chain has created one.
        pipeline.UseShapeJudge = true;
        var chain = pipeline.BuildChain(new BufferSource(input, channels));
        pipeline.ChainShapeAnalyzer!.LockScoresForTests(footstep, gun, 0f, uncertain: false);
        // Reads in blocks of 960 frames (20 ms at 48 kHz) across all channels until input.Length
        // samples have come out.
        return TestAudio.ReadAll(chain, input.Length, 960 * channels);
    }

    private static double Db(float[] output, int channels, int channel, int fromFrame)
        => TestAudio.Db(TestAudio.Rms(output, channels, channel, fromFrame));

    /// <summary>
    /// Returns 24000 values: 12000 frames when read as stereo, or 24000 frames per channel when
    /// spread over 8 channels as in the rejection test.
    /// </summary>
    private static float[] Noise(int seed, float amplitude)
    {
        // A fixed seed gives the same samples on every run, so a level compared between two runs
        // differs only by the setting under test.
        var random = new Random(seed);
        var noise = new float[Second / 2];
        // NextDouble lies in [0, 1), so `* 2 - 1` maps it to [-1, 1) before scaling by amplitude.
        for (int i = 0; i < noise.Length; i++) noise[i] = (float)(random.NextDouble() * 2 - 1) * amplitude;
        return noise;
    }

    [Fact]
    public void FootstepBurstsComeOutLouderAsTheFootstepBoostRisesAndTheEnvelopesReportIt()
    {
        // 8 channels, 30 ms bursts of a 200 Hz thump every 250 ms on FL and BL; the input ends in a burst.
        const int channels = 8;
        // 36000 frames make three 250 ms periods, and 960 more frames start a fourth period's
        // 1440-frame burst, so the input ends inside a burst.
        int frames = 3 * Second / 4 + Second / 50;
        var input = new float[frames * channels];
        // The condition `f % 12000 < 1440` keeps the first 30 ms of each 250 ms period. Channel 0
        // (FL) and channel 4 (BL) get the same 0.05-amplitude 200 Hz sine, and every other channel
        // stays at zero.
        for (int f = 0; f < frames; f++)
            input[f * channels] = input[f * channels + 4] =
                f % (Second / 4) < Second * 3 / 100 ? 0.05f * MathF.Sin(2f * MathF.PI * 200f * f / Second) : 0f;

        (double Db, float Front, float Surround) Boosted(float boostDb)
        {
            // A new pipeline per setting, so envelope values from one boost cannot carry over into
            // the other run.
            var pipeline = new AudioProcessingPipeline { AtkFootstepBoostDb = boostDb };
            var output = Run(pipeline, input, channels, footstep: 1f);
            // The level is measured on FL from frame 12000, so the first burst is skipped. The two
            // envelopes are read after the last block, which ends inside a burst.
            return (Db(output, channels, 0, Second / 4), pipeline.AtkLastBoostEnv, pipeline.AtkLastSurrBoostEnv);
        }
        var low = Boosted(-20f);
        var high = Boosted(6f);

        Assert.True(high.Db > low.Db + 5, $"{low.Db:0.0} dB -> {high.Db:0.0} dB");
        // The +6 dB and -20 dB boosts are 26 dB apart, which is 10^(26/20) ≈ 19.95 in linear
        // amplitude, so the ratio must fall between 15 and 25.
        Assert.InRange(high.Front / low.Front, 15f, 25f);
        Assert.InRange(high.Surround / low.Surround, 15f, 25f);
        // Besides the ratio, the boosted front envelope itself must exceed 0.05.
        Assert.True(high.Front > 0.05f, $"{high.Front:0.000}");
    }

    [Fact]
    public void ALockedHighGunScoreDucksTheRestByTheGunDuckDepth()
    {
        var tone = AudioProcessingPipelineTests.StereoTone(1000f, 0.02f);
        // Both pipelines get the same duck depth, and only the second run is given a gun score, so
        // the level difference comes from the duck alone.
        var plain = new AudioProcessingPipeline { AtkGunDuckDb = -12f };
        var ducking = new AudioProcessingPipeline { AtkGunDuckDb = -12f };

        double before = Db(Run(plain, tone, 2), 2, 0, Second / 8);
        double after = Db(Run(ducking, tone, 2, gun: 1f), 2, 0, Second / 8);

        // A -12 dB duck must show up as a drop between 11.5 and 12.5 dB on the left channel.
        Assert.InRange(after - before, -12.5, -11.5);
        // -12 dB in linear terms is 10^(-12/20) ≈ 0.251, which lies inside 0.24 to 0.26.
        Assert.InRange(ducking.AtkLastDuckGain, 0.24f, 0.26f);
        // With no gun score the duck gain stays at unity.
        Assert.Equal(1f, plain.AtkLastDuckGain);
    }

    [Fact]
    public void TheExpanderLowersASteadyNoiseUnderItsThreshold()
    {
        var hiss = Noise(5, 0.005f);
        double Out(float thresholdDb)
            => Db(Run(new AudioProcessingPipeline { AtkExpThreshDb = thresholdDb, AtkExpRatio = 3f }, hiss, 2), 2, 0, Second / 8);

        // Only the threshold changes between the runs: at -90 dB the hiss lies above it, at -30 dB
        // below it.
        double above = Out(-90f);
        double under = Out(-30f);

        Assert.True(under < above - 15, $"{above:0.0} dB -> {under:0.0} dB");
    }

    [Theory]
    [InlineData(true, -16.0, -12.0)]
    [InlineData(false, -1.0, 1.0)]
    public void CorrelatedRejectionLowersIdenticalRearNoiseOnly(bool identical, double lowDb, double highDb)
    {
        // Noise on BL and BR (channels 4 and 5 of 7.1): the same on both, or two unrelated noises.
        const int channels = 8;
        var left = Noise(1, 0.02f);
        // When identical, right is the same array as left, so BL and BR carry sample-for-sample
        // equal noise; seed 2 gives an unrelated second noise at the same level.
        var right = identical ? left : Noise(2, 0.02f);
        var input = new float[left.Length * channels];
        // Only channels 4 and 5 carry noise; the other six stay silent.
        for (int f = 0; f < left.Length; f++) { input[f * channels + 4] = left[f]; input[f * channels + 5] = right[f]; }

        double Out(float amount)
            => Db(Run(new AudioProcessingPipeline { AtkCmrAmount = amount }, input, channels), channels, 4, Second / 8);

        // Going from amount 0 to 0.8, identical noise on BL must drop by 12 to 16 dB, while
        // unrelated noise may move by at most 1 dB either way.
        Assert.InRange(Out(0.8f) - Out(0f), lowDb, highDb);
    }
}
