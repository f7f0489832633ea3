using System.Runtime.Versioning;
using System.Text.Json;
using NAudio.CoreAudioApi;

namespace QuaneTia.Core.Devices;

/// <summary>
/// The VB-Audio virtual cable the game plays into. Setup gives the cable's input endpoint (the
/// render endpoint the game picks, "CABLE In 16ch" when the driver has it) the name "Priravio
/// Studio" and the app's icon, sets it to 16 channels and can switch the cable's other inputs off;
/// Restore puts the driver's names back and switches those inputs on again.
///
/// What Setup changed is remembered in %APPDATA%\QuaneTia\virtual-cable.json, next to the VB-Cable
/// flag, so IsCable keeps knowing the renamed endpoint by its id and Restore knows what to undo.
/// </summary>
public static class VirtualCable
{
    /// <summary>The name Setup gives the cable's input endpoint.</summary>
    public const string EndpointName = "Priravio Studio";

    /// <summary>The device interface name the VB-Audio driver gives its endpoints; renaming an
    /// endpoint leaves it untouched.</summary>
    private const string DriverInterfaceName = "VB-Audio Virtual Cable";

    private static readonly string StatePath = Path.Combine(Presets.PresetFiles.Folder, "virtual-cable.json");

    private static CableState? _state;

    /// <summary>
    /// True for an endpoint of a VB-Audio virtual cable. Known by the id Setup remembered, else by
    /// the driver's device interface name ("VB-Audio Virtual Cable", kept after a rename), so the
    /// endpoint's own name, which Setup changes, is never the only clue.
    /// </summary>
    public static bool IsCable(MMDevice device)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            CableState state = State;
            string id = device.ID;
            if (id == state.RenamedId || state.DisabledIds.Contains(id))
            {
                return true;
            }

            // The endpoint's friendly name ends with the interface name in brackets, so it still
            // answers when the interface name itself cannot be read.
            string names = CoreAudioInterop.ReadString(device, PropertyKeys.PKEY_DeviceInterface_FriendlyName)
                + " " + CoreAudioInterop.ReadString(device, PropertyKeys.PKEY_Device_FriendlyName);
            return names.Contains("VB-Audio", StringComparison.OrdinalIgnoreCase)
                && names.Contains("Cable", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Renames the cable's input endpoint "Priravio Studio" with the icon at <paramref name="iconPath"/>
    /// and sets it to 16 channels, 24 bits, 48 kHz. With <paramref name="disableUnusedInputs"/>, the
    /// cable's other input endpoints are switched off, so the game can only pick the renamed one.
    /// False when no cable is found or the rename was refused (Windows only lets an elevated
    /// process write an endpoint's name).
    /// </summary>
    public static bool Setup(string iconPath, bool disableUnusedInputs)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            List<MMDevice> cables = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Where(IsCable)
                .ToList();
            MMDevice? target = InputEndpoint(cables);
            if (target is null)
            {
                return false;
            }

            CableState state = State;
            if (state.RenamedId != target.ID)
            {
                // Another endpoint carried the name before (the driver was reinstalled or the 16ch
                // input appeared): it gets its own name back first. The driver's names are taken
                // only here, so a second Setup never records "Priravio Studio" as the original.
                RestoreName(enumerator, state);
                state.RenamedId = target.ID;
                state.RenamedIs16Channel = Is16Channel(target);
                state.OriginalDescription = CoreAudioInterop.ReadString(target, PropertyKeys.PKEY_Device_DeviceDesc);
                state.OriginalFriendlyName = CoreAudioInterop.ReadString(target, PropertyKeys.PKEY_Device_FriendlyName);
                state.OriginalIconPath = CoreAudioInterop.ReadString(target, PropertyKeys.PKEY_Device_IconPath);
            }

            // Saved before anything is written, so an interrupted Setup can still be undone.
            Save(state);

            // Windows shows an endpoint as "description (interface name)": the description is the
            // part the Sound control panel renames, the friendly name is stored alongside it.
            string interfaceName = CoreAudioInterop.ReadString(target, PropertyKeys.PKEY_DeviceInterface_FriendlyName) ?? DriverInterfaceName;
            bool renamed = CoreAudioInterop.WriteString(target, PropertyKeys.PKEY_Device_DeviceDesc, EndpointName)
                && CoreAudioInterop.WriteString(target, PropertyKeys.PKEY_Device_FriendlyName, $"{EndpointName} ({interfaceName})");

            if (File.Exists(iconPath))
            {
                CoreAudioInterop.WriteString(target, PropertyKeys.PKEY_Device_IconPath, Path.GetFullPath(iconPath) + ",0");
            }

            CableFormatFixer.TryFix();

            if (disableUnusedInputs)
            {
                // Only the inputs of the same cable: another VB-Audio cable (A, B...) may serve
                // something else.
                foreach (MMDevice other in cables)
                {
                    if (other.ID != target.ID
                        && CoreAudioInterop.ReadString(other, PropertyKeys.PKEY_DeviceInterface_FriendlyName) == interfaceName
                        && CoreAudioInterop.SetEndpointVisibility(other.ID, false)
                        && !state.DisabledIds.Contains(other.ID))
                    {
                        state.DisabledIds.Add(other.ID);
                    }
                }

                Save(state);
            }

            return renamed;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Undoes Setup: the renamed endpoint gets the driver's name and icon back and the inputs Setup
    /// switched off are switched on again. The record is dropped once the name is back, and kept
    /// when Windows refused the write, so a later Restore can try again.
    /// </summary>
    public static void Restore()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            CableState state = State;
            using var enumerator = new MMDeviceEnumerator();

            if (state.RenamedId is null)
            {
                // No record (the file was deleted): an endpoint still called "Priravio Studio" gets
                // the driver's name back, guessed the way Setup chooses its endpoint.
                GuessRenamedEndpoint(enumerator, state);
            }

            bool nameBack = RestoreName(enumerator, state);

            foreach (string id in state.DisabledIds.ToList())
            {
                if (CoreAudioInterop.SetEndpointVisibility(id, true))
                {
                    state.DisabledIds.Remove(id);
                }
            }

            if (nameBack && state.DisabledIds.Count == 0)
            {
                File.Delete(StatePath);
                _state = new CableState();
            }
            else
            {
                Save(state);
            }
        }
        catch
        {
            // Nothing more can be done; the uninstall goes on.
        }
    }

    /// <summary>The cable endpoint the game plays into: the renamed one, else the 16-channel input,
    /// else the driver's own cable, else any cable.</summary>
    internal static MMDevice? InputEndpoint(IReadOnlyList<MMDevice> cables)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        MMDevice? chosen = cables.FirstOrDefault(c => c.ID == State.RenamedId) ?? SixteenChannelEndpoint(cables);
        foreach (MMDevice cable in cables)
        {
            chosen ??= CoreAudioInterop.ReadString(cable, PropertyKeys.PKEY_DeviceInterface_FriendlyName) == DriverInterfaceName ? cable : null;
        }

        return chosen ?? cables.FirstOrDefault();
    }

    /// <summary>The cable's 16-channel input ("CABLE In 16ch"), or null on an older driver without it.</summary>
    internal static MMDevice? SixteenChannelEndpoint(IReadOnlyList<MMDevice> cables)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        return cables.FirstOrDefault(Is16Channel);
    }

    [SupportedOSPlatform("windows")]
    private static bool Is16Channel(MMDevice device)
    {
        CableState state = State;
        if (device.ID == state.RenamedId)
        {
            return state.RenamedIs16Channel;
        }

        string? description = CoreAudioInterop.ReadString(device, PropertyKeys.PKEY_Device_DeviceDesc);
        return description is not null && description.Replace(" ", "").Contains("16ch", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Puts the recorded names and icon back on the renamed endpoint; true when there was
    /// nothing to put back or every write went through.</summary>
    [SupportedOSPlatform("windows")]
    private static bool RestoreName(MMDeviceEnumerator enumerator, CableState state)
    {
        if (state.RenamedId is null)
        {
            return true;
        }

        MMDevice device;
        try
        {
            device = enumerator.GetDevice(state.RenamedId);
        }
        catch
        {
            // The endpoint is gone (driver removed): nothing left to rename.
            return true;
        }

        bool ok = true;
        if (state.OriginalDescription is not null)
        {
            ok &= CoreAudioInterop.WriteString(device, PropertyKeys.PKEY_Device_DeviceDesc, state.OriginalDescription);
        }

        if (state.OriginalFriendlyName is not null)
        {
            ok &= CoreAudioInterop.WriteString(device, PropertyKeys.PKEY_Device_FriendlyName, state.OriginalFriendlyName);
        }

        if (state.OriginalIconPath is not null)
        {
            ok &= CoreAudioInterop.WriteString(device, PropertyKeys.PKEY_Device_IconPath, state.OriginalIconPath);
        }

        return ok;
    }

    /// <summary>Without a record, the endpoint still named "Priravio Studio" is taken as the renamed
    /// one. Setup picks the 16-channel input whenever the cable has another one, so it was "CABLE In
    /// 16ch" when a second cable input exists and "CABLE Input" otherwise.</summary>
    [SupportedOSPlatform("windows")]
    private static void GuessRenamedEndpoint(MMDeviceEnumerator enumerator, CableState state)
    {
        List<MMDevice> cables = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active | DeviceState.Disabled)
            .Where(IsCable)
            .ToList();
        MMDevice? renamed = cables.FirstOrDefault(c => CoreAudioInterop.ReadString(c, PropertyKeys.PKEY_Device_DeviceDesc) == EndpointName);
        if (renamed is null)
        {
            return;
        }

        string description = cables.Count > 1 ? "CABLE In 16ch" : "CABLE Input";
        string interfaceName = CoreAudioInterop.ReadString(renamed, PropertyKeys.PKEY_DeviceInterface_FriendlyName) ?? DriverInterfaceName;
        state.RenamedId = renamed.ID;
        state.RenamedIs16Channel = cables.Count > 1;
        state.OriginalDescription = description;
        state.OriginalFriendlyName = $"{description} ({interfaceName})";
    }

    private static CableState State => _state ??= Load();

    private static CableState Load()
    {
        try
        {
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<CableState>(File.ReadAllText(StatePath)) ?? new CableState()
                : new CableState();
        }
        catch
        {
            return new CableState();
        }
    }

    private static void Save(CableState state)
    {
        _state = state;
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
    }

    /// <summary>What Setup changed: the renamed endpoint with the driver's names and icon, and the
    /// inputs it switched off.</summary>
    private sealed class CableState
    {
        public string? RenamedId { get; set; }
        public bool RenamedIs16Channel { get; set; }
        public string? OriginalDescription { get; set; }
        public string? OriginalFriendlyName { get; set; }
        public string? OriginalIconPath { get; set; }
        public List<string> DisabledIds { get; set; } = [];
    }
}
