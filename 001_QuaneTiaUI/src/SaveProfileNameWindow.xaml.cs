using System.Windows;
using QuaneTia.Core.Presets;
using QuaneTia.UI.Localization;

namespace QuaneTia.UI;

/// <summary>
/// Asks for the name to save the current settings under. Closes with DialogResult true and the
/// name in <see cref="ProfileName"/>; an empty name or a factory preset's name is refused.
/// </summary>
public partial class SaveProfileNameWindow : Window
{
    public SaveProfileNameWindow(string initialName)
    {
        InitializeComponent();
        NameBox.Text = initialName;
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>The chosen name, trimmed; set once the dialog closes with OK.</summary>
    public string ProfileName { get; private set; } = string.Empty;

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            ErrorText.Text = LocalizationManager.Instance["ErrorEnterProfileName"];
            return;
        }
        // The factory preset is never changed, so its name cannot be saved over.
        if (ProfileStore.IsFactoryName(name))
        {
            ErrorText.Text = LocalizationManager.Instance["ErrorProfileNameReserved"];
            return;
        }

        ProfileName = name;
        DialogResult = true;
    }
}
