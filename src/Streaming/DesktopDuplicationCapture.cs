using Vortice.Direct3D;
using Vortice.DXGI;
using Vortice.Direct3D11;

namespace HubDesktop.Streaming;

/// <summary>
/// Owns the adapter, device, duplication and hold texture it creates; the caller copies from
/// HoldTexture after each successful AcquireFrame.
/// </summary>
public sealed class DesktopDuplicationCapture : IFrameSource, IDisposable
{
    /// <summary>
    /// Per-monitor-aware V2 pseudo-handle; passing it makes the thread per-monitor DPI aware until
    /// the previous context is restored.
    /// </summary>
    const nint DpiAwarenessContextPerMonitorAwareV2 = -4;
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern nint SetThreadDpiAwarenessContext(nint dpiContext);

    readonly IDXGIAdapter1 _adapter;
    readonly IDXGIOutputDuplication _duplication;
    readonly ID3D11DeviceContext _context;
    bool _formatVerified;
    bool _disposed;

    public ID3D11Device Device { get; }
    public int Width { get; }
    public int Height { get; }

    /// <summary>Set when Windows delivered a real R16G16B16A16_Float desktop: the chromaticity and light
    /// levels of the display, for the stream's HDR metadata.</summary>
    public HdrDisplayInfo? Hdr { get; }
    /// <summary>Why an HDR stream wasn't possible (falls back to SDR when it can't be made good).</summary>
    public string? HdrUnavailableReason { get; }

    public ID3D11Texture2D HoldTexture { get; }

    /// <summary>A monitor's duplication keeps one texture for its whole life.</summary>
    public int SizeGeneration => 0;

    /// <summary>
    /// monitorIndex counts outputs across all adapters in enumeration order, so index 2 may be the
    /// first output of the second adapter.
    /// </summary>
    public DesktopDuplicationCapture(int monitorIndex, bool preferHdr)
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        IDXGIAdapter1? chosenAdapter = null;
        IDXGIOutput? output = null;
        var index = 0;
        for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++)
        {
            for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var candidate).Success; outputIndex++)
            {
                // The matching adapter and output are kept alive here; every skipped output and
                // adapter is disposed as the loop moves on.
                if (index == monitorIndex)
                {
                    chosenAdapter = adapter;
                    output = candidate;
                    break;
                }
                index++;
                candidate.Dispose();
            }
            if (chosenAdapter != null) break;
            adapter.Dispose();
        }
        if (chosenAdapter == null || output == null)
            throw new InvalidOperationException($"No display output found at monitor index {monitorIndex}.");

        _adapter = chosenAdapter;
        // The device must sit on the adapter that owns the output, hence DriverType.Unknown with
        // an explicit adapter; an empty feature-level array takes the runtime's defaults.
        D3D11.D3D11CreateDevice(_adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, Array.Empty<FeatureLevel>(), out ID3D11Device device, out FeatureLevel _);
        Device = device;
        _context = Device.ImmediateContext;

        Format formatCode;
        // The monitor's current state; null if this adapter doesn't even expose DXGI 1.6
        var output6 = output.QueryInterfaceOrNull<IDXGIOutput6>();
        try
        {
        var desc1 = output6?.Description1;
        // HDR counts as on only when the output reports the ST 2084 / BT.2020 colour space; a null
        // Description1 leaves it off.
        var hdrOn = desc1 is { ColorSpace: ColorSpaceType.RgbFullG2084NoneP2020 };
        if (preferHdr && !hdrOn) HdrUnavailableReason = "monitor isn't in Windows HDR mode";

        if (preferHdr && hdrOn)
        {
            // The OS duplication path can return a float HDR surface; put the thread in per-monitor-aware V2
            // for this call so a scaled display doesn't come back as GDI-virtualized 8-bit.
            _duplication = DuplicateOutput1PerMonitorAware(output6!, Device, Format.R16G16B16A16_Float);
            // The requested format is only a preference, so the delivered one is read back before
            // deciding on HDR.
            formatCode = _duplication.Description.ModeDescription.Format;
            if (formatCode == Format.R16G16B16A16_Float)
            {
                Hdr = SanitizeHdrInfo(desc1!.Value);
            }
            else
            {
                HdrUnavailableReason = $"Windows returned an 8-bit desktop ({formatCode}) instead of HDR";
            }
        }
        else
        {
            using var output1 = output.QueryInterface<IDXGIOutput1>();
            _duplication = output1.DuplicateOutput(Device);
            // The plain duplication path always yields 8-bit BGRA, which the hold texture must
            // match.
            formatCode = Format.B8G8R8A8_UNorm;
        }
        }
        finally { output6?.Dispose(); }
        // The output is needed only to create the duplication; the duplication keeps what it
        // needs.
        output.Dispose();

        var desc = _duplication.Description;
        // Size comes from the duplication mode rather than the output's desktop rectangle.
        Width = (int)desc.ModeDescription.Width;
        Height = (int)desc.ModeDescription.Height;

        // The "hold" texture. GPU-only, format matched to what the duplication delivers
        HoldTexture = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)Width,
            Height = (uint)Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = formatCode,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None,
        });
    }

    public bool AcquireFrame(int timeoutMs)
    {
        var r = _duplication.AcquireNextFrame((uint)timeoutMs, out var frameInfo, out var resource);
        if (r.Failure)
        {
            // A timeout is the only failure reported as "no frame"; every other failure throws.
            if (r.Code == Vortice.DXGI.ResultCode.WaitTimeout.Code) return false;   // DXGI_ERROR_WAIT_TIMEOUT - normal, no new frame since last Release
            r.CheckError();  // DXGI_ERROR_ACCESS_LOST etc. - surface the exception so the caller can rebuild the capture
            // Not reached after CheckError on a failure code, but keeps the compiler satisfied.
            return false;
        }
        try
        {
            // LastPresentTime == 0L means only the pointer or metadata changed - no new desktop image.
            // The hold texture stays as-is.
            if (frameInfo.LastPresentTime == 0L) return false;

            using var desktopTexture = resource!.QueryInterface<ID3D11Texture2D>();
            // Checked once, on the first real image, since the format is fixed for the lifetime of
            // a duplication.
            if (!_formatVerified)
            {
                // The desktop surface must match the hold texture's format, or the copy below can't work.
                var actual = desktopTexture.Description.Format;
                if (actual != HoldTexture.Description.Format)
                    throw new InvalidOperationException($"Desktop Duplication delivered {actual} frames, expected {HoldTexture.Description.Format}.");
                _formatVerified = true;
            }
            _context.CopyResource(HoldTexture, desktopTexture);
            return true;
        }
        finally
        {
            resource?.Dispose();
            _duplication.ReleaseFrame();
        }
    }

    /// <summary>IDXGIOutput5.DuplicateOutput1 requires a per-monitor-DPI-aware calling thread. Keep this mode
    /// switch local to the call, then restore the previous context so the rest of the app sees its original
    /// DPI virtualization state.</summary>
    static IDXGIOutputDuplication DuplicateOutput1PerMonitorAware(IDXGIOutput6 output, ID3D11Device device, Format format)
    {
        var previous = SetThreadDpiAwarenessContext(DpiAwarenessContextPerMonitorAwareV2);
        try { return output.DuplicateOutput1(device, new[] { format }); }
        finally { if (previous != 0) SetThreadDpiAwarenessContext(previous); }
    }

    /// <summary>Windows can expose the HDR ColorSpace enum before the primaries/luminance are known, and
    /// drivers occasionally report zero or out-of-range values. Fall back to Display P3 primaries with a D65
    /// white point and conservative luminance values instead of passing on invalid metadata.</summary>
    internal static HdrDisplayInfo SanitizeHdrInfo(OutputDescription1 d)
    {
        static bool Valid(System.Numerics.Vector2 v) =>
            v.X is > 0f and < 1f && v.Y is > 0f and < 1f;

        var red = new System.Numerics.Vector2(d.RedPrimary[0], d.RedPrimary[1]);
        var green = new System.Numerics.Vector2(d.GreenPrimary[0], d.GreenPrimary[1]);
        var blue = new System.Numerics.Vector2(d.BluePrimary[0], d.BluePrimary[1]);
        var white = new System.Numerics.Vector2(d.WhitePoint[0], d.WhitePoint[1]);
        if (!Valid(red) || !Valid(green) || !Valid(blue) || !Valid(white))
        {
            red = new System.Numerics.Vector2(0.68f, 0.32f);
            green = new System.Numerics.Vector2(0.265f, 0.69f);
            blue = new System.Numerics.Vector2(0.15f, 0.06f);
            white = new System.Numerics.Vector2(0.3127f, 0.329f);
        }

        // Luminance is in nits: max above 10000 or at most 0 becomes 1000, min outside [0, 5)
        // becomes 0.005.
        var maxCll = d.MaxLuminance > 0 && d.MaxLuminance <= 10000 ? d.MaxLuminance : 1000f;
        var minLum = d.MinLuminance is >= 0 and < 5 ? d.MinLuminance : 0.005f;
        // MaxFALL is never allowed above MaxCLL; for example, 1200 full-frame with a 1000 peak
        // gives 1000.
        var maxFall = d.MaxFullFrameLuminance > 0 ? Math.Min(d.MaxFullFrameLuminance, maxCll) : maxCll;
        return new HdrDisplayInfo(red, green, blue, white, minLum, maxCll, maxFall);
    }

    public void Dispose()
    {
        // Repeated Dispose calls do nothing; each release is isolated so one failure doesn't leak
        // the rest.
        if (_disposed) return;
        _disposed = true;
        try { HoldTexture.Dispose(); }
        catch { }
        try { _duplication.Dispose(); }
        catch { }
        try { _context.Dispose(); }
        catch { }
        try { Device.Dispose(); }
        catch { }
        try { _adapter.Dispose(); }
        catch { }
    }
}
