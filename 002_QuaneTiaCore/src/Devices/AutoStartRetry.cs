namespace QuaneTia.Core.Devices;

/// <summary>
/// Retries auto-start while a freshly launched game is not ready: its process may not be listed
/// yet, and it opens its audio session only some seconds after start.
/// </summary>
public static class AutoStartRetry
{
    /// <summary>The wait between two attempts.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    /// <summary>How long a game may take to produce sound before auto-start gives up (the AutoStartGaveUp text says 60 s).</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Calls <paramref name="attempt"/> at once, then again after every <paramref name="interval"/>
    /// while it answers NotFound or Deferred, until <paramref name="timeout"/> has passed since the
    /// first call (TimedOut). Started, Busy and Error end the run with the matching outcome.
    ///
    /// The attempt touches the window's controls, so it runs on the caller's context: every await
    /// here resumes on the captured synchronization context (no ConfigureAwait(false)), and nothing
    /// moves to the thread pool. Cancellation ends the run with Cancelled, never an exception; an
    /// attempt already made still counts.
    /// </summary>
    /// <param name="timeProvider">The clock for the waits and the timeout; null is the system clock.</param>
    public static async Task<AutoStartOutcome> RunAsync(Func<AutoStartAttempt> attempt, TimeSpan interval,
        TimeSpan timeout, TimeProvider? timeProvider, CancellationToken cancellationToken)
    {
        var time = timeProvider ?? TimeProvider.System;
        long began = time.GetTimestamp();
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return AutoStartOutcome.Cancelled;
            }

            switch (attempt())
            {
                case AutoStartAttempt.Started:
                    return AutoStartOutcome.Started;
                case AutoStartAttempt.Busy:
                    return AutoStartOutcome.Busy;
                case AutoStartAttempt.Error:
                    return AutoStartOutcome.Error;
            }

            // NotFound or Deferred: another attempt only if it still falls within the timeout.
            if (time.GetElapsedTime(began) + interval > timeout)
            {
                return AutoStartOutcome.TimedOut;
            }

            try
            {
                await Task.Delay(interval, time, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return AutoStartOutcome.Cancelled;
            }
        }
    }
}
