namespace QuaneTia.Core.Devices;

/// <summary>
/// Windows could not route the game's audio to the virtual cable: most often the process has no
/// audio session yet. The window shows ErrorNoAudioSession for it, and auto-start retries.
/// </summary>
public sealed class PerAppAudioRoutingException(string message, Exception? inner = null) : Exception(message, inner);
