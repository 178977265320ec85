// Stand-in for Vortice.DXGI (Vortice.Windows 3.8.3), here because 3.8.3 targets net8+ only and isn't served for
// net48. It is a PC without a graphics card: the factory is made, but it enumerates no adapter, which the
// callers already treat as "nothing to capture / decode / encode on".
using System;
using SharpGen.Runtime;

namespace Vortice.DXGI;

public static class DXGI
{
    /// <summary>A factory whose adapter list is empty.</summary>
    public static T CreateDXGIFactory1<T>() where T : IDXGIFactory1 => new NoAdapterFactory().QueryInterface<T>();

    private sealed class NoAdapterFactory : IDXGIFactory1
    {
        public override IntPtr NativePointer => IntPtr.Zero;

        /// <summary>DXGI_ERROR_NOT_FOUND at every index: the end of an empty list.</summary>
        public override Result EnumAdapters1(uint adapter, out IDXGIAdapter1? adapterOut)
        {
            adapterOut = null;
            return ResultCode.NotFound;
        }

        public override void Dispose() { }
    }
}

/// <summary>The DXGI_ERROR codes the callers compare with, and those this stand-in returns.</summary>
public static class ResultCode
{
    public static readonly Result WaitTimeout = new(unchecked((int)0x887A0027));
    internal static readonly Result NotFound = new(unchecked((int)0x887A0002));
    internal static readonly Result Unsupported = new(unchecked((int)0x887A0004));
}

public abstract class IDXGIFactory1 : ComObject
{
    public abstract Result EnumAdapters1(uint adapter, out IDXGIAdapter1? adapterOut);
}

public abstract class IDXGIAdapter : ComObject
{
    public abstract Result EnumOutputs(uint output, out IDXGIOutput? outputOut);
}

public abstract class IDXGIAdapter1 : IDXGIAdapter
{
    public abstract AdapterDescription1 Description1 { get; }
}

public abstract class IDXGIDevice : ComObject
{
    public abstract Result SetGPUThreadPriority(int priority);
}

public abstract class IDXGIOutput : ComObject
{
    public abstract OutputDescription Description { get; }
}

public abstract class IDXGIOutput1 : IDXGIOutput
{
    /// <summary>The device is the Direct3D device that will read the frames.</summary>
    public abstract IDXGIOutputDuplication DuplicateOutput(ComObject device);
}

public abstract class IDXGIOutput6 : IDXGIOutput1
{
    public abstract OutputDescription1 Description1 { get; }
    public abstract IDXGIOutputDuplication DuplicateOutput1(ComObject device, Format[] supportedFormats);
}

public abstract class IDXGIOutputDuplication : ComObject
{
    public abstract OutduplDescription Description { get; }
    public abstract Result AcquireNextFrame(uint timeoutInMilliseconds, out OutduplFrameInfo frameInfo, out IDXGIResource? desktopResource);
    public abstract Result ReleaseFrame();
}

public abstract class IDXGIResource : ComObject { }

public struct AdapterDescription1
{
    public string Description;
    public uint VendorId;
}

public struct OutputDescription
{
    /// <summary>The GDI name of the monitor, as Screen.DeviceName gives it (\\.\DISPLAY1).</summary>
    public string DeviceName;
    public Vortice.RawRect DesktopCoordinates;
    /// <summary>The HMONITOR.</summary>
    public IntPtr Monitor;
}

public struct OutputDescription1
{
    public ColorSpaceType ColorSpace;
    /// <summary>x, y chromaticity.</summary>
    public float[] RedPrimary;
    public float[] GreenPrimary;
    public float[] BluePrimary;
    public float[] WhitePoint;
    /// <summary>Nits.</summary>
    public float MinLuminance;
    public float MaxLuminance;
    public float MaxFullFrameLuminance;
}

public struct OutduplDescription
{
    public ModeDescription ModeDescription;
}

public struct ModeDescription
{
    public uint Width;
    public uint Height;
    public Format Format;
}

public struct OutduplFrameInfo
{
    /// <summary>0 when only the pointer changed.</summary>
    public long LastPresentTime;
}

public struct SampleDescription
{
    public SampleDescription(uint count, uint quality)
    {
        Count = count;
        Quality = quality;
    }

    public uint Count;
    public uint Quality;
}

/// <summary>DXGI_FORMAT values.</summary>
public enum Format
{
    R16G16B16A16_Float = 10,
    R16G16_UNorm = 35,
    R16_UNorm = 56,
    B8G8R8A8_UNorm = 87,
    NV12 = 103,
    P010 = 104,
}

/// <summary>DXGI_COLOR_SPACE_TYPE values.</summary>
public enum ColorSpaceType
{
    /// <summary>HDR10: ST 2084 over BT.2020.</summary>
    RgbFullG2084NoneP2020 = 12,
}
