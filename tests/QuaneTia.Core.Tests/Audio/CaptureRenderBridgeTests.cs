using NAudio.Wave;
using QuaneTia.Core.Audio.Queue;

namespace QuaneTia.Core.Tests.Audio;

public class CaptureRenderBridgeTests
{
    private const int Rate = 48000;
    private const int Period = 480; // 10 ms device periods on both sides

    /// <summary>
    /// The capture clock runs <paramref name="driftPercent"/> faster than the render clock; after a
    /// minute of 10 ms periods the correction has learned the drift and the cushion sits on target.
    /// Whole packets make the level jump, so both are averaged over the last 20 s.
    /// </summary>
    [Theory]
    [InlineData(0.2)]
    public void SpeedCorrectionFollowsTheClockDriftAndHoldsTheCushion(double driftPercent)
    {
        var bridge = new CaptureRenderBridge(2, Rate);
        var packet = TestAudio.Tone(440f, 0.5f, Period);
        var block = new float[Period * 2];
        double owed = 0, speed = 0, cushion = 0;
        for (int period = 0; period < 6000; period++)
        {
            owed += Period * (1 + driftPercent / 100);
            for (; owed >= Period; owed -= Period)
                bridge.Write(packet);
            bridge.Read(block, 0, block.Length);
            if (period < 4000) continue;
            speed += bridge.BridgeSpeedPercent / 2000;
            cushion += bridge.BridgeCushionMs / 2000;
        }

        Assert.Equal(driftPercent, speed, 0.03);
        Assert.Equal(30, cushion, 1.0);
        Assert.Equal(0, bridge.BridgeUnderrunCount);
        Assert.Equal(0, bridge.BridgeBacklogDropCount);
        Assert.True(TestAudio.Rms(block, 2, 0) > 0.3);
    }

    [Fact]
    public void StarvedReadPlaysSilenceAndCountsOneUnderrun()
    {
        var bridge = new CaptureRenderBridge(2, Rate);
        var block = new float[Period * 2];

        // Below the cushion nothing plays yet, and that is not an underrun.
        bridge.Write(TestAudio.Tone(440f, 0.5f, Period));
        Assert.Equal(block.Length, bridge.Read(block, 0, block.Length));
        Assert.Equal(0.0, TestAudio.Rms(block, 2, 0));
        Assert.Equal(0, bridge.BridgeUnderrunCount);

        // 40 ms queued, 60 ms asked for: sound, then silence.
        for (int i = 0; i < 3; i++) bridge.Write(TestAudio.Tone(440f, 0.5f, Period));
        var long_ = new float[Period * 6 * 2];
        Assert.Equal(long_.Length, bridge.Read(long_, 0, long_.Length));
        Assert.True(TestAudio.Rms(long_[..(Period * 2 * 2)], 2, 0) > 0.3);
        Assert.Equal(0.0, TestAudio.Rms(long_, 2, 0, Period * 5));
        Assert.Equal(1, bridge.BridgeUnderrunCount);

        // Still dry: silence, but the pause is counted once.
        bridge.Read(block, 0, block.Length);
        Assert.Equal(0.0, TestAudio.Rms(block, 2, 0));
        Assert.Equal(1, bridge.BridgeUnderrunCount);
    }

    [Fact]
    public void BacklogPastTheBoundIsDroppedDownToTheCushionKeepingTheNewest()
    {
        var bridge = new CaptureRenderBridge(1, Rate);
        // Each sample holds its own index, so what survives can be told apart.
        var ramp = new float[Period];
        int index = 0;
        void WriteMs(int ms)
        {
            for (int p = 0; p < ms / 10; p++)
            {
                for (int i = 0; i < Period; i++) ramp[i] = index++;
                bridge.Write(ramp);
            }
        }

        WriteMs(150);
        bridge.RecoverCaptureBacklogIfNeeded();
        Assert.Equal(0, bridge.BridgeBacklogDropCount);
        Assert.Equal(150, bridge.CaptureBufferedMs, 0.1);

        WriteMs(150);
        bridge.RecoverCaptureBacklogIfNeeded();
        Assert.Equal(1, bridge.BridgeBacklogDropCount);
        Assert.Equal(30, bridge.CaptureBufferedMs, 0.1);

        var block = new float[Period];
        bridge.Read(block, 0, block.Length);
        Assert.Equal(index - 30 * Rate / 1000, block[0], 1.0);

        bridge.RecoverCaptureBacklogIfNeeded();
        Assert.Equal(1, bridge.BridgeBacklogDropCount);
    }

    [Fact]
    public void TimingSnapshotReportsWorstAndLateSinceTheLastCallThenResets()
    {
        double now = 0;
        var bridge = new CaptureRenderBridge(2, Rate, clockMs: () => now);
        var packet = new float[Period * 2];
        foreach (double at in new[] { 0.0, 10, 20, 70, 80 })
        {
            now = at;
            bridge.Write(packet);
        }
        // A chain that takes 15 ms to produce 10 ms of audio, then one that takes 4 ms.
        var render = bridge.MeasureRender(new SlowChain(bridge, () => now += 15));
        var block = new float[Period * 2];
        render.Read(block, 0, block.Length);
        render = bridge.MeasureRender(new SlowChain(bridge, () => now += 4));
        render.Read(block, 0, block.Length);

        var (worstRender, worstWait, lateRenders, lateWaits) = bridge.PlaybackTimingSnapshot();
        Assert.Equal(15, worstRender, 1e-9);
        Assert.Equal(50, worstWait, 1e-9);
        Assert.Equal(1, lateRenders);
        Assert.Equal(1, lateWaits);
        Assert.Equal((int)Thread.CurrentThread.Priority, bridge.PlaybackLateReadContext.Item1);

        Assert.Equal((0.0, 0.0, 0, 0), bridge.PlaybackTimingSnapshot());
    }

    private sealed class SlowChain(ISampleProvider source, Action spend) : ISampleProvider
    {
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            spend();
            return source.Read(buffer, offset, count);
        }
    }
}
