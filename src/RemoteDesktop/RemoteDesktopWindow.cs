/*
 * Hosts Windows' Remote Desktop ActiveX control in a form and drives one connection from start to
 * close. After the form is shown, Connect configures the control from the DirectConnection and
 * starts it. The control's events, relayed through RdpEvents, move the window through connecting,
 * logged in and closed, and StateChanged reports each step to listeners. Resizes and DPI changes
 * are debounced by a timer before SyncSize sends the new size to the session. Closing while
 * connected is deferred: the form asks the control to disconnect and waits for its Disconnected
 * event, with a second timer calling Finish if that event never arrives.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace HubDesktop.RemoteDesktop;

/// <summary>
/// The AC-SERVER Remote Desktop window: Windows' own Remote Desktop client (the MSTSC ActiveX control)
/// hosted in a window.
/// </summary>
internal sealed class RemoteDesktopWindow : Form
{
    public const string Title = "AC-SERVER - Remote Desktop";

    /// <summary>
    /// Carries a state name ("connecting", "connected" or "closed") and, with "closed", an optional
    /// problem message, where null means a normal end; "connecting" can fire twice, from Connect
    /// and from the Connected event.
    /// </summary>
    public event Action<string, string?>? StateChanged;

    private readonly RdpControl _rdp;
    private readonly RdpEvents _events = new();
    /// <summary>
    /// One-shot debounce: every resize or DPI change restarts it, so SyncSize runs once, 500 ms
    /// after the last change.
    /// </summary>
    private readonly System.Windows.Forms.Timer _resize = new() { Interval = 500 };
    /// <summary>
    /// Started by OnFormClosing after it asks the control to disconnect; if no Disconnected event
    /// comes within 5 s, Finish closes the form anyway.
    /// </summary>
    private readonly System.Windows.Forms.Timer _closeAnyway = new() { Interval = 5000 };
    private readonly DirectConnection _conn;
    private readonly bool _pinned;
    /// <summary>
    /// Set by the constructor, or by GoFullScreen before login; OnLoginComplete acts on it.
    /// </summary>
    private bool _fullScreenWanted;
    /// <summary>
    /// True from the control's Connected event until Finish; OnFormClosing uses it to decide
    /// whether closing must disconnect first.
    /// </summary>
    private bool _connected;
    private bool _loggedIn;
    private bool _inFullScreen;
    /// <summary>
    /// Marks a close already under way, so the next close goes through and OnDisconnected shows no
    /// message box.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Last size sent to the session; SyncSize skips when the wanted size equals it, and a DPI
    /// change clears it to force a resend.
    /// </summary>
    private Size _sessionSize;

    public RemoteDesktopWindow(DirectConnection conn, bool pinned, string clsid, bool fullScreen)
    {
        _conn = conn;
        _pinned = pinned;
        _fullScreenWanted = fullScreen;

        Text = conn.Name == "AC-SERVER" ? Title : $"{conn.Name} - Remote Desktop";
        Icon = Icons.App(32);
        BackColor = Color.Black;
        StartPosition = FormStartPosition.CenterScreen;

        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Starts at 80% of the working area of the screen under the cursor; for example, 1920x1040
        // gives 1536x832.
        ClientSize = new Size(wa.Width * 4 / 5, wa.Height * 4 / 5);
        MinimumSize = new Size(640, 400);

        _rdp = new RdpControl(clsid, _events) { Dock = DockStyle.Fill };
        Controls.Add(_rdp);
        // The control's window is made here, before the form shows, so a control that can't be hosted fails this
        // constructor and the caller's catch reports it; Mono's Forms would instead wait forever in Show.
        _ = _rdp.Handle;

        _events.Connected += () => { _connected = true; StateChanged?.Invoke("connecting", null); };
        _events.LoginComplete += OnLoginComplete;
        _events.Disconnected += OnDisconnected;
        _events.EnterFullScreen += () => { _inFullScreen = true; SyncSize(); };
        _events.LeaveFullScreen += () => { _inFullScreen = false; SyncSize(); };
        _events.RequestMinimize += () => WindowState = FormWindowState.Minimized;
        _events.FatalError += code =>
        {
            Log.Info($"Remote Desktop: fatal error {code}");
            Finish($"The Remote Desktop client stopped (error {code}).");
        };
        _events.LogonError += code => Log.Info($"Remote Desktop: sign-in error {code}");

        _resize.Tick += (_, _) => { _resize.Stop(); SyncSize(); };

        _closeAnyway.Tick += (_, _) => { _closeAnyway.Stop(); Finish(null); };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        NativeMethods.UseDarkTitleBar(Handle);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        NativeMethods.BringToFront(Handle);
        // Posted rather than called, so Connect runs after OnShown returns, with the form already
        // on screen.
        BeginInvoke(new Action(Connect));
    }

    // ---- configuration ----------------------------------------------------------------------------

    /// <summary>Windows display scaling of this window, in percent (100..500).</summary>
    private int ScalePercent =>
        Math.Clamp((int)Math.Round(DeviceDpi * 100.0 / 96), 100, 500);

    /// <summary>
    /// <see cref="ScalePercent"/> snapped to the three values MSTSC's <c>DeviceScaleFactor</c>
    /// accepts.
    /// </summary>
    private int DeviceScale => ScalePercent is >= 180 ? 180 : ScalePercent is >= 140 ? 140 : 100;

    /// <summary>The session size: the area the remote picture is drawn into, with the width snapped down to an even number.</summary>
    private Size WantedSize()
    {
        // Before the first connection, a full-screen request uses the whole screen's bounds so the
        // session starts at screen size; otherwise the control's client area is used.
        var size = _inFullScreen || (_fullScreenWanted && !_connected)
            ? Screen.FromControl(this).Bounds.Size
            : _rdp.ClientSize;
        // Each side is clamped to 200..8192, and the width's lowest bit is cleared, so 1537x833
        // becomes 1536x833.
        return new Size(Math.Clamp(size.Width, 200, 8192) & ~1, Math.Clamp(size.Height, 200, 8192));
    }

    // ---- connecting -------------------------------------------------------------------------------

    private void Connect()
    {
        try
        {
            // The control is driven late-bound; any failure from here to o.Connect lands in the
            // catch, which clears the password and closes through Finish.
            dynamic o = _rdp.Ocx!;

            o.Server = _conn.Host;
            if (!string.IsNullOrEmpty(_conn.Username))
                o.UserName = _conn.Username;
            if (!string.IsNullOrEmpty(_conn.Domain))
                o.Domain = _conn.Domain;

            // Match the area the picture is drawn into.
            _sessionSize = WantedSize();
            o.DesktopWidth = _sessionSize.Width;
            o.DesktopHeight = _sessionSize.Height;

            o.ColorDepth = 32;
            o.FullScreenTitle = Text;
            o.ConnectingText = "Connecting to " + _conn.Name + " ...";

            dynamic ext = o.AdvancedSettings9;

            const uint AL_NONE = 0;
            const uint AL_REQUIRE = 2;
            ext.RDPPort = _conn.Port;
            ext.AuthenticationLevel = _pinned ? AL_NONE : AL_REQUIRE;
            ext.EnableCredSspSupport = true;
            ext.RedirectClipboard = true;
            ext.SmartSizing = false;

            ext.NetworkConnectionType = 6u;  // LAN
            ext.BandwidthDetection = true;
            ext.PerformanceFlags = 0x180;  // font smoothing | desktop composition
            ext.EnableAutoReconnect = true;
            ext.MaxReconnectAttempts = 20;

            // Zero leaves full screen to the control itself, which then raises the EnterFullScreen
            // and LeaveFullScreen events handled in the constructor.
            ext.ContainerHandledFullScreen = 0;
            ext.DisplayConnectionBar = true;
            ext.PinConnectionBar = true;
            ext.ConnectionBarShowMinimizeButton = true;
            ext.ConnectionBarShowRestoreButton = true;
            ext.GrabFocusOnConnect = true;

            dynamic s = o.SecuredSettings3;
            s.KeyboardHookMode = 2;
            s.AudioRedirectionMode = 0;

            // Sharpness on HiDPI: pass Windows' display scaling on to the session.
            IMsRdpExtendedSettings extended = (IMsRdpExtendedSettings)_rdp.Ocx!;
            // Boxed as uint for SetProperty; at 144 dpi, for example, ScalePercent is 150 and
            // DeviceScale snaps to 140.
            object percent = (uint)ScalePercent, device = (uint)DeviceScale;
            extended.SetProperty("DesktopScaleFactor", ref percent);
            extended.SetProperty("DeviceScaleFactor", ref device);

            IMsRdpClientNonScriptable5 secured = (IMsRdpClientNonScriptable5)_rdp.Ocx!;
            secured.SetNegotiateSecurityLayer(true);
            secured.SetEnableCredSspSupport(true);

            // No warning dialogs.
            secured.SetWarnAboutSendingCredentials(false);
            secured.SetWarnAboutClipboardRedirection(false);
            secured.SetAllowCredentialSaving(false);

            if (!string.IsNullOrEmpty(_conn.Password))
            {
                secured.SetClearTextPassword(_conn.Password);
            }
            else
            {
                secured.SetAllowPromptingForCredentials(true);
                secured.SetPromptForCredentials(true);
                secured.SetPromptForCredsOnClient(true);
            }
            // Cleared on this path and again in the catch, so the password does not stay on the
            // connection object either way.
            _conn.Password = null;   // the client now owns it; we do not need it any longer

            StateChanged?.Invoke("connecting", null);
            // Returns at once; further progress arrives only through the Connected, LoginComplete,
            // Disconnected and error events.
            o.Connect();
        }
        catch (Exception ex)
        {
            Log.Error("Remote Desktop connect", ex);
            _conn.Password = null;
            Finish("Couldn't start Windows' Remote Desktop client: " + ex.Message);
        }
    }

    private void OnLoginComplete()
    {
        _loggedIn = true;
        StateChanged?.Invoke("connected", null);

        // Only a logged-in session is resized or switched to full screen, so a pending full-screen
        // request is applied here; otherwise the size is synced in case the window changed while
        // connecting.
        if (_fullScreenWanted)
            GoFullScreen();
        else
            SyncSize();

        _rdp.Focus();
    }

    private void OnDisconnected(int reason)
    {
        string? text = null;
        int extended = 0;
        try
        {
            dynamic o = _rdp.Ocx!;
            // If the control can't report an extended reason, extended stays 0.
            extended = (int)o.ExtendedDisconnectReason;
        }
        catch { }

        // Disconnects asked for by the user or the server stay quiet; anything else is reported.
        bool expected = reason is >= 1 and <= 3 && extended is (>= 0 and <= 2) or 11 or 12;

        // Expected means reason 1 to 3 together with extended 0 to 2, 11 or 12; for anything else
        // the text comes from GetErrorDescription, or is built from the two codes if that fails or
        // is blank.
        if (!expected)
        {
            try
            {
                dynamic o = _rdp.Ocx!;
                text = (string?)o.GetErrorDescription((uint)reason, (uint)extended);
            }
            catch { }

            if (string.IsNullOrWhiteSpace(text))
                text = $"Remote Desktop ended (reason {reason}, {extended}).";
        }
        Log.Info($"Remote Desktop: disconnected, reason {reason}, extended {extended}");

        // The box appears only if the window did not start the close itself and is still visible;
        // the text reaches listeners through Finish either way.
        if (text is not null && !_closing && Visible)
            MessageBox.Show(this, text, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);

        Finish(text);
    }

    private void Finish(string? problem)
    {
        // Stops the fallback timer, reports "closed", then drops all handlers so a later call
        // reports nothing. Close is posted, and with _closing set and _connected false,
        // OnFormClosing lets it through.
        _closeAnyway.Stop();
        StateChanged?.Invoke("closed", problem);
        StateChanged = null;
        _closing = true;
        _connected = false;
        if (!IsDisposed) BeginInvoke(new Action(Close));
    }

    // ---- window -----------------------------------------------------------------------------------

    public void ShowFront()
    {
        // A minimized window is restored first, so Show and Activate bring it up at its normal
        // size.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        NativeMethods.BringToFront(Handle);
        Activate();
    }

    public void GoFullScreen()
    {
        ShowFront();
        // Before login, the request is only remembered; OnLoginComplete calls GoFullScreen again
        // once the session is up.
        if (!_loggedIn) { _fullScreenWanted = true; return; }
        try { ((dynamic)_rdp.Ocx!).FullScreen = true; }
        catch (Exception ex) { Log.Error("Remote Desktop full screen", ex); }
    }

    /// <summary>Tells MSTSC the size the remote picture is actually drawn at, in device pixels.</summary>
    private void SyncSize()
    {
        // Nothing is sent before login or while minimized; a later resize or restore starts the
        // debounce again.
        if (!_loggedIn || WindowState == FormWindowState.Minimized) return;

        Size size = WantedSize();
        if (size == _sessionSize) return;

        // Converts pixels to millimetres at the window's DPI (never below 96), clamped to
        // 10..10000; for example, 1536 px at 96 dpi gives 406 mm.
        uint Mm(int px) => (uint)Math.Clamp((int)Math.Round(px * 25.4 / Math.Max(96, DeviceDpi)), 10, 10000);

        try
        {
            ((dynamic)_rdp.Ocx!).UpdateSessionDisplaySettings(
                (uint)size.Width, (uint)size.Height, Mm(size.Width), Mm(size.Height), 0u,
                (uint)ScalePercent, (uint)DeviceScale);
            // Recorded only on success, so a failed update is tried again on the next resize.
            _sessionSize = size;
        }
        catch (Exception ex)
        {
            Log.Error("Remote Desktop resize", ex);
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The debounce only restarts, so a drag-resize causes one update after it settles.
        if (!_loggedIn || _inFullScreen) return;   // in full screen EnterFullScreen takes care of the size
        _resize.Stop();
        _resize.Start();
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // WM_DPICHANGED, which Form.OnDpiChanged reports on Windows: Mono's Forms has no OnDpiChanged, and a
        // class that overrides it can't even load there.
        if (m.Msg != 0x02E0) return;
        // The scale factors change with the DPI even when the pixel size does not, so clearing the
        // recorded size forces SyncSize to resend.
        _sessionSize = Size.Empty;
        _resize.Stop();
        _resize.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The first close while connected is cancelled, and Disconnect raises Disconnected, whose
        // Finish posts Close again, and _closing lets that one through. If Disconnect throws,
        // Finish closes at once.
        if (_connected && !_closing)
        {
            e.Cancel = true;
            _closing = true;
            try { ((dynamic)_rdp.Ocx!).Disconnect(); }
            catch { Finish(null); return; }
            _closeAnyway.Start();
            return;
        }
        base.OnFormClosing(e);
    }

    public void Disconnect()
    {
        // Goes through the same close path, so a connected session is disconnected before the form
        // closes.
        if (!IsDisposed) Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Both timers belong to this form and are released with it.
            _resize.Dispose();
            _closeAnyway.Dispose();
        }
        base.Dispose(disposing);
    }
}
