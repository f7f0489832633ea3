using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;

namespace QuaneTia.Core.Audio.Session;

/// <summary>
/// Windows' per-app audio endpoint policy (Settings › Sound › "App volume and device
/// preferences", Windows 10 1803 and later): the activation factory of the runtime class
/// "Windows.Media.Internal.AudioPolicyConfig", whose IAudioPolicyConfigFactory interface persists a
/// render endpoint per process. The interface is undocumented and not callable through .NET's
/// COM interop (it derives from IInspectable), so its two methods are called through the vtable.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed unsafe class AudioPolicyConfig : IDisposable
{
    private const string RuntimeClass = "Windows.Media.Internal.AudioPolicyConfig";

    // The interface id changed with Windows 10 21H2; the method layout did not.
    private static readonly Guid[] FactoryIids =
    [
        new("ab3d4648-e242-459f-b02f-541c70306324"),
        new("2a59116d-6c4f-45e0-a74f-707e3fef9258"),
    ];

    // IUnknown (3) + IInspectable (3) + 19 methods this code does not use come first.
    private const int SetPersistedDefaultAudioEndpointSlot = 25;
    private const int GetPersistedDefaultAudioEndpointSlot = 26;

    // Endpoint ids are given as device interface paths: MMDevice.ID inside this frame.
    private const string InterfacePrefix = @"\\?\SWD#MMDEVAPI#";
    private const string RenderInterfaceSuffix = "#{e6327cad-dcec-4949-ae8a-991e976a79d2}";

    private IntPtr _factory;

    private AudioPolicyConfig(IntPtr factory) => _factory = factory;

    /// <summary>Gets the activation factory; throws the COM error when Windows has none.</summary>
    public static AudioPolicyConfig Create()
    {
        IntPtr className = CreateHString(RuntimeClass);
        try
        {
            int hr = 0;
            foreach (var iid in FactoryIids)
            {
                Guid id = iid;
                hr = RoGetActivationFactory(className, ref id, out IntPtr factory);
                if (hr >= 0) return new AudioPolicyConfig(factory);
            }
            Marshal.ThrowExceptionForHR(hr);
            throw new COMException("AudioPolicyConfig factory unavailable", hr);
        }
        finally
        {
            WindowsDeleteString(className);
        }
    }

    /// <summary>The device interface path the policy stores for a render endpoint's MMDevice id.</summary>
    public static string RenderInterfacePath(string endpointId) => InterfacePrefix + endpointId + RenderInterfaceSuffix;

    /// <summary>Persists <paramref name="interfacePath"/> as the process's endpoint for the role; null clears it.</summary>
    public void SetPersistedDefaultAudioEndpoint(int processId, DataFlow flow, Role role, string? interfacePath)
    {
        IntPtr path = string.IsNullOrEmpty(interfacePath) ? IntPtr.Zero : CreateHString(interfacePath);
        try
        {
            var set = (delegate* unmanaged[Stdcall]<IntPtr, uint, int, int, IntPtr, int>)Slot(SetPersistedDefaultAudioEndpointSlot);
            Marshal.ThrowExceptionForHR(set(_factory, (uint)processId, (int)flow, (int)role, path));
        }
        finally
        {
            if (path != IntPtr.Zero) WindowsDeleteString(path);
        }
    }

    /// <summary>The interface path persisted for the process and role, or null when none is.</summary>
    public string? GetPersistedDefaultAudioEndpoint(int processId, DataFlow flow, Role role)
    {
        var get = (delegate* unmanaged[Stdcall]<IntPtr, uint, int, int, IntPtr*, int>)Slot(GetPersistedDefaultAudioEndpointSlot);
        IntPtr path = IntPtr.Zero;
        Marshal.ThrowExceptionForHR(get(_factory, (uint)processId, (int)flow, (int)role, &path));
        if (path == IntPtr.Zero) return null;
        try
        {
            char* chars = WindowsGetStringRawBuffer(path, out uint length);
            return length == 0 ? null : new string(chars, 0, (int)length);
        }
        finally
        {
            WindowsDeleteString(path);
        }
    }

    public void Dispose()
    {
        if (_factory == IntPtr.Zero) return;
        Marshal.Release(_factory);
        _factory = IntPtr.Zero;
    }

    private IntPtr Slot(int index)
    {
        ObjectDisposedException.ThrowIf(_factory == IntPtr.Zero, this);
        return (*(IntPtr**)_factory)[index];
    }

    private static IntPtr CreateHString(string text)
    {
        Marshal.ThrowExceptionForHR(WindowsCreateString(text, (uint)text.Length, out IntPtr hstring));
        return hstring;
    }

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(IntPtr activatableClassId, ref Guid iid, out IntPtr factory);

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string sourceString, uint length, out IntPtr hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll")]
    private static extern char* WindowsGetStringRawBuffer(IntPtr hstring, out uint length);
}
