using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace HubDesktop;

// Opts this process and its child processes out of Windows power throttling (EcoQoS), so the
// app and its helpers keep running at full speed while they sit in the background.
// Every call is wrapped because a Windows build that doesn't recognise this setting must leave
// the app exactly as it was.
internal sealed class PowerThrottling : IDisposable
{
    private const int ProcessPowerThrottling = 4;
    private const uint PowerThrottlingCurrentVersion = 1;
    private const uint ExecutionSpeed = 1;
    private const uint IgnoreTimerResolution = 4;
    private const uint ProcessSetInformation = 0x0200;

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState { public uint Version; public uint ControlMask; public uint StateMask; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public int Size, Usage, ProcessId;
        public nint DefaultHeapId;
        public int ModuleId, Threads, ParentProcessId, BasePriority, Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(nint process, int infoClass, ref PowerThrottlingState info, int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snapshot, ref ProcessEntry entry);

    private readonly System.Threading.Timer _timer;
    private int _running;
    private readonly HashSet<int> _told = new();

    public PowerThrottling()
    {
        // The first pass runs after 2 s, then every 10 s, so helpers started later are covered
        // too.
        _timer = new System.Threading.Timer(_ => Apply(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10));
    }

    private void Apply()
    {
        // A pass that takes longer than the 10 s period would overlap the next timer callback. The
        // later one just returns.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            foreach (var pid in OwnTree())
            {
                var handle = OpenProcess(ProcessSetInformation, false, pid);
                if (handle == nint.Zero) continue;
                try
                {
                    // ControlMask names the policies this call sets. A StateMask of 0 turns them
                    // off, which opts the process out of throttling rather than in.
                    var info = new PowerThrottlingState
                    {
                        Version = PowerThrottlingCurrentVersion,
                        ControlMask = ExecutionSpeed | IgnoreTimerResolution,
                        StateMask = 0,
                    };
                    int size = Marshal.SizeOf<PowerThrottlingState>();
                    bool ok = SetProcessInformation(handle, ProcessPowerThrottling, ref info, size);
                    // Each PID is logged only once, not on every 10-second pass.
                    if (_told.Add(pid)) Log.Info(ok ? $"efficiency mode off for process {pid}" : $"efficiency mode: process {pid} refused ({Marshal.GetLastWin32Error()})");
                }
                finally { CloseHandle(handle); }
            }
            // A relaunched helper is a new PID; sessions that end leave old ones behind. Keep the
            // memory of what has been told small instead of letting it grow for the whole day.
            if (_told.Count > 500) _told.Clear();
        }
        catch (Exception ex) { Log.Error("efficiency mode", ex); }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    private static List<int> OwnTree()
    {
        var children = new Dictionary<int, List<int>>();
        var snap = CreateToolhelp32Snapshot(2, 0);
        // Both a zero handle and -1 mean the snapshot failed. The pass then covers only this
        // process.
        if (snap == nint.Zero || snap == (nint)(-1)) return new() { Environment.ProcessId };
        try
        {
            var entry = new ProcessEntry { Size = Marshal.SizeOf<ProcessEntry>() };
            for (bool more = Process32FirstW(snap, ref entry); more; more = Process32NextW(snap, ref entry))
            {
                // PID 0 and entries that name themselves as parent are skipped, since they would
                // make the walk loop.
                if (entry.ProcessId == 0 || entry.ParentProcessId == entry.ProcessId) continue;
                if (!children.TryGetValue(entry.ParentProcessId, out var list))
                    children[entry.ParentProcessId] = list = new();
                list.Add(entry.ProcessId);
            }
        }
        finally { CloseHandle(snap); }

        // Start at this process and take its children, then theirs.
        var tree = new List<int> { Environment.ProcessId };
        var queue = new Queue<(int pid, DateTime started)>();
        queue.Enqueue((Environment.ProcessId, Process.GetCurrentProcess().StartTime));
        while (queue.Count > 0)
        {
            var (pid, started) = queue.Dequeue();
            if (!children.TryGetValue(pid, out var list)) continue;
            foreach (int child in list)
            {
                // A PID already taken is skipped, so a child listed twice is handled once.
                if (tree.Contains(child)) continue;
                // PIDs are recycled. Walk on only if this process began after its parent – a
                // process can't predate the one that started it. Taking one that reused the
                // PID would change somebody else's program; leaving a real orphan is harmless.
                try
                {
                    using var p = Process.GetProcessById(child);
                    // Example: a parent started at 09:00 and a child PID whose process started at
                    // 08:55 is a reused PID, so it is skipped along with everything below it.
                    if (p.StartTime < started) continue;
                    tree.Add(child);
                    queue.Enqueue((child, p.StartTime));
                }
                catch { }
            }
        }
        return tree;
    }

    public void Dispose() => _timer.Dispose();
}
