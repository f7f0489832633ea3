using System.Reflection;
using System.Windows;
using QuaneTia.Core.Licensing;
using QuaneTia.Core.Updates;

namespace QuaneTia.UI;

/// <summary>
/// The program's start: the licence first (the stored key, else the trial, else a key typed by
/// the user), then the main window and the update check. While the window is open, a licence that
/// stops processing stops the pipeline and shows why.
/// </summary>
public partial class App : Application
{
    private static LicenseRunner? _licence;

    /// <summary>The running program's version, from its assembly.</summary>
    public static Version CurrentVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);

    /// <summary>Raised (on any thread) when the licence's kind or dates change.</summary>
    public static event Action? LicenseInfoChanged;

    /// <summary>Raised (on any thread) once the start-up update check has an answer.</summary>
    public static event Action<UpdateCheckStatus>? UpdateStatusKnown;

    /// <summary>The start-up update check's answer, once known; null before it or after an error.</summary>
    public static UpdateCheckStatus? LastUpdateStatus { get; private set; }

    public static bool IsSubscription => _licence?.IsSubscription == true;

    public static DateTime? AccessUntilUtc => _licence?.AccessUntilUtc;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var licence = new LicenseRunner();
        _licence = licence;
        bool allowed;
        if (licence.HasStoredKey)
        {
            var decision = await licence.StartAsync();
            allowed = decision.Allowed || new LicenseKeyWindow(licence, decision).ShowDialog() == true;
        }
        else
        {
            // Closing the trial window leads to the key window, the way in for a bought key.
            allowed = new TrialWindow(licence).ShowDialog() == true
                || new LicenseKeyWindow(licence).ShowDialog() == true;
        }
        if (!allowed)
        {
            Shutdown();
            return;
        }

        var main = new MainWindow();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        licence.LicenseInfoChanged += () => LicenseInfoChanged?.Invoke();
        licence.ProcessingStopped += decision => Dispatcher.BeginInvoke(() =>
        {
            main.StopProcessingForLicense();
            new LicenseEndedWindow(decision, licence.Kind) { Owner = main }.ShowDialog();
        });
        main.Show();
        LicenseInfoChanged?.Invoke();

        var update = await new UpdateClient().CheckForUpdateAsync(CurrentVersion);
        if (update.Status != UpdateCheckStatus.Error)
        {
            LastUpdateStatus = update.Status;
            UpdateStatusKnown?.Invoke(update.Status);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _licence?.Dispose();
        base.OnExit(e);
    }
}
