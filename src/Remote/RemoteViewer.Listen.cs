using System.Net.WebSockets;
using System.Text.Json;

namespace HubDesktop.Remote;

/// <summary>The listening half: one viewer connection to the Hub per other PC. While it is open the Hub counts
/// this app as watching that PC, and passes on the files that PC sends out.</summary>
internal sealed partial class RemoteViewer
{
    /// <summary>Holds a viewer connection to the Hub for <paramref name="hostId"/> until <paramref name="ct"/>
    /// is cancelled; files that PC sends arrive through it. A dropped line is opened again after a pause.</summary>
    private async Task ListenAsync(string hostId, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var server = _app.Settings.ServerUri;
                using var socket = new ClientWebSocket();
                // The same signed-in session as the host's own line (RemoteHostAgent.SessionAsync).
                socket.Options.SetRequestHeader("Cookie", (await _app.Main.GetServerCookiesAsync()).GetCookieHeader(server));
                var uri = new UriBuilder(new Uri(server, "/ws/remote/viewer?host=" + Uri.EscapeDataString(hostId)))
                    { Scheme = server.Scheme == "https" ? "wss" : "ws" }.Uri;
                await socket.ConnectAsync(uri, ct);
                while (await RemoteHostAgent.ReadAsync(socket, ct) is { } text)
                {
                    using var doc = JsonDocument.Parse(text);
                    var msg = doc.RootElement;
                    string? Str(string name) =>
                        msg.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                    if (Str("type") == "file" && Str("url") is { } url)
                        _app.RemoteTransfers.Receive(url, Str("name") ?? "", msg.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number && size.TryGetInt64(out var n) ? n : 0,
                            Str("from") ?? "the other PC", Str("sha256"));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is WebSocketException or IOException or JsonException or TimeoutException or OperationCanceledException)
            {
                Log.Info($"remote: listening to {hostId}: {ex.Message}");
            }
            try { await Task.Delay(TimeSpan.FromSeconds(10), ct); }
            catch (OperationCanceledException) { break; }
        }
    }
}
