using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using QuaneTia.Core.Devices;
using QuaneTia.Core.Presets;
using QuaneTia.Core.Updates;

namespace QuaneTia.UI;

/// <summary>
/// The window's own state: the fields its partial files share, the files it keeps under
/// %APPDATA%\QuaneTia (beside the Core's stores), and the animation helper of the engine plates.
/// </summary>
public partial class MainWindow
{
    private static readonly string SettingsFolder = PresetFiles.Folder;

    /// <summary>Present once the first-launch tour was finished.</summary>
    private static readonly string TourFlag = Path.Combine(SettingsFolder, "tour-done.flag");

    /// <summary>The name of the profile selected last, restored at start.</summary>
    private static readonly string LastProfilePath = Path.Combine(SettingsFolder, "last-profile.txt");

    /// <summary>Written on the first start that applied the "Hauteur" switch.</summary>
    private static readonly string HeightSwitchMarkerPath = Path.Combine(SettingsFolder, "height-switch.flag");

    /// <summary>The engine choice (Priravio or ATK) and the ATK sliders.</summary>
    private static readonly string EngineSettingsPath = Path.Combine(SettingsFolder, "engine-settings.json");

    /// <summary>The Experts tab's sliders and switches.</summary>
    private static readonly string AdvancedSettingsPath = Path.Combine(SettingsFolder, "advanced-settings.json");

    /// <summary>How many catalogue names the headphone search list shows at most.</summary>
    private const int HeadphoneListLimit = 200;

    private UpdateCheckStatus? _updateStatus;
    private GameProcessWatcher? _gameWatcher;
    private DefaultRenderDeviceWatcher? _deviceWatcher;
    private CancellationTokenSource? _autoStartCts;
    private int _autoStartRetryPid;
    private int _autoStartedPid;
    private int _timingTicks;
    private bool _lastProfileReady;
    private string? _detectedHeadphone;
    private string? _unmeasuredHeadphone;
    private bool _headphoneListUpdating;
    private bool _gameWatchUiUpdating;
    private bool _isCustomMode;
    private bool _engineSettingsReady;
    private bool? _enginePlatesOn;

    /// <summary>Starts outside 0..2 so the first UpdateWires call always applies its state.</summary>
    private int _wiresState = -1;

    /// <summary>
    /// Moves a plate's Thickness property (margin, padding) to <paramref name="to"/> over
    /// <paramref name="duration"/>; a zero duration sets it at once and ends any running animation.
    /// </summary>
    private static void AnimatePlateProp(IAnimatable target, DependencyProperty property, Thickness to,
        TimeSpan duration, IEasingFunction ease)
    {
        if (duration <= TimeSpan.Zero)
        {
            target.BeginAnimation(property, null);
            ((DependencyObject)target).SetValue(property, to);
            return;
        }
        target.BeginAnimation(property, new ThicknessAnimation(to, duration) { EasingFunction = ease });
    }

    /// <summary>
    /// Moves a transform's double property to <paramref name="to"/> in <paramref name="ms"/>
    /// milliseconds, from <paramref name="from"/> or from where it stands; 0 ms sets it at once and
    /// ends any running animation (such as the cross's spin).
    /// </summary>
    private static void AnimatePlateProp(IAnimatable target, DependencyProperty property, double? from, double to,
        int ms, IEasingFunction ease)
    {
        if (ms <= 0)
        {
            target.BeginAnimation(property, null);
            ((DependencyObject)target).SetValue(property, to);
            return;
        }
        var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease };
        if (from is { } start) animation.From = start;
        target.BeginAnimation(property, animation);
    }
}
