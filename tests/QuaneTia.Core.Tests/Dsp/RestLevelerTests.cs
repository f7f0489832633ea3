using QuaneTia.Core.Dsp;

namespace QuaneTia.Core.Tests.Dsp;

public class RestLevelerTests
{
    /// <summary>
    /// Eight channels take the SIMD event pass, nine (the same eight plus a silent one) the scalar
    /// loop; the event pass is per channel, so the first eight must come out the same.
    /// </summary>
    [Fact]
    public void BackgroundGateGivesTheSameSamplesOnTheSimdAndScalarPaths()
    {
        const int frames = 24000;
        var random = new Random(7);
        var eight = new float[frames * 8];
        var nine = new float[frames * 9];
        for (int f = 0; f < frames; f++)
        {
            for (int c = 0; c < 8; c++)
            {
                // Quiet noise with a burst every 4000 frames, shifted per channel.
                bool burst = (f + c * 500) % 4000 < 300;
                float s = (float)(random.NextDouble() * 2 - 1) * (burst ? 0.5f : 0.02f);
                eight[f * 8 + c] = s;
                nine[f * 9 + c] = s;
            }
        }

        float[] Level(float[] input, int channels)
        {
            var leveler = new RestLeveler(new BufferSource(input, channels)) { Enabled = true, BackgroundCutDb = 12f };
            return TestAudio.ReadAll(leveler, input.Length, 256 * channels);
        }

        var simd = Level(eight, 8);
        var scalar = Level(nine, 9);
        for (int f = 0; f < frames; f++)
            for (int c = 0; c < 8; c++)
                Assert.Equal(scalar[f * 9 + c], simd[f * 8 + c]);

        // The gate did cut the quiet rest.
        Assert.True(TestAudio.Rms(simd, 8, 0, 2000) < TestAudio.Rms(eight, 8, 0, 2000));
    }

    [Fact]
    public void ReductionReadoutFallsToZeroWhenTheRatioDropsToOne()
    {
        var input = TestAudio.Tone(1000f, 0.9f, 9600);
        var leveler = new RestLeveler(new BufferSource(input, 2)) { Enabled = true };
        var buffer = new float[input.Length / 2];
        leveler.Read(buffer, 0, buffer.Length);
        Assert.True(leveler.LastReductionDb < -6f, $"{leveler.LastReductionDb:0.0} dB");

        leveler.Ratio = 1f;
        leveler.Read(buffer, 0, buffer.Length);
        Assert.Equal(0f, leveler.LastReductionDb);
    }
}
