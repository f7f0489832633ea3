/*
 * Boosts one chosen game process and lists the other background programs, each with a button to
 * close it. The constructor stores the target, sets the toggle state and fills the list. The
 * toggle button either calls Activate with the two checkbox choices or reverts priority and power
 * plan, then redraws. Closing the window calls both reverts as well.
 */
using System.Windows;
using System.Windows.Controls;
using QuaneTia.Core.Devices;
using QuaneTia.Core.Performance;
using QuaneTia.UI.Localization;

namespace QuaneTia.UI;

public partial class FpsBoostWindow : Window
{
    private readonly FpsBoostManager _manager = new();
    /// <summary>
    /// Fixed for the window's life; its ProcessId goes to Activate and to GetBackgroundProcesses.
    /// </summary>
    private readonly CandidateProcess _targetProcess;

    public FpsBoostWindow(CandidateProcess targetProcess)
    {
        InitializeComponent();

        _targetProcess = targetProcess;

        // These need the named controls created by InitializeComponent, so they must come after
        // it.
        RefreshUi();
        RefreshBackgroundProcessList();

        // Restore changes when window closes
        Closing += (_, _) =>
        {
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
        // Reads the pid from the Tag set when the row was built; a sender without an int Tag is
        // ignored.
        if (sender is Button { Tag: int pid })
        {
            FpsBoostManager.CloseProcess(pid);
            // Rebuilding drops the closed program's row once it is no longer returned.
            RefreshBackgroundProcessList();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Applies the ticked boosts to the game, or reverts them when the boost is already active;
    /// then shows the new state.
    /// </summary>
    private void ToggleBoostButton_Click(object sender, RoutedEventArgs e)
    {
        if (_manager.IsActive)
        {
            _manager.RevertProcessPriority();
            _manager.RevertPowerPlan();
        }
        else
        {
            // A null (indeterminate) checkbox counts as unticked, since only true passes the
            // comparison.
            _manager.Activate(_targetProcess.ProcessId,
                PriorityCheckBox.IsChecked == true, PowerPlanCheckBox.IsChecked == true);
        }
        RefreshUi();
    }

    /// <summary>The toggle's text and the status line follow the manager's state.</summary>
    private void RefreshUi()
    {
        var loc = LocalizationManager.Instance;
        ToggleBoostButton.Content = loc[_manager.IsActive ? "FpsBoostDeactivateButton" : "FpsBoostActivateButton"];
        // A partial failure takes precedence over the active message; when inactive the line is
        // empty.
        BoostStatusText.Text = _manager.PartialFailure ? loc["FpsBoostStatusPartialFailure"]
            : _manager.IsActive ? loc.Format("FpsBoostStatusActive", _targetProcess.ProcessName)
            : string.Empty;
    }

    /// <summary>One row per background program: its name and title, and a Close button carrying its pid.</summary>
    private void RefreshBackgroundProcessList()
    {
        // Clearing first stops repeated refreshes from stacking duplicate rows.
        BackgroundProcessList.Items.Clear();
        foreach (var process in FpsBoostManager.GetBackgroundProcesses(_targetProcess.ProcessId))
        {
            var close = new Button
            {
                Content = LocalizationManager.Instance["FpsBoostCloseProcessButton"],
                Tag = process.ProcessId,
                Padding = new Thickness(8, 0, 8, 0),
            };
            close.Click += CloseProcessButton_Click;
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            // The button is docked right and added first, so the text block, as the last child,
            // fills the remaining width.
            DockPanel.SetDock(close, Dock.Right);
            row.Children.Add(close);
            row.Children.Add(new TextBlock
            {
                Text = $"{process.ProcessName} — {process.WindowTitle}",
                VerticalAlignment = VerticalAlignment.Center,
            });
            BackgroundProcessList.Items.Add(row);
        }
    }
}
