namespace QuaneTia.Core.Devices;

/// <summary>How <see cref="AutoStartRetry.RunAsync"/> ended.</summary>
public enum AutoStartOutcome
{
    /// <summary>An attempt started processing.</summary>
    Started,

    /// <summary>Every attempt until the timeout was NotFound or Deferred.</summary>
    TimedOut,

    /// <summary>The token was cancelled (the game exited, the user pressed Start or Stop, the window closed).</summary>
    Cancelled,

    /// <summary>An attempt found processing already running.</summary>
    Busy,

    /// <summary>An attempt failed for good.</summary>
    Error,
}
