using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HubDesktop.Remote;

/// <summary>
/// The "be reachable" side: this PC keeps a socket open to the Hub so another member of the same group can wake
/// it and send it files. Outbound only - nothing here opens a listening port.
/// </summary>
internal sealed class RemoteHostAgent : IDisposable
{
    private readonly HubApp _app;
    private CancellationTokenSource? _stop;
    private ClientWebSocket? _socket;
    private int _viewers;
    private bool _viewersKnown;
    private bool _running;
    private readonly SemaphoreSlim _send = new(1, 1);

    /// <summary>What this PC is: "Off", "On", or what's in the way of being.</summary>
    public string Status { get; private set; } = "Off";

    /// <summary>True while the rendezvous socket is up.</summary>
    public bool Connected { get; private set; }
    public event Action? Changed;

    public RemoteHostAgent(HubApp app) => _app = app;

    private void Say(string status, bool connected = false)
    {
        // Unchanged states raise no event, so repeated failures with the same text don't make the
        // UI redraw.
        if (Status == status && Connected == connected) return;
        Status = status;
        Connected = connected;
        _app.RunOnUi(() => Changed?.Invoke());
    }

    /// <summary>Start or stop being reachable, to match the setting.</summary>
    public void Apply()
    {
        var want = _app.Settings.RemoteHost;
        // Apply is a no-op unless the setting differs from what is running, so calling it
        // repeatedly never starts a second loop.
        if (want == _running) return;
        _running = want;
        if (want)
        {
            // The first time this PC takes part, it gives itself a lasting id.
            if (string.IsNullOrEmpty(_app.Settings.RemoteHostId))
            {
                _app.Settings.RemoteHostId = Guid.NewGuid().ToString("N");
                _app.Settings.Save();
            }
            var stop = _stop = new CancellationTokenSource();
            _ = Task.Run(() => RunAsync(stop.Token));
        }
        else
        {
            _stop?.Cancel();
            _stop = null;
            // Aborting makes a pending receive fail at once, so the session ends without waiting
            // for the Hub.
            try { _socket?.Abort(); } catch { }
            Say("Off");
        }
    }

    /// <summary>Drop the line to the Hub and open it again.</summary>
    public void Reconnect()
    {
        // Turning the setting off and on again runs Apply twice: the first call cancels and aborts
        // the old session, the second starts a new loop with a new token. Nothing happens when
        // hosting is off.
        if (!_running || !_app.Settings.RemoteHost) return;
        _app.Settings.RemoteHost = false;
        Apply();
        _app.Settings.RemoteHost = true;
        Apply();
    }

    /// <summary>True while the Hub has been told someone is watching this PC (or no count has arrived yet - an old
    /// Hub that doesn't send counts must not look like "nobody listening").</summary>
    public bool SomeoneListening =>
        _socket is { State: WebSocketState.Open } && (!_viewersKnown || _viewers > 0);

    private async Task RunAsync(CancellationToken ct)
    {
        var wait = 5;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await SessionAsync(ct);
                wait = 5;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Say(ex switch
                {
                    NotAdminException => "Only Hub admins can do this - sign in as one.",
                    NotSignedInException => "Sign in to AC-Server Hub first.",
                    KeyRefusedException => "The Hub knows this PC by another key (it was set up before, or by another Windows account) - an admin has to forget it on the Hub first.",
                    _ => "Can't reach the Hub - trying again.",
                });
                // Refusals and network drops are expected while the Hub is away or the account is
                // wrong, so only other failures are logged as errors; each failure still sets a
                // status.
                if (ex is not (WebSocketException or HttpRequestException or NotAdminException or NotSignedInException or KeyRefusedException or IOException))
                    Log.Error("remote: this PC's line to the Hub", ex);
                // Retrying can do nothing for these until someone changes something on the Hub - keep the wait long.
                wait = ex is NotAdminException or KeyRefusedException ? 300 : Math.Min(60, wait * 2);
            }
            try { await Task.Delay(TimeSpan.FromSeconds(wait), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task SessionAsync(CancellationToken ct)
    {
        var server = _app.Settings.ServerUri;
        // The socket uses the same signed-in identity as the rest of the app: the Hub cookie, taken from the main window.
        var cookies = await _app.Main.GetServerCookiesAsync();
        var cookie = cookies.GetCookieHeader(server);
        if (string.IsNullOrEmpty(cookie)) throw new NotSignedInException();

        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Cookie", cookie);
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // Without it the refused upgrade's status isn't kept, and the refusals below read as network failures.
        socket.Options.CollectHttpResponseDetails = true;
        // The path is kept and only the scheme changes: https becomes wss, and anything else
        // becomes ws.
        var uri = new UriBuilder(new Uri(server, "/ws/remote/host"))
        { Scheme = server.Scheme == "https" ? "wss" : "ws" }.Uri;
        try { await socket.ConnectAsync(uri, ct); }
        catch (WebSocketException) when (socket.HttpStatusCode == HttpStatusCode.Forbidden)
        {
            throw new NotAdminException();
        }
        catch (WebSocketException) when (socket.HttpStatusCode is HttpStatusCode.Found or HttpStatusCode.Unauthorized)
        {
            throw new NotSignedInException();
        }
        // Set before the hello is sent, because SendAsync does nothing while _socket is null.
        _socket = socket;
        // Counts belong to one connection, so they are reset before the Hub can send a fresh one
        // for this socket.
        _viewers = 0;
        _viewersKnown = false;
        var (ip, mac) = Network(server);
        await SendAsync(new { type = "hello", id = _app.Settings.RemoteHostId, key = HostKey(), name = Environment.MachineName, ip, mac }, ct);
        Log.Info("remote: this PC is on the Hub's list (it can be woken and sent files)");
        Say("On - this PC can be woken and sent files through the Hub.", connected: true);

        // Keep the Hub's count of watchers fresh - admins and viewers come and go without this PC doing anything.
        using var tick = new System.Threading.Timer(_ => _ = Task.Run(async () =>
        {
            try { await SendAsync(new { type = "status" }, CancellationToken.None); } catch { }
        }), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var text = await ReadAsync(socket, ct);
                if (text == null) break;
                using var doc = JsonDocument.Parse(text);
                var msg = doc.RootElement;

                string? Str(string name) =>
                    msg.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

                switch (Str("type"))
                {
                    case "file":
                        // A file another member of this group sent through the Hub - take it where the user can get it.
                        var url = Str("url");
                        if (url == null) break;
                        // A missing or non-numeric size is passed as 0.
                        _app.RemoteTransfers.Receive(url, Str("name"),
                            msg.TryGetProperty("size", out var size) && size.ValueKind == JsonValueKind.Number && size.TryGetInt64(out var n) ? n : 0,
                            Str("from"), Str("sha256"));
                        break;
                    case "viewers":
                        _viewersKnown = true;
                        // A missing or non-integer count is read as 0, which makes
                        // SomeoneListening false.
                        _viewers = msg.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var count) ? count : 0;
                        break;
                }
            }

            // The Hub that refused this sign-in explains itself when it hangs up: surface that, instead of
            // reconnecting into a loop it has no reason to lift.
            var reason = socket.CloseStatusDescription;
            // The close text is matched by words, so "admins" is checked before "key"; any other
            // reason just reconnects with the usual backoff.
            if (reason is { Length: > 0 })
            {
                if (reason.Contains("admins", StringComparison.OrdinalIgnoreCase))
                    throw new NotAdminException();
                Log.Info($"remote: the Hub closed this PC's line: {reason}");
                if (reason.Contains("key", StringComparison.OrdinalIgnoreCase)) throw new KeyRefusedException();
            }
        }
        // After Reconnect a newer session may own _socket already: this one's end must not clear it (that
        // session's hello would be dropped) nor report it down.
        finally
        {
            if (_socket == socket || _socket == null)
            {
                _socket = null;
                // When hosting was switched off the loop is stopping, so "Off" is shown rather than a
                // retry message.
                if (_running) Say("Can't reach the Hub - trying again."); else Say("Off");
            }
        }
    }

    /// <summary>This PC's own random key - kept locked to this Windows account, and never shown. It's how the Hub
    /// recognises this machine, so it has to survive restarts.</summary>
    private string HostKey()
    {
        var s = _app.Settings;
        if (!string.IsNullOrEmpty(s.RemoteHostKey))
        {
            // The stored key only opens under the same Windows account; if it can't be read, a new
            // key replaces it and the Hub may then refuse this PC.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(s.RemoteHostKey), null, DataProtectionScope.CurrentUser)); }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                Log.Info("remote: this PC's key couldn't be read - a new one is made (the Hub may refuse it: forget this PC there)");
            }
        }
        // 32 random bytes become a 64-character hex string, which is what the Hub receives.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        s.RemoteHostKey = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
        s.Save();
        return key;
    }

    /// <summary>Where files sent to this PC through the Hub are kept: the custom data folder if there is one,
    /// otherwise the user's Downloads folder.</summary>
    public static string FilesFolder(HubApp app) => app.Options.IsCustomDataDir
        ? Path.Combine(app.Options.DataDir, "Hub Remote")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Hub Remote");

    /// <summary>This PC's address on the local network and its ethernet address. The local address is the one that
    /// faces the Hub (asking which way to go costs nothing and sends nothing); the MAC is the one on that same adapter.</summary>
    private static (string? ip, string? mac) Network(Uri server)
    {
        try
        {
            IPAddress? local;
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                var target = Dns.GetHostAddresses(server.Host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                             ?? IPAddress.Parse("192.0.2.1");
                // Connecting a UDP socket sends nothing - it only asks Windows which of this machine's addresses it would
                // use to reach there.
                if (IPAddress.IsLoopback(target)) target = IPAddress.Parse("192.0.2.1");
                socket.Connect(target, 9);
                local = ((IPEndPoint?)socket.LocalEndPoint)?.Address;
            }
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only the adapter that holds the address chosen above is used, so the MAC matches
                // the reported IP.
                if (!adapter.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(local))) continue;
                var bytes = adapter.GetPhysicalAddress().GetAddressBytes();
                // Only a 6-byte address is formatted, as six uppercase hex pairs joined by dashes;
                // anything else gives no MAC.
                return (local?.ToString(), bytes.Length == 6 ? string.Join("-", bytes.Select(b => b.ToString("X2"))) : null);
            }
            return (local?.ToString(), null);
        }
        catch (Exception ex) when (ex is SocketException or NetworkInformationException)
        {
            // A failed lookup sends the hello without an address rather than failing the session.
            return (null, null);
        }
    }

    private async Task SendAsync(object message, CancellationToken ct)
    {
        var socket = _socket;
        // Messages sent while there is no open socket are dropped without an error.
        if (socket == null || socket.State != WebSocketState.Open) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        // The semaphore keeps the timer's status sends and the hello from overlapping, since a
        // WebSocket allows only one send at a time.
        await _send.WaitAsync(ct);
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct); }
        finally { _send.Release(); }
    }

    internal static async Task<string?> ReadAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await socket.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, r.Count);
            // Fragments are collected until the end of the message, and anything over 4,000,000
            // bytes ends the session with an IOException.
            if (ms.Length > 4 * 1000 * 1000) throw new IOException("message too big");
            if (r.EndOfMessage) break;
        }
        // GetBuffer can be longer than the data written, so only ms.Length bytes are decoded.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    public void Dispose()
    {
        _stop?.Cancel();
        try { _socket?.Abort(); } catch { }
    }

    private sealed class NotAdminException : Exception;
    private sealed class NotSignedInException : Exception;
    /// <summary>The Hub refused the key this PC sent.</summary>
    private sealed class KeyRefusedException : Exception;
}
