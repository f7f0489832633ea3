using System.Diagnostics;
using QuaneTia.Core.Licensing;
using QuaneTia.UI.Localization;

namespace QuaneTia.UI;

/// <summary>
/// The licence windows' shared texts: what a key check answered, why the licence stopped, and the
/// page that mends a stop (buying, resubscribing, updating the card).
/// </summary>
internal static class LicenseTexts
{
    /// <summary>The shop the trial's "buy" button names.</summary>
    public const string StoreUrl = "https://store.example";

    /// <summary>The subscription page the main window's "manage subscription" button opens.</summary>
    public const string SubscriptionPageUrl = "https://account.example/mon-abonnement.html";

    /// <summary>The text for a key check that did not activate.</summary>
    public static string ForActivation(LicenseActivationResult result)
    {
        var loc = LocalizationManager.Instance;
        return result.Status switch
        {
            LicenseActivationStatus.SubscriptionEnded => loc["LicenseEndedSubscription"],
            LicenseActivationStatus.PaymentFailed => loc["LicenseEndedPayment"],
            LicenseActivationStatus.Expired => loc["LicenseErrorExpired"],
            LicenseActivationStatus.Revoked => loc["LicenseErrorRevoked"],
            LicenseActivationStatus.UsedOnAnotherDevice => loc["LicenseErrorUsedElsewhere"],
            LicenseActivationStatus.ServerError => loc.Format("LicenseErrorServer", result.Detail),
            LicenseActivationStatus.NetworkError => loc.Format("LicenseErrorNetwork", result.Detail),
            _ => loc["LicenseErrorInvalidKey"],
        };
    }

    /// <summary>
    /// The text for a decision that stopped the licence of <paramref name="kind"/>. An unreachable
    /// server reads differently at start (the stored key stays, relaunch once online) and while
    /// running (reactivate); a subscription keeps its own text for both.
    /// </summary>
    public static string ForStop(LicenseDecision decision, LicenseKind kind, bool atStart)
    {
        var loc = LocalizationManager.Instance;
        return decision.Reason switch
        {
            LicenseStopReason.TrialEnded => loc["LicenseEndedTrial"],
            LicenseStopReason.ServerUnreachable when kind == LicenseKind.Subscription => loc["LicenseErrorOfflineSubscription"],
            LicenseStopReason.ServerUnreachable => loc[atStart ? "LicenseErrorOffline" : "LicenseEndedOffline"],
            LicenseStopReason.SubscriptionEnded => loc["LicenseEndedSubscription"],
            LicenseStopReason.PaymentFailed => loc["LicenseEndedPayment"],
            LicenseStopReason.Expired => loc["LicenseErrorExpired"],
            LicenseStopReason.Revoked => loc["LicenseErrorRevoked"],
            LicenseStopReason.InvalidKey => loc["LicenseErrorInvalidKey"],
            LicenseStopReason.UsedOnAnotherDevice => loc["LicenseErrorUsedElsewhere"],
            _ => loc["LicenseGateClosed"],
        };
    }

    /// <summary>The button (its text key and page) that mends a stop, or null when none does.</summary>
    public static (string Key, string Url)? ActionFor(LicenseStopReason reason) => reason switch
    {
        LicenseStopReason.TrialEnded => ("TrialBuyButton", StoreUrl),
        LicenseStopReason.SubscriptionEnded => ("LicenseResubscribeButton", SubscriptionPageUrl),
        LicenseStopReason.PaymentFailed => ("LicenseUpdateCardButton", SubscriptionPageUrl),
        _ => null,
    };

    public static void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
