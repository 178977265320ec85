// Stand-in for the Direct engine's WebRTC (WHIP) publisher. No served package does WebRTC on
// net48, so this replaces the real sender (WHIP offer/answer, ICE, DTLS-SRTP, RTP packetising of
// H.264/H.265 video and Opus audio). It only declares what the callers use, and throws.
namespace HubDesktop.Streaming;

/// <summary>Sends the Direct engine's encoded media to the hub server over WebRTC (WHIP).</summary>
public sealed class WebRtcPublisher
{
    /// <summary>One Opus packet; rtpDuration is in 48 kHz ticks (960 for 20 ms).</summary>
    public void SendAudioFrame(byte[] opusPacket, uint rtpDuration) => throw new NotImplementedException("[stream]");
}
