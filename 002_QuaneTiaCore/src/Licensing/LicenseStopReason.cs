namespace QuaneTia.Core.Licensing;

/// <summary>Why the licence stopped processing; None while it allows.</summary>
public enum LicenseStopReason
{
    None,
    TrialEnded,
    ServerUnreachable,
    Expired,
    SubscriptionEnded,
    PaymentFailed,
    Revoked,
    InvalidKey,
    UsedOnAnotherDevice
}

/// <summary>What kind of licence the monitor runs on.</summary>
public enum LicenseKind
{
    None = 0,
    Trial,
    Subscription,
    Temporary,
    Key
}
