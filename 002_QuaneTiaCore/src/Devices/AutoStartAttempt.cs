namespace QuaneTia.Core.Devices;

/// <summary>The result of one try at starting processing for a detected game.</summary>
public enum AutoStartAttempt
{
    /// <summary>Processing started.</summary>
    Started,

    /// <summary>Processing was already running; auto-start gives way.</summary>
    Busy,

    /// <summary>The game's process is not listed yet; worth another try.</summary>
    NotFound,

    /// <summary>The game has no audio session yet; worth another try.</summary>
    Deferred,

    /// <summary>Starting failed for a reason another try will not fix (already reported to the user).</summary>
    Error,
}
