using System;
using Vortice.Direct3D11;

namespace HubDesktop.Streaming;

/// <summary>
/// Source of D3D11 textures the H264 encoder reads each frame.
/// </summary>
public interface IFrameSource : IDisposable
{
    ID3D11Device Device { get; }
    int Width { get; }
    int Height { get; }
    /// <summary>
    /// Null when the display is not HDR or its metadata was unavailable.
    /// </summary>
    HdrDisplayInfo? Hdr { get; }
    /// <summary>
    /// Null when Hdr is also null; the text gives why HDR metadata could not be read.
    /// </summary>
    string? HdrUnavailableReason { get; }

    /// <summary>Default 0. Override on impls that may swap their backing
    /// texture mid-stream.</summary>
    int SizeGeneration { get; }

    /// <summary>The current texture held for encode read-back.</summary>
    ID3D11Texture2D? HoldTexture { get; }

    /// <summary>Update HoldTexture to the latest available frame. Returns
    /// false if no new frame was acquired.</summary>
    bool AcquireFrame(int timeoutMs);
}
