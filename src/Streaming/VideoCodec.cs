namespace HubDesktop.Streaming;

/// <summary>The codecs NVENC is asked for; HDR needs H265 (HEVC Main10).</summary>
public enum VideoCodec
{
    H264,
    H265,
}
