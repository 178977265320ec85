// Stand-in for Vortice.Direct3D11 (Vortice.Windows 3.8.3), here because 3.8.3 targets net8+ only and isn't
// served for net48. It is a PC without a graphics card: D3D11CreateDevice fails with DXGI_ERROR_UNSUPPORTED and
// gives no device, so every interface below is only declared (abstract) with the members src/ calls.
using System;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace Vortice.Direct3D11;

public static class D3D11
{
    /// <summary>No device can be made here: the result is DXGI_ERROR_UNSUPPORTED and device is null.</summary>
    public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
        FeatureLevel[] featureLevels, out ID3D11Device? device, out FeatureLevel featureLevel)
    {
        device = null;
        featureLevel = default;
        return ResultCode.Unsupported;
    }

    public static Result D3D11CreateDevice(IDXGIAdapter? adapter, DriverType driverType, DeviceCreationFlags flags,
        FeatureLevel[] featureLevels, out ID3D11Device? device) =>
        D3D11CreateDevice(adapter, driverType, flags, featureLevels, out device, out _);
}

public abstract class ID3D11Device : ComObject
{
    public abstract ID3D11DeviceContext ImmediateContext { get; }
    public abstract ID3D11Texture2D CreateTexture2D(Texture2DDescription description);
    public abstract ID3D11VertexShader CreateVertexShader(ReadOnlySpan<byte> shaderBytecode);
    public abstract ID3D11PixelShader CreatePixelShader(ReadOnlySpan<byte> shaderBytecode);
    public abstract ID3D11SamplerState CreateSamplerState(SamplerDescription description);
    public abstract ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource);
    public abstract ID3D11RenderTargetView CreateRenderTargetView(ID3D11Resource resource, RenderTargetViewDescription description);
    public abstract ID3D11ShaderResourceView CreateShaderResourceView(ID3D11Resource resource);
    public abstract FormatSupport CheckFormatSupport(Format format);
}

public abstract class ID3D11DeviceContext : ComObject
{
    public abstract ID3D11Device Device { get; }
    public abstract void IASetPrimitiveTopology(PrimitiveTopology topology);
    public abstract void VSSetShader(ID3D11VertexShader? vertexShader);
    public abstract void PSSetShader(ID3D11PixelShader? pixelShader);
    public abstract void PSSetShaderResource(uint slot, ID3D11ShaderResourceView? shaderResourceView);
    public abstract void PSSetSampler(uint slot, ID3D11SamplerState? sampler);
    /// <summary>Null unbinds.</summary>
    public abstract void OMSetRenderTargets(ID3D11RenderTargetView? renderTargetView);
    public abstract void RSSetViewport(Vortice.Mathematics.Viewport viewport);
    public abstract void Draw(uint vertexCount, uint startVertexLocation);
    public abstract void CopyResource(ID3D11Resource destination, ID3D11Resource source);
    public abstract MappedSubresource Map(ID3D11Resource resource, uint subresource, MapMode mode, MapFlags flags);
    public abstract void Unmap(ID3D11Resource resource, uint subresource);
}

public abstract class ID3D11Resource : ComObject { }

public abstract class ID3D11Texture2D : ID3D11Resource
{
    public abstract Texture2DDescription Description { get; }
}

public abstract class ID3D11VertexShader : ComObject { }

public abstract class ID3D11PixelShader : ComObject { }

public abstract class ID3D11SamplerState : ComObject { }

public abstract class ID3D11RenderTargetView : ComObject { }

public abstract class ID3D11ShaderResourceView : ComObject { }

public abstract class ID3D11VideoDevice : ComObject
{
    public abstract uint VideoDecoderProfileCount { get; }
    public abstract Result GetVideoDecoderProfile(uint index, out Guid decoderProfile);
    public abstract bool CheckVideoDecoderFormat(Guid decoderProfile, Format format);
}

public struct Texture2DDescription
{
    public uint Width;
    public uint Height;
    public uint MipLevels;
    public uint ArraySize;
    public Format Format;
    public SampleDescription SampleDescription;
    public ResourceUsage Usage;
    public BindFlags BindFlags;
    public CpuAccessFlags CPUAccessFlags;
    public ResourceOptionFlags MiscFlags;
}

/// <summary>A resource's memory while it is mapped; rows are RowPitch bytes apart.</summary>
public struct MappedSubresource
{
    public IntPtr DataPointer;
    public uint RowPitch;
    public uint DepthPitch;
}

/// <summary>D3D11_MAP values.</summary>
public enum MapMode
{
    Read = 1,
}

/// <summary>D3D11_MAP_FLAG bits.</summary>
[Flags]
public enum MapFlags
{
    None = 0,
}

/// <summary>The callers only pass the preset <see cref="LinearClamp"/> and read no field, and no device here
/// takes it, so the fields are left out.</summary>
public struct SamplerDescription
{
    /// <summary>Bilinear, clamped at the edges.</summary>
    public static SamplerDescription LinearClamp => new();
}

public struct RenderTargetViewDescription
{
    /// <summary>A view of <paramref name="texture"/>; an arraySize of uint.MaxValue means every slice.</summary>
    public RenderTargetViewDescription(ID3D11Texture2D texture, RenderTargetViewDimension viewDimension, Format format,
        uint mipSlice, uint firstArraySlice, uint arraySize)
    {
        ViewDimension = viewDimension;
        Format = format;
        MipSlice = mipSlice;
        FirstArraySlice = firstArraySlice;
        ArraySize = arraySize;
    }

    public RenderTargetViewDimension ViewDimension;
    public Format Format;
    public uint MipSlice;
    public uint FirstArraySlice;
    public uint ArraySize;
}

/// <summary>D3D11_RTV_DIMENSION values.</summary>
public enum RenderTargetViewDimension
{
    Texture2D = 4,
}

/// <summary>D3D11_CREATE_DEVICE_FLAG bits.</summary>
[Flags]
public enum DeviceCreationFlags
{
    BgraSupport = 0x20,
    VideoSupport = 0x800,
}

/// <summary>D3D11_FORMAT_SUPPORT bits.</summary>
[Flags]
public enum FormatSupport
{
    Texture2D = 0x20,
    RenderTarget = 0x4000,
}

/// <summary>D3D11_BIND_FLAG bits.</summary>
[Flags]
public enum BindFlags
{
    None = 0,
    ShaderResource = 0x8,
    RenderTarget = 0x20,
}

/// <summary>D3D11_USAGE values.</summary>
public enum ResourceUsage
{
    Default = 0,
    Staging = 3,
}

/// <summary>D3D11_CPU_ACCESS_FLAG bits.</summary>
[Flags]
public enum CpuAccessFlags
{
    None = 0,
    Read = 0x20000,
}

/// <summary>D3D11_RESOURCE_MISC_FLAG bits.</summary>
[Flags]
public enum ResourceOptionFlags
{
    None = 0,
}
