using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace HubDesktop.Streaming;

/// <summary>
/// The stream shares the one graphics card with the game, and when both ask for more than the
/// card can give in a frame the card running late shows as the game losing frames. Two things
/// keep it on time: the capture's own GPU thread is raised, and while streaming the whole process is
/// placed first in the card's queue - so what costs the game the least sits between frames.
/// </summary>
internal static class GpuPriority
{
    /// <summary>D3DKMT_SCHEDULINGPRIORITYCLASS values.</summary>
    private const int D3DKMT_SCHEDULINGPRIORITYCLASS_HIGH = 4;
    private const int D3DKMT_SCHEDULINGPRIORITYCLASS_NORMAL = 2;

    /// <summary>7 = high priority. Raises the priority of the capture's own GPU work.</summary>
    public static void Raise(ID3D11Device device)
    {
        try
        {
            // The same device is read through its DXGI interface, where the GPU thread priority is
            // set.
            using var dxgi = device.QueryInterface<IDXGIDevice>();
            // A failure is only logged; capture goes on at the usual priority.
            dxgi.SetGPUThreadPriority(7).CheckError();
        }
        catch (Exception ex)
        {
            Log.Info("stream: the GPU thread priority stays as it was (" + ex.Message + ")");
        }
    }

    /// <summary>The process as a whole ahead of the game's queue while streaming (needs the
    /// capability, which an administrator's token carries).</summary>
    public static void Streaming(bool on)
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        // Off always returns to NORMAL, not to the class held before streaming began.
        var result = D3DKMTSetProcessSchedulingPriorityClass(process.Handle,
            on ? D3DKMT_SCHEDULINGPRIORITYCLASS_HIGH : D3DKMT_SCHEDULINGPRIORITYCLASS_NORMAL);
        // A non-zero NTSTATUS, such as a token without the capability, leaves the class as it was
        // and is only logged.
        if (result != 0)
        {
            Log.Info($"stream: the GPU scheduling class stays as it was (0x{result:X8})");
            return;
        }
        if (on) Log.Info("stream: GPU work first while streaming");
    }

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTSetProcessSchedulingPriorityClass(
        IntPtr process, int priorityClass);
}
