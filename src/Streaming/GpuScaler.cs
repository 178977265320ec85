using System.Drawing;
using System.Globalization;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace HubDesktop.Streaming;

// Resizes one GPU texture into another inside the graphics processor, and nothing else.
//
// A pixel shader draws one full-screen triangle into a BGRA texture and averages the source over
// the area each output pixel covers.
public sealed class GpuScaler : IDisposable
{
    public ID3D11Texture2D Output { get; }
    public int Width { get; }
    public int Height { get; }

    public GpuScaler(ID3D11Device device, int sourceWidth, int sourceHeight, int width, int height,
        Rectangle? crop = null, Rectangle? dest = null)
    {
        Width = width;
        Height = height;
        _context = device.ImmediateContext;

        // PS is appended after the shared code because it calls Area, which must be declared above
        // it.
        string hlsl = AreaHlsl(sourceWidth, sourceHeight, width, height, crop, dest) + @"
float4 PS(float4 pos : SV_Position) : SV_Target
{
    return float4(Area(floor(pos.xy)).rgb, 1);
}";
        _vs = device.CreateVertexShader(Compiler.Compile(hlsl, "VS", "scale", "vs_5_0").Span);
        _ps = device.CreatePixelShader(Compiler.Compile(hlsl, "PS", "scale", "ps_5_0").Span);
        // Clamp keeps taps at the crop edge from reading wrapped pixels on the far side.
        _sampler = device.CreateSamplerState(SamplerDescription.LinearClamp);

        Output = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            // Encoders bind it as a source; the shader renders into it.
            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
        });
        _target = device.CreateRenderTargetView(Output);
    }

    public void Scale(ID3D11Texture2D source)
    {
        // A view is rebuilt only when a different texture arrives; reusing the same capture
        // texture costs nothing per frame.
        if (source != _sourceViewTexture)
        {
            _sourceView?.Dispose();
            _sourceView = _context.Device.CreateShaderResourceView(source);
            _sourceViewTexture = source;
        }

        // No vertex or index buffer is bound: the vertex shader builds its triangle from
        // SV_VertexID.
        _context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        _context.VSSetShader(_vs);
        _context.PSSetShader(_ps);
        _context.PSSetShaderResource(0, _sourceView);
        _context.PSSetSampler(0, _sampler);
        _context.OMSetRenderTargets(_target);
        _context.RSSetViewport(new Vortice.Mathematics.Viewport(0, 0, Width, Height));
        _context.Draw(3, 0);

        // Unbinding afterwards frees Output to be read and the source to be written by the next
        // user of the context.
        _context.OMSetRenderTargets(default(ID3D11RenderTargetView)!);
        _context.PSSetShaderResource(0, null!);
    }

    // The footprint is the crop in source pixels per output pixel; the taps per axis are
    // ceil(footprint), kept between 1 and 8, and the area is their average.
    // HdrToP010Converter uses the same area reduction, so the SDR and HDR paths scale alike.
    public static string AreaHlsl(int sourceWidth, int sourceHeight, int width, int height,
        Rectangle? crop = null, Rectangle? dest = null)
    {
        var source = crop ?? new Rectangle(0, 0, sourceWidth, sourceHeight);
        var letterboxed = dest ?? new Rectangle(0, 0, width, height);
        // When the picture is the crop's own size, rounded down to even, it's copied 1:1;
        // otherwise the footprints are the crop's ratio to the picture.
        bool letterboxing = letterboxed.X > 0 || letterboxed.Y > 0 || letterboxed.Width < width || letterboxed.Height < height;
        // For example a 1921x1081 crop in a 1920x1080 picture counts as integral, giving footprint
        // 1 and one tap rather than a 1.0005 stretch.
        bool integral = letterboxed.Width == (source.Width & ~1) && letterboxed.Height == (source.Height & ~1);
        double fx = integral ? 1 : (double)source.Width / letterboxed.Width;
        double fy = integral ? 1 : (double)source.Height / letterboxed.Height;
        // The small epsilon keeps a ratio like 2.0000001 from rounding up to 3 taps; a 4K-to-720p
        // ratio of 3 gives 3x3 taps, and ratios above 8 still use only 8 taps and skip pixels.
        int tapsX = Math.Clamp((int)Math.Ceiling(fx - 1e-6), 1, 8);
        int tapsY = Math.Clamp((int)Math.Ceiling(fy - 1e-6), 1, 8);
        // Outside a letterboxed picture the output is black.
        string inside = letterboxing
            ? $"\n    p -= float2({letterboxed.X}, {letterboxed.Y});\n    if (p.x < 0 || p.y < 0 || p.x >= {letterboxed.Width} || p.y >= {letterboxed.Height}) return float4(0, 0, 0, 1);"
            : "";

        // The numbers go into the shader as constants, so there's no constant buffer to keep.
        static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        // Doubled braces are literal HLSL braces in the interpolated string.
        return $@"
Texture2D<float4> src : register(t0);
SamplerState linearClamp : register(s0);

static const float2 SrcSize = float2({sourceWidth}, {sourceHeight});
static const float2 CropOrigin = float2({source.X}, {source.Y});
static const float2 Footprint = float2({F(fx)}, {F(fy)});
static const int TapsX = {tapsX};
static const int TapsY = {tapsY};

float4 VS(uint id : SV_VertexID) : SV_Position
{{
    float2 uv = float2((id << 1) & 2, id & 2);
    return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1);
}}

float4 Area(float2 p)
{{{inside}
    float2 origin = CropOrigin + p * Footprint;
    float2 step = Footprint / float2(TapsX, TapsY);
    float4 sum = 0;
    [unroll] for (int y = 0; y < TapsY; y++)
        [unroll] for (int x = 0; x < TapsX; x++)
            sum += src.SampleLevel(linearClamp, (origin + (float2(x, y) + 0.5) * step) / SrcSize, 0);
    return sum / (TapsX * TapsY);
}}
";
    }

    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11VertexShader _vs;
    private readonly ID3D11PixelShader _ps;
    private readonly ID3D11SamplerState _sampler;
    private readonly ID3D11RenderTargetView _target;
    private ID3D11ShaderResourceView? _sourceView;
    private ID3D11Texture2D? _sourceViewTexture;

    public void Dispose()
    {
        _sourceView?.Dispose();
        _target.Dispose();
        Output.Dispose();
        _sampler.Dispose();
        _ps.Dispose();
        _vs.Dispose();
        _context.Dispose();
    }
}
