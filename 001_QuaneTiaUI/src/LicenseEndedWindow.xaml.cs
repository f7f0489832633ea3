using System.Windows;
using QuaneTia.Core.Licensing;
using QuaneTia.UI.Localization;

namespace QuaneTia.UI;

/// <summary>
/// The notice shown when the licence stops processing while the program runs
/// (<see cref="LicenseRunner.ProcessingStopped"/>): why it stopped and, for an ended trial, an
/// ended subscription or a refused payment, the button to the page that mends it.
/// </summary>
public partial class LicenseEndedWindow : Window
{
    private readonly string? _actionUrl;

    /// <param name="decision">The decision that stopped processing.</param>
    /// <param name="kind">The kind the licence ran on (<see cref="LicenseRunner.Kind"/>); a subscription has its own offline text.</param>
    public LicenseEndedWindow(LicenseDecision decision, LicenseKind kind)
    {
        InitializeComponent();
        MessageText.Text = LicenseTexts.ForStop(decision, kind, atStart: false);
        if (LicenseTexts.ActionFor(decision.Reason) is { } action)
        {
            _actionUrl = action.Url;
            ActionButton.Content = LocalizationManager.Instance[action.Key];
            ActionButton.Visibility = Visibility.Visible;
        }
    }

    private void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_actionUrl is not null)
        {
            LicenseTexts.Open(_actionUrl);
        }
    }
}
