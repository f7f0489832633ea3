using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using QuaneTia.Core.Audio;
using QuaneTia.Core.Updates;
using System.Diagnostics;
using System.Text.Json;

namespace QuaneTia.UI;

/// <summary>
/// Main window, Priravio Design System v5 shell. Single window: all sections
/// are shown at once, each control pushing its value straight into the
/// audio pipeline.
/// </summary>
public partial class MainWindow : Window
{
    // Prevents the "this boost level can hurt your ears/speakers" warning
    // from nagging on every incremental slider move — shown once per
    // session, until the app is closed.
    private bool _boostWarningAcknowledged = false;

    private void ContactButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://discord.gg/example-contact")
        {
            UseShellExecute = true
        });
    }

    // Manual check from the Infos tab. The result is stored like any other
    // check so the update state shown in the window stays current.
    private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        CheckForUpdatesButton.IsEnabled = false;
        try
        {
            var client = new UpdateClient();
            var result = await client.CheckForUpdateAsync(App.CurrentVersion);
            // Errors are stored as null rather than Error, so a failed check clears the shown
            // update state instead of reporting a status.
            _updateStatus = result.Status == UpdateCheckStatus.Error ? null : result.Status;
            RefreshUpdateState();
            switch (result.Status)
            {
                // If the manifest is null when an update is available, this case does not match
                // and the code falls through to the failure message.
                case UpdateCheckStatus.UpdateAvailable when result.Manifest != null:
                    new UpdateAvailableWindow(result.Manifest) { Owner = this }.ShowDialog();
                    break;
                case UpdateCheckStatus.UpToDate:
                    MessageBox.Show(this, $"Tu as déjà la dernière version (v{App.CurrentVersion}).",
                        "Mises à jour", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                default:
                    MessageBox.Show(this,
                        "Impossible de contacter le serveur de mise à jour.\n\nDétail : " + result.Detail +
                        "\n\nVérifie ta connexion, ou qu'un antivirus/pare-feu ne bloque pas QuaneTia.UI.exe (le serveur ne parle qu'en HTTP, pas HTTPS, certains bloquent ça par défaut pour un exe).",
                        "Échec de la vérification", MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
            }
        }
        finally
        {
            // The button is re-enabled in finally so that an exception from the client or a dialog
            // cannot leave it disabled.
            CheckForUpdatesButton.IsEnabled = true;
        }
    }

    private void CompressorCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox counts as enabled here, unlike the other switches, which fall
        // back to false.
        _pipeline.CompressorEnabled = CompressorCheckBox.IsChecked ?? true;
    }

    private void MultibandCompressionCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _pipeline.MultibandCompressionEnabled = MultibandCompressionCheckBox.IsChecked ?? false;
    }

    private void MultibandParam_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (MultibandThresholdSlider == null || MultibandRatioSlider == null) return;
        _pipeline.MultibandThresholdDb = (float)MultibandThresholdSlider.Value;
        _pipeline.MultibandRatio = (float)MultibandRatioSlider.Value;
    }

    private void FootstepThresholdSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (QuietThresholdSlider == null || LoudThresholdSlider == null || ProtectionAmountSlider == null) return;
        _pipeline.FootstepQuietThresholdDb = (float)QuietThresholdSlider.Value;
        _pipeline.FootstepLoudThresholdDb = (float)LoudThresholdSlider.Value;
        // The slider runs in percent, and the pipeline takes a 0–1 fraction. For example, 35
        // becomes 0.35.
        _pipeline.FootstepProtectionAmount = (float)ProtectionAmountSlider.Value / 100f;
    }

    private void FcSelfDuckAmountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // XAML attribute order can fire this before FcSelfDuckAmountSlider
        // is assigned, same guard as OwnGunCompressionRatioSlider_ValueChanged.
        if (FcSelfDuckAmountSlider == null) return;
        _pipeline.FcSelfDuckAmount = (float)FcSelfDuckAmountSlider.Value / 100f;
    }

    private void OwnGunCompressionRatioSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // XAML attribute order (ValueChanged set before Value) means this
        // can fire before OwnGunCompressionRatioSlider itself is assigned,
        // same as OutputBoostSlider_ValueChanged.
        if (OwnGunCompressionRatioSlider == null) return;
        _pipeline.OwnFrontGunCompressionRatio = (float)OwnGunCompressionRatioSlider.Value;
    }

    private void OutputBoostSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The warning shows once per session, not on every incremental
        // drag step past 100% — otherwise one accidental nudge spams it.
        // Also: XAML attribute order (ValueChanged set before Value) means
        // this can fire before OutputBoostSlider itself is assigned.
        if (OutputBoostSlider == null) return;
        // Once the user acknowledges, the flag stays set for the rest of the session, so lowering
        // the value and raising it past 100 again does not ask a second time.
        if (OutputBoostSlider.Value > 100 && !_boostWarningAcknowledged)
        {
            var result = MessageBox.Show(
                this,
                "Augmenter le volume au-delà de 100% peut endommager ton audition (surtout au casque) ou tes enceintes, et peut ajouter de la saturation/distorsion audible sous forte charge. Baisse plutôt le volume système en compensation si possible.\n\nContinuer quand même ?",
                "Attention au volume",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (result != MessageBoxResult.Yes)
            {
                // Resetting to 100 raises ValueChanged again. That nested call passes the > 100
                // check without prompting and pushes 100 to the pipeline. The return then skips
                // pushing the rejected value.
                OutputBoostSlider.Value = 100;
                return;
            }

            _boostWarningAcknowledged = true;
        }
        _pipeline.OutputBoostPercent = (float)OutputBoostSlider.Value;
    }

    private void SelfSoundSuppressionCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _pipeline.SelfSoundSuppressionEnabled = SelfSoundSuppressionCheckBox.IsChecked ?? false;
    }

    private void SelfSoundSuppressionAmountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SelfSoundSuppressionAmountSlider == null) return;
        _pipeline.SelfSoundSuppressionAmountDb = (float)SelfSoundSuppressionAmountSlider.Value;
    }

    private void TransientBoostCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _pipeline.TransientBoostEnabled = TransientBoostCheckBox.IsChecked ?? false;
    }

    private void TransientBoostAmountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TransientBoostAmountSlider == null) return;
        _pipeline.TransientBoostAmountDb = (float)TransientBoostAmountSlider.Value;
        // The step-curve lift is derived from the same slider: (value − 18) / 4. For example, 26
        // dB gives 2 dB, 18 gives 0, and values below 18 give a negative lift.
        _pipeline.StepCurveLiftDb = (float)((TransientBoostAmountSlider.Value - 18) / 4.0);
    }

    private void MultibandShaperCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _pipeline.MultibandShaperEnabled = MultibandShaperCheckBox.IsChecked ?? false;
    }

    private void FootstepSoloCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _pipeline.FootstepBoostSoloEnabled = FootstepSoloCheckBox.IsChecked ?? false;
    }

    private void MultibandShaperBoostSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (MultibandShaperBoostSlider == null) return;
        _pipeline.MultibandShaperTransientBoostDb = (float)MultibandShaperBoostSlider.Value;
    }

    private void ExplosionTamerAmountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (ExplosionTamerAmountSlider == null) return;
        _pipeline.ExplosionTamerAmount = (float)ExplosionTamerAmountSlider.Value;
    }

    private void GunfireTamerAmountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (GunfireTamerAmountSlider == null) return;
        _pipeline.GunfireTamerAmount = (float)GunfireTamerAmountSlider.Value;
    }

    private void UiSfxTamerAmountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (UiSfxTamerAmountSlider == null) return;
        _pipeline.UiSfxTamerAmount = (float)UiSfxTamerAmountSlider.Value;
    }

    private void StereoWidthCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _pipeline.StereoWidthEnabled = StereoWidthCheckBox.IsChecked ?? false;
    }

    private void StereoWidthAmountSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (StereoWidthAmountSlider == null) return;
        _pipeline.StereoWidthPercent = (float)StereoWidthAmountSlider.Value;
    }

    // Two controls (checkbox and ATK radio) select the engine; both route
    // through SetEngineChoice, which keeps them in sync.
    private void ShapeJudgeCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Can fire during InitializeComponent before the named
        // fields are assigned.
        if (ShapeJudgeCheckBox == null) return;
        var atk = ShapeJudgeCheckBox.IsChecked ?? false;
        SetEngineChoice(atk);
    }

    private void EngineChoice_Changed(object sender, RoutedEventArgs e)
    {
        // Named fields are still null during InitializeComponent's own
        // attribute pass.
        if (EngineAtkRadio == null) return;
        SetEngineChoice(EngineAtkRadio.IsChecked ?? false);
    }

    private void SetEngineChoice(bool atkOn)
    {
        _pipeline.UseShapeJudge = atkOn;
        // Setting IsChecked here re-enters the changed handlers, which call SetEngineChoice again
        // with the same value. The recursion stops because that value is already set, and the
        // plates return at their equality check.
        if (ShapeJudgeCheckBox != null) ShapeJudgeCheckBox.IsChecked = atkOn;
        if (EngineAtkRadio != null) EngineAtkRadio.IsChecked = atkOn;
        if (PriravioEngineSection != null)
        {
            PriravioEngineSection.IsEnabled = true;
        }
        // Push the ATK sliders' values into the pipeline even before the
        // user touches one of them.
        ApplyAtkEngineSlidersToPipeline();

        UpdateEnginePlates(atkOn);
    }

    /// <summary>
    /// Morphs the two engine plates between states based on engine choice:
    /// margins and paddings animate, brushes, alignment and the ON/OFF
    /// labels switch immediately. Does nothing if the state is unchanged.
    /// </summary>
    /// <param name="on">true = ATK engine selected.</param>
    private void UpdateEnginePlates(bool on)
    {
        if (AtkPlate == null || PriravioPlate == null) return;
        // _enginePlatesOn is a nullable bool: null means the plates have never been set, so the
        // first call always applies the state, but without animation because of the null check
        // below.
        if (_enginePlatesOn == on) return;

        // Animation runs only after the window has loaded, only when this is not the first call,
        // and only when the system's client-area animation setting is on. Otherwise every change
        // is applied instantly.
        var animate = IsLoaded && _enginePlatesOn != null && SystemParameters.ClientAreaAnimation;
        // The new state is recorded before any property changes, so a second call with the same
        // value returns at the guard above.
        _enginePlatesOn = on;
        var duration = animate ? TimeSpan.FromMilliseconds(300) : TimeSpan.Zero;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        AnimatePlateProp(PriravioPlate, FrameworkElement.MarginProperty,
            new Thickness(0, 0, on ? 0 : 20, 0), duration, ease);
        AnimatePlateProp(EngineAtkRadio, FrameworkElement.MarginProperty,
            new Thickness(on ? -1 : 20, 0, 0, 0), duration, ease);
        AnimatePlateProp(PriravioPlate, CutPlate.PaddingProperty,
            new Thickness(15, 13, on ? 54 : 15, 13), duration, ease);
        AnimatePlateProp(AtkPlate, CutPlate.PaddingProperty,
            new Thickness(on ? 54 : 15, 13, 15, 13), duration, ease);

        // Fill and label changes happen immediately, not through the
        // animation helper.
        PriravioPlateText.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        foreach (var child in PriravioPlateText.Children.OfType<FrameworkElement>())
        {
            child.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }

        PriravioPlate.Fill = (Brush)FindResource(on ? "V5FusedLeftBrush" : "V5PlateLitBrush");
        AtkPlate.Fill = (Brush)FindResource(on ? "V5FusedRightBrush" : "V5PlateBrush");
        AtkPlate.Edge = (Brush)FindResource(on ? "V5EdgeLitBrush" : "V5EdgeBrush");
        AtkPlateLabel.Foreground = (Brush)FindResource(on ? "V5VioletHiBrush" : "V5MutedBrush");
        AtkPlateName.Foreground = (Brush)FindResource(on ? "V5TextBrush" : "V5FaintBrush");
        AtkPlateOn.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        AtkPlateOff.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        AtkSwitchKnob.Fill = (Brush)FindResource(on ? "V5VioletBrush" : "V5FaintBrush");
        AtkSwitchKnob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        AtkSwitchKnob.Margin = on ? new Thickness(0, 0, 2, 0) : new Thickness(2, 0, 0, 0);

        // Cross marker: white when on, faint when off.
        EngineCross.Foreground = on
            ? Brushes.White
            : (Brush)FindResource("V5FaintBrush");
        // 0.42 is the cross's resting scale when off. The select animation below starts from this
        // same value, so it grows from where the deselected cross stopped.
        var targetScale = on ? 1.0 : 0.42;

        // Back-eased snap + spin on select.
        if (animate && on)
        {
            // Amplitude 1.4 overshoots past 1.0 before settling, which gives the snap. The 200 ms
            // BeginTime lets the 300 ms plate morph get under way first.
            var backEase = new BackEase { Amplitude = 1.4, EasingMode = EasingMode.EaseOut };
            var scaleAnim = new DoubleAnimation(0.42, targetScale, TimeSpan.FromMilliseconds(520))
            {
                BeginTime = TimeSpan.FromMilliseconds(200),
                EasingFunction = backEase
            };
            EngineCrossScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            EngineCrossScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);

            var spinAnim = new DoubleAnimation(-180, 0, TimeSpan.FromMilliseconds(520))
            {
                BeginTime = TimeSpan.FromMilliseconds(200),
                EasingFunction = backEase
            };
            EngineCrossRotate.BeginAnimation(RotateTransform.AngleProperty, spinAnim);

            EngineFx.Play();
        }
        else
        {
            // This path covers deselecting and any non-animated change. The 250 ms and 0 ms
            // durations are handed to the helper as they are, whatever value animate has.
            AnimatePlateProp(EngineCrossScale, ScaleTransform.ScaleXProperty, null, targetScale, 250, ease);
            AnimatePlateProp(EngineCrossScale, ScaleTransform.ScaleYProperty, null, targetScale, 250, ease);
            // Reset the rotation to zero immediately.
            AnimatePlateProp(EngineCrossRotate, RotateTransform.AngleProperty, null, 0, 0, ease);
        }
    }

    /// <summary>
    /// Keeps <see cref="RootGrid"/>'s width in step with the window's
    /// current aspect ratio, never narrower than 1120.
    /// </summary>
    private void FitDesignWidth()
    {
        // This guards against dividing by zero before layout, or while ActualHeight is still 0.
        if (RootGrid == null || ActualHeight < 1) return;
        // The width follows the window's aspect ratio at the grid's fixed height. For example,
        // with a height of 700 and a 1920×1080 window, 700 × 1920 / 1080 ≈ 1244. A 4:3 window
        // would give about 933, which is raised to 1120.
        RootGrid.Width = Math.Max(1120, Math.Round(RootGrid.Height * ActualWidth / ActualHeight));
    }

    /// <summary>
    /// Wires between the plates light up with a subtle moving flow
    /// while live. Both wires are recolored and, when the window is in
    /// front, animated.
    /// </summary>
    private void UpdateWires(bool live)
    {
        // Three states: idle / live in background / live in front (flowing).
        var state = !live ? 0 : (_windowInFront ? 2 : 1);
        // Returning when the state is unchanged avoids rebuilding the brushes and restarting the
        // flow animation on every call. The first call is always applied as long as _wiresState
        // starts at a value other than 0, 1 or 2.
        if (WireIn == null || _wiresState == state) return;

        _wiresState = state;
        // The cast assumes both resources are SolidColorBrush. Any other brush type would throw
        // here.
        var baseColor = ((SolidColorBrush)FindResource(live ? "V5VioletBrush" : "V5EdgeBrush")).Color;
        var rects = new[] { WireIn, WireOut };

        foreach (var wire in rects)
        {
            var translate = new TranslateTransform();
            // Tiled dash pattern; the animation moves by exactly one tile
            // so the loop wraps seamlessly.
            wire.Fill = new DrawingBrush(new GeometryDrawing(
                new SolidColorBrush(baseColor),
                null,
                new RectangleGeometry(new Rect(0, 0, 6, 2))))
            {
                // One tile is 6 / 0.94 ≈ 6.38 units wide while the dash is 6 wide, so about 6% of
                // each tile is a gap. That gap is what makes the flow visible.
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 6 / 0.94, 2),
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 6 / 0.94, 2),
                ViewboxUnits = BrushMappingMode.Absolute,
                Transform = translate
            };

            // In state 1, and when system animations are off, the wire is recolored but stays
            // still. A new TranslateTransform replaces the old brush, so any earlier animation
            // stops with it.
            if (state == 2 && SystemParameters.ClientAreaAnimation)
            {
                translate.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(0, 6 / 0.94, TimeSpan.FromMilliseconds(500))
                    {
                        RepeatBehavior = RepeatBehavior.Forever
                    });
            }
        }
    }

    private void WzNationButton_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://discord.com/invite/example-community")
        {
            UseShellExecute = true
        });
    }

    // Sizes the window to fit the work area (at most 85% of its height,
    // capped at 1100, and 95% of its width), keeping the design's aspect
    // ratio, and centers it.
    private void FitStartupSize()
    {
        var work = SystemParameters.WorkArea;
        // scale is the target width. It is the smaller of two values: the capped height converted
        // to a width through the grid's aspect ratio, or 95% of the work-area width. For example,
        // with a 1920×1040 work area and a 1600×1000 grid, the height limit is min(884, 1100) =
        // 884, giving 884 × 1.6 = 1414.4 against 1824. The width becomes 1414.4 and the height
        // 884.
        var scale = Math.Min(Math.Min(work.Height * 0.85, 1100) * RootGrid.Width / RootGrid.Height, work.Width * 0.95);
        Height = scale * RootGrid.Height / RootGrid.Width;
        Width = scale;
        // Centering uses the work area's own origin, so the window stays clear of the taskbar and
        // places correctly on a secondary monitor with a non-zero offset.
        Left = work.Left + (work.Width - Width) / 2;
        Top = work.Top + (work.Height - Height) / 2;
    }

    // Banner video — loops while the window is active, hidden if the
    // file is missing or fails to play.
    private void SetupWzBanner()
    {
        var videoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "wz-banner.mp4");
        if (!File.Exists(videoPath))
        {
            WzBannerVideo.Visibility = Visibility.Collapsed;
            return;
        }
        WzBannerVideo.Source = new Uri(videoPath);
        // On end, rewind and replay.
        WzBannerVideo.MediaEnded += (_, _) =>
        {
            WzBannerVideo.Position = TimeSpan.Zero;
            WzBannerVideo.Play();
        };
        WzBannerVideo.MediaFailed += (_, _) => WzBannerVideo.Visibility = Visibility.Collapsed;

        // Don't play while unfocused or minimized (e.g. while playing the
        // game); resume when the window is active again.
        Activated += (_, _) => { if (WindowState != WindowState.Minimized) WzBannerVideo.Play(); };
        Deactivated += (_, _) => WzBannerVideo.Pause();
        // Restoring from minimized resumes playback only if the window is also active. This
        // matches the Activated rule above.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) WzBannerVideo.Pause(); else if (IsActive) WzBannerVideo.Play(); };
    }

    // ─── ATK engine settings ───────────────
    /// <summary>
    /// Any ATK settings slider changed: push every ATK slider's current
    /// value into the pipeline and persist.
    /// </summary>
    private void AtkEngineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        ApplyAtkEngineSlidersToPipeline();
    }

    private void ApplyAtkEngineSlidersToPipeline()
    {
        if (AtkFootstepBoostSlider == null || AtkGunDuckSlider == null || AtkRejectThreshSlider == null
            || AtkGateThreshSlider == null || AtkExpThreshSlider == null || AtkExpRatioSlider == null
            || AtkCmrSlider == null || AtkSelfSuppressSlider == null || AtkRestAttenuationSlider == null
            || AtkFocusBoostSlider == null || AtkLevelerRatioSlider == null || AtkLevelerThresholdSlider == null
            || AtkLowCutSlider == null || AtkBackgroundCutSlider == null || AtkMakeupSlider == null
            || AtkLoudTrebleCutSlider == null) return; // same init-ordering guard as the other value handlers
        _pipeline.AtkFootstepBoostDb = (float)AtkFootstepBoostSlider.Value;
        // The gun-duck and rest-attenuation sliders show positive amounts, but the pipeline
        // expects negative gain. So a slider value of 6 is sent as −6 dB.
        _pipeline.AtkGunDuckDb = -(float)AtkGunDuckSlider.Value;
        _pipeline.AtkRejectThreshDb = (float)AtkRejectThreshSlider.Value;
        _pipeline.AtkGateThreshDb = (float)AtkGateThreshSlider.Value;
        _pipeline.AtkExpThreshDb = (float)AtkExpThreshSlider.Value;
        _pipeline.AtkExpRatio = (float)AtkExpRatioSlider.Value;
        _pipeline.AtkCmrAmount = (float)AtkCmrSlider.Value;
        _pipeline.AtkSelfSuppressAmount = (float)AtkSelfSuppressSlider.Value;
        _pipeline.AtkRestAttenuationDb = -(float)AtkRestAttenuationSlider.Value;
        _pipeline.AtkFocusBoostDb = (float)AtkFocusBoostSlider.Value;
        _pipeline.AtkLevelerRatio = (float)AtkLevelerRatioSlider.Value;
        _pipeline.AtkLevelerThresholdDb = (float)AtkLevelerThresholdSlider.Value;
        _pipeline.AtkLowCutHz = (float)AtkLowCutSlider.Value;
        _pipeline.AtkBackgroundCutDb = (float)AtkBackgroundCutSlider.Value;
        _pipeline.AtkMakeupDb = (float)AtkMakeupSlider.Value;
        _pipeline.AtkLoudTrebleCutDb = (float)AtkLoudTrebleCutSlider.Value;
        // Every slider change rewrites the whole settings file synchronously on the UI thread.
        SaveEngineSettings();
    }

    /// <summary>
    /// Every ATK settings slider with the key it is saved under by
    /// <see cref="SaveEngineSettings"/>.
    /// </summary>
    private (Slider Slider, string Name)[] AtkSettingSliders() =>
    [
        (AtkFootstepBoostSlider, "FootstepBoost"),
        (AtkRestAttenuationSlider, "RestAttenuation"),
        (AtkFocusBoostSlider, "FocusBoost"),
        (AtkGunDuckSlider, "GunDuck"),
        (AtkRejectThreshSlider, "RejectThresh"),
        (AtkGateThreshSlider, "GateThresh"),
        (AtkExpThreshSlider, "ExpThresh"),
        (AtkExpRatioSlider, "ExpRatio"),
        (AtkCmrSlider, "Cmr"),
        (AtkSelfSuppressSlider, "SelfSuppress"),
        (AtkLevelerRatioSlider, "LevelerRatio"),
        (AtkLevelerThresholdSlider, "LevelerThreshold"),
        (AtkLowCutSlider, "LowCut"),
        (AtkBackgroundCutSlider, "BackgroundCut"),
        (AtkMakeupSlider, "Makeup"),
        (AtkLoudTrebleCutSlider, "LoudTrebleCut"),
    ];

    private void LoadEngineSettings()
    {
        try
        {
            if (File.Exists(EngineSettingsPath))
            {
                var values = JsonSerializer.Deserialize<Dictionary<string, double>>(File.ReadAllText(EngineSettingsPath))
                             ?? new Dictionary<string, double>();
                // The ATK sliders get their saved values before the engine choice is set; their
                // change handlers save nothing until loading ends.
                foreach (var (slider, name) in AtkSettingSliders())
                    if (values.TryGetValue(name, out var saved)) slider.Value = saved;
                // Values above 0.5 mean ATK, matching the 1/0 written by SaveEngineSettings.
                if (values.TryGetValue("UseAtk", out var useAtk))
                    SetEngineChoice(useAtk > 0.5);
            }
        }
        catch
        {
            // corrupt/unreadable — fall back to the built-in XAML defaults
        }
        // This is set after loading, whether the load succeeded or not, so saves made while
        // loading are skipped and saves after it go through.
        _engineSettingsReady = true;
    }

    private void SaveEngineSettings()
    {
        if (!_engineSettingsReady) return; // ignore Slider.Value changes fired by default-load, not by the user
        try
        {
            var values = AtkSettingSliders().ToDictionary(s => s.Name, s => s.Slider.Value);
            // UseAtk is stored in the same double dictionary as the slider values, encoded as 1 or
            // 0.
            values["UseAtk"] = EngineAtkRadio.IsChecked == true ? 1 : 0;
            // The ! asserts that EngineSettingsPath has a directory part. A bare file name would
            // make CreateDirectory throw, and that is swallowed below.
            Directory.CreateDirectory(Path.GetDirectoryName(EngineSettingsPath)!);
            File.WriteAllText(EngineSettingsPath, JsonSerializer.Serialize(values));
        }
        catch
        {
            // non-fatal — a failed save just means this change won't persist
            // across restart, not a crash/hang at the moment of changing a
            // slider
        }
    }

    private void NoiseGateCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        _pipeline.NoiseGateEnabled = NoiseGateCheckBox.IsChecked ?? false;
    }

}
