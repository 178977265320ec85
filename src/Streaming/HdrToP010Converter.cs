using System.Drawing;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace HubDesktop.Streaming;

// Turns scRGB - 1.0 is 80 nits - into Rec.2020 PQ P010.
//
// Rec.709 primaries go through the BT.2087 matrix into Rec.2020, negative values clip to zero, and
// everything above 10,000 nits clips at PQ's ceiling.
public sealed class HdrToP010Converter : IDisposable
{
    public ID3D11Texture2D Output { get; }

    public int Width { get; }
    public int Height { get; }

    // The crop and destination rectangles do the scaling in the same pass, as GpuScaler's do.
    public HdrToP010Converter(
        ID3D11Device device,
        int sourceWidth,
        int sourceHeight,
        int width,
        int height,
        Rectangle? crop = null,
        Rectangle? dest = null)
    {
        // P010 is 4:2:0, so an odd width or height has no place for its last row of chroma.
        Width = width & ~1;
        // For example 1281x721 becomes 1280x720, and the area reduction is built for that even
        // size.
        Height = height & ~1;
        _context = device.ImmediateContext;

        // Not every GPU can render into P010; without that there's no HDR stream.
        FormatSupport support = device.CheckFormatSupport(Format.P010);
        if ((support & FormatSupport.RenderTarget) == 0)
            throw new NotSupportedException(
                $"This GPU can't render into P010 (10-bit YUV) textures, which HDR encoding needs.");

        // The size passed here is the even one, so the footprints match the texture actually
        // written.
        string hlsl = GpuScaler.AreaHlsl(sourceWidth, sourceHeight, Width, Height, crop, dest) + ShaderSource;

        _vs = device.CreateVertexShader(Compiler.Compile(hlsl, "VS", "hdr", "vs_5_0").Span);
        _psLuma = device.CreatePixelShader(Compiler.Compile(hlsl, "PS_Luma", "hdr", "ps_5_0").Span);
        _psChroma = device.CreatePixelShader(Compiler.Compile(hlsl, "PS_Chroma", "hdr", "ps_5_0").Span);

        // Bilinear, as the scaler's is.
        _sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);

        Output = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)Width,
            Height = (uint)Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.P010,
            SampleDescription = new SampleDescription(1, 0),
            // Encoders bind this as the input texture; a render target is what writes it.
            BindFlags = BindFlags.RenderTarget,
        });

        // The R16 view of a P010 texture exposes its luma plane, the R16G16 view the interleaved
        // chroma plane at half size.
        _lumaView = device.CreateRenderTargetView(Output, new RenderTargetViewDescription(
            Output, RenderTargetViewDimension.Texture2D, Format.R16_UNorm, 0, 0, uint.MaxValue));
        _chromaView = device.CreateRenderTargetView(Output, new RenderTargetViewDescription(
            Output, RenderTargetViewDimension.Texture2D, Format.R16G16_UNorm, 0, 0, uint.MaxValue));
    }

    // The scRGB source is sampled through a view made once per texture, as GpuScaler does.
    public void Convert(ID3D11Texture2D scRgbSource)
    {
        if (scRgbSource != _sourceViewTexture)
        {
            _sourceView?.Dispose();
            _sourceView = _context.Device.CreateShaderResourceView(scRgbSource);
            _sourceViewTexture = scRgbSource;
        }

        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vs);
        _context.PSSetShaderResource(0, _sourceView);
        _context.PSSetSampler(0, _sampler);

        // Luma at full size, chroma at half - the plane dimensions what each resource view exposes.
        _context.OMSetRenderTargets(_lumaView);
        _context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, Width, Height));
        // Luma runs first over every output pixel; the chroma pass below uses its own viewport.
        _context.PSSetShader(_psLuma);
        _context.Draw(3, 0);

        _context.OMSetRenderTargets(_chromaView);
        // Half size matches what the chroma view exposes: 1280x720 gives 640x360.
        _context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, Width / 2, Height / 2));
        _context.PSSetShader(_psChroma);
        _context.Draw(3, 0);

        // Let go, so none of these views being bound is what's binding their textures next time.
        _context.OMSetRenderTargets(default(ID3D11RenderTargetView)!);
        _context.PSSetShaderResource(0, null!);
    }

    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11VertexShader _vs;
    private readonly ID3D11PixelShader _psLuma;
    private readonly ID3D11PixelShader _psChroma;
    private readonly ID3D11SamplerState _sampler;
    private readonly ID3D11RenderTargetView _lumaView;
    private readonly ID3D11RenderTargetView _chromaView;
    private ID3D11ShaderResourceView? _sourceView;
    private ID3D11Texture2D? _sourceViewTexture;

    public void Dispose()
    {
        _sourceView?.Dispose();
        _lumaView.Dispose();
        _chromaView.Dispose();
        Output.Dispose();
        _sampler.Dispose();
        _psChroma.Dispose();
        _psLuma.Dispose();
        _vs.Dispose();
        _context.Dispose();
    }

    // The conversion itself, appended below GpuScaler's area reduction.
    private const string ShaderSource = @"
static const float3x3 Bt709ToBt2020 =
{
    0.6274040, 0.3292820, 0.0433136,
    0.0690970, 0.9195400, 0.0113612,
    0.0163916, 0.0880132, 0.8955950
};

float3 PqEncode(float3 nits)
{
    const float m1 = 2610.0 / 16384.0;
    const float m2 = 2523.0 / 4096.0 * 128.0;
    const float c1 = 3424.0 / 4096.0;
    const float c2 = 2413.0 / 4096.0 * 32.0;
    const float c3 = 2392.0 / 4096.0 * 32.0;
    float3 y = pow(saturate(nits / 10000.0), m1);
    return pow((c1 + c2 * y) / (1.0 + c3 * y), m2);
}

float3 PqRgbAt(int2 p)
{
    float3 scRgb = Area(p).rgb;
    return PqEncode(max(mul(Bt709ToBt2020, scRgb), 0.0) * 80.0);
}

float Luma(float3 rgb) { return dot(rgb, float3(0.2627, 0.6780, 0.0593)); }

// P010 keeps the 10-bit code in the top 10 bits of each 16-bit sample.
float P010(float code, float lo, float hi) { return clamp(round(code), lo, hi) * 64.0 / 65535.0; }

float PS_Luma(float4 pos : SV_Position) : SV_Target
{
    return P010(64.0 + 876.0 * Luma(PqRgbAt(int2(pos.xy))), 64.0, 940.0);
}

float2 PS_Chroma(float4 pos : SV_Position) : SV_Target
{
    int2 p = int2(pos.xy) * 2;
    float3 rgb = (PqRgbAt(p) + PqRgbAt(p + int2(1, 0)) + PqRgbAt(p + int2(0, 1)) + PqRgbAt(p + int2(1, 1))) * 0.25;
    float y = Luma(rgb);
    return float2(P010(512.0 + 896.0 * (rgb.b - y) / 1.8814, 64.0, 960.0),
                  P010(512.0 + 896.0 * (rgb.r - y) / 1.4746, 64.0, 960.0));
}
";
}
