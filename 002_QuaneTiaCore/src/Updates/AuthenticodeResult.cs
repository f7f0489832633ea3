namespace QuaneTia.Core.Updates;

/// <summary>The Authenticode verdict on a downloaded installer.</summary>
public enum AuthenticodeResult
{
    NotSigned,
    Untrusted,
    WrongPublisher,
    Trusted
}
