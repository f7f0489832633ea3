using System.Windows;
using QuaneTia.Core.Licensing;
using QuaneTia.UI.Localization;

namespace QuaneTia.UI;

/// <summary>
/// Asks for a licence key and activates it through <see cref="LicenseRunner.ActivateAsync"/>.
/// Closes with DialogResult true once the key is activated (the runner then runs on it and opens
/// the gate); Quit or closing gives false. Any other answer shows its text and the window stays.
/// </summary>
public partial class LicenseKeyWindow : Window
{
    private readonly LicenseRunner _runner;
    private string? _actionUrl;
    private bool _busy;

    /// <param name="runner">The program's licence runner.</param>
    /// <param name="refusal">
    /// The decision <see cref="LicenseRunner.StartAsync"/> refused the stored key with, shown on
    /// opening; null when there is nothing to explain.
    /// </param>
    public LicenseKeyWindow(LicenseRunner runner, LicenseDecision? refusal = null)
    {
        InitializeComponent();
        _runner = runner;
        if (refusal is { Allowed: false })
        {
            ShowProblem(LicenseTexts.ForStop(refusal, runner.Kind, atStart: true), refusal.Reason);
        }
        Loaded += (_, _) => KeyBox.Focus();
        // The window stays until the server has answered, so the answer always has a window to land in.
        Closing += (_, e) => e.Cancel = _busy;
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(KeyBox.Text))
        {
            ShowProblem(LocalizationManager.Instance["LicenseErrorEmptyKey"], LicenseStopReason.None);
            return;
        }

        SetBusy(true);
        ShowProblem(LocalizationManager.Instance["LicenseActivating"], LicenseStopReason.None);
        var result = await _runner.ActivateAsync(KeyBox.Text);
        SetBusy(false);

        if (result.Status == LicenseActivationStatus.Activated)
        {
            DialogResult = true;
            return;
        }
        ShowProblem(LicenseTexts.ForActivation(result), result.Status switch
        {
            LicenseActivationStatus.SubscriptionEnded => LicenseStopReason.SubscriptionEnded,
            LicenseActivationStatus.PaymentFailed => LicenseStopReason.PaymentFailed,
            _ => LicenseStopReason.None,
        });
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_actionUrl is not null)
        {
            LicenseTexts.Open(_actionUrl);
        }
    }

    /// <summary>Shows the text, with the button that mends <paramref name="reason"/> when there is one.</summary>
    private void ShowProblem(string text, LicenseStopReason reason)
    {
        StatusText.Text = text;
        var action = LicenseTexts.ActionFor(reason);
        _actionUrl = action?.Url;
        ActionButton.Content = action is { } a ? LocalizationManager.Instance[a.Key] : null;
        ActionButton.Visibility = action is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        KeyBox.IsEnabled = !busy;
        ActivateButton.IsEnabled = !busy;
        QuitButton.IsEnabled = !busy;
    }
}
