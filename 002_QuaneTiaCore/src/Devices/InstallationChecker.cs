using NAudio.CoreAudioApi;

namespace QuaneTia.Core.Devices;

/// <summary>
/// Checks what the Install tab reports: the virtual cable, its 16-channel input and that input's
/// format, spatial sound on the cable or on the headphones, the headphones' enhancements, and the
/// cable left as Windows' default output.
/// </summary>
public static class InstallationChecker
{
    /// <param name="outputDeviceId">The headphones chosen in the output picker; null skips their checks.</param>
    public static InstallationReport Check(string? outputDeviceId)
    {
        var issues = new List<InstallationIssue>();
        string? cableFormat = null;

        IReadOnlyList<MMDevice> devices = AudioDeviceCatalog.GetRenderDevices();
        List<MMDevice> cables = devices.Where(VirtualCable.IsCable).ToList();
        MMDevice? input = VirtualCable.InputEndpoint(cables);

        if (input is null)
        {
            issues.Add(InstallationIssue.VirtualCableMissing);
        }
        else if (OperatingSystem.IsWindows())
        {
            MMDevice? sixteen = VirtualCable.SixteenChannelEndpoint(cables);
            if (sixteen is null)
            {
                issues.Add(InstallationIssue.VirtualCableOutput16Missing);
            }
            else if (CoreAudioInterop.ReadDeviceFormat(sixteen) is { } format)
            {
                // An unreadable format is not reported as wrong.
                cableFormat = format.ToString();
                if (!format.IsCableTarget)
                {
                    issues.Add(InstallationIssue.VirtualCableFormat);
                }
            }

            if (CoreAudioInterop.IsSpatialAudioOn(input.ID))
            {
                issues.Add(InstallationIssue.SpatialAudioCable);
            }
        }

        // A cable chosen as the output gets no headphone checks: the cable ones above cover it.
        MMDevice? output = devices.FirstOrDefault(d => d.ID == outputDeviceId);
        if (output is not null && !cables.Contains(output) && OperatingSystem.IsWindows())
        {
            if (CoreAudioInterop.IsSpatialAudioOn(output.ID))
            {
                issues.Add(InstallationIssue.SpatialAudioOutputUnavailable);
            }

            if (CoreAudioInterop.AreEnhancementsOn(output))
            {
                issues.Add(InstallationIssue.OsEnhancementsOn);
            }
        }

        string? defaultId = AudioDeviceCatalog.DefaultRenderDeviceId();
        if (defaultId is not null && cables.Any(c => c.ID == defaultId))
        {
            issues.Add(InstallationIssue.VirtualCableDefaultOutput);
        }

        return new InstallationReport(issues, cableFormat);
    }
}
