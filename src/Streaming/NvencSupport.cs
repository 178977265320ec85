using Lennox.NvEncSharp;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace HubDesktop.Streaming;

/// <summary>
/// What the NVIDIA GPU serving one monitor can encode.
/// </summary>
/// <param name="GpuName">The GPU, e.g. "NVIDIA GeForce GTX 980".</param>
/// <param name="H264">h264_nvenc works on this GPU.</param>
/// <param name="H265">h265_nvenc works on this GPU.</param>
/// <param name="Hdr10Bit">H.265 can carry a 10-bit HDR signal on this GPU.</param>
/// <param name="Error">Why none of it works, or null when it does.</param>
public sealed record NvencCapability(string GpuName, bool H264, bool H265, bool Hdr10Bit, string? Error)
{
    /// <summary>
    /// Nothing could be encoded on this GPU; <paramref name="error"/> says why.
    /// </summary>
    public static NvencCapability Unavailable(string gpuName, string error) => new(gpuName, false, false, false, error);

    /// <summary>
    /// Why picking <paramref name="codec"/> (h264_nvenc or h265_nvenc) against
    /// this GPU can't work - on the GPU itself, not on any software fallback.
    /// </summary>
    public string? ProblemWith(string codec) => Error ?? codec switch
    {
        "h264_nvenc" when !H264 => $"{GpuName} can't encode H.264 with NVENC.",
        "h265_nvenc" when !H265 => $"{GpuName} can't encode H.265 with NVENC (that needs a GTX 900-series or newer) - pick H.264 (NVENC).",
        _ => null,
    };
}

/// <summary>
/// Whether NVENC can encode with the GPU each monitor is plugged into.
/// </summary>
public static class NvencSupport
{
    private const uint NvidiaVendorId = 0x10DEu;

    /// <summary>
    /// What the GPU each monitor is plugged into can encode, one entry per
    /// monitor, in adapter and output order.
    /// </summary>
    public static List<NvencCapability> ProbeMonitors()
    {
        string? driver = CheckDriver();
        var result = new List<NvencCapability>();
        var adapters = new List<(string Name, bool IsNvidia, int Monitors, IDXGIAdapter1 Adapter)>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        try
        {
            // Enumeration stops at the first index that fails, which is how DXGI reports the end
            // of the list.
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            {
                int monitors = 0;
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                {
                    // Outputs are only counted; each is released at once.
                    output.Dispose();
                    monitors++;
                }
                var description = adapter.Description1;
                adapters.Add((description.Description.Trim(), description.VendorId == NvidiaVendorId, monitors, adapter));
            }
            // Used only to word the error for non-NVIDIA adapters; null when no NVIDIA adapter
            // exists.
            string? nvidiaName = adapters.FirstOrDefault(a => a.IsNvidia).Name;
            foreach (var (name, isNvidia, monitors, adapter) in adapters)
            {
                // Adapters with no monitors add no entries, so the list stays one entry per
                // monitor.
                if (monitors <= 0) continue;
                NvencCapability capability =
                    !isNvidia
                        ? NvencCapability.Unavailable(name, nvidiaName is null
                            ? $"This PC has no NVIDIA GPU (the screen is on {name}). Use the ffmpeg / software engine."
                            : $"This monitor is connected to {name}, not the {nvidiaName}. The Direct engine encodes on the GPU the captured monitor is plugged into - pick a monitor on the NVIDIA GPU, or use the ffmpeg / software engine.")
                        : driver is not null ? NvencCapability.Unavailable(name, driver) : ProbeAdapter(adapter, name);
                // One shared capability per monitor: two monitors on one GPU give two references
                // to the same record.
                for (int m = 0; m < monitors; m++)
                    result.Add(capability);
            }
            return result;
        }
        finally
        {
            // Adapters are kept open until probing finishes and released even when probing throws.
            foreach (var (_, _, _, adapter) in adapters) adapter.Dispose();
        }
    }

    /// <summary>
    /// Why the NVIDIA graphics driver can't serve NVENC at all, or null when
    /// it can.
    /// </summary>
    private static string? CheckDriver() => LibNvEnc.TryInitialize(out string status) switch
    {
        LibNcEncInitializeStatus.Success => null,
        LibNcEncInitializeStatus.NotInstalled =>
            "The NVIDIA graphics driver isn't installed (its NVENC library, nvEncodeAPI64.dll, is missing). Install the driver, or use the ffmpeg / software engine.",
        LibNcEncInitializeStatus.DriverTooOld =>
            "The NVIDIA graphics driver is too old for this app's NVENC encoder (it needs NVENC API 12.2). Update the driver, or use the ffmpeg / software engine.",
        _ => "NVENC couldn't be loaded: " + status,
    };

    /// <summary>
    /// Creates a device on the adapter and opens an NVENC encode session on it
    /// to find out which codecs it supports.
    /// </summary>
    private static NvencCapability ProbeAdapter(IDXGIAdapter1 adapter, string name)
    {
        ID3D11Device? device = null;
        try
        {
            // DriverType.Unknown is required when an explicit adapter is passed; an empty
            // feature-level list lets Direct3D use its defaults.
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, Array.Empty<FeatureLevel>(), out device).CheckError();
            var encoder = LibNvEnc.OpenEncoderForDirectX(device!.NativePointer);
            try
            {
                var codecs = encoder.GetEncodeGuids();
                bool h264 = codecs.Contains(NvEncCodecGuids.H264);
                bool h265 = codecs.Contains(NvEncCodecGuids.Hevc);
                bool tenBitHevc = false;
                // 10-bit is only queried for HEVC, so Hdr10Bit is false whenever H.265 is.
                if (h265)
                {
                    var parameters = new NvEncCapsParam
                    {
                        Version = LibNvEnc.NV_ENC_CAPS_PARAM_VER,
                        CapsToQuery = NvEncCaps.Support10bitEncode,
                    };
                    int capability = 0;
                    encoder.GetEncodeCaps(NvEncCodecGuids.Hevc, ref parameters, ref capability);
                    // The encoder must report 10-bit support and the device must also take P010
                    // textures as input.
                    tenBitHevc = capability != 0 && device.CheckFormatSupport(Format.P010).HasFlag(FormatSupport.Texture2D);
                }
                return h264 || h265
                    ? new NvencCapability(name, h264, h265, tenBitHevc, null)
                    : NvencCapability.Unavailable(name, $"{name} has no NVENC encoder that this app can use.");
            }
            finally
            {
                // The session is destroyed even when a query throws, so a probe leaves no encoder
                // open.
                encoder.DestroyEncoder();
            }
        }
        catch (Exception ex)
        {
            // Any failure reports this GPU as unavailable instead of failing the whole probe.
            return NvencCapability.Unavailable(name, $"NVENC on {name} couldn't be opened: {ex.Message}");
        }
        finally
        {
            device?.Dispose();
        }
    }
}
