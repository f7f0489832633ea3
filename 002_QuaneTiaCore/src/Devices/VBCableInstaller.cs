using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneTia.Core.Devices;

/// <summary>
/// Downloads the VB-Cable driver pack from vb-audio.com, extracts it to temp, and launches the installer
/// with UAC elevation. The installer is not run silently; its own setup does the actual driver install.
/// </summary>
public static class VBCableInstaller
{
    private const string DownloadUrl = "https://download.vb-audio.com/Download_CABLE/VBCABLE_Driver_Pack45.zip";

    /// <summary>Fallback a user can open on their own if the direct download ever breaks.</summary>
    public const string FallbackPageUrl = "https://vb-audio.com/Cable/";

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Downloads, extracts, and launches the VB-Cable installer. Result status tells the UI how to report it —
    /// install happens out-of-process, this method returns once the installer has been started.
    /// </summary>
    public static async Task<VBCableInstallResult> DownloadAndLaunchInstallerAsync(CancellationToken cancellationToken = default)
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "QuaneTia_VBCableSetup");
        var zipPath = Path.Combine(tempDir, "VBCABLE_Driver_Pack.zip");
        var extractDir = Path.Combine(tempDir, "extracted");

        try
        {
            Directory.CreateDirectory(tempDir);
            using var response = await Http.GetAsync(DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // File.Create truncates a zip left by an earlier attempt.
            await using var fileStream = File.Create(zipPath);
            await response.Content.CopyToAsync(fileStream, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return new VBCableInstallResult(VBCableInstallStatus.DownloadFailed, ex.Message);
        }

        string installerPath;
        try
        {
            // ExtractToDirectory throws when a target file already exists, so leftovers from a
            // previous run are removed first.
            if (Directory.Exists(extractDir))
                Directory.Delete(extractDir, true);
            ZipFile.ExtractToDirectory(zipPath, extractDir);

            var installer = FindInstallerExecutable(extractDir);
            if (installer is null)
                return new VBCableInstallResult(VBCableInstallStatus.InstallerNotFound, null);
            installerPath = installer;
        }
        catch (Exception ex)
        {
            return new VBCableInstallResult(VBCableInstallStatus.ExtractFailed, ex.Message);
        }

        try
        {
            // Verb "runas" only takes effect with UseShellExecute, which triggers the UAC prompt.
            var startInfo = new ProcessStartInfo(installerPath)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            // Disposing releases the handle without waiting; the installer keeps running on its
            // own.
            using var launched = Process.Start(startInfo);
            // Recorded as soon as the installer starts, before it finishes or even if its setup is
            // later cancelled.
            InstalledAudioSoftware.MarkVBCableInstalledByUs();
            return new VBCableInstallResult(VBCableInstallStatus.LaunchedInstaller, null);
        }
        catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED — user declined UAC.
            return new VBCableInstallResult(VBCableInstallStatus.ElevationDeclined, null);
        }
        catch (Exception ex)
        {
            return new VBCableInstallResult(VBCableInstallStatus.LaunchFailed, ex.Message);
        }
    }

    private static string? FindInstallerExecutable(string extractDir)
    {
        var exes = Directory.GetFiles(extractDir, "*.exe", SearchOption.AllDirectories);
        if (exes.Length == 0) return null;

        // Prefer the installer that matches the running OS architecture.
        var wantX64 = Environment.Is64BitOperatingSystem;
        // On 64-bit systems the first path containing "x64" wins; otherwise the first without
        // "x64" or "arm64". With no match, the first exe found is used.
        return exes.FirstOrDefault(f => wantX64
            ? f.Contains("x64", StringComparison.OrdinalIgnoreCase)
            : !f.Contains("x64", StringComparison.OrdinalIgnoreCase) && !f.Contains("arm64", StringComparison.OrdinalIgnoreCase))
            ?? exes[0];
    }
}
