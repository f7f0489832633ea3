using System.Diagnostics;
using System.Windows;

namespace QuaneTia.UI;

/// <summary>
/// The steps that turn on Windows Sonic on the cable and, optionally, the 7.1 format that lets the
/// program render binaural sound, with a button opening the sound settings they start from.
/// </summary>
public partial class SurroundSetupGuideWindow : Window
{
    public SurroundSetupGuideWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opens the classic Sound control panel (mmsys.cpl): the binaural warning says the Windows 11
    /// Settings app does not really save the cable's format.
    /// </summary>
    private void OpenSoundSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("control.exe", "mmsys.cpl") { UseShellExecute = true });
    }
}
