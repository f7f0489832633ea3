using QuaneTia.Core.Dsp;

namespace QuaneTia.Core.Tests.Dsp;

public class GraphicEqChainTests
{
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
        for (int i = 0; i < read; i++) buffer[i] += boosted.BoostBus[i];
        Assert.InRange(TestAudio.Db(TestAudio.Rms(buffer, 2, 0, 2400) / TestAudio.Rms(input, 2, 0, 2400)), 5.5, 6.5);

        // Two octaves below, the bus holds only the boosted bell's skirt (about -20.6 dB at +6 dB,
        // Q 2), not the tone itself, so the leveler's reduction is not undone there.
        var low = TestAudio.Tone(250f, 0.1f, 4800);
        var away = new GraphicEqChain(new BufferSource(low, 2));
        away.SetBandGainDb(1000f, 6);
        away.Read(buffer, 0, buffer.Length);
        Assert.True(TestAudio.Db(TestAudio.Rms(away.BoostBus, 2, 0, 2400) / TestAudio.Rms(low, 2, 0, 2400)) < -19);
    }
}
