namespace QuaneTia.Core.Presets;

/// <summary>An import refused for a known <see cref="ProfileImportFailure"/> reason.</summary>
public sealed class ProfileImportException : Exception
{
    public ProfileImportException(ProfileImportFailure reason, Exception? inner = null)
        : base($"The profile could not be imported: {reason}.", inner)
    {
        Reason = reason;
    }

    public ProfileImportFailure Reason { get; }
}
