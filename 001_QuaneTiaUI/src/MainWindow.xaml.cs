using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using QuaneTia.Core;
using QuaneTia.Core.Devices;
using QuaneTia.Core.Dsp;
using QuaneTia.Core.Presets;
using QuaneTia.Hotkeys;
using QuaneTia.UI.Localization;
using QuaneTia.UI.Overlay;

namespace QuaneTia.UI;

/// <summary>
/// Main window. A thin layer gluing the UI controls to <see
/// cref="Core.AudioProcessingPipeline"/> — all DSP stays in
/// QuaneTia.Core so this is the only part that ever needs WPF.
/// </summary>
public partial class MainWindow : Window
{
    private void TourDoneButton_Click(object sender, RoutedEventArgs e)
    {
        // The game-only card was opened on its own: just close it.
        if (_codOnly)
        {
            // The standalone card path never subscribed the tour handlers and never wrote the
            // first-launch flag, so it only resets the step and hides the overlay.
            _codOnly = false;
            _tourStep = 0;
            TourOverlay.Visibility = Visibility.Collapsed;
            return;
        }
        // Unsubscribing the tour hooks stops later tab or button clicks and layout passes from
        // driving a tour that has already ended.
        TabInstall.Checked -= Tour_InstallChecked;
        InstallRepairCableButton.Click -= Tour_RepairClicked;
        RootGrid.LayoutUpdated -= Tour_LayoutUpdated;
        // Passing null removes the running bounce animation from the arrow's X offset.
        TourArrowBounce.BeginAnimation(TranslateTransform.XProperty, null);
        TourOverlay.Visibility = Visibility.Collapsed;
        _tourStep = 0;
        _tourTarget = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TourFlag)!);
            // The file's presence marks the tour as done; its content, a round-trip timestamp, is
            // only informational.
            File.WriteAllText(TourFlag, DateTime.Now.ToString("O"));
        }
        catch
        {
            // the tour simply shows again next launch
        }
        TabGeneral.IsChecked = true;
    }

    private void CodTutoButton_Click(object sender, RoutedEventArgs e)
    {
        _codOnly = true;
        // Step 3 is the game-specific card, shown here without going through the earlier steps.
        _tourStep = 3;
        TourOverlay.Visibility = Visibility.Visible;
        ShowCodCard();
    }

    private Rect _tourLastRect = Rect.Empty;
    private readonly AudioProcessingPipeline _pipeline = new();
    private readonly ProfileStore _profileStore = new();
    private readonly HeadphonePromptMemory _headphonePrompts = new();
    private readonly HeadphoneChoiceStore _headphoneChoice = new();
    private readonly GameWatchSettings _gameWatch = new();
    // The hardware profile the user confirmed ("Aucun / générique" by default).
    private string _headphoneSelected = "Aucun / générique";
    private readonly GlobalHotkeyManager _hotkeys = new();
    private readonly OverlayWindow _overlayWindow = new();
    private readonly DispatcherTimer _bufferTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    // Worst playback-timing reading of the current 3-tick window.
    private readonly double[] _timingWorst = new double[2]; // render, capture
    private readonly int[] _timingLate = new int[2];
    // Whether the user is currently looking at QuaneTia — while it's in the
    // background the level bars aren't visible, so we skip the per-frame UI
    // marshalling entirely (the pipeline itself keeps running regardless).
    // Written from the UI thread (Activated/Deactivated), read from the audio
    // service thread when deciding if a level update is worth marshalling.
    private volatile bool _windowInFront = true;

    public MainWindow()
    {
        InitializeComponent();
        FitStartupSize();
        SetupWzBanner();
        LoadEngineSettings();
        LoadAdvancedSettings();
        VersionText.Text = $"{LocalizationManager.Instance["AppTagline"]} · v{App.CurrentVersion}";
        Loaded += MainWindow_Loaded;
        _pipeline.LevelsChanged += Pipeline_LevelsChanged;
        _pipeline.SpectrumChanged += Pipeline_SpectrumChanged;
        // Runs every 300 ms on the UI thread: it refreshes the buffer readout, accumulates timing
        // data and recovers a capture backlog when one has built up.
        _bufferTimer.Tick += (_, _) =>
        {
            BufferText.Text = LocalizationManager.Instance.Format(
                "BufferLabel", _pipeline.CaptureBufferedMs.ToString("0"))
                + $"  (réserve {_pipeline.BridgeCushionMs:0} ms, vitesse {_pipeline.BridgeSpeedPercent:+0.00;-0.00} %, {_pipeline.BridgeUnderrunCount} pauses)";
            LogPlaybackTiming();
            _pipeline.RecoverCaptureBacklogIfNeeded();
            // Surface a recorded capture failure, unless another error is
            // already on screen.
            if (_pipeline.LastCaptureError is Exception captureError
                && ErrorText.Text.Length == 0)
            {
                ErrorText.Text = LocalizationManager.Instance.Format(
                    "ErrorStartFailed", captureError.Message);
            }
            ThumpLevelText.Text = $"{_pipeline.FootstepThumpLevelDb:0} dB";
            PresenceLevelText.Text = $"{_pipeline.FootstepPresenceLevelDb:0} dB";
            // Running with a multichannel capture: show per-channel peaks and
            // dump them to CSV, both before and after processing.
            if (_pipeline.IsRunning && _pipeline.CaptureChannelCount >= 8)
            {
                float[] peaksDb = _pipeline.ReadRawChannelPeaksDb();
                // Live on-screen per-channel readout.
                string formatted = "";
                for (int ch = 0; ch < peaksDb.Length; ch++)
                    formatted += $"Ch{ch}:{peaksDb[ch],4:0}  ";
                RawChannelLevelsText.Text = formatted;
                LogChannelPeaks(peaksDb, "channel-diagnostic-log.csv");
                LogChannelPeaks(_pipeline.ReadPostEngineChannelPeaksDb(), "channel-diagnostic-post-log.csv");
            }
            else
            {
                RawChannelLevelsText.Text = string.Empty;
            }
            if (_pipeline.IsRunning)
            {
                LogLevelSample(_pipeline.FootstepThumpLevelDb, _pipeline.FootstepPresenceLevelDb,
                    _pipeline.CompressorIsEnabledAndAlive, _pipeline.CompressorLastGain,
                    _pipeline.CompressorLastGiveBack, _pipeline.CompressorLastProtectedBandDb);
            }
        };
        LocalizationManager.Instance.PropertyChanged += (_, _) => RefreshDynamicText();
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // The pipeline is stopped before the process goes down, so the audio devices are
            // released.
            LogCrash(e.ExceptionObject as Exception, "AppDomain.UnhandledException");
            _pipeline.Stop();
        };
        Application.Current.DispatcherUnhandledException += (_, e) =>
        {
            LogCrash(e.Exception, "DispatcherUnhandledException");
            _pipeline.Stop();
            ErrorText.Text = LocalizationManager.Instance.Format("ErrorUnexpected", e.Exception.Message);
            // Marking the exception handled keeps the app running with the pipeline stopped and
            // the message on screen.
            e.Handled = true;
        };
        // Maximized / snapped, WPF's frame-less maximize keeps overflowing past
        // the work area by the invisible drop-shadow margin. Compensate for that
        // overflow while maximized, restore it when restored.
        StateChanged += (_, _) => RootViewbox.Margin = new Thickness(WindowState == WindowState.Maximized ? 7 : 0);
        // Applied once here as well, since StateChanged does not fire for the initial state.
        RootViewbox.Margin = new Thickness(WindowState == WindowState.Maximized ? 7 : 0);
        // Never let the window grow past one physical screen when maximised
        // (snap or the system button) — without this bound a maximised window
        // spilled onto the adjacent monitor.
        MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
        MaxWidth = SystemParameters.MaximizedPrimaryScreenWidth;
        SizeChanged += (_, _) => FitDesignWidth();
        PagesScroller.SizeChanged += (_, _) => FitPageToView();
        Loaded += (_, _) => RefreshInstallationStatus();
        // Refresh the subscription entry whenever the licence info or the
        // language changes, exactly like the installation status above.
        Loaded += (_, _) => RefreshSubscriptionButton();
        // The licence event may fire off the UI thread, so the refresh is queued onto the
        // dispatcher.
        App.LicenseInfoChanged += () => Dispatcher.BeginInvoke(new Action(RefreshSubscriptionButton));
        LocalizationManager.Instance.PropertyChanged += (_, _) => RefreshSubscriptionButton();
        // The level bars only matter while the user is actually looking at the
        // window — skip the whole per-frame UI marshalling while it's in the
        // background instead of animating bars nobody can see.
        Activated += (_, _) => { _windowInFront = true; UpdateWires(_pipeline.IsRunning); };
        Deactivated += (_, _) => { _windowInFront = false; UpdateWires(_pipeline.IsRunning); };
        // The update check may finish after this window is created — listen
        // for its result as well.
        App.UpdateStatusKnown += status => Dispatcher.Invoke(new Action(() =>
        {
            _updateStatus = status;
            RefreshUpdateState();
        }));
        // The update texts are set in code, so re-apply them when the app
        // language switches.
        LocalizationManager.Instance.PropertyChanged += (_, _) => RefreshUpdateState();
        // Use a status that was already known before this window existed.
        if (App.LastUpdateStatus is { } existingStatus)
            _updateStatus = existingStatus;
        Loaded += (_, _) => RefreshUpdateState();
        OutputDeviceCombo.SelectionChanged += (_, _) => RefreshInstallationStatus();
        OutputDeviceCombo.SelectionChanged += (_, _) => DetectHeadphone();
        LocalizationManager.Instance.PropertyChanged += (_, _) => UpdateHeadphoneBanner();
        Activated += (_, _) => RefreshInstallationStatus();
        LocalizationManager.Instance.PropertyChanged += (_, _) => RefreshInstallationStatus();
        // Watchers and hotkeys are released before the pipeline is disposed, and the overlay is
        // closed last so that this window's close also closes it.
        Closing += (_, _) =>
        {
            _gameWatcher?.Dispose();
            _autoStartCts?.Cancel();
            _bufferTimer.Stop();
            _hotkeys.Dispose();
            _deviceWatcher?.Dispose();
            _pipeline.Dispose();
            _overlayWindow.Close();
        };
    }

    private static void LogLevelSample(float thumpDb, float presenceDb, bool compressorEnabled, float gain, float giveBack, float protectedBandDb)
    {
        try
        {
            string line = FormattableString.Invariant($"{DateTime.Now:HH:mm:ss.fff},{thumpDb:0.0},{presenceDb:0.0},{compressorEnabled},{gain:0.000},{giveBack:0.000},{protectedBandDb:0.0}{Environment.NewLine}");
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "level-log.csv"), line);
        }
        catch
        {
            // diagnostics only
        }
    }

    // Playback-timing verdict logging (see _timingWorst): worst case per 3
    // ticks (~900 ms) rather than one CSV line per tick, so the file stays
    // readable even over a long session while still being sensitive to a
    // single brief spike (max, not average).
    private void LogPlaybackTiming()
    {
        if (!_pipeline.IsRunning) return;
        var (render, capture, renderLate, captureLate) = _pipeline.PlaybackTimingSnapshot();
        _timingWorst[0] = Math.Max(_timingWorst[0], render);
        _timingWorst[1] = Math.Max(_timingWorst[1], capture);
        _timingLate[0] += renderLate;
        _timingLate[1] += captureLate;
        // Only every third tick (about 900 ms at the 300 ms timer interval) writes a line; the
        // maxima and late counts keep accumulating across the ticks until then.
        if (++_timingTicks < 3) return;
        try
        {
            // Invariant formatting keeps the decimal separator a dot, so the comma-separated
            // columns stay aligned whatever the UI culture is.
            string line = FormattableString.Invariant(
                $"{DateTime.Now:HH:mm:ss},{_timingWorst[0]:0.0},{_timingWorst[1]:0.0},{_timingLate[0]},{_timingLate[1]},{_pipeline.CaptureBufferedMs:0},{_pipeline.BridgeCushionMs:0},{_pipeline.BridgeSpeedPercent:0.00},{_pipeline.BridgeUnderrunCount},{GC.CollectionCount(0)},{GC.CollectionCount(1)},{GC.CollectionCount(2)},{_pipeline.BridgeBacklogDropCount},{_pipeline.PlaybackLateReadContext.Item1},{_pipeline.PlaybackLateReadContext.Item2}");
            string file = Path.Combine(AppContext.BaseDirectory, "playback-timing.csv");
            // The header is written only when the file does not exist yet, so deleting the CSV
            // starts a fresh file with headers on the next write.
            if (!File.Exists(file))
                File.AppendAllText(file, "heure,pire_traitement_ms,pire_attente_ms,traitements_en_retard,attentes_en_retard,buffer_ms,reserve_ms,vitesse_pct,pauses,gc0,gc1,gc2,sauts_retard,prio_dernier_retard,coeur_dernier_retard" + Environment.NewLine);
            File.AppendAllText(file, line + Environment.NewLine);
        }
        catch
        {
            // diagnostics only
        }
        // The window resets even when the write failed, so a failed write loses that window
        // instead of carrying its maxima into the next one.
        _timingTicks = 0;
        _timingWorst[0] = _timingWorst[1] = 0;
        _timingLate[0] = _timingLate[1] = 0;
    }

    private static void LogChannelPeaks(float[] peaksDb, string fileName)
    {
        try
        {
            string file = Path.Combine(AppContext.BaseDirectory, fileName);
            string line = DateTime.Now.ToString("HH:mm:ss.fff");
            foreach (float db in peaksDb) line += FormattableString.Invariant($",{db:0.0}");
            File.AppendAllText(file, line + Environment.NewLine);
        }
        catch
        {
            // diagnostics only
        }
    }

    private static void LogCrash(Exception? ex, string source)
    {
        try
        {
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}";
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "crash.log"), line);
        }
        catch
        {
            // diagnostics only — never let logging itself throw.
        }
    }

    private void RefreshDynamicText()
    {
        StartStopButton.Content = LocalizationManager.Instance[_pipeline.IsRunning ? "StopButton" : "StartButton"].ToUpperInvariant();
        // The mockup's designed state: ENGAGER pulses green as a channel-strip
        // indicator when the engine is running.
        StatusText.Foreground = (Brush)FindResource(_pipeline.IsRunning ? "SuccessBrush" : "V5FaintBrush");
        StartStopButton.Tag = _pipeline.IsRunning ? "live" : null;
        UpdateWires(_pipeline.IsRunning);
        // The version stays spelled out under the ENGAGER button in every
        // language and every state, matching the mockup.
        VersionText.Text = $"{LocalizationManager.Instance["AppTagline"]} · v{App.CurrentVersion}";
        if (!_pipeline.IsRunning)
        {
            StatusText.Text = LocalizationManager.Instance["StatusStopped"];
            StatusText.ToolTip = null;
            return;
        }
        string stats = LocalizationManager.Instance.Format("StatusRunning", _pipeline.LatencyMs);
        int captured = _pipeline.CaptureChannelCount;
        string channels;
        // A capture of 12 or more channels is reported as 7.1 even if the 7.1 flag is off; 16 or
        // more is shown as 16 channels and 12 to 15 as 7.1.4.
        if (_pipeline.IsSevenOneActive || captured >= 12)
        {
            // 7.1 covered by whichever physical layout was actually captured.
            string channelsKind = captured >= 16 ? "16 canaux"
                : captured >= 12 ? "7.1.4" : "7.1";
            // Say whether the scene calibration has been measured yet.
            string calibratedState = _pipeline.IsSceneCalibrated ? "calib OK" : "calib…";
            channels = $" | Competitive {channelsKind} ({captured} ch){(_pipeline.BinauralActive ? " + binaural" : "")} | {calibratedState}";
        }
        else if (captured > 0)
        {
            // Example: with a target rate of 48000 Hz this shows 48 kHz, because of the integer
            // division by 1000.
            channels = $" | Competitive stéréo ({captured} ch), pour le 7.1 : CABLE In 16ch @ {QuaneTia.Core.AudioProcessingPipeline.TargetSampleRate / 1000} kHz";
        }
        else
        {
            channels = "";
        }
        StatusText.Text = stats;
        // TrimStart strips the leading " | " separator, so the tooltip starts with the layout
        // text.
        StatusText.ToolTip = channels.Length > 0 ? channels.TrimStart([' ', '|']) : null;
    }

    private void Pipeline_LevelsChanged(object? sender, float[] levels)
    {
        // This handler runs on the audio service thread, so every UI change below goes through the
        // dispatcher; the overlay is still fed while the main window is in the background.
        if (!_windowInFront)
        {
            // Still able to update the overlay (it's drawn on top of whatever
            // game is running, not necessarily this window) — skip the whole
            // main-window meter update below.
            if (_overlayWindow.IsVisible)
                Dispatcher.BeginInvoke(() => _overlayWindow.UpdateLevels(levels));
            return;
        }
        Dispatcher.BeginInvoke(() =>
        {
            // An empty level array shows both bars at zero instead of throwing.
            float left = (levels.Length > 0 ? levels[0] : 0f) * 100f;
            // With a single-channel level array the right bar mirrors the left one: left is
            // already scaled by 100, so it is divided back before the shared scaling. Example:
            // levels = [0.4] gives left = 40 and right = 40.
            float right = (levels.Length > 1 ? levels[1] : left / 100f) * 100f;
            LeftMeterBar.Value = left;
            RightMeterBar.Value = right;
            _overlayWindow.UpdateLevels(levels);
            // These readouts may not exist in every layout, so each group is guarded by a null
            // check on its first control.
            if (ExplosionTamerReductionText is not null)
            {
                ExplosionTamerReductionText.Text = $"-{_pipeline.ExplosionTamerLastReductionDb:0.0}dB";
                GunfireTamerReductionText.Text = $"-{_pipeline.GunfireTamerLastReductionDb:0.0}dB";
                UiSfxTamerReductionText.Text = $"-{_pipeline.UiSfxTamerLastReductionDb:0.0}dB";
            }
            if (ShaperThumpLevelText is not null)
            {
                ShaperThumpLevelText.Text = $"{_pipeline.FootstepThumpLevelDb:0.0}dB";
                ShaperPresenceLevelText.Text = $"{_pipeline.FootstepPresenceLevelDb:0.0}dB";
            }
            // Live solver readout: per-channel boost envelopes, the leveler
            // reduction, and the ducker's bus open / rest focus values.
            if (AtkBoostEnvText is not null)
            {
                AtkBoostEnvText.Text = _pipeline.AtkLastBoostEnv.ToString("0.00");
                AtkSurrBoostEnvText.Text = _pipeline.AtkLastSurrBoostEnv.ToString("0.00");
                AtkPeakDbText.Text = _pipeline.AtkLastPeakDb.ToString("0.0");
                AtkDuckGainText.Text = _pipeline.AtkLastDuckGain.ToString("0.00");
                AtkLevelerReductionText.Text = $"{_pipeline.AtkLevelerReductionDb:0.0} dB   (événement : {_pipeline.AtkEventOpen:0.00})";
                LevelsAtkReductionText.Text = $"{_pipeline.AtkLevelerReductionDb:0.0} dB";
                AtkRestFocusText.Text = $"{_pipeline.AtkLastBusOpen:0.00} / {_pipeline.AtkLastRestFocus:0.00}";
            }
        });
    }

    private void Pipeline_SpectrumChanged(object? sender, float[] magnitudesDb)
    {
        if (!_windowInFront) return;
        Dispatcher.BeginInvoke(() => EqGraph.UpdateSpectrum(magnitudesDb));
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LanguageCombo.ItemsSource = new[] { "Français", "English" };
        // Any language other than the enum's default value selects the second entry, English.
        LanguageCombo.SelectedIndex = LocalizationManager.Instance.Language != default ? 1 : 0;
        RefreshDynamicText();
        // First-launch walkthrough.
        StartTourIfFirstLaunch();
        LaunchAtStartupCheckBox.IsChecked = StartupLaunchManager.IsEnabled();
        RefreshProcessList();
        StartGameWatcher();
        RefreshOutputDevices(false);
        _headphoneSelected = _headphoneChoice.Load();                 // the previously confirmed pair
        RebuildHeadphoneList();
        RefreshCorrectionCurveDisplay();
        DetectHeadphone();                                           // hardware matching (one prompt max per pair)
        _deviceWatcher = new QuaneTia.Core.Devices.DefaultRenderDeviceWatcher();
        _deviceWatcher.DefaultRenderDeviceChanged += (_, _) =>
            Dispatcher.BeginInvoke(new Action(OnDefaultRenderDeviceChanged));
        _profileStore.EnsureDefaultProfiles();
        _profileStore.EnsureFootstepsPriorityProfile();
        _profileStore.EnsureHeightProfile();
        RefreshProfileCombo(PickStartupProfile(ReadLastProfileName()));
        _lastProfileReady = true;
        RegisterProfileHotkeys();
        // Expanding and then collapsing forces the expander content to be created once, while it
        // still starts collapsed.
        HelpExpander.IsExpanded = true;
        HelpExpander.IsExpanded = false;
    }

    /// <summary>
    /// Ctrl+Alt+1..3 switch to the first three entries of the profile list.
    /// </summary>
    private void RegisterProfileHotkeys()
    {
        for (int i = 0; i < 3; i++)
        {
            // The loop variable is copied so that each hotkey callback captures its own slot
            // index.
            int slotIndex = i;
            _hotkeys.Register(
                1000 + i,
                HotkeyModifiers.Control | HotkeyModifiers.Alt,
                VirtualKeyCodes.Digit(i + 1),
                () => Dispatcher.Invoke(() => SwitchToProfileSlot(slotIndex)));
        }
    }

    /// <summary>
    /// Selects the profile at <paramref name="slotIndex"/> when it exists;
    /// the selection change applies its values.
    /// </summary>
    private void SwitchToProfileSlot(int slotIndex)
    {
        // A slot past the end of the list is ignored, so a hotkey for a missing profile does
        // nothing.
        if (slotIndex < ProfileCombo.Items.Count)
            ProfileCombo.SelectedIndex = slotIndex;
    }

    private void RefreshProfileCombo(string? selectName)
    {
        var profiles = _profileStore.ListProfileNames();
        ProfileCombo.ItemsSource = profiles;
        // The store compares names ignoring case; the listed spelling is the one selected.
        ProfileCombo.SelectedItem = profiles.FirstOrDefault(n => string.Equals(n, selectName, StringComparison.OrdinalIgnoreCase))
            ?? ProfileStore.HeightName;
    }

    private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is not string name) return;
        AudioProfile profile = _profileStore.Load(name);
        ApplySlidersFromProfile(profile);
        _overlayWindow.SetActiveProfile(name);
        RememberLastProfileName(name);
        // A stopped pipeline only gets the slider values here; the profile is applied to the
        // engine when it starts.
        if (_pipeline.IsRunning) _pipeline.ApplyProfile(profile);
    }

    private void ApplySlidersFromProfile(AudioProfile profile)
    {
        EqGraph.SetBandGains(profile.BandGainsDb);
        TransientBoostCheckBox.IsChecked = profile.TransientBoostEnabled;
        TransientBoostAmountSlider.Value = profile.TransientBoostAmountDb;
        MultibandShaperCheckBox.IsChecked = profile.MultibandShaperEnabled;
        MultibandShaperBoostSlider.Value = profile.MultibandShaperBoostDb;
        StereoWidthCheckBox.IsChecked = profile.StereoWidthEnabled;
        StereoWidthAmountSlider.Value = profile.StereoWidthPercent;
        ExplosionTamerAmountSlider.Value = profile.ExplosionTamerAmount;
        GunfireTamerAmountSlider.Value = profile.GunfireTamerAmount;
        UiSfxTamerAmountSlider.Value = profile.UiSfxTamerAmount;
        FcSelfDuckAmountSlider.Value = profile.FcSelfDuckPercent;
        OwnGunCompressionRatioSlider.Value = profile.OwnFrontGunCompressionRatio;
        OutputBoostSlider.Value = profile.OutputBoostPercent;
    }

    private AudioProfile BuildProfileFromSliders(string name)
    {
        var profile = new AudioProfile { Name = name };
        for (int i = 0; i < GraphicEqBands.Defaults.Count; i++)
            profile.BandGainsDb[GraphicEqBands.Defaults[i].CenterFrequencyHz] = EqGraph.CurrentGainsDb[i];
        profile.TransientBoostEnabled = TransientBoostCheckBox.IsChecked == true;
        profile.TransientBoostAmountDb = (float)TransientBoostAmountSlider.Value;
        profile.MultibandShaperEnabled = MultibandShaperCheckBox.IsChecked == true;
        profile.MultibandShaperBoostDb = (float)MultibandShaperBoostSlider.Value;
        profile.StereoWidthEnabled = StereoWidthCheckBox.IsChecked == true;
        profile.StereoWidthPercent = (float)StereoWidthAmountSlider.Value;
        profile.ExplosionTamerAmount = (float)ExplosionTamerAmountSlider.Value;
        profile.GunfireTamerAmount = (float)GunfireTamerAmountSlider.Value;
        profile.UiSfxTamerAmount = (float)UiSfxTamerAmountSlider.Value;
        profile.FcSelfDuckPercent = (float)FcSelfDuckAmountSlider.Value;
        profile.OwnFrontGunCompressionRatio = (float)OwnGunCompressionRatioSlider.Value;
        profile.OutputBoostPercent = (float)OutputBoostSlider.Value;
        return profile;
    }

    private void EqGraph_BandGainChanged(object? sender, (int CenterFrequencyHz, double GainDb) e)
    {
        // While the pipeline is stopped, a band change stays only in the graph and is picked up
        // through the profile on the next start.
        if (_pipeline.IsRunning)
            _pipeline.SetBandGainDb(e.CenterFrequencyHz, e.GainDb);
    }

    private void RefreshProcessList(IReadOnlyList<CandidateProcess>? fresh = null)
    {
        // Keeps the currently-selected process across the periodic refresh
        // whenever it's still running (compared by PID, since every rebuild
        // produces fresh CandidateProcess values).
        var selectedPid = (ProcessCombo.SelectedItem as CandidateProcess?)?.ProcessId;
        var catalogue = fresh ?? ProcessCatalog.GetCandidateProcesses();
        // Skip the whole UI update when nothing changed — replacing a WPF
        // ItemsSource while the popup is open risks dismissing it out from
        // under the user.
        if (ProcessCombo.ItemsSource is IReadOnlyList<CandidateProcess> current
            && ProcessCatalog.AreSame(current, catalogue))
            return;
        ProcessCombo.ItemsSource = catalogue;
        if (selectedPid is not null)
        {
            int target = selectedPid.Value;
            var kept = catalogue.FirstOrDefault(c => c.ProcessId == target);
            // FirstOrDefault returns a default CandidateProcess when the PID is gone, so the
            // selection is only restored when the returned PID really matches; otherwise the combo
            // is left with no selection.
            if (kept.ProcessId == target) ProcessCombo.SelectedItem = kept;
        }
    }

    private void RefreshProcessesButton_Click(object sender, RoutedEventArgs e) => RefreshProcessList();
}
