/*
 * Runs the main window's background and secondary features. A game-process watcher can auto-start
 * audio processing when a watched game launches and stop it when that game exits. The file also
 * covers headphone detection with a searchable correction picker, output device refresh, startup
 * profile choice kept in small files, and the title bar, language, update and subscription
 * controls. Watcher events arrive off the UI thread and are marshalled through the Dispatcher
 * before any control is touched. Shared state links the steps: _autoStartCts and
 * _autoStartRetryPid track a pending auto-start, _autoStartedPid marks the game that started
 * processing, and _detectedHeadphone/_unmeasuredHeadphone drive the banner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuaneTia.Core;
using QuaneTia.Core.Audio;
using QuaneTia.Core.Audio.Queue;
using QuaneTia.Core.Audio.Session;
using QuaneTia.Core.Devices;
using QuaneTia.Core.Dsp;
using QuaneTia.Core.Presets;
using QuaneTia.Core.Updates;
using QuaneTia.UI.Localization;
using WPoint = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using NAudio.CoreAudioApi;

namespace QuaneTia.UI
{
    public partial class MainWindow : Window
    {
        // ---- Game auto-detection (background watcher) ---------------------------------------------

        private void StartGameWatcher()
        {
            // The flag is raised while the checkbox is set from saved settings, so
            // AutoStartCheckBox_Changed returns early instead of writing the same value back.
            _gameWatchUiUpdating = true;
            AutoStartCheckBox.IsChecked = _gameWatch.AutoStartEnabled;
            _gameWatchUiUpdating = false;

            // The watcher gets a delegate rather than a list, so it reads _gameWatch.AllNames when
            // it checks and sees names added or removed later from the menu.
            _gameWatcher = new GameProcessWatcher(() => _gameWatch.AllNames);
            // BeginInvoke queues each handler on the UI thread. On start the process list is
            // refreshed before OnGameStarted runs; on exit OnGameExited runs first and the list is
            // refreshed after.
            _gameWatcher.GameStarted += (pid, _) => Dispatcher.BeginInvoke(new Action(() => { RefreshProcessListIfShown(); OnGameStarted(pid); }));
            _gameWatcher.GameExited += (pid, _) => Dispatcher.BeginInvoke(new Action(() => { OnGameExited(pid); RefreshProcessListIfShown(); }));
            // The list refresh is skipped while minimized or hidden, so it is repeated whenever
            // the window is reactivated or its state changes.
            Activated += (_, _) => RefreshProcessListIfShown();
            StateChanged += (_, _) => RefreshProcessListIfShown();
            _gameWatcher.Start();
        }

        private void RefreshProcessListIfShown()
        {
            // Skips work while the list can't be seen, and while its dropdown is open so the items
            // don't change under the user's pointer.
            if (WindowState != WindowState.Minimized && IsVisible && !ProcessCombo.IsDropDownOpen)
            {
                RefreshProcessList();
            }
        }

        private void OnGameStarted(int pid)
        {
            // Only one auto-start runs at a time: a non-null _autoStartCts means an attempt is
            // already waiting, and a running pipeline leaves nothing to start.
            if (!_gameWatch.AutoStartEnabled || _pipeline.IsRunning || _autoStartCts != null)
            {
                return;
            }

            // Fire-and-forget: the task clears its own state in its finally block.
            _ = AutoStartForAsync(pid);
        }

        private async System.Threading.Tasks.Task AutoStartForAsync(int pid)
        {
            // Storing the source lets OnGameExited cancel the wait if the game closes first, and
            // makes OnGameStarted reject overlapping attempts.
            var cts = new System.Threading.CancellationTokenSource();
            _autoStartCts = cts;
            _autoStartRetryPid = pid;
            StatusText.Text = LocalizationManager.Instance["AutoStartWaiting"];
            StatusText.ToolTip = null;
            ErrorText.Text = string.Empty;
            try
            {
                // RunAsync gets TryAutoStart with the retry interval, the timeout and the
                // cancellation token; its outcome decides what status is shown.
                var outcome = await AutoStartRetry.RunAsync(() => TryAutoStart(pid),
                    AutoStartRetry.Interval, AutoStartRetry.Timeout, null, cts.Token);
                switch (outcome)
                {
                    case AutoStartOutcome.Started:
                        // Recording the pid lets OnGameExited stop processing only for the game
                        // that triggered it, not after a manual start.
                        _autoStartedPid = pid;
                        break;
                    case AutoStartOutcome.TimedOut:
                        StatusText.Text = LocalizationManager.Instance["AutoStartGaveUp"];
                        break;
                    // Other outcomes restore the normal status text, but only while the pipeline
                    // is idle, so a status set by a manual start is not overwritten.
                    default:
                        if (!_pipeline.IsRunning)
                        {
                            RefreshDynamicText();
                        }
                        break;
                }
            }
            finally
            {
                // Clears the field only if it still holds this attempt's source, so a newer
                // attempt started in the meantime keeps its own.
                if (ReferenceEquals(_autoStartCts, cts))
                {
                    _autoStartCts = null;
                }
            }
        }

        private AutoStartAttempt TryAutoStart(int pid)
        {
            // Processing may have been started another way between retries.
            if (_pipeline.IsRunning)
            {
                return AutoStartAttempt.Busy;
            }

            // The list is reloaded on every attempt because the new process may not be listed yet;
            // NotFound is returned until an entry with this pid shows up.
            RefreshProcessList();
            // ItemsSource must be a CandidateProcess sequence holding an entry whose ProcessId
            // equals pid; the nullable cast lets FirstOrDefault report no match as null, which
            // fails the property pattern.
            if (!(ProcessCombo.ItemsSource is IEnumerable<CandidateProcess> candidates)
                || candidates.Cast<CandidateProcess?>().FirstOrDefault(c => c?.ProcessId == pid) is not { ProcessId: var matched } found
                || matched != pid)
            {
                return AutoStartAttempt.NotFound;
            }

            // Selecting the entry makes StartProcessing act on this game as if the user had picked
            // it; automatic: true marks the start as an auto-start.
            ProcessCombo.SelectedItem = found;
            return StartProcessing(automatic: true);
        }

        private void OnGameExited(int pid)
        {
            // If the game closes while its auto-start is still waiting, the wait is cancelled.
            if (_autoStartRetryPid == pid)
            {
                _autoStartCts?.Cancel();
            }

            // Processing started by hand, or for another game, is left running.
            if (_autoStartedPid != pid)
            {
                return;
            }

            // Reset before stopping, so a later exit event for the same pid does nothing.
            _autoStartedPid = 0;
            if (_pipeline.IsRunning)
            {
                StopProcessing();
                StatusText.Text = LocalizationManager.Instance["AutoStartGameClosed"];
            }
        }

        private void AutoStartCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_gameWatchUiUpdating)
            {
                return;
            }

            // Only user changes reach here; a null IsChecked counts as off.
            _gameWatch.SetAutoStartEnabled(AutoStartCheckBox.IsChecked == true);
        }

        private void WatchedGamesButton_Click(object sender, RoutedEventArgs e)
        {
            var loc = LocalizationManager.Instance;
            var menu = new ContextMenu { PlacementTarget = WatchedGamesButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };

            // Built-in names are listed disabled because they cannot be removed.
            foreach (var builtIn in GameWatchSettings.DefaultNames)
            {
                menu.Items.Add(new MenuItem { Header = loc.Format("AutoStartAlwaysWatched", builtIn), IsEnabled = false });
            }

            foreach (var user in _gameWatch.UserNames)
            {
                // Each Click handler captures its own name to remove.
                var captured = user;
                var item = new MenuItem { Header = loc.Format("AutoStartRemoveName", captured) };
                item.Click += (_, _) => _gameWatch.Remove(captured);
                menu.Items.Add(item);
            }

            menu.Items.Add(new Separator());

            var add = new MenuItem { Header = loc["AutoStartAddOpen"] };
            // Names to add come from the current process list; a null source leaves only the
            // placeholder.
            var candidates = (ProcessCombo.ItemsSource as IEnumerable<CandidateProcess>) ?? Array.Empty<CandidateProcess>();
            // Drops names already watched, keeps one entry per process name ignoring case (the
            // first seen, whose title is shown), and sorts alphabetically ignoring case.
            foreach (var candidate in candidates
                         .Where(c => !_gameWatch.IsWatched(c.ProcessName))
                         .GroupBy(c => c.ProcessName, StringComparer.OrdinalIgnoreCase)
                         .Select(g => g.First())
                         .OrderBy(c => c.ProcessName, StringComparer.OrdinalIgnoreCase))
            {
                var name = candidate.ProcessName;
                var item = new MenuItem { Header = string.IsNullOrWhiteSpace(candidate.WindowTitle) ? name : $"{name}  ({candidate.WindowTitle})" };
                // Add and Remove change only _gameWatch; the menu is rebuilt on the next click,
                // and the watcher reads the names through its delegate.
                item.Click += (_, _) => _gameWatch.Add(name);
                add.Items.Add(item);
            }

            // A disabled placeholder keeps the submenu from being empty.
            if (add.Items.Count == 0)
            {
                add.Items.Add(new MenuItem { Header = loc["AutoStartNoOtherOpen"], IsEnabled = false });
            }

            menu.Items.Add(add);
            menu.IsOpen = true;
        }

        private void ShareProfileButton_Click(object sender, RoutedEventArgs e)
        {
            var loc = LocalizationManager.Instance;
            var menu = new ContextMenu { PlacementTarget = ShareProfileButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // Each tuple pairs a localization key with the handler behind the matching action;
            // casting the first handler fixes the delegate type for the others.
            foreach (var action in new[] { ("ImportButton", (RoutedEventHandler)ImportProfileButton_Click), ("ExportButton", ExportProfileButton_Click), ("PasteButton", PasteProfileButton_Click) })
            {
                var item = new MenuItem { Header = loc[action.Item1] };
                item.Click += action.Item2;
                menu.Items.Add(item);
            }

            menu.IsOpen = true;
        }

        /// <summary>Something changed the default playback device (speakers → headphones unplugged...): while idle,
        /// the output picker follows the new default unless that default is a virtual cable.</summary>
        private void OnDefaultRenderDeviceChanged()
        {
            // Any failure in device lookup is ignored, so headphone detection below still runs.
            try
            {
                // While processing runs, the selected output is left as it is.
                if (!_pipeline.IsRunning)
                {
                    var defaultId = AudioDeviceCatalog.DefaultRenderDeviceId();
                    // If the new default is itself a virtual cable, the picker keeps its current
                    // selection.
                    var alreadyOnCable = AudioDeviceCatalog.GetRenderDevices()
                        .Any(d => d.ID == defaultId && VirtualCable.IsCable(d));
                    if (!alreadyOnCable)
                    {
                        // followDefault drops the previous selection so the new default is chosen.
                        RefreshOutputDevices(followDefault: true);
                    }
                }
            }
            catch
            {
            }

            // Re-run after every default change so the banner matches the selected device.
            DetectHeadphone();
        }

        // ---- Headphone: auto-detect + picker ------------------------------------------------------

        /// <summary>Compares the output device name against the headphone catalog: a match triggers the
        /// banner.</summary>
        private void DetectHeadphone()
        {
            // Both stay null when no device is selected or matching throws, and that hides the
            // banner.
            string detected = null;
            string unmeasured = null;
            try
            {
                if (OutputDeviceCombo.SelectedItem is MMDevice device)
                {
                    detected = HeadphoneNameMatcher.Default.FindMatch(device.FriendlyName);
                    if (detected == null)
                    {
                        // The unmeasured lookup runs only when no measured match exists, so at
                        // most one of the two is set.
                        unmeasured = HeadphoneNameMatcher.Default.FindUnmeasured(device.FriendlyName);
                    }
                }
            }
            catch
            {
            }

            _detectedHeadphone = detected;
            _unmeasuredHeadphone = unmeasured;
            UpdateHeadphoneBanner();
        }

        private void UpdateHeadphoneBanner()
        {
            var detected = _detectedHeadphone;
            // The detect prompt shows for a catalog match that is not the current choice and has
            // not been dismissed; once the user picks that headphone, the prompt hides.
            var showDetect = detected != null && !detected.Equals(_headphoneSelected, StringComparison.OrdinalIgnoreCase)
                && !_headphonePrompts.IsDismissed(detected);
            var unmeasured = _unmeasuredHeadphone;
            // The unmeasured notice shows only when the detect prompt does not, and it is
            // dismissed under its own prefixed key.
            var showUnmeasured = !showDetect && unmeasured != null && !_headphonePrompts.IsDismissed(UnmeasuredKey(unmeasured));

            // Both cases share one banner: detection offers auto-correct and later, the unmeasured
            // notice offers only OK.
            HeadphoneDetectBanner.Visibility = showDetect || showUnmeasured ? Visibility.Visible : Visibility.Collapsed;
            HeadphoneAutoCorrectButton.Visibility = showDetect ? Visibility.Visible : Visibility.Collapsed;
            HeadphoneLaterButton.Visibility = showDetect ? Visibility.Visible : Visibility.Collapsed;
            HeadphoneOkButton.Visibility = showUnmeasured ? Visibility.Visible : Visibility.Collapsed;

            if (showDetect)
            {
                HeadphoneDetectText.Text = LocalizationManager.Instance.Format("HeadphoneDetected", detected);
            }
            else if (showUnmeasured)
            {
                HeadphoneDetectText.Text = LocalizationManager.Instance.Format("HeadphoneUnmeasured", unmeasured);
            }
        }

        private static string UnmeasuredKey(string name)
        {
            // The prefix keeps dismissals of unmeasured notices apart from measured headphone
            // names, so dismissing one never hides the other.
            return "non-mesure:" + name;
        }

        private void HeadphoneAutoCorrectButton_Click(object sender, RoutedEventArgs e)
        {
            var detected = _detectedHeadphone;
            if (detected != null)
            {
                // Selecting the detected name makes it equal _headphoneSelected, so the banner
                // refresh in ApplyHeadphoneSelection hides the prompt.
                SelectHeadphone(detected);
            }
        }

        private void HeadphoneLaterButton_Click(object sender, RoutedEventArgs e)
        {
            // Dismisses whichever prompt is current: the detected name first, otherwise the
            // unmeasured key.
            var detected = _detectedHeadphone;
            if (detected != null)
            {
                _headphonePrompts.Dismiss(detected);
            }
            else if (_unmeasuredHeadphone is { } unmeasured)
            {
                _headphonePrompts.Dismiss(UnmeasuredKey(unmeasured));
            }

            UpdateHeadphoneBanner();
        }

        private void SelectHeadphone(string name)
        {
            _headphoneSelected = name;
            // Clearing text that was not empty raises TextChanged, which hides the results list.
            HeadphoneSearchBox.Text = string.Empty;
            // Rebuilds so the combo holds and selects the new name, which is pinned to the top if
            // the filter or limit leaves it out.
            RebuildHeadphoneList();
            ApplyHeadphoneSelection();
        }

        /// <summary>Persists the chosen headphone, pushes it into the live pipeline and refreshes the correction
        /// curve display.</summary>
        private void ApplyHeadphoneSelection()
        {
            // Saved whether or not processing runs, so the choice survives a restart; a running
            // pipeline also gets it at once.
            _headphoneChoice.Save(_headphoneSelected);
            if (_pipeline.IsRunning)
            {
                _pipeline.SetHeadphoneCorrection(_headphoneSelected);
            }

            RefreshCorrectionCurveDisplay();
            UpdateHeadphoneBanner();
        }

        private void HeadphoneSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The returned list holds only catalog matches, without the pinned current selection.
            var matches = RebuildHeadphoneList();
            // Text made only of spaces counts as no filter.
            var hasFilter = HeadphoneSearchBox.Text.Trim().Length > 0;
            HeadphoneResultsList.ItemsSource = hasFilter ? matches : null;
            HeadphoneResultsList.Visibility = hasFilter && matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            HeadphoneNoResultText.Visibility = hasFilter && matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Search box keyboard nav: Enter picks the top match, Down moves into the results list,
        /// Escape clears the filter.</summary>
        private void HeadphoneSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys pass through untouched unless results are showing.
            if (HeadphoneResultsList.Visibility != Visibility.Visible)
            {
                return;
            }

            // Key.Enter and Key.Return share one value in WPF; the pattern binds tighter than &&,
            // so both keys need at least one result.
            if (e.Key is Key.Enter or Key.Return && HeadphoneResultsList.Items.Count > 0)
            {
                PickHeadphoneResult((string)HeadphoneResultsList.Items[0]);
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                // Selecting an index does not move keyboard focus, so the first container is
                // focused too; it may not be generated yet, hence the null check.
                HeadphoneResultsList.SelectedIndex = 0;
                (HeadphoneResultsList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                HeadphoneSearchBox.Text = string.Empty;
                e.Handled = true;
            }
        }

        private void HeadphoneResultsList_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Maps the clicked element to its ListBoxItem; a click on empty space or the scrollbar
            // finds no item and does nothing.
            if (e.OriginalSource is DependencyObject origin
                && ItemsControl.ContainerFromElement(HeadphoneResultsList, origin) is ListBoxItem item
                && item.Content is string name)
            {
                PickHeadphoneResult(name);
            }
        }

        private void HeadphoneResultsList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key is Key.Enter or Key.Return && HeadphoneResultsList.SelectedItem is string chosen)
            {
                PickHeadphoneResult(chosen);
                e.Handled = true;
            }
            else if (e.Key == Key.Up && HeadphoneResultsList.SelectedIndex <= 0)
            {
                HeadphoneSearchBox.Focus();
                e.Handled = true;
            }
        }

        private void PickHeadphoneResult(string name)
        {
            // The choice is set before the search is cleared, so the rebuild triggered by
            // TextChanged already shows it; OnHeadphoneChosen does the rest.
            _headphoneSelected = name;
            HeadphoneSearchBox.Text = string.Empty;
            OnHeadphoneChosen(name);
        }

        private List<string> RebuildHeadphoneList()
        {
            // Every space-separated word must appear in a name, ignoring case and order: "hd 600"
            // matches a name containing both "HD" and "600". Empty text gives no words, All over
            // none is true, and every name passes up to HeadphoneListLimit.
            var words = HeadphoneSearchBox.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var matches = HeadphoneCorrectionCatalog.Names
                .Where(n => words.All(w => n.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .Take(HeadphoneListLimit).ToList();

            // The combo list always holds the current selection, inserted at the top when the
            // filter leaves it out, so SelectedItem can be set.
            var display = new List<string>(matches);
            if (!display.Contains(_headphoneSelected))
            {
                display.Insert(0, _headphoneSelected);
            }

            // Raised while ItemsSource and SelectedItem are replaced; finally resets it even if
            // setting them throws.
            _headphoneListUpdating = true;
            try
            {
                HeadphoneCombo.ItemsSource = display;
                HeadphoneCombo.SelectedItem = _headphoneSelected;
            }
            finally
            {
                _headphoneListUpdating = false;
            }

            return matches;
        }

        private void RefreshOutputDevicesButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshOutputDevices();
        }

        private void RefreshOutputDevices(bool followDefault = false)
        {
            // Keeps the user's current device when it still exists; followDefault skips this so
            // the new default wins.
            var previousId = followDefault ? null : (OutputDeviceCombo.SelectedItem as MMDevice)?.ID;
            var devices = AudioDeviceCatalog.GetRenderDevices();
            OutputDeviceCombo.ItemsSource = devices;
            var defaultDeviceId = AudioDeviceCatalog.DefaultRenderDeviceId();
            // Fallback order: previous device, then the system default, then the first listed;
            // null when there are no devices.
            OutputDeviceCombo.SelectedItem = devices.FirstOrDefault(d => d.ID == previousId)
                ?? devices.FirstOrDefault(d => d.ID == defaultDeviceId)
                ?? devices.FirstOrDefault();
        }

        /// <summary>Last profile used by the user across sessions; null when there is no file yet or it cannot
        /// be read.</summary>
        private static string ReadLastProfileName()
        {
            try
            {
                // Trimmed so a trailing newline doesn't change the name; any read error counts as
                // no file.
                return File.Exists(LastProfilePath) ? File.ReadAllText(LastProfilePath).Trim() : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Startup preset selection. Marker file present → restore the last profile (Hauteur by
        /// default). Otherwise the marker is written and a factory profile is never restored: the last
        /// user-made profile is used, or Hauteur, which is then saved as the last selected one.</summary>
        private static string PickStartupProfile(string last)
        {
            try
            {
                // Once the marker exists, later launches take this branch and restore the last
                // profile.
                if (File.Exists(HeightSwitchMarkerPath))
                {
                    return last ?? "Hauteur";
                }

                // The marker is written before choosing, so the branch below runs on the first
                // launch without it; if writing fails, the plain restore is used and the next
                // launch tries again.
                Directory.CreateDirectory(Path.GetDirectoryName(HeightSwitchMarkerPath)!);
                File.WriteAllText(HeightSwitchMarkerPath, "1");
            }
            catch
            {
                return last ?? "Hauteur";
            }

            // A user-made last profile is kept; a factory profile, or none, falls through to
            // Hauteur.
            if (last != null && !ProfileStore.IsFactoryName(last))
            {
                return last;
            }

            try
            {
                // Records Hauteur as last used; a failure is ignored because the return value
                // applies it for this run anyway.
                File.WriteAllText(LastProfilePath, "Hauteur");
            }
            catch
            {
            }

            return "Hauteur";
        }

        private void RememberLastProfileName(string name)
        {
            // Nothing is written until _lastProfileReady is true, so earlier profile changes are
            // not recorded.
            if (!_lastProfileReady)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LastProfilePath)!);
                File.WriteAllText(LastProfilePath, name);
            }
            catch
            {
            }
        }

        /// <summary>Manage-subscription link: visible only while a subscription is active. The expiry date is
        /// used as a tooltip.</summary>
        private void RefreshSubscriptionButton()
        {
            ManageSubscriptionButton.Visibility = App.IsSubscription ? Visibility.Visible : Visibility.Collapsed;
            // The tooltip needs both an active subscription and a known expiry; the date is shown
            // in local time, day first.
            ManageSubscriptionButton.ToolTip = App.IsSubscription && App.AccessUntilUtc is { } until
                ? LocalizationManager.Instance.Format("SubscriptionActiveUntil", until.ToLocalTime().ToString("dd/MM/yyyy"))
                : null;
        }

        private void ManageSubscriptionButton_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is needed to open a URL in the default browser on .NET Core and
            // later.
            Process.Start(new ProcessStartInfo("https://account.example/mon-abonnement.html") { UseShellExecute = true });
        }

        /// <summary>Expired/revoked subscription: stop processing. No-op if inactive.</summary>
        public void StopProcessingForLicense()
        {
            if (_pipeline.IsRunning)
            {
                StopProcessing();
            }
        }

        // ---- FPS boost window ----------------------------------------------------------------------

        private void FpsBoostButton_Click(object sender, RoutedEventArgs e)
        {
            // The boost window needs a target process, so the user is asked to pick one first.
            if (ProcessCombo.SelectedItem is not CandidateProcess target)
            {
                ErrorText.Text = LocalizationManager.Instance["ErrorSelectProcess"];
                return;
            }

            var window = new FpsBoostWindow(target)
            {
                Owner = this
            };
            // Modal and owned by this window, which is blocked until it closes.
            window.ShowDialog();
        }

        // ---- Custom title bar ----------------------------------------------------------------------

        /// <summary>Minimize button: minimizes the window.</summary>
        private void MinimizeButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>Maximize button: toggles maximize/restore.</summary>
        private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        /// <summary>Close button: confirms before quitting while processing is running.</summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // When idle the window closes at once; while running, any answer but Yes cancels, and
            // No is the default button.
            if (_pipeline.IsRunning
                && System.Windows.MessageBox.Show(this, LocalizationManager.Instance["CloseWhileRunningMessage"],
                    LocalizationManager.Instance["CloseWhileRunningTitle"], MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            Close();
        }

        /// <summary>Language switch: applies the choice and syncs the language radio buttons.</summary>
        private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is French; any other index is English.
            LocalizationManager.Instance.Language = LanguageCombo.SelectedIndex == 0 ? AppLanguage.French : AppLanguage.English;
            // The radios may not exist yet if this fires while the XAML is still loading.
            if (LangFrRadio is not null && LangEnRadio is not null)
            {
                LangFrRadio.IsChecked = LanguageCombo.SelectedIndex == 0;
                LangEnRadio.IsChecked = LanguageCombo.SelectedIndex != 0;
            }
        }

        private void LangRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Guards against Checked firing during load, before the combo and its two items exist.
            if (LanguageCombo is null || LanguageCombo.Items.Count < 2)
            {
                return;
            }

            // This raises LanguageCombo_SelectionChanged, which sets the radios to the values they
            // already have, so Checked is not raised again.
            LanguageCombo.SelectedIndex = sender == LangFrRadio ? 0 : 1;
        }

        /// <summary>Updates the dot and button label from the latest update check.</summary>
        private void RefreshUpdateState()
        {
            // The controls may not exist yet if this runs before load.
            if (UpdateDot is null || CheckForUpdatesButton is null)
            {
                return;
            }

            var loc = LocalizationManager.Instance;
            // Any other status hides the dot and shows the plain check label.
            switch (_updateStatus)
            {
                case UpdateCheckStatus.UpToDate:
                    UpdateDot.Fill = (Brush)FindResource("SuccessBrush");
                    UpdateDot.Visibility = Visibility.Visible;
                    CheckForUpdatesButton.Content = loc["UpdateStateUpToDate"];
                    break;
                case UpdateCheckStatus.UpdateAvailable:
                    UpdateDot.Fill = (Brush)FindResource("WarningBrush");
                    UpdateDot.Visibility = Visibility.Visible;
                    CheckForUpdatesButton.Content = loc["UpdateStateAvailable"];
                    break;
                default:
                    UpdateDot.Visibility = Visibility.Collapsed;
                    CheckForUpdatesButton.Content = loc["CheckUpdatesButton"];
                    break;
            }
        }

        // ---- Launch at Windows startup (silent) ---------------------------------------------------

        private void LaunchAtStartupCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as off.
            StartupLaunchManager.SetEnabled(LaunchAtStartupCheckBox.IsChecked == true);
        }
    }
}
