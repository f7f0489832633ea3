using QuaneTia.Core.Dsp;

namespace QuaneTia.Core.Tests.Dsp;

public class GraphicEqChainTests
{
    private const int Frames = 48000;

    /// <summary>Runs a tone through the chain and gives the stream plus the boost bus, as RestLeveler adds it back.</summary>
    private static float[] Run(float hz, Action<GraphicEqChain> setup, bool keepTap = false)
    {
        var input = TestAudio.Tone(hz, 0.1f, Frames);
        var chain = new GraphicEqChain(new BufferSource(input, 2)) { KeepInputTap = keepTap };
        setup(chain);
        var output = new float[input.Length];
        for (int done = 0; done < output.Length; done += 960)
        {
            int read = chain.Read(output, done, 960);
            if (keepTap)
            {
                Assert.Equal(read, chain.InputTapCount);
                Assert.Equal(input.AsSpan(done, read).ToArray(), chain.InputTap.AsSpan(0, read).ToArray());
            }
            for (int i = 0; i < chain.BoostBusCount; i++) output[done + i] += chain.BoostBus[i];
        }
        return output;
    }

    [Fact]
    public void BandGainMovesAToneAtItsBandAndNotOneFarAway()
    {
        double flat = TestAudio.Rms(Run(1000f, _ => { }), 2, 0, 4800);
        double boosted = TestAudio.Rms(Run(1000f, c => c.SetBandGainDb(1000f, 12), keepTap: true), 2, 0, 4800);
        double cut = TestAudio.Rms(Run(1000f, c => c.SetBandGainDb(1000f, -12)), 2, 0, 4800);
        double far = TestAudio.Rms(Run(100f, c => c.SetBandGainDb(1000f, 12)), 2, 0, 4800);
        double farFlat = TestAudio.Rms(Run(100f, _ => { }), 2, 0, 4800);

        Assert.InRange(TestAudio.Db(boosted / flat), 10, 13);
        Assert.InRange(TestAudio.Db(cut / flat), -13, -10);
        Assert.InRange(TestAudio.Db(far / farFlat), -0.5, 0.5);
    }

    [Fact]
    public void BoostsGoToTheBusAndCutsStayInTheStream()
    {
        var input = TestAudio.Tone(1000f, 0.1f, 4800);
        var buffer = new float[input.Length];

        var cut = new GraphicEqChain(new BufferSource(input, 2));
        cut.SetBandGainDb(1000f, -6);
        cut.Read(buffer, 0, buffer.Length);
        Assert.Equal(0, cut.BoostBusCount);
        Assert.True(TestAudio.Rms(buffer, 2, 0, 2400) < TestAudio.Rms(input, 2, 0, 2400) * 0.7);

        var boosted = new GraphicEqChain(new BufferSource(input, 2));
        boosted.SetBandGainDb(1000f, 6);
        int read = boosted.Read(buffer, 0, buffer.Length);
        Assert.Equal(read, boosted.BoostBusCount);
        // With only a boost, the stream is left as it came and the whole lift is on the bus.
        Assert.Equal(input, buffer);
        Assert.True(TestAudio.Rms(boosted.BoostBus, 2, 0, 2400) > 0.05);
    }

    [Fact]
    public void HeadphoneCorrectionFollowsTheLegacyCurveAndGenericIsFlat()
    {
        // HyperX Cloud II lifts 4 kHz by 5.4 dB.
        double flat = TestAudio.Rms(Run(4000f, _ => { }), 2, 0, 4800);
        double corrected = TestAudio.Rms(Run(4000f, c => c.SetHeadphoneCorrection("HyperX Cloud II")), 2, 0, 4800);
        double generic = TestAudio.Rms(Run(4000f, c => c.SetHeadphoneCorrection(HeadphoneCorrectionCatalog.GenericName)), 2, 0, 4800);

        Assert.InRange(TestAudio.Db(corrected / flat), 4, 6.5);
        Assert.Equal(flat, generic, 6);
    }
}
