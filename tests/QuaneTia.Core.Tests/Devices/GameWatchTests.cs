/*
 * Tests the game process watcher, the saved watch settings and the auto-start retry loop. The
 * watcher test runs renamed copies of /bin/sleep whose names carry a random tag, so it needs Linux
 * and its names are unlikely to clash with other processes. The retry tests feed
 * AutoStartRetry.RunAsync a scripted series of attempt answers. They check the outcome, how many
 * times the attempt runs and on which thread. PumpedContext plays the part of a UI thread's
 * context for the thread check.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using QuaneTia.Core.Devices;

namespace QuaneTia.Core.Tests.Devices;

public class GameWatchTests
{
    /// <summary>Starts a copy of /bin/sleep whose process name is <paramref name="name"/> (at most 15 characters on Linux).</summary>
    private static Process StartNamed(string folder, string name)
    {
        // The copy's file name becomes its process name, and the 30 s sleep keeps it alive well
        // past the test.
        var path = Path.Combine(folder, name);
        File.Copy("/bin/sleep", path);
        return Process.Start(path, "30");
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 20 ms for up to 5 s, then asserts once more, so a timeout fails the test
        // instead of passing silently.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(20);
        Assert.True(condition());
    }

    [Fact]
    public void TheWatcherReportsAWatchedProcessOnceAtStartAndAtExitAndIgnoresOthers()
    {
        var folder = Directory.CreateTempSubdirectory("quanetia-watch").FullName;
        var tag = Guid.NewGuid().ToString("N")[..8];
        var events = new ConcurrentQueue<(string Kind, int Pid, string Name)>();
        using var game = StartNamed(folder, "qtg" + tag);
        using var other = StartNamed(folder, "qto" + tag);
        try
        {
            // The watched name is given in upper case while the process name is lower case, so the
            // match must ignore case; the 30 ms poll keeps the waits short.
            using var watcher = new GameProcessWatcher(() => ["QTG" + tag], TimeSpan.FromMilliseconds(30));
            watcher.GameStarted += (pid, name) => events.Enqueue(("start", pid, name));
            watcher.GameExited += (pid, name) => events.Enqueue(("exit", pid, name));
            watcher.Start();

            WaitFor(() => events.Contains(("start", game.Id, "qtg" + tag)));
            game.Kill();
            WaitFor(() => events.Contains(("exit", game.Id, "qtg" + tag)));
            // Several more 30 ms polls run here, so a repeated start or exit event, or one for the
            // other process, would show up in the queue.
            Thread.Sleep(100);

            Assert.Equal([("start", game.Id, "qtg" + tag), ("exit", game.Id, "qtg" + tag)], events);
        }
        finally
        {
            other.Kill();
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void SettingsAddedRemovedAndSwitchedSurviveANewInstance()
    {
        var settings = new GameWatchSettings();
        settings.Add("Valorant");
        settings.Add(" VALORANT ");
        settings.Add("COD");
        settings.Add("apex");
        settings.Remove("APEX");
        settings.Remove("cod");
        settings.SetAutoStartEnabled(true);

        var reloaded = new GameWatchSettings();
        Assert.True(reloaded.AutoStartEnabled);
        Assert.Equal(["Valorant"], reloaded.UserNames);
        // The padded upper-case repeat leaves a single Valorant, and "cod" stays in AllNames even
        // after it leaves the user list.
        Assert.Equal(["cod", "Valorant"], reloaded.AllNames);
        Assert.True(reloaded.IsWatched("valorant"));
        Assert.False(reloaded.IsWatched("apex"));
    }

    /// <summary>A single-threaded context, as the UI thread is: posted continuations run on the thread that pumps it.</summary>
    private sealed class PumpedContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object?)> _queue = new();

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public T Run<T>(Func<Task<T>> start)
        {
            var previous = Current;
            SetSynchronizationContext(this);
            try
            {
                var task = start();
                // Completes the queue on the default scheduler rather than through this context,
                // so the pump loop below ends once the task finishes.
                task.ContinueWith(_ => _queue.CompleteAdding(), TaskScheduler.Default);
                foreach (var (d, state) in _queue.GetConsumingEnumerable()) d(state);
                return task.GetAwaiter().GetResult();
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
        }
    }

    [Fact]
    public void RetryCallsTheAttemptOnTheCallersThreadUntilItStarts()
    {
        // Started is the third answer, so Error is never dequeued and exactly three calls are
        // expected.
        var answers = new Queue<AutoStartAttempt>([AutoStartAttempt.NotFound, AutoStartAttempt.Deferred, AutoStartAttempt.Started, AutoStartAttempt.Error]);
        var thread = Environment.CurrentManagedThreadId;
        var threads = new List<int>();

        var outcome = new PumpedContext().Run(() => AutoStartRetry.RunAsync(() =>
        {
            threads.Add(Environment.CurrentManagedThreadId);
            return answers.Dequeue();
        }, TimeSpan.FromMilliseconds(5), TimeSpan.FromSeconds(5), null, CancellationToken.None));

        Assert.Equal(AutoStartOutcome.Started, outcome);
        Assert.Equal([thread, thread, thread], threads);
    }

    [Theory]
    [InlineData(AutoStartAttempt.NotFound, AutoStartOutcome.TimedOut)]
    [InlineData(AutoStartAttempt.Busy, AutoStartOutcome.Busy)]
    [InlineData(AutoStartAttempt.Error, AutoStartOutcome.Error)]
    public async Task RetryGoesOnOnlyWhileTheGameIsNotReady(AutoStartAttempt answer, AutoStartOutcome expected)
    {
        int calls = 0;
        var outcome = await AutoStartRetry.RunAsync(() => { calls++; return answer; },
            TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(300), null, CancellationToken.None);

        // NotFound keeps retrying until the 300 ms limit gives TimedOut, with at most 300 / 10 + 1
        // = 31 calls, while Busy and Error end the loop after the first call.
        Assert.Equal(expected, outcome);
        // A loaded machine may stretch the delays, so only "retried, then gave up" is certain.
        if (answer == AutoStartAttempt.NotFound) Assert.InRange(calls, 2, 31);
        else Assert.Equal(1, calls);
    }

    [Fact]
    public async Task CancellingTheRetryReturnsCancelledWithoutThrowing()
    {
        using var cts = new CancellationTokenSource();
        int calls = 0;
        var run = AutoStartRetry.RunAsync(() => { calls++; return AutoStartAttempt.Deferred; },
            TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60), null, cts.Token);
        // The cancellation lands inside the first 30 s delay, after the single call; WaitAsync
        // fails the test instead of hanging if the cancellation is ignored.
        cts.CancelAfter(50);

        Assert.Equal(AutoStartOutcome.Cancelled, await run.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(1, calls);
    }
}
