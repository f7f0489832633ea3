namespace QuaneTia.Hotkeys;

/// <summary>
/// Modifier keys of a system-wide hotkey; the values are user32's MOD_ALT, MOD_CONTROL, MOD_SHIFT
/// and MOD_WIN, so a combination passes straight to RegisterHotKey.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8,
}
