using static QuaneTia.Core.Tests.Engine.AudioProcessingPipelineTests;

namespace QuaneTia.Core.Tests.Engine;

/// <summary>The stages of the chain that have no Dsp class of their own before the engine, through the pipeline's chain.</summary>
public class EngineStagesTests
{
    private const int Second = 48000;

    /// <summary>Amplitude of one frequency in a signal (a single DFT bin over whole periods).</summary>
    private static double Amplitude(Func<int, float> sample, int from, int to, float hz)
    {
        double re = 0, im = 0;
        for (int f = from; f < to; f++)
        {
            double phase = 2 * Math.PI * hz * f / Second;
            re += sample(f) * Math.Cos(phase);
            im += sample(f) * Math.Sin(phase);
        }
        return 2 * Math.Sqrt(re * re + im * im) / (to - from);
    }

    [Fact]
    public void MultibandCompressionHoldsALoudLowBandAndLeavesAQuietHighBandAlone()
    {
        var input = StereoTone(80f, 0.5f);
        var high = StereoTone(6000f, 0.01f);
        for (int i = 0; i < input.Length; i++) input[i] += high[i];
        var output = Run(new AudioProcessingPipeline { MultibandCompressionEnabled = true, MultibandThresholdDb = -30f, MultibandRatio = 4f }, input);

        double Db(float hz, float[] data) => TestAudio.Db(Amplitude(f => data[f * 2], 12000, 24000, hz));
        Assert.True(Db(80f, output) < Db(80f, input) - 10);
        Assert.InRange(Db(6000f, output) - Db(6000f, input), -1, 1);
    }

    [Fact]
    public void WidthScalesTheSideSignalAndKeepsTheBassCentred()
    {
        // A 2 kHz side signal (L = -R) and a 60 Hz tone on the left alone.
        var input = new float[Second];
        for (int f = 0; f < Second / 2; f++)
        {
            float side = 0.1f * MathF.Sin(2f * MathF.PI * 2000f * f / Second);
            float bass = 0.2f * MathF.Sin(2f * MathF.PI * 60f * f / Second);
            input[f * 2] = side + bass;
            input[f * 2 + 1] = -side;
        }
        double Side(float percent, float hz)
        {
            var output = Run(new AudioProcessingPipeline { StereoWidthEnabled = true, StereoWidthPercent = percent }, input);
            return Amplitude(f => 0.5f * (output[f * 2] - output[f * 2 + 1]), 12000, 24000, hz);
        }

        Assert.True(Side(0f, 2000f) < 0.001);
        Assert.InRange(Side(100f, 2000f), 0.095, 0.105);
        Assert.InRange(Side(200f, 2000f), 0.19, 0.21);
        Assert.True(Side(200f, 60f) < 0.005);
    }

    [Fact]
    public void AnOwnShotDucksTheFrontCentreOnlyWhileItIsActive()
    {
        // 8 channels: a steady tone on FC, a centred shot on FL and FR from 0.2 s to 0.3 s.
        var input = new float[Second * 8];
        for (int f = 0; f < Second; f++)
        {
            input[f * 8 + 2] = 0.1f * MathF.Sin(2f * MathF.PI * 1000f * f / Second);
            if (f >= 9600 && f < 14400)
                input[f * 8] = input[f * 8 + 1] = 0.5f * MathF.Sin(2f * MathF.PI * 300f * f / Second);
        }
        var output = Run(new AudioProcessingPipeline { FcSelfDuckAmount = 0.9f }, input, 8);

        double Fc(int from, int to) => Amplitude(f => output[f * 8 + 2], from, to, 1000f);
        Assert.InRange(Fc(2400, 7200), 0.099, 0.101);
        Assert.True(Fc(10560, 13920) < 0.015, $"{Fc(10560, 13920):0.000}");
        Assert.InRange(Fc(43200, 48000), 0.098, 0.101);
    }

    [Fact]
    public void TheAdvancedPageLowersOwnShotsAndBackgroundNoiseMoreAtDeeperSettings()
    {
        // As the Advanced page sets them. 8 channels: a loud centred burst on FL and FR from 0.1 s to
        // 0.2 s, which the remover takes as the player's own shot.
        var shot = new float[Second / 4 * 8];
        for (int f = 4800; f < 9600; f++)
            shot[f * 8] = shot[f * 8 + 1] = 0.5f * MathF.Sin(2f * MathF.PI * 300f * f / Second);
        double Shot(float depth) => TestAudio.Db(TestAudio.Rms(Run(new AudioProcessingPipeline { OwnShotDepthDb = depth, OwnSelfDepthDb = -30f }, shot, 8), 8, 0, 4800));
        // Stereo: a steady low hiss.
        var random = new Random(7);
        var hiss = new float[Second];
        for (int i = 0; i < hiss.Length; i++) hiss[i] = (float)(random.NextDouble() * 2 - 1) * 0.001f;
        double Hiss(float strength) => TestAudio.Db(TestAudio.Rms(Run(new AudioProcessingPipeline { BackgroundReductionDb = strength }, hiss), 2, 0, Second / 4));

        double shallow = Shot(-10f), deep = Shot(-40f), light = Hiss(5f), strong = Hiss(30f);
        Assert.True(deep < shallow - 15, $"shot {shallow:0.0} dB -> {deep:0.0} dB");
        Assert.True(strong < light - 5, $"hiss {light:0.0} dB -> {strong:0.0} dB");
    }

    [Fact]
    public void ASoundOnOneSideSpeakerIsLouderAndEarlierInThatEar()
    {
        // 7.1: SL (channel 6, 90° left) gets a click at frame 1000, then a burst of noise.
        var random = new Random(5);
        var input = new float[Second / 2 * 8];
        input[1000 * 8 + 6] = 0.5f;
        for (int f = 4800; f < 14400; f++) input[f * 8 + 6] = (float)(random.NextDouble() * 2 - 1) * 0.1f;
        var pipeline = new AudioProcessingPipeline { BinauralRequested = true };
        var ears = pipeline.BuildChain(new BufferSource(input, 8));
        var output = TestAudio.ReadAll(ears, Second / 2 * 2, 240);

        Assert.True(pipeline.BinauralActive && pipeline.IsSevenOneActive);
        Assert.Equal(2, ears.WaveFormat.Channels);
        int Peak(int ear) => Enumerable.Range(0, 4800).MaxBy(f => MathF.Abs(output[f * 2 + ear]));
        // The far ear hears the click about 0.66 ms (31 samples) later.
        Assert.InRange(Peak(1) - Peak(0), 28, 34);
        Assert.True(TestAudio.Rms(output, 2, 0, 4800) > TestAudio.Rms(output, 2, 1, 4800) * 1.5);
    }

    [Fact]
    public void TheGunfireTamerHoldsDownLoudCracksAndReportsIt()
    {
        // Cracks of noise, 20 ms every 100 ms; the input ends inside one.
        var random = new Random(9);
        var input = new float[Second];
        for (int f = 0; f < Second / 2; f++)
            input[f * 2] = input[f * 2 + 1] = (f + 960) % 4800 < 960 ? (float)(random.NextDouble() * 2 - 1) * 0.5f : 0f;
        var tamed = new AudioProcessingPipeline { GunfireTamerAmount = 8f };

        double plain = TestAudio.Rms(Run(new AudioProcessingPipeline(), input), 2, 0);
        double quieter = TestAudio.Rms(Run(tamed, input), 2, 0);

        Assert.True(quieter < plain * 0.7, $"{plain:0.000} -> {quieter:0.000}");
        Assert.True(tamed.GunfireTamerLastReductionDb > 6f, $"{tamed.GunfireTamerLastReductionDb:0.0} dB");
    }

    [Fact]
    public void TheSceneIsCalibratedOnceASoundIsJudgedWithConfidence()
    {
        // Shots: a sharp crack of noise decaying over 20 ms, every 250 ms.
        var random = new Random(11);
        var input = new float[Second];
        for (int f = 0; f < Second / 2; f++)
        {
            int t = f % 12000;
            input[f * 2] = input[f * 2 + 1] = (float)(random.NextDouble() * 2 - 1) * 0.8f * MathF.Exp(-t / 960f);
        }
        var pipeline = new AudioProcessingPipeline();
        var chain = pipeline.BuildChain(new BufferSource(input, 2));

        Assert.False(pipeline.IsSceneCalibrated);
        TestAudio.ReadAll(chain, input.Length, 240);
        Assert.True(pipeline.IsSceneCalibrated);
    }
}
