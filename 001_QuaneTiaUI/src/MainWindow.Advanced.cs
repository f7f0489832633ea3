using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace QuaneTia.UI;

public partial class MainWindow : Window
{
    private bool _advancedReady;
    private bool _syncingMySounds;

    // The personal-touch sliders, in JSON-key order, paired with their "off"
    // (factory) values. Reset restores every one of them.
    private (Slider Slider, string Key, double Off)[] OwnSliders() =>
    [
        (OwnShotDepthSlider, "OwnShotDepth", -40),
        (OwnTailCutSlider, "OwnTailCut", 24),
        (OwnTailMsSlider, "OwnTailMs", 500),
        (OwnReopenSlider, "OwnReopen", 6),
        (OwnHoldSlider, "OwnHold", 12),
        (OwnSelfDepthSlider, "OwnSelfDepth", -30),
        (BackgroundSlider, "Background", 20),
    ];

    private void LoadAdvancedSettings()
    {
        try
        {
            if (System.IO.File.Exists(AdvancedSettingsPath))
            {
                // A file containing JSON null deserializes to null, so it is treated as an empty
                // dictionary.
                var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, double>>(
                    System.IO.File.ReadAllText(AdvancedSettingsPath)) ?? new Dictionary<string, double>();
                foreach (var (slider, key, _) in OwnSliders())
                    if (dict.TryGetValue(key, out var v))
                        slider.Value = Math.Clamp(v, slider.Minimum, slider.Maximum);
                // The dictionary only holds doubles, so the checkbox is stored as 1 or 0 and read
                // back with a 0.5 threshold.
                if (dict.TryGetValue("OwnSoundsEnabled", out var enabled))
                    OwnSoundsEnabledCheckBox.IsChecked = enabled > 0.5;
            }
        }
        catch { }
        // Ready is only set after loading, so the slider assignments above do not each trigger an
        // apply and save. The one sync and apply below then cover them all.
        _advancedReady = true;
        SyncMySoundsSlider();
        ApplyOwnSettingsToPipeline();
    }

    /// <summary>Push the Custom-mode (own sounds) sliders into the running pipeline.</summary>
    private void ApplyOwnSettingsToPipeline()
    {
        _pipeline.OwnShotDepthDb = (float)OwnShotDepthSlider.Value;
        _pipeline.OwnTailCutDb = (float)OwnTailCutSlider.Value;
        _pipeline.OwnTailMs = (float)OwnTailMsSlider.Value;
        _pipeline.OwnTailReopenDb = (float)OwnReopenSlider.Value;
        _pipeline.OwnBlindEchoDb = (float)OwnHoldSlider.Value;
        // "Own Sounds" toggle (default on): when off, the own-sound depth goes
        // back to 0dB and its slider is disabled.
        _pipeline.OwnSelfDepthDb = (OwnSoundsEnabledCheckBox.IsChecked ?? true)
            ? (float)OwnSelfDepthSlider.Value
            : 0f;
        // A null checkbox state is also treated as enabled here.
        OwnSelfDepthSlider.IsEnabled = OwnSoundsEnabledCheckBox.IsChecked ?? true;
        _pipeline.BackgroundReductionDb = (float)BackgroundSlider.Value;
    }

    // "My sounds" master slider — when moved, drives the two per-sound depths
    // proportionally (weapons = master, own steps = master x 0.75).
    private void MySoundsSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // This ignores changes made while loading, resetting or mirroring. Only a user-driven move
        // of the master slider fans out.
        if (!_advancedReady || _syncingMySounds) return;
        OwnShotDepthSlider.Value = MySoundsSlider.Value;
        // For example, a master value of -40 gives own steps -30, and -25 gives -18.75, which
        // rounds to -19.
        OwnSelfDepthSlider.Value = Math.Round(MySoundsSlider.Value * 0.75);
    }

    // Whenever a per-sound depth changes (slider or profile load), mirror it
    // back into the master value. The displayed master is the weapon depth.
    private void SyncMySoundsSlider()
    {
        // While this flag is set, MySoundsSlider_ValueChanged returns early. Without it, mirroring
        // the weapon depth into the master would write master x 0.75 back into the own-steps depth
        // and overwrite the user's own value.
        _syncingMySounds = true;
        // The master's range can be narrower than the weapon slider's, so the value is clamped
        // before it is assigned.
        MySoundsSlider.Value = Math.Clamp(OwnShotDepthSlider.Value, MySoundsSlider.Minimum, MySoundsSlider.Maximum);
        _syncingMySounds = false;
    }

    private void SaveAdvancedSettings()
    {
        try
        {
            // ToDictionary requires every key in OwnSliders to be distinct.
            var dict = OwnSliders().ToDictionary(s => s.Key, s => s.Slider.Value);
            // An unset (null) checkbox counts as on, matching the default in
            // ApplyOwnSettingsToPipeline.
            dict["OwnSoundsEnabled"] = (OwnSoundsEnabledCheckBox.IsChecked ?? true) ? 1 : 0;
            // Creates the settings folder on first save. The call does nothing if the folder
            // already exists.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(AdvancedSettingsPath)!);
            System.IO.File.WriteAllText(AdvancedSettingsPath,
                System.Text.Json.JsonSerializer.Serialize(dict));
        }
        catch { }
    }

    private void OwnSetting_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => OwnSettingChanged();
    private void OwnSetting_Changed(object sender, RoutedEventArgs e) => OwnSettingChanged();

    private void OwnSettingChanged()
    {
        if (!_advancedReady) return;
        SyncMySoundsSlider();
        ApplyOwnSettingsToPipeline();
        SaveAdvancedSettings();
    }

    private void OwnResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the ready flag makes every slider assignment below skip OwnSettingChanged and
        // the master-slider handler, so the reset applies and saves once at the end instead of
        // once per slider.
        _advancedReady = false;
        foreach (var (slider, _, off) in OwnSliders()) slider.Value = off;
        OwnSoundsEnabledCheckBox.IsChecked = true;
        // Ready is set again before the sync so the final OwnSettingChanged call is not skipped.
        _advancedReady = true;
        SyncMySoundsSlider();
        OwnSettingChanged();
    }

    // ==================== FIRST-LAUNCH TOUR ====================

    private const int CodStepCount = 7;
    private bool _codOnly;

    // Per-step configuration, keyed by _tourStep (0 = hidden):
    //   1  Install tab             → points people at the guided setup
    //   2  "Repair setup" button    → the real repair walkthrough + result
    //   3  no target                → "manual steps for CoD" card
    private int _tourStep;
    private FrameworkElement? _tourTarget;
    private ArrowSide _tourSide;

    /// <summary>Where the tour's arrow sits relative to its target.</summary>
    private enum ArrowSide { Right, Below }

    private void StartTourIfFirstLaunch()
    {
        // The tour only starts when the flag file is absent. It waits for Loaded priority so the
        // transforms in PlaceTour run on a laid-out window.
        if (!System.IO.File.Exists(TourFlag))
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, StartTour);
    }

    private void StartTour()
    {
        TabGeneral.IsChecked = true;
        TourOverlay.Visibility = Visibility.Visible;
        TourCodCard.Visibility = Visibility.Collapsed;

        // The tab that reveals step 2 — advance only on a real click.
        TabInstall.Checked += Tour_InstallChecked;

        RootGrid.LayoutUpdated += Tour_LayoutUpdated;

        // The callout arrow's breathing motion, looping on the compositor.
        var bounce = new System.Windows.Media.Animation.DoubleAnimation(0, -16, TimeSpan.FromMilliseconds(520))
        {
            AutoReverse = true,
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
        };
        TourArrowBounce.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, bounce);

        ShowTourStep(1, TabInstall, ArrowSide.Right, "TourStep1Title", "TourStep1Text");
    }

    private void ShowTourStep(int step, FrameworkElement target, ArrowSide side, string titleKey, string textKey)
    {
        var loc = Localization.LocalizationManager.Instance;
        _tourStep = step;
        _tourTarget = target;
        _tourSide = side;
        // If the new target happens to share the previous rect, this reset makes sure the throttle
        // in PlaceTour still lets the first placement through.
        _tourLastRect = Rect.Empty;                       // force a repaint
        TourBubbleTitle.Text = loc[titleKey];
        TourBubbleText.Text = loc[textKey];
        TourBubble.Visibility = TourHalo.Visibility = TourArrow.Visibility = Visibility.Visible;
        PlaceTour();
    }

    private void Tour_LayoutUpdated(object? sender, EventArgs e) => PlaceTour();

    private void PlaceTour()
    {
        // LayoutUpdated keeps firing after the tour, so this check stops the work once the overlay
        // is hidden or before the window is loaded.
        if (TourOverlay.Visibility != Visibility.Visible || !IsLoaded)
            return;

        var layout = Rect.Empty;
        // Only steps 1 and 2 have a highlight. From step 3 on, the layout stays empty and the
        // shade covers everything.
        if (_tourTarget is { } t && t.IsVisible && _tourStep < 3)
        {
            layout = t.TransformToAncestor(RootGrid).TransformBounds(new Rect(t.RenderSize));
            layout.Inflate(6, 6);
        }

        // Throttle: the shade and halo only need rebuilding when the highlight
        // actually moved (LayoutUpdated also fires for hover-induced layout).
        if (layout == _tourLastRect && TourShade.Data != null)
            return;
        _tourLastRect = layout;

        // Shade everything except the highlighted zone — and never the window
        // chrome (minimize/close), which stays clickable throughout the tour.
        var root = new Rect(0, 0, RootGrid.ActualWidth, RootGrid.ActualHeight);
        var hole = new GeometryGroup();
        var chrome = ChromeButtons.TransformToAncestor(RootGrid)
                                  .TransformBounds(new Rect(ChromeButtons.RenderSize));
        hole.Children.Add(new System.Windows.Media.RectangleGeometry(chrome));
        if (!layout.IsEmpty)
            hole.Children.Add(new System.Windows.Media.RectangleGeometry(layout, 6, 6));
        // Xor of the full root with the hole group cuts the chrome buttons and the highlighted
        // zone out of the shade.
        TourShade.Data = new System.Windows.Media.CombinedGeometry(
            System.Windows.Media.GeometryCombineMode.Xor,
            new System.Windows.Media.RectangleGeometry(root), hole);

        // With no highlight, the shade stays full apart from the chrome, and the bubble, arrow and
        // halo are hidden.
        if (layout.IsEmpty)
        {
            TourBubble.Visibility = TourArrow.Visibility = TourHalo.Visibility = Visibility.Collapsed;
            return;
        }
        TourHalo.Margin = new Thickness(layout.Left, layout.Top, 0, 0);
        TourHalo.Width = layout.Width;
        TourHalo.Height = layout.Height;

        TourBubble.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Size desired = TourBubble.DesiredSize;

        if (_tourSide == ArrowSide.Right)
        {
            // "<" just to the right of the element, bubble beside it.
            TourArrowRotate.Angle = 0;
            Canvas.SetLeft(TourArrow, layout.Right + 14);
            Canvas.SetTop(TourArrow, layout.Top + layout.Height / 2 - 35);
            Canvas.SetLeft(TourBubble, layout.Right + 180);
            // The bubble is centred on the target vertically but kept at least 8px inside the top
            // and bottom edges.
            Canvas.SetTop(TourBubble, Math.Max(8,
                Math.Min(root.Height - desired.Height - 8, layout.Top + layout.Height / 2 - desired.Height / 2)));
        }
        else
        {
            // "v" below the element, bubble under it.
            TourArrowRotate.Angle = 90;
            double cx = layout.Left + layout.Width / 2;
            // Grid geometric centre is (75, 75) in local coords (150x150).
            Canvas.SetLeft(TourArrow, cx - 75);
            // The arrow is rotated 90 degrees about the centre of its 150x150 box. The box is
            // therefore offset by 75 minus 35 so the visible arrow starts 14px below the target.
            // For example, a target bottom of 300 places the box top at 354.
            Canvas.SetTop(TourArrow, layout.Bottom + 14 + 75 - 35);
            // The bubble is centred on the target horizontally, clamped to stay 8px inside the
            // window.
            Canvas.SetLeft(TourBubble, Math.Max(8, Math.Min(root.Width - desired.Width - 8, cx - desired.Width / 2)));
            // The bubble sits below the arrow box: the 14px gap, the 150px box and 10px spacing,
            // so target bottom + 174.
            Canvas.SetTop(TourBubble, layout.Bottom + 14 + 150 + 10);
        }
    }

    private void Tour_InstallChecked(object sender, RoutedEventArgs e)
    {
        // Reacts only while step 1 is showing, so later visits to the Install tab do not restart
        // step 2.
        if (_tourStep != 1) return;
        InstallRepairCableButton.Click += Tour_RepairClicked;
        // Deferred to Loaded priority so the Install tab's content has been laid out before the
        // button's bounds are measured.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            ShowTourStep(2, InstallRepairCableButton, ArrowSide.Below, "TourStep2Title", "TourStep2Text"));
    }

    private void Tour_RepairClicked(object sender, RoutedEventArgs e)
    {
        // One-shot: later repair clicks do not re-run the tour.
        InstallRepairCableButton.Click -= Tour_RepairClicked;
        _tourStep = 3;
        _tourLastRect = Rect.Empty;                       // nothing to shade
        TourBubble.Visibility = TourHalo.Visibility = TourArrow.Visibility = Visibility.Collapsed;

        // Give the real repair walkthrough a moment, then reveal the manual steps.
        var wait = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
        // The timer is stopped on its first tick so the card is shown only once.
        wait.Tick += (_, _) => { wait.Stop(); ShowCodCard(); };
        wait.Start();
    }

    private void ShowCodCard()
    {
        _tourLastRect = Rect.Empty;
        TourShade.Data = null;                            // so the throttle lets the rebuild through
        PlaceTour();                                      // shade goes full-screen
        BuildCodSteps();
        TourCodLabel.Visibility = _codOnly ? Visibility.Collapsed : Visibility.Visible;
        TourCodCard.Visibility = Visibility.Visible;
    }

    private void BuildCodSteps()
    {
        var loc = Localization.LocalizationManager.Instance;
        // Cleared first so showing the card again does not duplicate the steps.
        TourCodSteps.Children.Clear();
        for (int i = 1; i <= CodStepCount; i++)
        {
            var step = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            step.ColumnDefinitions.Add(new ColumnDefinition());
            step.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            step.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Leading number — big, in the card's violet; it IS the step.
            var num = new TextBlock
            {
                Text = i.ToString(),
                FontFamily = (FontFamily)FindResource("V5DisplayFont"),
                FontSize = 26, FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("V5VioletHiBrush"),
            };

            var text = new TextBlock
            {
                Text = loc["TourCod" + i],
                FontSize = 16, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("V5TextBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(text, 1);

            step.Children.Add(num);
            step.Children.Add(text);

            // Embedded screenshot of the walkthrough at that step, loaded from the
            // exe folder at lookup time (so new images can be added without a
            // rebuild). If absent, the text stands alone.
            string img = Path.Combine(AppContext.BaseDirectory, "Assets", "tuto-cod", $"etape-{i}.png");
            if (File.Exists(img))
            {
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole image at EndInit, so the file is not kept open
                    // afterwards.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(img);
                    bmp.EndInit();
                    var screenshot = new System.Windows.Controls.Image
                    {
                        Source = bmp,
                        MaxHeight = 220,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                        Margin = new Thickness(0, 8, 0, 0),
                    };
                    Grid.SetColumn(screenshot, 1);
                    Grid.SetRow(screenshot, 1);
                    step.Children.Add(screenshot);
                }
                catch { }
            }

            TourCodSteps.Children.Add(step);
        }
    }
}
