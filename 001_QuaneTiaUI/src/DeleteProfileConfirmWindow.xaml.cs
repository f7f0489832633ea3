using System.Windows;

namespace QuaneTia.UI;

/// <summary>
/// Asks before a profile is deleted: DialogResult true deletes it. Cancel is the default button,
/// so Enter or Escape keeps the profile. The window shows the profile's name under a "Delete" title
/// with Delete and Cancel buttons.
/// </summary>
public partial class DeleteProfileConfirmWindow : Window
{
    public DeleteProfileConfirmWindow(string profileName)
    {
        InitializeComponent();
        ProfileNameText.Text = profileName;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
