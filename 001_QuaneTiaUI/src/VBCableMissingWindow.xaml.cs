using System.Diagnostics;
using System.Windows;
using QuaneTia.Core.Devices;
using QuaneTia.UI.Localization;

namespace QuaneTia.UI;

/// <summary>
/// Explains that VB-Cable is needed and installs it: "Auto-install" downloads the driver pack and
/// starts its installer (<see cref="VBCableInstaller.DownloadAndLaunchInstallerAsync"/>) and shows
/// how that ended; "Download VB-Cable" opens the vendor's page for a manual install.
/// </summary>
public partial class VBCableMissingWindow : Window
{
    public VBCableMissingWindow()
    {
        InitializeComponent();
    }

    private async void AutoInstallButton_Click(object sender, RoutedEventArgs e)
    {
        AutoInstallButton.IsEnabled = false;
        StatusText.Text = LocalizationManager.Instance["VBCableAutoInstallStatusDownloading"];
        // The installer never throws without a cancellation token; every outcome is a status.
        var result = await VBCableInstaller.DownloadAndLaunchInstallerAsync();
        StatusText.Text = LocalizationManager.Instance[result.Status switch
        {
            VBCableInstallStatus.LaunchedInstaller => "VBCableAutoInstallStatusLaunched",
            VBCableInstallStatus.DownloadFailed => "VBCableAutoInstallStatusDownloadFailed",
            VBCableInstallStatus.ExtractFailed => "VBCableAutoInstallStatusExtractFailed",
            VBCableInstallStatus.InstallerNotFound => "VBCableAutoInstallStatusInstallerNotFound",
            VBCableInstallStatus.ElevationDeclined => "VBCableAutoInstallStatusElevationDeclined",
            _ => "VBCableAutoInstallStatusLaunchFailed",
        }];
        // Enabled again so a declined elevation can be retried, as its text asks.
        AutoInstallButton.IsEnabled = true;
    }

    private void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(VBCableInstaller.FallbackPageUrl) { UseShellExecute = true });
    }
}
