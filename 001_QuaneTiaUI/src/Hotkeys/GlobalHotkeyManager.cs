using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace QuaneTia.Hotkeys;

/// <summary>
/// System-wide hotkeys (they fire while a game has the focus) through user32 RegisterHotKey.
/// It owns a message-only window, so it can be created before the main window has a handle;
/// WM_HOTKEY arrives on the thread that created it, where the callbacks run. Dispose releases
/// every hotkey.
/// </summary>
public sealed class GlobalHotkeyManager : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    // Holding the keys down does not repeat the hotkey.
    private const uint MOD_NOREPEAT = 0x4000;
    // Parent handle that makes a message-only window (HWND_MESSAGE).
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    private readonly HwndSource _source;
    private readonly Dictionary<int, Action> _callbacks = new();
    private bool _disposed;

    public GlobalHotkeyManager()
    {
        _source = new HwndSource(new HwndSourceParameters("QuaneTiaHotkeys")
        {
            ParentWindow = HWND_MESSAGE,
            WindowStyle = 0,
            Width = 0,
            Height = 0,
        });
        _source.AddHook(WndProc);
    }

    /// <summary>
    /// Registers <paramref name="modifiers"/> + <paramref name="virtualKey"/> under
    /// <paramref name="id"/> (an id already in use is replaced). Returns false when Windows refuses,
    /// typically because another program already holds that combination.
    /// </summary>
    public bool Register(int id, HotkeyModifiers modifiers, uint virtualKey, Action callback)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_callbacks.Remove(id))
            UnregisterHotKey(_source.Handle, id);
        if (!RegisterHotKey(_source.Handle, id, (uint)modifiers | MOD_NOREPEAT, virtualKey))
            return false;
        _callbacks[id] = callback;
        return true;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && _callbacks.TryGetValue(wParam.ToInt32(), out var callback))
        {
            handled = true;
            callback();
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (int id in _callbacks.Keys)
            UnregisterHotKey(_source.Handle, id);
        _callbacks.Clear();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
