using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using QuaneTia.Core.Devices;
using QuaneTia.Core.Dsp;
using QuaneTia.Core.Licensing;
using QuaneTia.UI.Localization;
using QuaneTia.Core.Presets;

namespace QuaneTia.UI;

/// <summary>
/// Main window: profiles, latency, Start/Stop of the processing, and the
/// Install page.
/// </summary>
public partial class MainWindow : Window
{
    private void NoiseGateThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // This can fire during XAML initialisation, before the named slider field is assigned.
        if (NoiseGateThresholdSlider is null)
        {
            return;
        }

        _pipeline.NoiseGateThresholdDb = (float)NoiseGateThresholdSlider.Value;
    }

    /// <summary>
    /// Applies the selected model's correction and updates the profile
    /// selection. Ignored while the list is being repopulated.
    /// </summary>
    private void HeadphoneCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The flag stops rebuilds of the list from applying a correction and switching profiles as
        // if the user had chosen one.
        if (_headphoneListUpdating || HeadphoneCombo.SelectedItem is not string chosen)
        {
            return;
        }

        _headphoneSelected = chosen;
        OnHeadphoneChosen(chosen);
    }

    /// <summary>
    /// A headphone was chosen in the list. Applies its correction and, for a
    /// legacy SteelSeries model, selects the "Pas prioritaires" profile.
    /// </summary>
    private void OnHeadphoneChosen(string chosen)
    {
        ApplyHeadphoneSelection();

        // A legacy SteelSeries model switches to the without-priority profile
        // when it isn't selected yet and the list offers it.
        if (HeadphoneCorrectionCatalog.IsLegacyModel(_headphoneSelected)
            && _headphoneSelected.StartsWith("SteelSeries", StringComparison.OrdinalIgnoreCase)
            && ProfileCombo.SelectedItem as string != "Pas prioritaires"
            && ((IList<string>)ProfileCombo.ItemsSource).Contains("Pas prioritaires"))
        {
            ProfileCombo.SelectedItem = "Pas prioritaires";
        }
    }

    /// <summary>
    /// Shows on the EQ graph the selected headphone's correction gain at each
    /// default band frequency.
    /// </summary>
    private void RefreshCorrectionCurveDisplay()
    {
        var headphone = _headphoneSelected;
        var map = new Dictionary<float, double>();
        foreach (var band in GraphicEqBands.Defaults)
        {
            // The gains are keyed by each default band's centre frequency, so the graph shows the
            // correction only at those points.
            float f = band.CenterFrequencyHz;
            map[f] = HeadphoneCorrectionCatalog.GetGainDb(headphone, f);
        }
        EqGraph.SetCorrectionGains(map);
    }

    /// <summary>Opens the surround setup guide.</summary>
    private void SpatialSoundGuideButton_Click(object sender, RoutedEventArgs e)
    {
        new SurroundSetupGuideWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Shows or hides the chrome-free in-game profile overlay, preloaded
    /// with the currently selected profile.
    /// </summary>
    private void OverlayCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (OverlayCheckBox.IsChecked == true)
        {
            // The overlay is shown even with no profile selected; it then keeps whatever profile
            // it had before.
            if (ProfileCombo.SelectedItem is string name)
            {
                _overlayWindow.SetActiveProfile(name);
            }

            _overlayWindow.Show();
        }
        else
        {
            _overlayWindow.Hide();
        }
    }

    // ---- Profile exchange (import / export) -------------------------------

    private void ImportProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = LocalizationManager.Instance["ProfileFileFilter"],
            Title = LocalizationManager.Instance["ImportAskTitle"],
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            ApplyImportedProfile(ProfileExchange.ParseFile(dialog.FileName));
        }
        catch (Exception ex)
        {
            ShowImportError(ex);
        }
    }

    private void PasteProfileButton_Click(object sender, RoutedEventArgs e)
    {
        string? text = null;
        try
        {
            // ContainsText or GetText can throw while another process holds the clipboard. That
            // case ends up with text null and is reported as an empty clipboard.
            text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
        }
        catch
        {
            // Clipboard momentarily held by another process.
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            ErrorText.Text = LocalizationManager.Instance.Format(
                "ErrorImportFailed", LocalizationManager.Instance["ImportClipboardEmpty"]);
            return;
        }

        try
        {
            ApplyImportedProfile(ProfileExchange.Parse(text));
        }
        catch (Exception ex)
        {
            ShowImportError(ex);
        }
    }

    /// <summary>
    /// Saves an imported profile under a free name, builds it, and offers —
    /// rather than imposing — its headphone correction.
    /// </summary>
    private void ApplyImportedProfile(ProfileImportResult result)
    {
        var profile = result.Profile;
        // The name is made unique against stored names before saving, so an import never
        // overwrites an existing profile.
        profile.Name = ProfileExchange.UniqueName(
            profile.Name, _profileStore.ListProfileNames());

        _profileStore.Save(profile);
        RefreshProfileCombo(profile.Name);
        ErrorText.Text = string.Empty;

        // A profile imported from a value list already carries a headphone
        // curve: the headphone correction is switched off so it isn't applied
        // twice, and the user is told why.
        if (result.FromValueList && !_headphoneSelected.Equals("Aucun / générique", StringComparison.OrdinalIgnoreCase))
        {
            if (_detectedHeadphone is not null)
            {
                // Dismissing the prompt for the detected model stops it being offered again right
                // after the correction is switched off.
                _headphonePrompts.Dismiss(_detectedHeadphone);
            }

            SelectHeadphone("Aucun / générique");
            MessageBox.Show(
                this,
                LocalizationManager.Instance["ImportSiteCurveCutCorrection"],
                LocalizationManager.Instance["ImportAskTitle"],
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        // An imported profile may name the headphone it was built for: offer
        // that correction rather than imposing it.
        var headphone = result.HeadphoneModel;
        // The comparison runs after any switch to "Aucun / générique" above, so a named model can
        // still be offered after the cut.
        if (headphone is null
            || headphone.Equals(_headphoneSelected, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var choice = MessageBox.Show(
            this,
            LocalizationManager.Instance.Format("ImportAskCorrection", headphone),
            LocalizationManager.Instance["ImportAskTitle"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (choice == MessageBoxResult.Yes)
        {
            SelectHeadphone(headphone);
        }
    }

    private void ShowImportError(Exception ex)
    {
        // Import failures get a localized reason. Any other exception, such as a file read error,
        // shows its own message. An unknown reason falls back to "not a profile".
        var detail = ex is ProfileImportException pie
            ? LocalizationManager.Instance[pie.Reason switch
            {
                ProfileImportFailure.TooLarge => "ImportReasonTooLarge",
                ProfileImportFailure.NotJson => "ImportReasonNotJson",
                ProfileImportFailure.UnsupportedVersion => "ImportReasonUnsupportedVersion",
                _ => "ImportReasonNotAProfile",
            }]
            : ex.Message;
        ErrorText.Text = LocalizationManager.Instance.Format("ErrorImportFailed", detail);
    }

    /// <summary>
    /// Exports the profile currently shown in the sliders — including any
    /// unsaved edits — to a portable .json file.
    /// </summary>
    private void ExportProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Exports use the slider values, so unsaved edits are included; "Profil" is the name used
        // when nothing is selected. Invalid filename characters become '_' only in the suggested
        // file name; the name inside the profile is kept as is.
        var name = ProfileCombo.SelectedItem as string ?? "Profil";
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray());

        var dialog = new SaveFileDialog
        {
            Filter = LocalizationManager.Instance["ProfileFileFilter"],
            Title = LocalizationManager.Instance["ExportButton"],
            FileName = "QuaneTia - " + safe + ".json",
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            File.WriteAllText(
                dialog.FileName,
                ProfileExchange.Export(BuildProfileFromSliders(name), _headphoneSelected));
            ErrorText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            ErrorText.Text = LocalizationManager.Instance.Format("ErrorExportFailed", ex.Message);
        }
    }

    // ---- Profiles ---------------------------------------------------------

    /// <summary>
    /// Opens our own save dialog (see <see cref="SaveProfileNameWindow"/>),
    /// pre-filled with the selected profile's name unless it is a factory
    /// profile, then builds a profile from the slider values and stores it
    /// under the chosen name.
    /// </summary>
    private void SaveProfileButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = ProfileCombo.SelectedItem as string ?? string.Empty;

        // A factory name is not pre-filled, so saving from it prompts for a new name instead of
        // reusing the factory one.
        var dialog = new SaveProfileNameWindow(
            ProfileStore.IsFactoryName(selected) ? string.Empty : selected)
        {
            Owner = this,
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        _profileStore.Save(BuildProfileFromSliders(dialog.ProfileName));
        RefreshProfileCombo(dialog.ProfileName);
        ErrorText.Text = string.Empty;
    }

    private void DeleteProfileButton_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is not string selectedProfile)
        {
            return;
        }

        // Seeded profiles can never be deleted. At least one profile must always remain.
        if (ProfileStore.IsSeededName(selectedProfile))
        {
            ErrorText.Text = LocalizationManager.Instance["ErrorDeleteFactoryProfile"];
            return;
        }

        var count = _profileStore.ListProfileNames().Count;
        if (count <= 1)
        {
            ErrorText.Text = LocalizationManager.Instance["ErrorDeleteLastProfile"];
            return;
        }

        var confirm = new DeleteProfileConfirmWindow(selectedProfile)
        {
            Owner = this,
        };
        if (confirm.ShowDialog() != true)
        {
            return;
        }

        _profileStore.Delete(selectedProfile);
        // Passing null leaves RefreshProfileCombo to choose the selection, since the deleted name
        // no longer exists.
        RefreshProfileCombo(null);
        ErrorText.Text = string.Empty;
    }

    // ---- Capture lifecycle ------------------------------------------------

    private void StartStopButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;

        // Any manual start/stop button supersedes whatever automatic start the
        // detector may currently have lined up.
        _autoStartCts?.Cancel();
        // This is cleared before the stop/start branch, so a manual start never counts as
        // auto-started.
        _autoStartedPid = 0;

        if (_pipeline.IsRunning)
        {
            StopProcessing();
            return;
        }

        StartProcessing(false);
    }

    /// <summary>
    /// Stops the processing and the buffer readout, and refreshes the
    /// status text.
    /// </summary>
    private void StopProcessing()
    {
        // Every stop forgets the auto-started process. A caller that restarts must restore the id
        // itself afterwards, as the cable repair does.
        _autoStartedPid = 0;
        _pipeline.Stop();
        _bufferTimer.Stop();
        BufferText.Text = string.Empty;
        RefreshDynamicText();
    }

    private QuaneTia.Core.Devices.AutoStartAttempt StartProcessing(bool automatic)
    {
        if (!LicenseGate.IsOpen)
        {
            // Processing only starts while the licence gate is open.
            ErrorText.Text = LocalizationManager.Instance["LicenseGateClosed"];
            return QuaneTia.Core.Devices.AutoStartAttempt.Error;
        }

        if (ProcessCombo.SelectedItem is not CandidateProcess candidate
            || OutputDeviceCombo.SelectedItem is not MMDevice outputDevice)
        {
            ErrorText.Text = LocalizationManager.Instance["ErrorSelectProcess"];
            return QuaneTia.Core.Devices.AutoStartAttempt.Error;
        }

        // Zero, negative or non-numeric latency is refused before anything is started.
        if (!int.TryParse(LatencyTextBox.Text, out var latencyMs) || latencyMs <= 0)
        {
            ErrorText.Text = LocalizationManager.Instance["ErrorLatencyInvalid"];
            return QuaneTia.Core.Devices.AutoStartAttempt.Error;
        }

        // Re-checked on every start: without the virtual cable nothing can be
        // routed.
        if (AudioDeviceCatalog.GetVirtualCableInputDevice() is null)
        {
            if (automatic)
            {
                // An automatic start must not raise the install window over
                // the game.
                ErrorText.Text = LocalizationManager.Instance["AutoStartNoCable"];
            }
            else
            {
                var missing = new VBCableMissingWindow { Owner = this };
                missing.ShowDialog();
            }
            return QuaneTia.Core.Devices.AutoStartAttempt.Error;
        }

        // With no selection, the profile is built under the name "Default".
        var profileName = ProfileCombo.SelectedItem as string ?? "Default";
        var profile = BuildProfileFromSliders(profileName);

        try
        {
            // These properties and the correction are set after Start, so they are applied to the
            // running pipeline. The UI mode decides whether slider values or the competitive
            // defaults win.
            _pipeline.BinauralRequested = true;
            _pipeline.Start(candidate.ProcessId, outputDevice, profile, latencyMs);

            if (_isCustomMode)
            {
                ApplyCurrentUiSettingsToPipeline();
            }
            else
            {
                ApplyCompetitiveDefaultsToPipelineAndUi();
            }

            _pipeline.UseShapeJudge = ShapeJudgeCheckBox.IsChecked == true;
            ApplyAtkEngineSlidersToPipeline();
            _pipeline.SetHeadphoneCorrection(_headphoneSelected);

            _overlayWindow.SetActiveProfile(profileName);

            _bufferTimer.Start();
            RefreshDynamicText();
            return QuaneTia.Core.Devices.AutoStartAttempt.Started;
        }
        catch (Exception ex)
        {
            // An automatic start that found no audio session is deferred
            // instead of reported.
            bool noSession = ex is PerAppAudioRoutingException
                || ex.InnerException is PerAppAudioRoutingException;
            if (automatic && noSession)
            {
                // Stop runs before returning Deferred, so a later retry starts from a stopped
                // pipeline.
                _pipeline.Stop();
                return QuaneTia.Core.Devices.AutoStartAttempt.Deferred;
            }

            LogCrash(ex, "StartStopButton_Click");

            // Walks to the innermost exception, because the HRESULT that matters may sit several
            // wrappers deep. The outer message is still the one shown in the generic case.
            var pipelineScopeCause = ex;
            while (pipelineScopeCause.InnerException is not null)
            {
                pipelineScopeCause = pipelineScopeCause.InnerException;
            }

            if (ex is PerAppAudioRoutingException
                || pipelineScopeCause is PerAppAudioRoutingException)
            {
                ErrorText.Text = LocalizationManager.Instance["ErrorNoAudioSession"];
            }
            // AUDCLNT_E_DEVICE_IN_USE
            else if (pipelineScopeCause.HResult == unchecked((int)0x8889000A))
            {
                ErrorText.Text = LocalizationManager.Instance["ErrorDeviceInUse"];
            }
            else
            {
                ErrorText.Text = LocalizationManager.Instance.Format("ErrorStartFailed",
                    $"{ex.GetType().Name} (0x{ex.HResult:X8}): {ex.Message}{Environment.NewLine}{ex}");
            }
            // Stop runs on every failure path, even though Start threw. Settings applied before
            // the throw must not leave the pipeline half-running.
            _pipeline.Stop();
            return QuaneTia.Core.Devices.AutoStartAttempt.Error;
        }
    }

    // ---- Simplified / Advanced mode ---------------------------------------

    private void ModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _isCustomMode = ModeCombo.SelectedIndex == 1;
    }

    // ---- Main tabs --------------------------------------------------------

    private void MainTab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before these page fields exist.
        // InstallPage is checked separately because the other tabs work without it.
        if (GeneralPage is null || AtkPage is null || EqPage is null || AdvancedPage is null || HelpPage is null)
        {
            return;
        }

        GeneralPage.Visibility = sender == TabGeneral ? Visibility.Visible : Visibility.Collapsed;
        AtkPage.Visibility = sender == TabAtk ? Visibility.Visible : Visibility.Collapsed;
        EqPage.Visibility = sender == TabEq ? Visibility.Visible : Visibility.Collapsed;
        AdvancedPage.Visibility = sender == TabAdvanced ? Visibility.Visible : Visibility.Collapsed;
        HelpPage.Visibility = sender == TabHelp ? Visibility.Visible : Visibility.Collapsed;

        if (InstallPage is not null)
        {
            InstallPage.Visibility = sender == TabInstall ? Visibility.Visible : Visibility.Collapsed;

            // Current state, not a snapshot: rebuilt whenever the tab is shown.
            if (sender == TabInstall)
            {
                RefreshUninstallCards();
            }
        }

        // Queued at Loaded priority so the page that just became visible has been laid out before
        // it is measured against the scroller.
        Dispatcher.BeginInvoke(FitPageToView, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Scales the shown page until its full content fits the scroller's visible
    /// width and height, so the tab area never scrolls at the default window
    /// size. Scale only ever shrinks — never below 0.7 — and is re-evaluated
    /// on every tab switch because the tabs hold different amounts of content.
    /// </summary>
    private void FitPageToView()
    {
        // Pages without a transform of their own still get it reset to null, so a scale left from
        // an earlier visit never carries over. Pages that are hidden, or a scroller not yet laid
        // out (height zero), are skipped and stay unscaled.
        foreach (FrameworkElement page in new FrameworkElement[] { GeneralPage, AdvancedPage, InstallPage })
        {
            page.LayoutTransform = null;
            if (page.Visibility != Visibility.Visible || PagesScroller.ActualHeight <= 0)
            {
                continue;
            }
            // Twelve pixels are held back from the width, presumably for the scroller's vertical
            // bar. The page is measured at width divided by scale, so once it is shrunk it is laid
            // out wider and wraps less.
            double availableWidth = PagesScroller.ActualWidth - 12;
            double availableHeight = PagesScroller.ActualHeight;
            double scale = 1.0;
            // Four passes are enough: each pass sets scale to available over needed. Example: 900
            // available, 1200 needed gives 0.75. Text that re-wraps at the new width can then
            // change the needed height again.
            for (int i = 0; i < 4; i++)
            {
                page.Measure(new Size(availableWidth / scale, double.PositiveInfinity));
                double needed = page.DesiredSize.Height * scale;
                if (needed <= availableHeight)
                {
                    break;
                }
                // The 0.7 floor wins over a full fit, so a very tall page can still scroll.
                // Example: 900 available and 1500 needed gives 0.6, which is raised to 0.7.
                scale = Math.Max(0.7, scale * availableHeight / needed);
            }
            if (scale < 1.0)
            {
                page.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);
            }
        }
    }

    /// <summary>
    /// Shows the Install tab's green/red header and issues list for the outcome
    /// of <see cref="InstallationChecker.Check"/>.
    /// </summary>
    private void RefreshInstallationStatus()
    {
        if (TabInstall is null || InstallIssuesPanel is null)
        {
            return;
        }

        var report = InstallationChecker.Check(
            (OutputDeviceCombo.SelectedItem as MMDevice)?.ID);

        var loc = LocalizationManager.Instance;
        var brush = (System.Windows.Media.Brush)FindResource(
            report.Ok ? "SuccessBrush" : "ErrorBrush");

        TabInstall.Content = new System.Windows.Controls.TextBlock
        {
            Text = loc["TabInstallLabel"],
            Foreground = brush,
            FontSize = 11.5,
        };
        TabInstall.Foreground = brush;
        InstallStatusTitle.Foreground = brush;
        InstallStatusTitle.Text = loc[report.Ok ? "InstallOkTitle" : "InstallProblemTitle"];

        // One button per actionable issue: install for a missing cable, the
        // format fix for a cable in the wrong format.
        InstallVBCableButton.Visibility = report.Issues.Contains(InstallationIssue.VirtualCableMissing)
            ? Visibility.Visible
            : Visibility.Collapsed;
        InstallFixCableButton.Visibility = report.Issues.Contains(InstallationIssue.VirtualCableFormat)
            ? Visibility.Visible
            : Visibility.Collapsed;

        InstallIssuesPanel.Children.Clear();
        // Issues are numbered from 1 only when something is wrong. The OK state shows one
        // unnumbered line. An unknown format shows "?".
        var lines = report.Ok
            ? new[] { loc["InstallOkDetail"] }
            : report.Issues.Select(issue => issue switch
            {
                InstallationIssue.VirtualCableMissing => loc["InstallIssueCableMissing"],
                InstallationIssue.VirtualCableOutput16Missing => loc["InstallIssueCable16Missing"],
                InstallationIssue.VirtualCableFormat => loc.Format(
                    "InstallIssueCableFormat", report.CableFormat ?? "?"),
                InstallationIssue.SpatialAudioCable => loc["InstallIssueSpatialCable"],
                InstallationIssue.SpatialAudioOutputUnavailable => loc["InstallIssueSpatialOutput"],
                InstallationIssue.OsEnhancementsOn => loc["InstallIssueEnhancements"],
                _ => loc["InstallIssueCableDefault"],
            }).ToArray();
        for (int i = 0; i < lines.Length; i++)
        {
            string text = report.Ok ? lines[i] : $"{i + 1}. {lines[i]}";
            InstallIssuesPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 17,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
            });
        }
    }

    private void InstallRecheckButton_Click(object sender, RoutedEventArgs e)
    {
        InstallFixStatus.Text = string.Empty;
        RefreshInstallationStatus();
        // Other audio software may have been installed or removed since the
        // page was opened.
        RefreshUninstallCards();
        Dispatcher.BeginInvoke(FitPageToView, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Rebuilds the Install page's card of other installed sound tools — with
    /// a remove button for those that conflict — and the VB-Cable uninstall
    /// option.
    /// </summary>
    private void RefreshUninstallCards()
    {
        var loc = LocalizationManager.Instance;

        OtherToolsPanel.Children.Clear();
        var tools = InstalledAudioSoftware.OtherSoundTools();
        // The card is hidden when no other tools are found. Only conflicting tools get a remove
        // button.
        OtherToolsCard.Visibility = tools.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        foreach (var tool in tools)
        {
            var row = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 0, 0, 8) };

            if (tool.Conflict)
            {
                var remove = new System.Windows.Controls.Button
                {
                    Content = loc["OtherToolsRemoveButton"],
                    Style = (Style)FindResource("V5GhostButtonStyle"),
                    Padding = new Thickness(14, 6, 14, 6),
                };
                // Each button captures its own loop variable, because foreach gives a fresh
                // variable on every pass.
                remove.Click += (_, _) => RemoveOtherTool(tool);
                System.Windows.Controls.DockPanel.SetDock(remove, System.Windows.Controls.Dock.Right);
                row.Children.Add(remove);
            }

            var text = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = tool.Name,
                FontSize = 15,
                Foreground = (System.Windows.Media.Brush)FindResource("V5TextBrush"),
            });
            text.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = loc[tool.Conflict ? "OtherToolsConflictHint" : "OtherToolsWarnHint"],
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("V5MutedBrush"),
            });
            row.Children.Add(text);

            OtherToolsPanel.Children.Add(row);
        }

        // The cable removal is only pre-checked when it was installed by us:
        // another application may rely on a cable it put on this machine.
        bool vbCablePresent = InstalledAudioSoftware.VBCableUninstallCommand() is not null;
        // Without an uninstall command the checkbox is disabled and unchecked, so the uninstall
        // never tries to remove the cable.
        UninstallVBCableCheckBox.IsEnabled = vbCablePresent;
        UninstallVBCableCheckBox.IsChecked = vbCablePresent && InstalledAudioSoftware.VBCableInstalledByUs;
        UninstallVBCableHint.Text = !vbCablePresent
            ? loc["UninstallVBCableNone"]
            : InstalledAudioSoftware.VBCableInstalledByUs
                ? loc["UninstallVBCableOurs"]
                : loc["UninstallVBCableNotOurs"];
    }

    /// <summary>
    /// Asks for confirmation, then launches the other tool's uninstaller and
    /// reports whether it could be started.
    /// </summary>
    private void RemoveOtherTool(InstalledProgram tool)
    {
        var loc = LocalizationManager.Instance;
        var choice = MessageBox.Show(
            this,
            string.Format(loc["OtherToolsConfirm"], tool.Name),
            tool.Name,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (choice != MessageBoxResult.Yes)
        {
            return;
        }

        // The other application isn't closed here: its own uninstaller
        // takes care of that.
        InstallFixStatus.Text = InstalledAudioSoftware.Launch(tool.UninstallCommand)
            ? string.Format(loc["OtherToolsLaunched"], tool.Name)
            : string.Format(loc["OtherToolsFailed"], tool.Name);
    }

    /// <summary>
    /// After confirmation, stops the processing, restores the audio routing,
    /// optionally launches the VB-Cable uninstaller, then launches the app's
    /// own uninstaller and shuts down.
    /// </summary>
    private void UninstallButton_Click(object sender, RoutedEventArgs e)
    {
        var loc = LocalizationManager.Instance;
        var command = InstalledAudioSoftware.OwnUninstallCommand();
        if (command is null)
        {
            InstallFixStatus.Text = loc["UninstallNotInstalled"];
            return;
        }

        bool removeCable = UninstallVBCableCheckBox.IsChecked == true;
        var choice = MessageBox.Show(
            this,
            loc[removeCable ? "UninstallConfirmWithCable" : "UninstallConfirm"],
            "Priravio Studio",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (choice != MessageBoxResult.Yes)
        {
            return;
        }

        // The order is stop, restore routing, cable uninstaller, own uninstaller. Shutdown happens
        // only if our uninstaller actually launched; otherwise the app stays open with routing
        // already restored.
        if (_pipeline.IsRunning)
        {
            _pipeline.Stop();
        }

        // Back to the audio routing as it was before the app changed it.
        VirtualCable.Restore();

        // The cable's uninstaller is launched before ours.
        if (removeCable)
        {
            // The command is looked up again at confirm time, in case the cable was removed after
            // the page was built.
            var cableCommand = InstalledAudioSoftware.VBCableUninstallCommand();
            if (cableCommand is not null)
            {
                InstalledAudioSoftware.Launch(cableCommand);
            }
        }

        if (InstalledAudioSoftware.Launch(command))
        {
            // The uninstaller is running: shut down so no files stay in use.
            Application.Current.Shutdown();
        }
        else
        {
            InstallFixStatus.Text = loc["UninstallFailed"];
        }
    }

    private void InstallFixCableButton_Click(object sender, RoutedEventArgs e)
    {
        var loc = LocalizationManager.Instance;
        // The format is not changed while the pipeline is running; the user must stop first.
        if (_pipeline.IsRunning)
        {
            InstallFixStatus.Text = loc["InstallFixStopFirst"];
            return;
        }

        // Success needs both the fixer's result and the re-check. The format button is still
        // visible when the issue list again reports the wrong format.
        bool applied = CableFormatFixer.TryFix();
        RefreshInstallationStatus();
        InstallFixStatus.Text = loc[applied && InstallFixCableButton.Visibility != Visibility.Visible
            ? "InstallFixDone"
            : "InstallFixFailed"];
    }

    private void InstallRepairCableButton_Click(object sender, RoutedEventArgs e)
    {
        var loc = LocalizationManager.Instance;
        // These are captured before StopProcessing clears _autoStartedPid. The pid is written back
        // after the restart, because StartProcessing(false) leaves it at zero.
        bool wasRunning = _pipeline.IsRunning;
        int wasAutoPid = _autoStartedPid;

        // Stop like any other Stop — but bring the processing back once the
        // cable is reinstalled.
        if (wasRunning)
        {
            StopProcessing();
        }

        bool installed = VirtualCable.Setup(
            Path.Combine(AppContext.BaseDirectory, "Assets", "priravio-cable.ico"),
            true);
        RefreshInstallationStatus();
        InstallFixStatus.Text = loc[installed ? "InstallRepairDone" : "InstallRepairFailed"];

        // The restart ignores the result of the install. If the cable is still missing,
        // StartProcessing shows the missing-cable window, since this is a manual start.
        if (wasRunning)
        {
            StartProcessing(false);
            _autoStartedPid = wasAutoPid;
        }
    }

    private void InstallOpenSoundSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("control.exe", "mmsys.cpl") { UseShellExecute = true });
    }

    private void InstallVBCableButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new VBCableMissingWindow { Owner = this };
        window.ShowDialog();
        RefreshInstallationStatus();
    }

    private void FaqButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://audio-tool.example/faq") { UseShellExecute = true });
    }
}
