namespace QuaneTia.Core.Updates;

/// <summary>Compares versions with undefined parts read as 0, so 1.2 and 1.2.0.0 are the same version.</summary>
public static class VersionOrder
{
    public static Version Normalize(Version version)
        => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
}
