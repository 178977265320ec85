// Stand-in for the Direct engine's WebRTC (WHIP) publisher. No served package does WebRTC on net48, so
// this replaces the real sender (WHIP offer/answer, ICE, DTLS-SRTP, RTP packetising of H.264/H.265 video
// and Opus audio) with what the hub server stand-in's ingest takes: one HTTP POST to the WHIP address
// with the token as its Bearer, whose body is the encoded frames as they come - the form the ffmpeg
// stand-in sends too. The server names the session by the token, as it does a real one.
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace HubDesktop.Streaming;

/// <summary>Sends the Direct engine's encoded media to the hub server over WebRTC (WHIP).</summary>
public sealed class WebRtcPublisher : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly Stream _stream;
    private readonly object _lock = new();

    /// <summary>Why the connection is gone; null while it carries the stream.</summary>
    public string? Failure { get; private set; }

    private WebRtcPublisher(TcpClient tcp, Stream stream, Task<int> answer)
    {
        _tcp = tcp;
        _stream = stream;
        // The server answers an accepted stream only when it ends it.
        answer.ContinueWith(_ => Failure ??= "The server ended the stream.", TaskScheduler.Default);
    }

    /// <summary>Opens the session with the token; throws when the server refuses it.</summary>
    public static async Task<WebRtcPublisher> ConnectAsync(Uri whipUri, string token, CancellationToken ct)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(whipUri.Host, whipUri.Port);
            Stream stream = tcp.GetStream();
            if (whipUri.Scheme == Uri.UriSchemeHttps)
            {
                var ssl = new SslStream(stream);
                await ssl.AuthenticateAsClientAsync(whipUri.Host);
                stream = ssl;
            }
            // The stream's length isn't known: a body longer than any stream, cut short by closing.
            var head = Encoding.ASCII.GetBytes($"POST {whipUri.PathAndQuery} HTTP/1.1\r\nHost: {whipUri.Authority}\r\n"
                + $"Authorization: Bearer {token}\r\nContent-Type: application/octet-stream\r\nContent-Length: 1000000000000\r\n\r\n");
            await stream.WriteAsync(head, 0, head.Length, ct);
            // A refused token is answered at once.
            var answer = new byte[256];
            var read = stream.ReadAsync(answer, 0, answer.Length, ct);
            if (await Task.WhenAny(read, Task.Delay(1000, ct)) == read)
                throw new InvalidOperationException("The server refused the stream: " + Encoding.ASCII.GetString(answer, 0, read.Result).Split('\r')[0]);
            return new WebRtcPublisher(tcp, stream, read);
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>One encoded picture (Annex-B); rtpDuration is in 90 kHz ticks.</summary>
    public void SendVideoFrame(byte[] accessUnit, uint rtpDuration) => Send(accessUnit);

    /// <summary>One Opus packet; rtpDuration is in 48 kHz ticks (960 for 20 ms).</summary>
    public void SendAudioFrame(byte[] opusPacket, uint rtpDuration) => Send(opusPacket);

    private void Send(byte[] data)
    {
        lock (_lock)
        {
            if (Failure != null) return;
            try { _stream.Write(data, 0, data.Length); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { Failure = "The connection to the server broke: " + ex.Message; }
        }
    }

    public void Dispose()
    {
        lock (_lock) Failure ??= "Closed.";
        _tcp.Dispose();
    }
}
