using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using HubDesktop.Screenshots;

namespace HubDesktop.Native;

/// <summary>Owns a global shortcut and says when it's pressed: Windows sends WM_HOTKEY to the window that
/// registered it, so this is a hidden window of its own. A Control rather than a bare NativeWindow, whose
/// DestroyHandle Mono can't do.</summary>
internal sealed class HotkeyWindow : Control
{
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    private const int ErrorHotkeyAlreadyRegistered = 1409;
    // The one shortcut this window holds; WM_HOTKEY names it by this id.
    private const int Id = 1;

    private bool _registered;

    public event Action? Pressed;

    public HotkeyWindow() => _ = Handle;

    public bool Register(Hotkey hotkey, out string? problem)
    {
        Unregister();
        // MOD_NOREPEAT: holding the keys down gives one press, not a stream of screenshots.
        if (!RegisterHotKey(Handle, Id, hotkey.Modifiers | ModNoRepeat, (uint)hotkey.Key))
        {
            int error = Marshal.GetLastWin32Error();
            problem = error == ErrorHotkeyAlreadyRegistered
                ? "Windows or another program already uses that shortcut"
                : new Win32Exception(error).Message;
            return false;
        }
        _registered = true;
        problem = null;
        return true;
    }

    public void Unregister()
    {
        if (_registered)
        {
            UnregisterHotKey(Handle, Id);
            _registered = false;
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey && m.WParam == (IntPtr)Id)
        {
            Pressed?.Invoke();
        }
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Unregister();
        }
        base.Dispose(disposing);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
}
