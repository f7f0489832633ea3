using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace QuaneTia.Core.Licensing;

/// <summary>
/// This machine's identity as the licence server and the token see it: the SHA-256 hex of the
/// Windows machine GUID (the machine name where it cannot be read), so the raw identifier never
/// leaves the machine.
/// </summary>
internal static class DeviceFingerprint
{
    private static readonly Lazy<string> Value = new(Compute);

    public static string Current => Value.Value;

    private static string Compute()
    {
        string id = MachineGuid() ?? Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("QuaneTia-Device|" + id)));
    }

    /// <summary>
    /// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, set when Windows is installed. It lives in
    /// the 64-bit view only, so that view is opened explicitly.
    /// </summary>
    private static string? MachineGuid()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") is string guid && guid.Length > 0 ? guid : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
