using System.Windows;
using System.Windows.Controls;
using QuaneTia.Core.Devices;
using QuaneTia.Core.Performance;

namespace QuaneTia.UI;

public partial class FpsBoostWindow : Window
{
    private readonly FpsBoostManager _manager = new();
    private readonly CandidateProcess _targetProcess;

    public FpsBoostWindow(CandidateProcess targetProcess)
    {
        InitializeComponent();

        _targetProcess = targetProcess;

        RefreshUi();
        RefreshBackgroundProcessList();

        // Restore changes when window closes
        Closing += (_, _) =>
        {
            // Both reverts run on every close, even when boost was never enabled or the user
            // closed via the title bar, so the manager's revert methods must cope with nothing to
            // undo.
            _manager.RevertProcessPriority();
            _manager.RevertPowerPlan();
        };
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RefreshBackgroundProcessList();
    }

    private void CloseProcessButton_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds an int process id act; anything else is ignored.
        if (sender is Button { Tag: int pid })
        {
            FpsBoostManager.CloseProcess(pid);
            // The list is rebuilt after each close so the closed process drops out of view.
            RefreshBackgroundProcessList();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
