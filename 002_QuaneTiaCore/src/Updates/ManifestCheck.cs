namespace QuaneTia.Core.Updates;

/// <summary>The outcome of checking a signed update manifest; only Accepted offers the update.</summary>
public enum ManifestCheck
{
    Accepted,
    NoTrustedKey,
    Unsigned,
    Malformed,
    BadSignature,
    Expired,
    NotNewer
}

/// <summary>What an accepted manifest offers: the version, where to get it, its notes and its SHA-256.</summary>
public sealed record UpdateManifest(string Version, string DownloadUrl, string Notes, string Sha256);
