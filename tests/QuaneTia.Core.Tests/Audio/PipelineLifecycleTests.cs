/*
 * Checks that stopping a pipeline that was never started, and stopping it twice, leaves it idle
 * with nothing captured or timed.
 */
namespace QuaneTia.Core.Tests.Audio;

public class PipelineLifecycleTests
{
    [Fact]
    public void StopBeforeAnyStartAndTwiceDoesNothing()
    {
        using var pipeline = new AudioProcessingPipeline();
        pipeline.Stop();
        pipeline.Stop();
        Assert.False(pipeline.IsRunning);
        Assert.Equal(0, pipeline.CaptureChannelCount);
        Assert.Equal(default, pipeline.PlaybackTimingSnapshot());
    }
}
