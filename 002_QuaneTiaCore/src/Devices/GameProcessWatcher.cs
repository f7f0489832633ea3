using System.Diagnostics;

namespace QuaneTia.Core.Devices;

/// <summary>
/// Watches the running processes for watched game names by polling the process list, so it works
/// the same on every OS. Each watched process is reported once with <see cref="GameStarted"/> and
/// once more with <see cref="GameExited"/> when it is gone. A watched process that is already
/// running at the first poll, or whose name is added while it runs, is reported as started too, so
/// auto-start also covers a game launched before this program.
///
/// Events are raised on a thread-pool thread, never the UI thread; handlers marshal what they need.
/// Nothing is raised once the watcher is disposed.
/// </summary>
public sealed class GameProcessWatcher : IDisposable
{
    /// <summary>How often the process list is read: often enough that a game's start is caught within seconds.</summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);

    private readonly Func<IEnumerable<string>> _names;
    private readonly TimeSpan _pollInterval;
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// The processes reported as started and not yet as exited: pid to name. One stays here until it
    /// exits, even if its name stops being watched, so its exit is still reported.
    /// </summary>
    private readonly Dictionary<int, string> _running = new();

    private int _started;

    /// <param name="names">Read on every poll, so names added or removed take effect at the next one.</param>
    /// <param name="pollInterval">Defaults to <see cref="DefaultPollInterval"/>; tests poll faster.</param>
    public GameProcessWatcher(Func<IEnumerable<string>> names, TimeSpan? pollInterval = null)
    {
        _names = names;
        _pollInterval = pollInterval ?? DefaultPollInterval;
    }

    /// <summary>(pid, process name) of a watched process that has started.</summary>
    public event Action<int, string>? GameStarted;

    /// <summary>(pid, process name) of a reported process that has exited.</summary>
    public event Action<int, string>? GameExited;

    /// <summary>Starts polling in the background; a second call does nothing.</summary>
    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0 || _cts.IsCancellationRequested)
        {
            return;
        }

        var token = _cts.Token;
        _ = Task.Run(() => RunAsync(token));
    }

    public void Dispose()
    {
        if (!_cts.IsCancellationRequested)
        {
            _cts.Cancel();
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(_pollInterval);
        try
        {
            do
            {
                Poll(token);
            }
            while (await timer.WaitForNextTickAsync(token));
        }
        catch (OperationCanceledException)
        {
            // Disposed.
        }
    }

    private void Poll(CancellationToken token)
    {
        var watched = new HashSet<string>(_names(), StringComparer.OrdinalIgnoreCase);
        var present = new Dictionary<int, string>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                present[p.Id] = p.ProcessName;
            }
            catch
            {
                // Process ended between enumeration and name read — skip.
            }
            finally
            {
                p.Dispose();
            }
        }

        // A pid still listed under another name was reused by a new process: the game has exited.
        foreach (var (pid, name) in _running.ToList())
        {
            if (present.TryGetValue(pid, out var now) && string.Equals(now, name, StringComparison.Ordinal))
            {
                continue;
            }

            _running.Remove(pid);
            token.ThrowIfCancellationRequested();
            GameExited?.Invoke(pid, name);
        }

        foreach (var (pid, name) in present)
        {
            if (!watched.Contains(name) || !_running.TryAdd(pid, name))
            {
                continue;
            }

            token.ThrowIfCancellationRequested();
            GameStarted?.Invoke(pid, name);
        }
    }
}
