using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using QuaneTia.Core.Devices;

namespace QuaneTia.Core.Audio.Session;

/// <summary>
/// Sends one process's sound to a chosen render endpoint (the virtual cable) instead of the
/// default output, through Windows' per-app endpoint policy, and gives the process its former
/// endpoint back on <see cref="Undo"/>. Windows keeps such a choice per application across runs,
/// so it must be undone when processing stops.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class GameAudioRoute
{
    // The console and multimedia roles are the ones a game's default stream follows.
    private static readonly Role[] RoutedRoles = [Role.Multimedia, Role.Console];

    private readonly object _lock = new();
    private readonly string?[] _previous;
    private AudioPolicyConfig? _policy;

    private GameAudioRoute(int processId, AudioPolicyConfig policy, string?[] previous)
    {
        ProcessId = processId;
        _policy = policy;
        _previous = previous;
    }

    public int ProcessId { get; }

    /// <summary>
    /// Routes the process's audio to <paramref name="endpoint"/>. Throws
    /// <see cref="PerAppAudioRoutingException"/> when the process has no audio session (on the
    /// default output or already on the endpoint), or when Windows refuses the routing.
    /// </summary>
    public static GameAudioRoute Apply(int processId, MMDevice endpoint)
    {
        if (!HasAudioSession(processId, endpoint))
            throw new PerAppAudioRoutingException($"Process {processId} has no audio session.");

        AudioPolicyConfig? policy = null;
        try
        {
            policy = AudioPolicyConfig.Create();
            string path = AudioPolicyConfig.RenderInterfacePath(endpoint.ID);
            var previous = new string?[RoutedRoles.Length];
            for (int i = 0; i < RoutedRoles.Length; i++)
            {
                string? before = policy.GetPersistedDefaultAudioEndpoint(processId, DataFlow.Render, RoutedRoles[i]);
                // A route left to the cable by an earlier run that never stopped is not given back.
                previous[i] = string.Equals(before, path, StringComparison.OrdinalIgnoreCase) ? null : before;
            }
            var route = new GameAudioRoute(processId, policy, previous);
            try
            {
                foreach (var role in RoutedRoles)
                    policy.SetPersistedDefaultAudioEndpoint(processId, DataFlow.Render, role, path);
            }
            catch
            {
                // A role that was already switched is put back.
                route.Undo();
                throw;
            }
            return route;
        }
        catch (Exception ex)
        {
            policy?.Dispose();
            throw new PerAppAudioRoutingException($"Windows could not route process {processId} to {endpoint.FriendlyName}.", ex);
        }
    }

    /// <summary>Gives the process its former endpoints back. Idempotent, never throws.</summary>
    public void Undo()
    {
        lock (_lock)
        {
            if (_policy is null) return;
            for (int i = 0; i < RoutedRoles.Length; i++)
            {
                try
                {
                    _policy.SetPersistedDefaultAudioEndpoint(ProcessId, DataFlow.Render, RoutedRoles[i], _previous[i]);
                }
                catch
                {
                    // The process may be gone; nothing else can be done for it.
                }
            }
            _policy.Dispose();
            _policy = null;
        }
    }

    /// <summary>
    /// Whether the process holds an audio session on the default render device or on
    /// <paramref name="endpoint"/> (where a route not undone by an earlier run may have left it).
    /// </summary>
    private static bool HasAudioSession(int processId, MMDevice endpoint)
    {
        using var enumerator = new MMDeviceEnumerator();
        if (enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
        {
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            if (HasSessionOn(processId, defaultDevice)) return true;
        }
        return HasSessionOn(processId, endpoint);
    }

    private static bool HasSessionOn(int processId, MMDevice device)
    {
        try
        {
            var manager = device.AudioSessionManager;
            // The manager is kept by the MMDevice, so its list may be old.
            manager.RefreshSessions();
            var sessions = manager.Sessions;
            for (int i = 0; i < sessions.Count; i++)
            {
                using var session = sessions[i];
                if (session.GetProcessID == (uint)processId) return true;
            }
        }
        catch (Exception)
        {
            // A device that went away has no session for the game.
        }
        return false;
    }
}
