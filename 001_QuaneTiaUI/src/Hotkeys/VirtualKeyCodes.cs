namespace QuaneTia.Hotkeys;

/// <summary>Windows virtual-key codes for hotkeys.</summary>
public static class VirtualKeyCodes
{
    /// <summary>The top-row digit key <paramref name="n"/> (0..9): VK_0 is 0x30, VK_9 is 0x39.</summary>
    public static uint Digit(int n) => (uint)(0x30 + n);
}
