using System.Windows;
using System.Windows.Controls;

namespace QuaneTia.UI;

public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector
{
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.9.0")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 1:
            this.RootViewbox = (System.Windows.Controls.Viewbox)(target);
            return;
        case 2:
            this.RootGrid = (System.Windows.Controls.Grid)(target);
            return;
        case 3:
            this.VersionText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 4:
            this.StatusText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 5:
            this.StartStopButton = (System.Windows.Controls.Button)(target);
            this.StartStopButton.Click += this.StartStopButton_Click;
            return;
        case 6:
            this.ChromeButtons = (System.Windows.Controls.StackPanel)(target);
            return;
        case 7:
            ((System.Windows.Controls.Button)(target)).Click += this.MinimizeButton_Click;
            return;
        case 8:
            ((System.Windows.Controls.Button)(target)).Click += this.MaximizeRestoreButton_Click;
            return;
        case 9:
            ((System.Windows.Controls.Button)(target)).Click += this.CloseButton_Click;
            return;
        case 10:
            this.TabInstall = (System.Windows.Controls.RadioButton)(target);
            this.TabInstall.Checked += this.MainTab_Checked;
            return;
        case 11:
            this.TabGeneral = (System.Windows.Controls.RadioButton)(target);
            this.TabGeneral.Checked += this.MainTab_Checked;
            return;
        case 12:
            this.TabAtk = (System.Windows.Controls.RadioButton)(target);
            this.TabAtk.Checked += this.MainTab_Checked;
            return;
        case 13:
            this.TabEq = (System.Windows.Controls.RadioButton)(target);
            this.TabEq.Checked += this.MainTab_Checked;
            return;
        case 14:
            this.TabAdvanced = (System.Windows.Controls.RadioButton)(target);
            this.TabAdvanced.Checked += this.MainTab_Checked;
            return;
        case 15:
            this.TabHelp = (System.Windows.Controls.RadioButton)(target);
            this.TabHelp.Checked += this.MainTab_Checked;
            return;
        case 16:
            this.PagesScroller = (System.Windows.Controls.ScrollViewer)(target);
            return;
        case 17:
            this.GeneralPage = (System.Windows.Controls.StackPanel)(target);
            return;
        case 18:
            ((System.Windows.Controls.Button)(target)).Click += this.RefreshProcessesButton_Click;
            return;
        case 19:
            this.ProcessCombo = (System.Windows.Controls.ComboBox)(target);
            return;
        case 20:
            this.WireIn = (System.Windows.Shapes.Rectangle)(target);
            return;
        case 21:
            this.VelkraPlate = (QuaneTia.UI.CutPlate)(target);
            return;
        case 22:
            this.VelkraPlateText = (System.Windows.Controls.StackPanel)(target);
            return;
        case 23:
            this.EngineAtkRadio = (System.Windows.Controls.CheckBox)(target);
            this.EngineAtkRadio.Checked += this.EngineChoice_Changed;
            this.EngineAtkRadio.Unchecked += this.EngineChoice_Changed;
            return;
        case 24:
            this.AtkPlate = (QuaneTia.UI.CutPlate)(target);
            return;
        case 25:
            this.AtkPlateLabel = (QuaneTia.UI.TrackedText)(target);
            return;
        case 26:
            this.AtkPlateName = (QuaneTia.UI.TrackedText)(target);
            return;
        case 27:
            this.AtkPlateOff = (System.Windows.Controls.TextBlock)(target);
            return;
        case 28:
            this.AtkPlateOn = (System.Windows.Controls.TextBlock)(target);
            return;
        case 29:
            this.AtkSwitchKnob = (System.Windows.Shapes.Rectangle)(target);
            return;
        case 30:
            this.EngineCross = (System.Windows.Controls.TextBlock)(target);
            return;
        case 31:
            this.EngineCrossScale = (System.Windows.Media.ScaleTransform)(target);
            return;
        case 32:
            this.EngineCrossRotate = (System.Windows.Media.RotateTransform)(target);
            return;
        case 33:
            this.EngineFx = (QuaneTia.UI.FusionFx)(target);
            return;
        case 34:
            this.WireOut = (System.Windows.Shapes.Rectangle)(target);
            return;
        case 35:
            ((System.Windows.Controls.Button)(target)).Click += this.RefreshOutputDevicesButton_Click;
            return;
        case 36:
            this.OutputDeviceCombo = (System.Windows.Controls.ComboBox)(target);
            return;
        case 37:
            this.HeadphoneDetectBanner = (System.Windows.Controls.Border)(target);
            return;
        case 38:
            this.HeadphoneAutoCorrectButton = (System.Windows.Controls.Button)(target);
            this.HeadphoneAutoCorrectButton.Click += this.HeadphoneAutoCorrectButton_Click;
            return;
        case 39:
            this.HeadphoneLaterButton = (System.Windows.Controls.Button)(target);
            this.HeadphoneLaterButton.Click += this.HeadphoneLaterButton_Click;
            return;
        case 40:
            this.HeadphoneOkButton = (System.Windows.Controls.Button)(target);
            this.HeadphoneOkButton.Click += this.HeadphoneLaterButton_Click;
            return;
        case 41:
            this.HeadphoneDetectText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 42:
            this.VelkraEngineSection = (System.Windows.Controls.StackPanel)(target);
            return;
        case 43:
            this.TransientBoostCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.TransientBoostCheckBox.Checked += this.TransientBoostCheckBox_Changed;
            this.TransientBoostCheckBox.Unchecked += this.TransientBoostCheckBox_Changed;
            return;
        case 44:
            this.TransientBoostAmountSlider = (System.Windows.Controls.Slider)(target);
            this.TransientBoostAmountSlider.ValueChanged += this.TransientBoostAmountSlider_ValueChanged;
            return;
        case 45:
            this.FcSelfDuckAmountSlider = (System.Windows.Controls.Slider)(target);
            this.FcSelfDuckAmountSlider.ValueChanged += this.FcSelfDuckAmountSlider_ValueChanged;
            return;
        case 46:
            this.OwnGunCompressionRatioSlider = (System.Windows.Controls.Slider)(target);
            this.OwnGunCompressionRatioSlider.ValueChanged += this.OwnGunCompressionRatioSlider_ValueChanged;
            return;
        case 47:
            this.MySoundsSlider = (System.Windows.Controls.Slider)(target);
            this.MySoundsSlider.ValueChanged += this.MySoundsSlider_ValueChanged;
            return;
        case 48:
            this.BackgroundSlider = (System.Windows.Controls.Slider)(target);
            this.BackgroundSlider.ValueChanged += this.OwnSetting_ValueChanged;
            return;
        case 49:
            this.OutputBoostSlider = (System.Windows.Controls.Slider)(target);
            this.OutputBoostSlider.ValueChanged += this.OutputBoostSlider_ValueChanged;
            return;
        case 50:
            this.LeftMeterBar = (System.Windows.Controls.ProgressBar)(target);
            return;
        case 51:
            this.RightMeterBar = (System.Windows.Controls.ProgressBar)(target);
            return;
        case 52:
            this.EqGraph = (QuaneTia.UI.GraphicEqControl)(target);
            return;
        case 53:
            this.LevelsAtkReductionText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 54:
            ((System.Windows.Controls.Button)(target)).Click += this.WzNationButton_Click;
            return;
        case 55:
            this.WzBannerVideo = (System.Windows.Controls.MediaElement)(target);
            return;
        case 56:
            this.ErrorText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 57:
            this.BufferText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 58:
            this.MultibandShaperCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.MultibandShaperCheckBox.Checked += this.MultibandShaperCheckBox_Changed;
            this.MultibandShaperCheckBox.Unchecked += this.MultibandShaperCheckBox_Changed;
            return;
        case 59:
            this.MultibandShaperBoostSlider = (System.Windows.Controls.Slider)(target);
            this.MultibandShaperBoostSlider.ValueChanged += this.MultibandShaperBoostSlider_ValueChanged;
            return;
        case 60:
            this.ShaperThumpLevelText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 61:
            this.ShaperPresenceLevelText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 62:
            this.FootstepSoloCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.FootstepSoloCheckBox.Checked += this.FootstepSoloCheckBox_Changed;
            this.FootstepSoloCheckBox.Unchecked += this.FootstepSoloCheckBox_Changed;
            return;
        case 63:
            this.ExplosionTamerAmountSlider = (System.Windows.Controls.Slider)(target);
            this.ExplosionTamerAmountSlider.ValueChanged += this.ExplosionTamerAmountSlider_ValueChanged;
            return;
        case 64:
            this.ExplosionTamerReductionText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 65:
            this.GunfireTamerAmountSlider = (System.Windows.Controls.Slider)(target);
            this.GunfireTamerAmountSlider.ValueChanged += this.GunfireTamerAmountSlider_ValueChanged;
            return;
        case 66:
            this.GunfireTamerReductionText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 67:
            this.UiSfxTamerAmountSlider = (System.Windows.Controls.Slider)(target);
            this.UiSfxTamerAmountSlider.ValueChanged += this.UiSfxTamerAmountSlider_ValueChanged;
            return;
        case 68:
            this.UiSfxTamerReductionText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 69:
            this.AtkPage = (System.Windows.Controls.StackPanel)(target);
            return;
        case 70:
            this.ShapeJudgeCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.ShapeJudgeCheckBox.Checked += this.ShapeJudgeCheckBox_Changed;
            this.ShapeJudgeCheckBox.Unchecked += this.ShapeJudgeCheckBox_Changed;
            return;
        case 71:
            this.AtkEnginePanel = (System.Windows.Controls.StackPanel)(target);
            return;
        case 72:
            this.AtkLevelerRatioSlider = (System.Windows.Controls.Slider)(target);
            this.AtkLevelerRatioSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 73:
            this.AtkLevelerThresholdSlider = (System.Windows.Controls.Slider)(target);
            this.AtkLevelerThresholdSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 74:
            this.AtkLowCutSlider = (System.Windows.Controls.Slider)(target);
            this.AtkLowCutSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 75:
            this.AtkBackgroundCutSlider = (System.Windows.Controls.Slider)(target);
            this.AtkBackgroundCutSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 76:
            this.AtkMakeupSlider = (System.Windows.Controls.Slider)(target);
            this.AtkMakeupSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 77:
            this.AtkLoudTrebleCutSlider = (System.Windows.Controls.Slider)(target);
            this.AtkLoudTrebleCutSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 78:
            this.AtkLevelerReductionText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 79:
            this.AtkLegacyPanel = (System.Windows.Controls.StackPanel)(target);
            return;
        case 80:
            this.AtkFootstepBoostSlider = (System.Windows.Controls.Slider)(target);
            this.AtkFootstepBoostSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 81:
            this.AtkRestAttenuationSlider = (System.Windows.Controls.Slider)(target);
            this.AtkRestAttenuationSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 82:
            this.AtkFocusBoostSlider = (System.Windows.Controls.Slider)(target);
            this.AtkFocusBoostSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 83:
            this.AtkGunDuckSlider = (System.Windows.Controls.Slider)(target);
            this.AtkGunDuckSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 84:
            this.AtkRejectThreshSlider = (System.Windows.Controls.Slider)(target);
            this.AtkRejectThreshSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 85:
            this.AtkGateThreshSlider = (System.Windows.Controls.Slider)(target);
            this.AtkGateThreshSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 86:
            this.AtkExpThreshSlider = (System.Windows.Controls.Slider)(target);
            this.AtkExpThreshSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 87:
            this.AtkExpRatioSlider = (System.Windows.Controls.Slider)(target);
            this.AtkExpRatioSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 88:
            this.AtkCmrSlider = (System.Windows.Controls.Slider)(target);
            this.AtkCmrSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 89:
            this.AtkSelfSuppressSlider = (System.Windows.Controls.Slider)(target);
            this.AtkSelfSuppressSlider.ValueChanged += this.AtkEngineSlider_ValueChanged;
            return;
        case 90:
            this.AtkBoostEnvText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 91:
            this.AtkSurrBoostEnvText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 92:
            this.AtkRestFocusText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 93:
            this.AtkPeakDbText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 94:
            this.AtkDuckGainText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 95:
            this.EqPage = (System.Windows.Controls.StackPanel)(target);
            return;
        case 96:
            this.AdvancedPage = (System.Windows.Controls.StackPanel)(target);
            return;
        case 97:
            this.ProfileCombo = (System.Windows.Controls.ComboBox)(target);
            this.ProfileCombo.SelectionChanged += this.ProfileCombo_SelectionChanged;
            return;
        case 98:
            ((System.Windows.Controls.Button)(target)).Click += this.SaveProfileButton_Click;
            return;
        case 99:
            ((System.Windows.Controls.Button)(target)).Click += this.DeleteProfileButton_Click;
            return;
        case 100:
            this.ShareProfileButton = (System.Windows.Controls.Button)(target);
            this.ShareProfileButton.Click += this.ShareProfileButton_Click;
            return;
        case 101:
            this.HeadphoneSearchBox = (System.Windows.Controls.TextBox)(target);
            this.HeadphoneSearchBox.TextChanged += this.HeadphoneSearchBox_TextChanged;
            this.HeadphoneSearchBox.PreviewKeyDown += this.HeadphoneSearchBox_PreviewKeyDown;
            return;
        case 102:
            this.HeadphoneResultsList = (System.Windows.Controls.ListBox)(target);
            this.HeadphoneResultsList.PreviewMouseLeftButtonUp += this.HeadphoneResultsList_PreviewMouseLeftButtonUp;
            this.HeadphoneResultsList.PreviewKeyDown += this.HeadphoneResultsList_PreviewKeyDown;
            return;
        case 103:
            this.HeadphoneNoResultText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 104:
            this.HeadphoneCombo = (System.Windows.Controls.ComboBox)(target);
            this.HeadphoneCombo.SelectionChanged += this.HeadphoneCombo_SelectionChanged;
            return;
        case 105:
            this.LatencyTextBox = (System.Windows.Controls.TextBox)(target);
            return;
        case 106:
            this.ModeCombo = (System.Windows.Controls.ComboBox)(target);
            this.ModeCombo.SelectionChanged += this.ModeCombo_SelectionChanged;
            return;
        case 107:
            this.OwnSoundsEnabledCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.OwnSoundsEnabledCheckBox.Checked += this.OwnSetting_Changed;
            this.OwnSoundsEnabledCheckBox.Unchecked += this.OwnSetting_Changed;
            return;
        case 108:
            this.OwnSelfDepthSlider = (System.Windows.Controls.Slider)(target);
            this.OwnSelfDepthSlider.ValueChanged += this.OwnSetting_ValueChanged;
            return;
        case 109:
            this.OwnResetButton = (System.Windows.Controls.Button)(target);
            this.OwnResetButton.Click += this.OwnResetButton_Click;
            return;
        case 110:
            this.FootstepThresholdPanel = (System.Windows.Controls.StackPanel)(target);
            return;
        case 111:
            this.QuietThresholdSlider = (System.Windows.Controls.Slider)(target);
            this.QuietThresholdSlider.ValueChanged += this.FootstepThresholdSlider_ValueChanged;
            return;
        case 112:
            this.LoudThresholdSlider = (System.Windows.Controls.Slider)(target);
            this.LoudThresholdSlider.ValueChanged += this.FootstepThresholdSlider_ValueChanged;
            return;
        case 113:
            this.ProtectionAmountSlider = (System.Windows.Controls.Slider)(target);
            this.ProtectionAmountSlider.ValueChanged += this.FootstepThresholdSlider_ValueChanged;
            return;
        case 114:
            this.SelfSoundSuppressionCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.SelfSoundSuppressionCheckBox.Checked += this.SelfSoundSuppressionCheckBox_Changed;
            this.SelfSoundSuppressionCheckBox.Unchecked += this.SelfSoundSuppressionCheckBox_Changed;
            return;
        case 115:
            this.SelfSoundSuppressionAmountSlider = (System.Windows.Controls.Slider)(target);
            this.SelfSoundSuppressionAmountSlider.ValueChanged += this.SelfSoundSuppressionAmountSlider_ValueChanged;
            return;
        case 116:
            this.OwnShotDepthSlider = (System.Windows.Controls.Slider)(target);
            this.OwnShotDepthSlider.ValueChanged += this.OwnSetting_ValueChanged;
            return;
        case 117:
            this.OwnTailCutSlider = (System.Windows.Controls.Slider)(target);
            this.OwnTailCutSlider.ValueChanged += this.OwnSetting_ValueChanged;
            return;
        case 118:
            this.OwnTailMsSlider = (System.Windows.Controls.Slider)(target);
            this.OwnTailMsSlider.ValueChanged += this.OwnSetting_ValueChanged;
            return;
        case 119:
            this.OwnReopenSlider = (System.Windows.Controls.Slider)(target);
            this.OwnReopenSlider.ValueChanged += this.OwnSetting_ValueChanged;
            return;
        case 120:
            this.OwnHoldSlider = (System.Windows.Controls.Slider)(target);
            this.OwnHoldSlider.ValueChanged += this.OwnSetting_ValueChanged;
            return;
        case 121:
            this.CompressorCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.CompressorCheckBox.Checked += this.CompressorCheckBox_Changed;
            this.CompressorCheckBox.Unchecked += this.CompressorCheckBox_Changed;
            return;
        case 122:
            this.MultibandCompressionCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.MultibandCompressionCheckBox.Checked += this.MultibandCompressionCheckBox_Changed;
            this.MultibandCompressionCheckBox.Unchecked += this.MultibandCompressionCheckBox_Changed;
            return;
        case 123:
            this.MultibandThresholdSlider = (System.Windows.Controls.Slider)(target);
            this.MultibandThresholdSlider.ValueChanged += this.MultibandParam_ValueChanged;
            return;
        case 124:
            this.MultibandRatioSlider = (System.Windows.Controls.Slider)(target);
            this.MultibandRatioSlider.ValueChanged += this.MultibandParam_ValueChanged;
            return;
        case 125:
            this.NoiseGateCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.NoiseGateCheckBox.Checked += this.NoiseGateCheckBox_Changed;
            this.NoiseGateCheckBox.Unchecked += this.NoiseGateCheckBox_Changed;
            return;
        case 126:
            this.NoiseGateThresholdSlider = (System.Windows.Controls.Slider)(target);
            this.NoiseGateThresholdSlider.ValueChanged += this.NoiseGateThresholdSlider_ValueChanged;
            return;
        case 127:
            this.StereoWidthCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.StereoWidthCheckBox.Checked += this.StereoWidthCheckBox_Changed;
            this.StereoWidthCheckBox.Unchecked += this.StereoWidthCheckBox_Changed;
            return;
        case 128:
            this.StereoWidthAmountSlider = (System.Windows.Controls.Slider)(target);
            this.StereoWidthAmountSlider.ValueChanged += this.StereoWidthAmountSlider_ValueChanged;
            return;
        case 129:
            this.ThumpLevelText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 130:
            this.PresenceLevelText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 131:
            this.RawChannelLevelsText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 132:
            this.InstallPage = (System.Windows.Controls.StackPanel)(target);
            return;
        case 133:
            this.InstallStatusTitle = (System.Windows.Controls.TextBlock)(target);
            return;
        case 134:
            this.InstallIssuesPanel = (System.Windows.Controls.StackPanel)(target);
            return;
        case 135:
            ((System.Windows.Controls.Button)(target)).Click += this.InstallRecheckButton_Click;
            return;
        case 136:
            ((System.Windows.Controls.Button)(target)).Click += this.CodTutoButton_Click;
            return;
        case 137:
            this.InstallRepairCableButton = (System.Windows.Controls.Button)(target);
            this.InstallRepairCableButton.Click += this.InstallRepairCableButton_Click;
            return;
        case 138:
            ((System.Windows.Controls.Button)(target)).Click += this.InstallOpenSoundSettingsButton_Click;
            return;
        case 139:
            this.InstallFixCableButton = (System.Windows.Controls.Button)(target);
            this.InstallFixCableButton.Click += this.InstallFixCableButton_Click;
            return;
        case 140:
            this.InstallVBCableButton = (System.Windows.Controls.Button)(target);
            this.InstallVBCableButton.Click += this.InstallVBCableButton_Click;
            return;
        case 141:
            this.InstallFixStatus = (System.Windows.Controls.TextBlock)(target);
            return;
        case 142:
            this.OtherToolsCard = (QuaneTia.UI.CutPlate)(target);
            return;
        case 143:
            this.OtherToolsPanel = (System.Windows.Controls.StackPanel)(target);
            return;
        case 144:
            this.UninstallVBCableCheckBox = (System.Windows.Controls.CheckBox)(target);
            return;
        case 145:
            this.UninstallVBCableHint = (System.Windows.Controls.TextBlock)(target);
            return;
        case 146:
            this.UninstallButton = (System.Windows.Controls.Button)(target);
            this.UninstallButton.Click += this.UninstallButton_Click;
            return;
        case 147:
            this.HelpPage = (System.Windows.Controls.StackPanel)(target);
            return;
        case 148:
            ((System.Windows.Controls.Button)(target)).Click += this.FaqButton_Click;
            return;
        case 149:
            ((System.Windows.Controls.Button)(target)).Click += this.ContactButton_Click;
            return;
        case 150:
            ((System.Windows.Controls.Button)(target)).Click += this.WzNationButton_Click;
            return;
        case 151:
            this.HelpExpander = (System.Windows.Controls.Expander)(target);
            return;
        case 152:
            ((System.Windows.Controls.Button)(target)).Click += this.ContactButton_Click;
            return;
        case 153:
            this.UpdateDot = (System.Windows.Shapes.Rectangle)(target);
            return;
        case 154:
            this.CheckForUpdatesButton = (System.Windows.Controls.Button)(target);
            this.CheckForUpdatesButton.Click += this.CheckForUpdatesButton_Click;
            return;
        case 155:
            this.LanguageCombo = (System.Windows.Controls.ComboBox)(target);
            this.LanguageCombo.SelectionChanged += this.LanguageCombo_SelectionChanged;
            return;
        case 156:
            this.LangFrRadio = (System.Windows.Controls.RadioButton)(target);
            this.LangFrRadio.Checked += this.LangRadio_Checked;
            return;
        case 157:
            this.LangEnRadio = (System.Windows.Controls.RadioButton)(target);
            this.LangEnRadio.Checked += this.LangRadio_Checked;
            return;
        case 158:
            this.LaunchAtStartupCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.LaunchAtStartupCheckBox.Checked += this.LaunchAtStartupCheckBox_Changed;
            this.LaunchAtStartupCheckBox.Unchecked += this.LaunchAtStartupCheckBox_Changed;
            return;
        case 159:
            this.OverlayCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.OverlayCheckBox.Checked += this.OverlayCheckBox_Changed;
            this.OverlayCheckBox.Unchecked += this.OverlayCheckBox_Changed;
            return;
        case 160:
            this.AutoStartCheckBox = (System.Windows.Controls.CheckBox)(target);
            this.AutoStartCheckBox.Checked += this.AutoStartCheckBox_Changed;
            this.AutoStartCheckBox.Unchecked += this.AutoStartCheckBox_Changed;
            return;
        case 161:
            this.WatchedGamesButton = (System.Windows.Controls.Button)(target);
            this.WatchedGamesButton.Click += this.WatchedGamesButton_Click;
            return;
        case 162:
            ((System.Windows.Controls.Button)(target)).Click += this.FpsBoostButton_Click;
            return;
        case 163:
            this.ManageSubscriptionButton = (System.Windows.Controls.Button)(target);
            this.ManageSubscriptionButton.Click += this.ManageSubscriptionButton_Click;
            return;
        case 164:
            this.TourOverlay = (System.Windows.Controls.Grid)(target);
            return;
        case 165:
            this.TourShade = (System.Windows.Shapes.Path)(target);
            return;
        case 166:
            this.TourHalo = (System.Windows.Controls.Border)(target);
            return;
        case 167:
            this.TourArrow = (System.Windows.Controls.Grid)(target);
            return;
        case 168:
            this.TourArrowBounce = (System.Windows.Media.TranslateTransform)(target);
            return;
        case 169:
            this.TourArrowRotate = (System.Windows.Media.RotateTransform)(target);
            return;
        case 170:
            this.TourBubble = (System.Windows.Controls.Border)(target);
            return;
        case 171:
            this.TourBubbleTitle = (System.Windows.Controls.TextBlock)(target);
            return;
        case 172:
            this.TourBubbleText = (System.Windows.Controls.TextBlock)(target);
            return;
        case 173:
            this.TourCodCard = (QuaneTia.UI.CutPlate)(target);
            return;
        case 174:
            this.TourCodLabel = (QuaneTia.UI.TrackedText)(target);
            return;
        case 175:
            this.TourCodSteps = (System.Windows.Controls.StackPanel)(target);
            return;
        case 176:
            this.TourDoneButton = (System.Windows.Controls.Button)(target);
            this.TourDoneButton.Click += this.TourDoneButton_Click;
            return;
        default:
            this._contentLoaded = true;
            return;
        }
    }
}
