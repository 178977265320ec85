/*
 * Wraps one mpv client context on top of a native library that is loaded once per process. Load
 * resolves each export into a static delegate, and the constructor calls mpv_create through one of
 * them, so Load has to run first. Strings go to mpv as NUL-terminated UTF-8 byte arrays, and
 * command arguments as a zero-terminated array of unmanaged pointers. WaitEvent reads the raw
 * mpv_event struct at fixed offsets and copies the fields the caller needs into an MpvEvent. After
 * Dispose clears the context, the guarded calls do nothing or return null, and WaitEvent returns a
 * shutdown event.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace HubDesktop.Player;

/// <summary>
/// mpv, spoken to through its C API: the native library is loaded at run time and each export it needs is
/// bound to a delegate by name.
/// </summary>
internal sealed class Mpv : IDisposable
{
    /// <summary>
    /// A nonzero value marks the library as loaded. A later Load returns early, even when it is
    /// given a different path.
    /// </summary>
    private static nint _lib;
    private static CreateFn _create = null!;
    private static InitializeFn _initialize = null!;
    private static SetStringFn _setOption = null!;
    private static SetStringFn _setProperty = null!;
    private static CommandFn _command = null!;
    private static CommandAsyncFn _commandAsync = null!;
    private static GetDoubleFn _getDouble = null!;
    private static GetStringFn _getString = null!;
    private static ObserveFn _observe = null!;
    private static WaitEventFn _waitEvent = null!;
    private static CtxFn _wakeup = null!;
    private static CtxFn _terminateDestroy = null!;
    private static FreeFn _free = null!;
    private static ErrorStringFn _errorString = null!;

    /// <summary>
    /// NativeLibrary.GetExport throws if a named export is missing, so a library without one of
    /// these functions fails here.
    /// </summary>
    public static void Load(string dllPath)
    {
        if (_lib != nint.Zero) return;
        _lib = NativeLibrary.Load(dllPath);
        _create = Get<CreateFn>("mpv_create");
        _initialize = Get<InitializeFn>("mpv_initialize");
        _setOption = Get<SetStringFn>("mpv_set_option_string");
        _setProperty = Get<SetStringFn>("mpv_set_property_string");
        _command = Get<CommandFn>("mpv_command");
        _commandAsync = Get<CommandAsyncFn>("mpv_command_async");
        _getDouble = Get<GetDoubleFn>("mpv_get_property");
        _getString = Get<GetStringFn>("mpv_get_property_string");
        _observe = Get<ObserveFn>("mpv_observe_property");
        _waitEvent = Get<WaitEventFn>("mpv_wait_event");
        _wakeup = Get<CtxFn>("mpv_wakeup");
        _terminateDestroy = Get<CtxFn>("mpv_terminate_destroy");
        _free = Get<FreeFn>("mpv_free");
        _errorString = Get<ErrorStringFn>("mpv_error_string");
    }

    /// <summary>
    /// Set by the constructor and reset to zero by Dispose. Most methods check it before calling
    /// into mpv.
    /// </summary>
    private nint _ctx;

    public Mpv()
    {
        _ctx = _create();
        if (_ctx == nint.Zero) throw new InvalidOperationException("mpv couldn't start.");
    }

    /// <summary>
    /// The appended NUL is needed because the C API reads these bytes as a C string. The byte array
    /// is passed as a pointer to its first element.
    /// </summary>
    private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s + "\0");

    /// <summary>
    /// mpv reports errors as negative codes. The message text comes from mpv_error_string, and
    /// 'what' names the failing call.
    /// </summary>
    private static void Check(int result, string what)
    {
        if (result < 0)
            throw new InvalidOperationException("mpv: " + what + ": " + Marshal.PtrToStringUTF8(_errorString(result)));
    }

    public void SetOption(string name, string value) => Check(_setOption(_ctx, Utf8(name), Utf8(value)), "option " + name);
    public void Initialize() => Check(_initialize(_ctx), "initialize");

    /// <summary>
    /// Unlike SetOption, this reports failure as false instead of throwing, and it also returns
    /// false after Dispose.
    /// </summary>
    public bool TrySetProperty(string name, string value) => _ctx != nint.Zero && _setProperty(_ctx, Utf8(name), Utf8(value)) >= 0;

    public void Command(params string[] args) => Run(args, ptrs => _command(_ctx, ptrs));
    public void CommandAsync(ulong userdata, params string[] args) => Run(args, ptrs => _commandAsync(_ctx, userdata, ptrs));

    /// <summary>
    /// The pointer array is one slot longer than args, and that last slot stays zero as the
    /// terminator the C API expects. The finally block frees each string that was allocated, even
    /// when a later allocation or Check throws. Slots that were never filled are zero and are
    /// skipped.
    /// </summary>
    private void Run(string[] args, Func<nint[], int> call)
    {
        if (_ctx == nint.Zero) return;
        var ptrs = new nint[args.Length + 1];
        try
        {
            for (var i = 0; i < args.Length; i++) ptrs[i] = Marshal.StringToCoTaskMemUTF8(args[i]);
            Check(call(ptrs), args[0]);
        }
        finally
        {
            foreach (var p in ptrs) if (p != nint.Zero) Marshal.FreeCoTaskMem(p);
        }
    }

    /// <summary>
    /// A property's value as a double (mpv returns times and durations that way), or null while it has no
    /// value to give.
    /// </summary>
    public double? GetDouble(string name)
    {
        if (_ctx == nint.Zero) return null;
        // The property is requested as FormatDouble. Any negative result, for example when the
        // property currently has no value, becomes null.
        return _getDouble(_ctx, Utf8(name), FormatDouble, out var v) < 0 ? null : v;
    }

    public string? GetString(string name)
    {
        if (_ctx == nint.Zero) return null;
        // mpv allocates the returned string. It is copied into a managed string, and the finally
        // block hands it back to mpv_free even if the copy throws.
        var ptr = _getString(_ctx, Utf8(name));
        if (ptr == nint.Zero) return null;
        try { return Marshal.PtrToStringUTF8(ptr); }
        finally { _free(ptr); }
    }

    /// <summary>
    /// The id is passed to mpv as userdata. The format should be one of the Format constants, and
    /// failure throws.
    /// </summary>
    public void Observe(ulong id, string name, int format) => Check(_observe(_ctx, id, Utf8(name), format), "observe " + name);

    /// <summary>
    /// The next event, or an empty shutdown once the context is gone (which is how the loop knows to stop
    /// asking).
    /// </summary>
    public MpvEvent WaitEvent(double timeout)
    {
        // This synthesized shutdown event carries no data, so a loop that stops on shutdown ends
        // cleanly after Dispose.
        if (_ctx == nint.Zero) return new MpvEvent(EventShutdown, 0, null, null, null, null);
        var ev = _waitEvent(_ctx, timeout);

        // mpv_event:
        //     mpv_event_id    event_id;       // 0
        //     int             error;          // 4
        //     uint64_t        reply_userdata; // 8
        //     void           *data;           // 16
        var id = Marshal.ReadInt32(ev, 0);
        // These offsets assume 64-bit pointers and 8-byte alignment, with the data pointer at
        // offset 16.
        var data = Marshal.ReadIntPtr(ev, 16);
        if (id == EventPropertyChange && data != nint.Zero)
        {
            // In the property struct, the name pointer is at 0, the format int at 8 and the value
            // pointer at 16. A value pointer of zero leaves number, flag and text all null.
            var name = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(data, 0));
            var format = Marshal.ReadInt32(data, 8);
            var value = Marshal.ReadIntPtr(data, 16);
            double? number = null;
            bool? flag = null;
            string? text = null;
            if (value != nint.Zero)
            {
                // A double is read as its raw 64 bits and reinterpreted. A flag is any nonzero
                // int. An int64 becomes a double, which is exact only up to 2^53. For a string,
                // the value points at a char pointer, so it is dereferenced twice.
                if (format == FormatDouble) number = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(value));
                else if (format == FormatFlag) flag = Marshal.ReadInt32(value) != 0;
                else if (format == FormatInt64) number = Marshal.ReadInt64(value);
                else if (format == FormatString) text = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(value));
            }
            return new MpvEvent(id, 0, name, number, flag, text);
        }
        // The first int of the end-file data is the reason, which can be compared with the
        // EndReason constants.
        if (id == EventEndFile && data != nint.Zero)
            return new MpvEvent(id, Marshal.ReadInt32(data, 0), null, null, null, null);
        // reply_userdata is read as a signed 64-bit value and cast to ulong before it becomes a
        // double, so values above long.MaxValue stay positive. For example, a userdata of 42 comes
        // back as 42.0.
        if (id == EventCommandReply)
        {
            // The command's error code comes back as the reason, its reply_userdata as the number.
            return new MpvEvent(id, Marshal.ReadInt32(ev, 4), null, (double)(ulong)Marshal.ReadInt64(ev, 8), null, null);
        }
        // The client-message struct holds an int count at 0 and an array of string pointers at 8.
        // Only the first argument is kept, and an empty message gives null text.
        if (id == EventClientMessage && data != nint.Zero)
        {
            var count = Marshal.ReadInt32(data, 0);
            var strings = Marshal.ReadIntPtr(data, 8);
            var text = count > 0 && strings != nint.Zero ? Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(strings, 0)) : null;
            return new MpvEvent(id, 0, null, null, null, text);
        }
        return new MpvEvent(id, 0, null, null, null, null);
    }

    /// <summary>
    /// mpv_wakeup makes a thread that is blocked in WaitEvent return early.
    /// </summary>
    public void Wakeup() { if (_ctx != nint.Zero) _wakeup(_ctx); }

    /// <summary>
    /// The field is cleared before mpv_terminate_destroy runs, so later calls see no context, and a
    /// second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        var ctx = _ctx;
        _ctx = nint.Zero;
        if (ctx != nint.Zero) _terminateDestroy(ctx);
    }

    // Constants from the C API (client.h), which don't change between versions: the data formats and the event
    // ids the loop switches on.
    public const int
        FormatNone = 0, FormatString = 1, FormatFlag = 3, FormatInt64 = 4, FormatDouble = 5,
        EventNone = 0, EventShutdown = 1,
        EventCommandReply = 5, EventStartFile = 6, EventEndFile = 7, EventFileLoaded = 8,
        EventClientMessage = 16, EventSeek = 20, EventPlaybackRestart = 21, EventPropertyChange = 22;

    /// <summary>Why a file ended, from <c>mpv_event_end_file.reason</c>.</summary>
    public const int EndReasonEof = 0, EndReasonStop = 2, EndReasonQuit = 3, EndReasonError = 4;

    /// <summary>
    /// Each delegate uses Cdecl to match the C exports. byte[] parameters carry NUL-terminated
    /// UTF-8 strings, and nint[] parameters carry a zero-terminated pointer array.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint CreateFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int InitializeFn(nint ctx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetStringFn(nint ctx, byte[] name, byte[] value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CommandFn(nint ctx, nint[] args);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CommandAsyncFn(nint ctx, ulong userdata, nint[] args);
    /// <summary>
    /// The out double receives the value because GetDouble always passes FormatDouble.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetDoubleFn(nint ctx, byte[] name, int format, out double value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint GetStringFn(nint ctx, byte[] name);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ObserveFn(nint ctx, ulong userdata, byte[] name, int format);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint WaitEventFn(nint ctx, double timeout);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void CtxFn(nint ctx);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FreeFn(nint data);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint ErrorStringFn(int error);

    /// <summary>
    /// This uses the static library handle, so it only works after Load has set _lib.
    /// </summary>
    internal static T Get<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_lib, name));
}

/// <summary>One thing mpv said.</summary>
internal readonly record struct MpvEvent(int Id, int Reason, string? Name, double? Number, bool? Flag, string? Text);
