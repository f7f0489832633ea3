namespace QuaneTia.Core.Licensing;

/// <summary>The outcome of verifying a licence token; only Valid lets it run.</summary>
public enum LicenseTokenCheck
{
    Valid,
    Undecodable,
    Missing,
    Malformed,
    BadSignature,
    NotActivated,
    KeyMismatch,
    DeviceMismatch,
    NonceMismatch,
    NotYetValid,
    Expired
}
