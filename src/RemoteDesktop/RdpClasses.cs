using System.Runtime.InteropServices;

namespace HubDesktop.RemoteDesktop;

/// <summary>
/// Which Remote Desktop control this machine has: each known CLSID is tried in order and the first that
/// instantiates is taken.
/// </summary>
internal static class RdpClasses
{
    /// <summary>
    /// Tried in this order and the first one that activates is kept, so order sets preference.
    /// </summary>
    private static readonly string[] Clsids =
    [
        "3f859aa3-c2d4-4faa-b0e4-fd0c9c4e5e3a",
        "1df7c823-b2d4-4b54-975a-f2ac5d7cf8b8",
        "a0c63c30-f08d-4ab4-907c-34905d770c7d",
        "8b918b82-7985-4c24-89df-c33ad2bbfbcd",
    ];

    /// <summary>One [ComImport] class per CLSID above, in the same order.</summary>
    private static readonly Func<object>[] Create = [() => new Rdp0(), () => new Rdp1(), () => new Rdp2(), () => new Rdp3()];
    [ComImport, Guid("3f859aa3-c2d4-4faa-b0e4-fd0c9c4e5e3a")] private sealed class Rdp0;
    [ComImport, Guid("1df7c823-b2d4-4b54-975a-f2ac5d7cf8b8")] private sealed class Rdp1;
    [ComImport, Guid("a0c63c30-f08d-4ab4-907c-34905d770c7d")] private sealed class Rdp2;
    [ComImport, Guid("8b918b82-7985-4c24-89df-c33ad2bbfbcd")] private sealed class Rdp3;

    private static string? _found;
    /// <summary>
    /// Not synchronised. Two first calls racing on different threads could both probe, and both end
    /// up with the same answer.
    /// </summary>
    private static bool _looked;

    /// <summary>The CLSID that worked, or null. Probed by activating it and discarding the instance; the
    /// answer is looked up only once.</summary>
    public static string? Find()
    {
        // A miss is cached too: if no control was found, every later call returns null without
        // probing again.
        if (_looked) return _found;
        _looked = true;
        foreach (var clsid in Clsids)
        {
            try
            {
                // `new` on a [ComImport] class, not Activator.CreateInstance: under Mono a COM activation that fails
                // through Activator aborts the whole runtime, while `new` throws like any other failure.
                var instance = Create[Array.IndexOf(Clsids, clsid)]();
                // The probe instance is released straight away so no COM object is kept alive just
                // from asking.
                if (instance != null && Marshal.IsComObject(instance)) Marshal.ReleaseComObject(instance);
                return _found = clsid;
            }
            catch
            {
                // Not registered, or can't be activated from here - the next may still work.
            }
        }
        // _looked is already set, so this null answer sticks for the life of the process.
        return null;
    }

    /// <summary>Whether this Windows has one to create.</summary>
    public static bool Available => Find() is not null;
}

/// <summary>
/// Receives <c>IMsTscAxEvents</c> from the control and raises them as plain events. COM-visible with no
/// class interface, so the connection point can call it.
/// </summary>
[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
public sealed class RdpEvents : IMsTscAxEvents
{
    /// <summary>
    /// Raised on whatever thread the control calls the sink on; subscribers marshal onto the UI
    /// thread themselves if they need to.
    /// </summary>
    internal event Action? Connected;
    internal event Action? LoginComplete;
    internal event Action? EnterFullScreen;
    internal event Action? LeaveFullScreen;
    internal event Action? RequestMinimize;
    internal event Action<int>? Disconnected;
    internal event Action<int>? FatalError;
    internal event Action<int>? LogonError;

    public void OnConnected() => Connected?.Invoke();
    public void OnLoginComplete() => LoginComplete?.Invoke();
    public void OnDisconnected(int discReason) => Disconnected?.Invoke(discReason);
    public void OnEnterFullScreenMode() => EnterFullScreen?.Invoke();
    public void OnLeaveFullScreenMode() => LeaveFullScreen?.Invoke();
    public void OnFatalError(int errorCode) => FatalError?.Invoke(errorCode);
    public void OnRequestContainerMinimize() => RequestMinimize?.Invoke();
    public void OnLogonError(int error) => LogonError?.Invoke(error);
}

/// <summary>
/// One Remote Desktop control hosted in an AxHost, with the event sink attached to it.
/// </summary>
internal sealed class RdpControl : System.Windows.Forms.AxHost
{
    private readonly RdpEvents _events;
    private System.Windows.Forms.AxHost.ConnectionPointCookie? _cookie;

    /// <summary>
    /// base(clsid) makes AxHost create that COM class, so clsid should be a value Find returned.
    /// </summary>
    public RdpControl(string clsid, RdpEvents events) : base(clsid) => _events = events;

    /// <summary>The control's COM object; throws until it has been created.</summary>
    public object Ocx => GetOcx() ?? throw new InvalidOperationException("The Remote Desktop control isn't created yet.");

    protected override void CreateSink()
    {
        // A failure is logged rather than thrown; the control still works, just without raising
        // these events.
        try { _cookie = new(GetOcx()!, _events, typeof(IMsTscAxEvents)); }
        catch (Exception ex) { Log.Error("Remote Desktop events", ex); }
    }

    protected override void DetachSink()
    {
        // Errors here are swallowed because the control may already be torn down. The cookie is
        // still cleared, so the sink is never disconnected twice.
        try { _cookie?.Disconnect(); } catch { }
        _cookie = null;
    }
}
