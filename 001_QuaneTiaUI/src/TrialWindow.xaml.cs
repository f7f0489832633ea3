using System.Windows;
using QuaneTia.Core.Licensing;
using QuaneTia.UI.Localization;

namespace QuaneTia.UI;

/// <summary>
/// Starts the free trial through <see cref="LicenseRunner.StartAsync"/> (for a device with no
/// stored key) and says how it stands: the hours left, ended, or not checkable. "Continue trial"
/// closes with DialogResult true while the trial runs, and checks again after a network error;
/// closing the window otherwise gives false. "Buy" opens the shop.
/// </summary>
public partial class TrialWindow : Window
{
    private readonly LicenseRunner _runner;
    private bool _running;

    public TrialWindow(LicenseRunner runner)
    {
        InitializeComponent();
        _runner = runner;
        Loaded += async (_, _) => await CheckAsync();
    }

    private async Task CheckAsync()
    {
        ContinueButton.IsEnabled = false;
        StatusText.Text = LocalizationManager.Instance["TrialCheckingStatus"];
        var decision = await _runner.StartAsync();
        _running = decision.Allowed;
        if (decision.Allowed)
        {
            // Whole hours, rounded up, so the last minutes still read "1h".
            var left = _runner.AccessUntilUtc is { } until ? until - DateTime.UtcNow : TimeSpan.Zero;
            var hours = (int)Math.Ceiling(Math.Max(0, left.TotalHours));
            StatusText.Text = LocalizationManager.Instance.Format("TrialActiveRemaining", hours);
            ContinueButton.IsEnabled = true;
        }
        else if (decision.Reason == LicenseStopReason.TrialEnded)
        {
            StatusText.Text = LocalizationManager.Instance["TrialExpiredMessage"];
        }
        else
        {
            // The server could not be reached: "Continue" checks again.
            StatusText.Text = LocalizationManager.Instance["TrialNetworkError"];
            ContinueButton.IsEnabled = true;
        }
    }

    private async void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        if (_running)
        {
            DialogResult = true;
            return;
        }
        await CheckAsync();
    }

    private void BuyButton_Click(object sender, RoutedEventArgs e) => LicenseTexts.Open(LicenseTexts.StoreUrl);
}
