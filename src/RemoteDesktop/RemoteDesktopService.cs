using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HubDesktop.RemoteDesktop;

/// <summary>
/// <b>Remote Desktop.</b> Opens AC-Server's desktop, or another PC's desktop chosen through the Hub,
/// in a native window. The Hub gives the address, the sign-in and the certificate's fingerprint;
/// the certificate the machine presents is checked against it before connecting. Away, the
/// connection goes through AC-Server after the Hub's knock link has opened the way in.
/// </summary>
internal sealed class RemoteDesktopService
{
    private readonly HubApp _app;
    private RemoteDesktopWindow? _window;
    private bool _opening;

    public RemoteDesktopService(HubApp app) { _app = app; }

    /// <summary>Whether this Windows edition has the MSTSC client at all.</summary>
    public static bool Available => RdpClasses.Available;

    public bool IsOpen => _window is { IsDisposed: false };

    /// <summary>Opens AC-Server's desktop in the Hub's own window.</summary>
    public async void Open(bool fullScreen)
    {
        // A live window is reused instead of opening a second native session; only one exists at a
        // time.
        if (_window is { IsDisposed: false } open)
        {
            if (fullScreen) open.GoFullScreen();
            else open.ShowFront();
            Post("connected");
            return;
        }
        // _opening guards the await gap below; a second call while checking just re-posts the
        // state rather than opening twice.
        if (_opening) { Post("checking"); return; }

        var clsid = RdpClasses.Find();
        if (clsid is null) { Post("unavailable"); return; }
        _opening = true;

        try
        {
            Post("checking");
            var cookies = await _app.Main.GetServerCookiesAsync();
            using var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies })
            {
                BaseAddress = _app.Settings.ServerUri,
                Timeout = TimeSpan.FromSeconds(15),
            };
            using var response = await http.PostAsync("api/remote-desktop/direct", null);
            var body = await response.Content.ReadAsStringAsync();
            // The Hub signals being away with 403 and an "away" marker in the body; the
            // home-server path has no relay and stops there.
            if (response.StatusCode == HttpStatusCode.Forbidden && body.Contains("\"away\""))
            { Post("away"); return; }
            if (!response.IsSuccessStatusCode)
            { Post("error", $"The Hub said {(int)response.StatusCode}."); return; }

            using var json = JsonDocument.Parse(body);
            var r = json.RootElement;
            var conn = new DirectConnection
            {
                Host = Str(r, "host") ?? "",
                Port = r.TryGetProperty("port", out var p) && p.TryGetInt32(out var n) ? n : 3389,
                Username = Str(r, "username"),
                Domain = Str(r, "domain"),
                Password = Str(r, "password"),
                CertSha256 = Str(r, "certSha256"),
            };
            // Every value reaching the native window is validated before it is touched. A corrupt
            // or hostile Hub response may be rejected, but it must not influence another host.
            if (!IPAddress.TryParse(conn.Host, out _))
            { conn.Password = null; Post("error", "The Hub gave no address for AC-SERVER."); return; }

            // Probe the endpoint the native control will dial and compare its certificate with the Hub's.
            var live = await PresentedCertificateAsync(conn.Host, conn.Port);
            if (live is null) { conn.Password = null; Post("unreachable"); return; }
            // A missing fingerprint lets the connection go ahead unpinned; a fingerprint that is
            // present but wrong in length or value blocks it, as does any mismatch.
            var pinned = conn.CertSha256 is { Length: 64 } wanted
                         && string.Equals(wanted, live, StringComparison.OrdinalIgnoreCase);
            if (conn.CertSha256 is not null && !pinned)
            {
                conn.Password = null;
                Log.Info($"Remote Desktop: {conn.Host} presented {live}, the Hub has {conn.CertSha256} - not connecting");
                Post("error", "AC-SERVER's Remote Desktop showed a certificate the Hub " +
                              "doesn't know, so the app didn't connect. If Windows renewed it, " +
                              "try again in 10 minutes.");
                return;
            }

            // pinned tells the window whether the certificate was matched, so it can decide how to
            // treat the server's identity itself.
            var window = new RemoteDesktopWindow(conn, pinned, clsid, fullScreen);
            var told = false;
            // Records whether the window already reported "closed", so FormClosed does not post it
            // a second time.
            window.StateChanged += (s, message) => { told |= s == "closed"; Post(s, message); };
            window.FormClosed += (_, _) =>
            {
                // Only clear the field if it still refers to this window; a newer window may have
                // replaced it already.
                if (ReferenceEquals(_window, window)) _window = null;
                if (!told) Post("closed");
            };
            _window = window;
            window.Show();
        }
        catch (Exception ex)
        {
            Log.Error("Remote Desktop", ex);
            Post("error", ex is HttpRequestException or TaskCanceledException
                ? "Couldn't reach the Hub." : ex.Message);
        }
        finally { _opening = false; }
    }

    /// <summary>
    /// Opens another PC's desktop. Returns null on success, else why not - so the Machines window
    /// can say "Another Remote Desktop window is open" without this service knowing the dialog.
    /// </summary>
    public async Task<string?> OpenPcAsync(
        string targetId, string name, Action<string, string?>? state = null)
    {
        if (_window is { IsDisposed: false } open)
        {
            // Asking for the window already on screen just brings it forward.
            if (open.Text.StartsWith(name + " - ", StringComparison.Ordinal))
            { open.ShowFront(); return null; }
            return "Another Remote Desktop window is open - close it first.";
        }
        // A call arriving while another open is in progress returns null, which callers read as
        // success, and does nothing.
        if (_opening) return null;

        var clsid = RdpClasses.Find();
        if (clsid is null) return "Windows' Remote Desktop client isn't on this PC.";
        _opening = true;
        DirectConnection? conn = null;
        try
        {
            var cookies = await _app.Main.GetServerCookiesAsync();
            using var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies })
            {
                BaseAddress = _app.Settings.ServerUri,
                Timeout = TimeSpan.FromSeconds(20),
            };
            using var response = await http.PostAsync(
                "api/remote-desktop/direct?target=" + Uri.EscapeDataString(targetId), null);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    // Error bodies may not be JSON; the parse failure is swallowed and the status
                    // code message is used instead.
                    using var error = JsonDocument.Parse(body);
                    if (error.RootElement is { ValueKind: JsonValueKind.Object } root
                        && root.TryGetProperty("error", out var e) && e.GetString() is { Length: > 0 } reason)
                        return reason;
                    if (error.RootElement.ValueKind == JsonValueKind.Object && error.RootElement.TryGetProperty("away", out _))
                        return "That PC can't be reached from away yet.";
                } catch (JsonException) { }
                return response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? "Only Hub admins can do that."
                    : response.StatusCode == HttpStatusCode.NotFound
                        ? "The Hub doesn't offer Remote Desktop to that PC yet."
                        : $"The Hub said {(int)response.StatusCode}.";
            }

            bool relay;
            string? knock;
            using (var json = JsonDocument.Parse(body))
            {
                var r = json.RootElement;
                conn = new DirectConnection
                {
                    Name = name,
                    Host = Str(r, "host") ?? "",
                    Port = r.TryGetProperty("port", out var p) && p.TryGetInt32(out var n) ? n : 3389,
                    Username = Str(r, "username"),
                    Domain = Str(r, "domain"),
                    Password = Str(r, "password"),
                    CertSha256 = Str(r, "certSha256"),
                };
                relay = r.TryGetProperty("relay", out var b) && b.ValueKind == JsonValueKind.True;
                knock = Str(r, "knock");
            }
            // A relayed host is a name, not an IP, so it is checked by building an https link from
            // it and asking whether that link points at the server.
            var relayedUri = Uri.TryCreate("https://" + conn.Host + "/", UriKind.Absolute, out var forwarded)
                             && _app.Settings.IsServerLink(forwarded);
            // A relayed host must resolve to the server link and a direct host must be a literal
            // IP address; anything else is refused before any network contact.
            if (relay ? !relayedUri : !IPAddress.TryParse(conn.Host, out _))
                return "The Hub gave no usable address for that PC.";
            // Unlike the home-server path, a PC is never opened without a 64-character fingerprint
            // to compare with.
            if (conn.CertSha256 is not { Length: 64 })
                return "The Hub couldn't tell that PC's certificate, so the app didn't connect.";

            if (relay)
            {
                // Away, the connection goes through AC-Server; the knock link asks it to open the way in.
                if (knock is null
                    || !Uri.TryCreate(knock, UriKind.Absolute, out var passage)
                    || passage.Scheme != Uri.UriSchemeHttps
                    || !_app.Settings.IsServerLink(passage)
                    || !passage.AbsolutePath.StartsWith("/api/remote-desktop/knock/", StringComparison.Ordinal))
                    return "The Hub gave no way in from away.";
                // A client without the server cookies, so the knock request carries no sign-in.
                using var plain = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                using var opened = await plain.GetAsync(passage);
                if (!opened.IsSuccessStatusCode) return "AC-Server didn't open the way in - try again.";
            }

            var live = await PresentedCertificateAsync(conn.Host, conn.Port);
            if (live is null) return relay
                ? "AC-Server's way in didn't answer - check the router forwards port 47389 to AC-Server, then try again."
                : $"{name} isn't answering Remote Desktop - is it on (Wake), and " +
                  "is Remote Desktop allowed through its firewall?";
            if (!string.Equals(conn.CertSha256, live, StringComparison.OrdinalIgnoreCase))
            {
                // The app refuses rather than send anything to an unknown machine.
                Log.Info($"Remote Desktop: {conn.Host}:{conn.Port} presented {live}, the Hub has {conn.CertSha256} - not connecting");
                return $"{name}'s Remote Desktop showed a certificate the Hub doesn't know, " +
                       "so the app didn't connect. If Windows renewed it, try again in 10 minutes.";
            }

            var window = new RemoteDesktopWindow(conn, true, clsid, false);
            var told = false;
            window.StateChanged += (s, message) => { told |= s == "closed"; state?.Invoke(s, message); };
            window.FormClosed += (_, _) =>
            {
                if (ReferenceEquals(_window, window)) _window = null;
                if (!told) state?.Invoke("closed", null);
            };
            _window = window;
            window.Show();
            Log.Info($"Remote Desktop: {name} {(relay ? "through AC-Server" : "at home")}"
                     + $"{(conn.Password is null ? ", Windows asks for the sign-in" : "")}");
            // Handing ownership to the window: with conn null, the finally leaves the password the
            // window needs intact.
            conn = null;                 // the window owns it now; the finally must not wipe it
            return null;
        }
        catch (Exception ex)
        {
            Log.Error("Remote Desktop to a PC", ex);
            return ex is HttpRequestException or TaskCanceledException ? "Couldn't reach the Hub." : ex.Message;
        }
        finally
        {
            // Any path that did not hand the connection to a window wipes the password, including
            // exceptions.
            if (conn is not null) conn.Password = null;
            _opening = false;
        }
    }

    public void FullScreen() => _window?.GoFullScreen();
    public void Close() => _window?.Disconnect();

    private void Post(string state, string? message = null)
    {
        _app.Main.PostPlayer("rdp-state", new Dictionary<string, object?>
        {
            ["state"] = state, ["message"] = message, ["open"] = state != "closed" && IsOpen,
        });
    }

    /// <summary>
    /// The certificate the host presents on its Remote Desktop port - taken before anything is
    /// handed over. Completes the X.224 exchange and the TLS handshake, then closes.
    /// </summary>
    private static async Task<string?> PresentedCertificateAsync(string host, int port)
    {
        // The timeout keeps a half-awake host or a dropping firewall from leaving the window
        // on "Connecting" forever.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, timeout.Token);
            var stream = tcp.GetStream();
            // Connection Request with a negotiation request: requestedProtocols = TLS and CredSSP.
            byte[] request = { 3, 0, 0, 19, 14, 224, 0, 0, 0, 0, 0,
                               1, 0, 8, 0, 3, 0, 0, 0 };
            await stream.WriteAsync(request, timeout.Token);
            var header = new byte[4];
            await stream.ReadExactlyAsync(header, timeout.Token);
            // The TPKT header's length is bytes 2-3, big-endian, and counts the header itself;
            // anything under 11 cannot hold an X.224 Connection Confirm, and the 512 cap bounds
            // the buffer allocated from a peer-supplied number.
            if (header[0] != 3 || 11 > ((header[2] << 8) | header[3]) || ((header[2] << 8) | header[3]) > 512) return null;
            var length = (header[2] << 8) | header[3];
            var confirm = new byte[length - 4];
            await stream.ReadExactlyAsync(confirm, timeout.Token);
            // Byte 1 of the remainder is the X.224 code for Connection Confirm and byte 7 the
            // negotiation type; only a negotiation response is accepted, so a host that answers
            // with a failure, or with standard RDP security and no TLS, yields null instead of a
            // handshake.
            if (confirm[1] != 208 || confirm.Length < 15 || confirm[7] != 2) return null;

            string? hash = null;
            using var tls = new SslStream(stream, leaveInnerStreamOpen: false, (_, cert, _, _) =>
            {
                // The fingerprint is the SHA-256 of the DER certificate, as 64 lowercase hex
                // characters, which is the form compared against the Hub's certSha256.
                if (cert is not null) hash = Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())).ToLowerInvariant();
                // Accepting every certificate is what lets the probe read a self-signed one; trust
                // is decided afterwards by the caller's comparison with the Hub's fingerprint, not
                // by the TLS chain.
                return true;
            });
            // Only the handshake is needed; the stream is disposed without sending anything, so no
            // sign-in ever reaches the probed host.
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, timeout.Token);
            return hash;
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException
                                   or System.Security.Authentication.AuthenticationException)
        {
            Log.Info($"Remote Desktop: {host}:{port} not reachable ({ex.GetType().Name}: {ex.Message})");
            return null;
        }
    }

    /// <summary>The string property, or null if it is absent or not a string.</summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}

/// <summary>The Hub's answer - what to dial, and how to sign in.</summary>
internal sealed class DirectConnection
{
    public string Name { get; init; } = "AC-SERVER";
    public string Host { get; init; } = "";
    /// <summary>
    /// 3389 is the standard Remote Desktop port, also used when the Hub sends no port.
    /// </summary>
    public int Port { get; init; } = 3389;
    public string? Username { get; init; }
    public string? Domain { get; init; }
    public string? Password { get; set; }
    public string? CertSha256 { get; init; }
}
