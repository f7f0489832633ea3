namespace QuaneTia.Core.Licensing;

/// <summary>
/// Whether audio processing may start. <see cref="LicenseRunner"/> keeps it equal to "the licence
/// monitor runs and allows"; it is closed until a licence has been started and allowed.
/// </summary>
public static class LicenseGate
{
    /// <summary>Written on the runner's timer thread, read on the UI thread.</summary>
    private static volatile bool _isOpen;

    public static bool IsOpen
    {
        get => _isOpen;
        internal set => _isOpen = value;
    }
}
