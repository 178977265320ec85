using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HubDesktop.Games;

/// <summary>
/// A game's own window, switched between borderless full screen over a monitor and a normal window. Full screen
/// is a window style, not a page state: the old styles and placement are saved on entering and put back on leaving.
/// </summary>
sealed class GameWindow
{
    const int GWL_STYLE = -16;
    const int GWL_EXSTYLE = -20;
    const int SW_SHOWNORMAL = 1;
    const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_FRAMECHANGED = 0x0020, SWP_SHOWWINDOW = 0x0040, SWP_NOOWNERZORDER = 0x0200;
    static readonly nint HWND_TOP = nint.Zero;
    // Styles/ex-styles to strip to turn a window into borderless full screen, and back
    const long WS_CAPTION = 0x00C00000;
    const long WS_THICKFRAME = 0x00040000;
    const long WS_MINIMIZEBOX = 0x00020000;
    const long WS_MAXIMIZEBOX = 0x00010000;
    const long WS_SYSMENU = 0x00080000;
    const long WS_EX_DLGMODALFRAME = 0x00000001;
    const long WS_EX_WINDOWEDGE = 0x00000100;
    const long WS_EX_CLIENTEDGE = 0x00000200;
    const long WS_EX_STATICEDGE = 0x00020000;
    [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)]
    struct WINDOWPLACEMENT {
        public int length, flags, showCmd;
        public POINT ptMinPosition, ptMaxPosition;
        public RECT rcNormalPosition;
    }
    [DllImport("user32.dll")] static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")] static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetWindowPlacement")] static extern bool GetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT place);
    [DllImport("user32.dll", EntryPoint = "SetWindowPlacement")] static extern bool SetWindowPlacement(nint hwnd, ref WINDOWPLACEMENT place);
    readonly nint _hwnd;
    long _style, _exStyle;
    WINDOWPLACEMENT _place;
    bool _saved;
    /// <summary>Watch one game window.</summary>
    public GameWindow(nint hwnd) => _hwnd = hwnd;
    public bool Full { get; private set; }

    /// <summary>
    /// Flip the game's own window into a borderless, chromeless full screen over its monitor, and back.
    /// </summary>
    /// <param name="on">the screen to go full on — the game's own monitor by default.</param>
    public void Toggle(Screen? on = null) { if (Full) Leave(); else Enter(on); }
    public void Enter(Screen? on = null)
    {
        // The Full check keeps a second Enter from overwriting the saved styles and placement with
        // the borderless ones; a closed window is left alone.
        if (Full || !IsWindow(_hwnd)) return;
        _style = GetWindowLongPtr(_hwnd, GWL_STYLE).ToInt64();
        _exStyle = GetWindowLongPtr(_hwnd, GWL_EXSTYLE).ToInt64();
        // GetWindowPlacement needs length set to the struct size before the call.
        _place = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        // When this fails, Leave ignores the stored placement and uses the centered fallback.
        _saved = GetWindowPlacement(_hwnd, ref _place);
        // The monitor is taken while the window still sits in its normal place, so by default it
        // goes full on the monitor it was on.
        Rectangle b = (on ?? Screen.FromHandle(_hwnd)).Bounds;
        SetWindowLongPtr(_hwnd, GWL_STYLE, (nint)(_style & ~(WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU)));
        SetWindowLongPtr(_hwnd, GWL_EXSTYLE, (nint)(_exStyle & ~(WS_EX_DLGMODALFRAME | WS_EX_WINDOWEDGE | WS_EX_CLIENTEDGE | WS_EX_STATICEDGE)));
        // SWP_FRAMECHANGED makes the new styles take effect; without it the old frame can stay
        // drawn.
        SetWindowPos(_hwnd, HWND_TOP, b.X, b.Y, b.Width, b.Height, SWP_NOOWNERZORDER | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
        Full = true;
    }
    public void Leave()
    {
        if (!Full || !IsWindow(_hwnd)) return;
        // Taken while still full, so the window comes back on the monitor it covered.
        Screen scr = Screen.FromHandle(_hwnd);
        // The frame bits are added to the saved style, so the window always comes back with a
        // caption and sizing border.
        SetWindowLongPtr(_hwnd, GWL_STYLE, (nint)(_style | WS_CAPTION | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX | WS_SYSMENU));
        SetWindowLongPtr(_hwnd, GWL_EXSTYLE, (nint)_exStyle);
        RECT n = _place.rcNormalPosition;
        // A stored placement that fills the working area (or is very narrow) isn't restored: a centered 3/4-size window is used instead.
        bool okplacement = _saved && (n.Right - n.Left < scr.WorkingArea.Width) && (n.Bottom - n.Top < scr.WorkingArea.Height) && ((n.Right - n.Left) >= 200);
        if (okplacement)
        {
            // A placement saved while maximized or minimized is restored as a normal window.
            _place.showCmd = SW_SHOWNORMAL;
            SetWindowPlacement(_hwnd, ref _place);
            // Moves nothing; it only makes the restored frame styles take effect over the
            // placement just set.
            SetWindowPos(_hwnd, nint.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOOWNERZORDER | SWP_FRAMECHANGED);
        }
        else
        {
            // Example: a 1920x1040 working area gives w = 1440 and h = min(780, 850) = 780; at
            // 1280x984, h = min(738, 580) = 580.
            int w = scr.WorkingArea.Width * 3 / 4, h = Math.Min(scr.WorkingArea.Height * 3 / 4, w * 9 / 16 + 40);
            SetWindowPos(_hwnd, nint.Zero, scr.WorkingArea.X + (scr.WorkingArea.Width - w) / 2, scr.WorkingArea.Y + (scr.WorkingArea.Height - h) / 2, w, h, SWP_NOZORDER | SWP_NOOWNERZORDER | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
        }
        Full = false;
    }
}
