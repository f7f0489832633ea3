/*
 * Pushes the window's DSP settings into the shared _pipeline object in one of two ways: by copying
 * every checkbox and slider as they stand, or by forcing a fixed competitive preset onto both the
 * pipeline and the checkboxes. Both paths finish by calling ApplyAtkEngineSlidersToPipeline, and
 * the preset path then updates the checkboxes so the UI shows what the pipeline now uses.
 */
using System.Windows;
using System.Windows.Controls;
using QuaneTia.Core;

namespace QuaneTia.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Copies the current state of each control straight into _pipeline. No control is null-checked
    /// here, so it needs every named control to exist.
    /// </summary>
    private void ApplyCurrentUiSettingsToPipeline()
    {
        // Comparing with true turns an unchecked or indeterminate (null) checkbox into false.
        _pipeline.CompressorEnabled = CompressorCheckBox.IsChecked == true;

        _pipeline.NoiseGateEnabled = NoiseGateCheckBox.IsChecked == true;
        _pipeline.NoiseGateThresholdDb = (float)NoiseGateThresholdSlider.Value;

        _pipeline.MultibandCompressionEnabled = MultibandCompressionCheckBox.IsChecked == true;
        _pipeline.MultibandThresholdDb = (float)MultibandThresholdSlider.Value;
        _pipeline.MultibandRatio = (float)MultibandRatioSlider.Value;

        _pipeline.TransientBoostEnabled = TransientBoostCheckBox.IsChecked == true;
        _pipeline.TransientBoostAmountDb = (float)TransientBoostAmountSlider.Value;

        _pipeline.MultibandShaperEnabled = MultibandShaperCheckBox.IsChecked == true;
        _pipeline.MultibandShaperTransientBoostDb = (float)MultibandShaperBoostSlider.Value;

        _pipeline.StereoWidthEnabled = StereoWidthCheckBox.IsChecked == true;
        _pipeline.StereoWidthPercent = (float)StereoWidthAmountSlider.Value;

        _pipeline.ExplosionTamerAmount = (float)ExplosionTamerAmountSlider.Value;
        _pipeline.GunfireTamerAmount = (float)GunfireTamerAmountSlider.Value;
        _pipeline.UiSfxTamerAmount = (float)UiSfxTamerAmountSlider.Value;

        _pipeline.SelfSoundSuppressionEnabled = SelfSoundSuppressionCheckBox.IsChecked == true;
        _pipeline.SelfSoundSuppressionAmountDb = (float)SelfSoundSuppressionAmountSlider.Value;
        // This slider is in percent while the pipeline takes a fraction, so a value of 85 becomes
        // 0.85.
        _pipeline.FcSelfDuckAmount = (float)FcSelfDuckAmountSlider.Value / 100f;
        _pipeline.OwnFrontGunCompressionRatio = (float)OwnGunCompressionRatioSlider.Value;

        // Unlike the duck and protection sliders, this value and StereoWidthPercent are passed
        // through without dividing by 100.
        _pipeline.OutputBoostPercent = (float)OutputBoostSlider.Value;

        _pipeline.FootstepQuietThresholdDb = (float)QuietThresholdSlider.Value;
        _pipeline.FootstepLoudThresholdDb = (float)LoudThresholdSlider.Value;
        _pipeline.FootstepProtectionAmount = (float)ProtectionAmountSlider.Value / 100f;
        _pipeline.UseShapeJudge = ShapeJudgeCheckBox.IsChecked == true;
        // Runs last, so the values this helper writes are the final ones.
        ApplyAtkEngineSlidersToPipeline();
    }

    /// <summary>保存設定に依存せず、UIのデフォルト値で DSP を初期化する（競技既定）。</summary>
    private void ApplyCompetitiveDefaultsToPipelineAndUi()
    {
        // The preset fixes the enable flags and takes amounts from the sliders. Thresholds, the
        // multiband ratio, stereo width percent, the self-sound amount, the footstep values and
        // UseShapeJudge are left as they were.
        _pipeline.CompressorEnabled = false;
        _pipeline.NoiseGateEnabled = false;
        _pipeline.MultibandCompressionEnabled = false;

        _pipeline.TransientBoostEnabled = true;
        // Each slider is null-checked, and the fixed fallback is used only when the control does
        // not exist. Here a missing slider gives 6 dB.
        _pipeline.TransientBoostAmountDb = TransientBoostAmountSlider is not null
            ? (float)TransientBoostAmountSlider.Value
            : 6f;

        _pipeline.MultibandShaperEnabled = false;
        _pipeline.MultibandShaperTransientBoostDb = MultibandShaperBoostSlider is not null
            ? (float)MultibandShaperBoostSlider.Value
            : 40f;

        _pipeline.StereoWidthEnabled = true;
        _pipeline.SelfSoundSuppressionEnabled = false;
        // Same percent-to-fraction scaling as above, with a fallback of 0.85, which is 85%.
        _pipeline.FcSelfDuckAmount = FcSelfDuckAmountSlider is not null
            ? (float)FcSelfDuckAmountSlider.Value / 100f
            : 0.85f;

        _pipeline.OwnFrontGunCompressionRatio = OwnGunCompressionRatioSlider is not null
            ? (float)OwnGunCompressionRatioSlider.Value
            : 1f;

        _pipeline.OutputBoostPercent = OutputBoostSlider is not null
            ? (float)OutputBoostSlider.Value
            : 100f;

        _pipeline.ExplosionTamerAmount = ExplosionTamerAmountSlider is not null
            ? (float)ExplosionTamerAmountSlider.Value
            : 4f;

        _pipeline.GunfireTamerAmount = GunfireTamerAmountSlider is not null
            ? (float)GunfireTamerAmountSlider.Value
            : 0f;

        _pipeline.UiSfxTamerAmount = UiSfxTamerAmountSlider is not null
            ? (float)UiSfxTamerAmountSlider.Value
            : 0f;

        ApplyAtkEngineSlidersToPipeline();

        // The checkboxes are set only after the pipeline, so that they end up showing the enable
        // flags written above. A missing checkbox is simply skipped.
        if (CompressorCheckBox is not null)
        {
            CompressorCheckBox.IsChecked = false;
        }

        if (NoiseGateCheckBox is not null)
        {
            NoiseGateCheckBox.IsChecked = false;
        }

        if (MultibandCompressionCheckBox is not null)
        {
            MultibandCompressionCheckBox.IsChecked = false;
        }

        if (TransientBoostCheckBox is not null)
        {
            TransientBoostCheckBox.IsChecked = true;
        }

        if (MultibandShaperCheckBox is not null)
        {
            MultibandShaperCheckBox.IsChecked = false;
        }

        if (StereoWidthCheckBox is not null)
        {
            StereoWidthCheckBox.IsChecked = true;
        }

        if (SelfSoundSuppressionCheckBox is not null)
        {
            SelfSoundSuppressionCheckBox.IsChecked = false;
        }
    }

}
