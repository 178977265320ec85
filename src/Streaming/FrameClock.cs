/*
 * Sleeps for a fractional number of milliseconds: most of a longer wait goes to a high-resolution
 * waitable timer kept per thread, falling back to Thread.Sleep if the timer can't be made or set,
 * and the rest is spun out against a Stopwatch deadline fixed on entry.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace HubDesktop.Streaming;

/// <summary>Cutting time close enough for sixty frames a second.</summary>
internal static class FrameClock
{
    /// <summary>A timer per thread that needs the break.</summary>
    [ThreadStatic]
    private static nint _timer;

    private const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 2;
    private const uint TIMER_ALL_ACCESS = 0x1F0003;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll")]
    private static extern bool SetWaitableTimerEx(nint timer, ref long due, int period, nint completion, nint arg, nint reason, uint tolerableDelay);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, uint ms);

    /// <summary>Sleep without giving so much back that the frame misses its turn.</summary>
    public static void Sleep(double ms)
    {
        if (ms <= 0) return;
        var frequency = Stopwatch.Frequency;
        var end = Stopwatch.GetTimestamp() + (long)(ms * frequency / 1000.0);

        // Waits of 0.6 ms or less only spin.
        if (ms > 0.6)
        {
            if (_timer == 0) _timer = CreateWaitableTimerExW(0, null, CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS);
            // Negative means relative, in 100-nanosecond ticks, ending 0.5 ms early for the spin:
            // 16.6 ms gives -161000.
            long due = -(long)((ms - 0.5) * 10_000.0);
            if (_timer != 0 && SetWaitableTimerEx(_timer, ref due, 0, 0, 0, 0, 0))
            {
                WaitForSingleObject(_timer, 1000);
            }
            else
            {
                // Ends about 1 ms short, leaving the rest to the spin.
                Thread.Sleep((int)Math.Max(0, ms - 1));
            }
        }
        while (Stopwatch.GetTimestamp() < end)
        {
            Thread.SpinWait(20);
        }
    }
}
