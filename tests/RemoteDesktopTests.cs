/*
 * Runs the Hub program against a local RDP target process and checks what it does when asked for
 * Remote Desktop. Each test first writes remote-desktop.json to describe the desktops. It then
 * triggers a connect, either from the Remote PCs window through Connect or from the page's
 * rdp-open through Open, and reads the state posts or rdp-state messages that follow. The target
 * writes one line per finished TLS handshake, so the tests can count how many probes reached TLS.
 * Desktops is rewritten between attempts, and each later attempt follows the newest file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 16's jobs: Remote Desktop to a PC from the Remote PCs window and to AC-Server from the page, against
/// the RDP target stand-in whose certificate the server stand-in pins. Mono can't host the Remote Desktop control, so a
/// connection the checks let through ends in the program's own error path: making the window fails.</summary>
public class RemoteDesktopTests
{
    /// <summary>
    /// The message of a default NotSupportedException. Tests expect exactly this text when every
    /// check passes and only making the window fails.
    /// </summary>
    private static readonly string NotHosted = new NotSupportedException().Message;
    /// <summary>
    /// Sixty-four characters, the length of a SHA-256 in hex. It is used as a pin that the target
    /// does not present.
    /// </summary>
    private static readonly string WrongPin = new('0', 64);

    /// <summary>stubs/rdptarget, listening on loopback with a certificate of its own.</summary>
    private sealed class Target : IDisposable
    {
        private readonly Process _process;
        private readonly string _dir;
        public int Port { get; }
        public string Sha256 { get; }

        public Target(HubProcess hub)
        {
            // This directory is where the target writes its port, cert-sha256 and handshakes
            // files.
            _dir = Path.Combine(hub.Home, "rdptarget");
            // Both the script path and the directory are quoted, so paths with spaces reach
            // python3 as single arguments.
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Root, "stubs", "rdptarget", "rdptarget.py")}\" \"{_dir}\"") { UseShellExecute = false })!;
            var port = Path.Combine(_dir, "port");
            // The wait needs content in the file, not just the file, so the int.Parse below never
            // reads an empty file.
            WaitFor(() => File.Exists(port) && File.ReadAllText(port).Length > 0, "the RDP target");
            Port = int.Parse(File.ReadAllText(port));
            // Read untrimmed and sent as certSha256. The log check in the first test expects this
            // exact text.
            Sha256 = File.ReadAllText(Path.Combine(_dir, "cert-sha256"));
        }

        /// <summary>TLS handshakes the target has finished: the program's probes that got that far.</summary>
        public int Handshakes => File.Exists(Path.Combine(_dir, "handshakes")) ? File.ReadAllLines(Path.Combine(_dir, "handshakes")).Length : 0;

        /// <summary>
        /// Null arguments keep the target's own port and fingerprint. Desktop() gives a matching
        /// desktop, sha256: gives a mismatched pin, and port: points at another port.
        /// </summary>
        public object Desktop(string? sha256 = null, int? port = null) =>
            new { host = "127.0.0.1", port = port ?? Port, username = "admin", password = "secret", certSha256 = sha256 ?? Sha256 };

        /// <summary>
        /// Kill throws InvalidOperationException when the process is already gone; swallowing it
        /// lets Dispose finish either way.
        /// </summary>
        public void Dispose() { try { _process.Kill(); } catch (InvalidOperationException) { } }
    }

    /// <summary>A loopback port nobody listens on: a PC that is off.</summary>
    private static int Silent()
    {
        // Port 0 lets the OS choose a free loopback port. Stopping the listener at once leaves no
        // listener there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>What the Hub knows of the desktops (remote-desktop.json of the server stand-in).</summary>
    private static void Desktops(HubProcess hub, object data) =>
        File.WriteAllText(Path.Combine(hub.ServerData, "remote-desktop.json"), JsonSerializer.Serialize(data));

    /// <summary>The Remote PCs window's Connect on a desktop; the note the window shows for it once it has an answer.</summary>
    private static (string Note, bool Bad) Connect(HubProcess hub, string id)
    {
        // The name is the upper-cased id, so "attic" becomes "ATTIC", the name the notes then
        // quote.
        hub.Page("remote", new { type = "connect", id, name = id.ToUpperInvariant(), target = id });
        JsonElement state = default;
        // The lambda assigns the matching post to state, so the return reads the same message that
        // ended the wait.
        WaitFor(() => hub.Posts("remote").LastOrDefault(m => Is(m, "type", "state")) is { ValueKind: JsonValueKind.Object } s
            && (state = s).GetProperty("notes").TryGetProperty(id, out var n) && n.GetString() != "Connecting\u2026", id + "'s answer");
        // Bad is true when notesBad has any entry for the id; the entry's value is ignored.
        return (state.GetProperty("notes").GetProperty(id).GetString()!, state.GetProperty("notesBad").TryGetProperty(id, out _));
    }

    /// <summary>The page's rdp-open; the rdp-state messages it brought, up to the one that ends the attempt.</summary>
    private static List<(string?, string?)> Open(HubProcess hub)
    {
        // Only rdp-state messages after this count belong to this attempt; for example, the third
        // Open in the second test starts after 4.
        var before = States(hub).Count;
        hub.Event(new { ev = "rdp-open", fullScreen = false });
        // The wait ends at the first state other than "checking".
        WaitFor(() => States(hub).Skip(before).Any(s => s.Item1 != "checking"), "the answer to rdp-open");
        return States(hub).Skip(before).ToList();
    }

    private static List<(string?, string?)> States(HubProcess hub) => hub.Received().Where(m => Is(m, "type", "rdp-state"))
        .Select(m => (m.GetProperty("state").GetString(), m.GetProperty("message").GetString())).ToList();

    [Fact]
    public void Connect_to_a_PC_probes_it_and_matches_the_pin_and_refuses_a_wrong_certificate_or_silence()
    {
        using var hub = new HubProcess();
        using var target = new Target(hub);
        // Three desktops: den matches the target, attic has the wrong pin, and shed's port has no
        // listener.
        File.WriteAllText(Path.Combine(hub.ServerData, "remote-desktop-targets.json"),
            """[{"id":"den","name":"DEN"},{"id":"attic","name":"ATTIC"},{"id":"shed","name":"SHED"}]""");
        Desktops(hub, new { pcs = new Dictionary<string, object>
        {
            ["den"] = target.Desktop(), ["attic"] = target.Desktop(sha256: WrongPin), ["shed"] = target.Desktop(port: Silent()),
        } });
        hub.Start("--remote").WaitReady();
        hub.SignIn();
        // The page's ready message is what makes the window post its state, including targets and
        // desktopSupported.
        hub.Page("remote", new { type = "ready" });
        WaitFor(() => hub.Posts("remote").Any(m => Is(m, "type", "state") && m.GetProperty("desktopSupported").GetBoolean()
            && m.GetProperty("targets").GetArrayLength() == 3), "the desktops, with Connect");

        Assert.Equal((NotHosted, true), Connect(hub, "den"));
        Assert.Equal(1, target.Handshakes);
        Assert.Contains("Remote Desktop to a PC: System.NotSupportedException", hub.Log);

        Assert.Equal(("ATTIC's Remote Desktop showed a certificate the Hub doesn't know, so the app didn't connect. " +
                      "If Windows renewed it, try again in 10 minutes.", true), Connect(hub, "attic"));
        Assert.Contains($"presented {target.Sha256}, the Hub has {WrongPin} - not connecting", hub.Log);
        Assert.Equal(("SHED isn't answering Remote Desktop - is it on (Wake), and is Remote Desktop allowed through its firewall?", true),
            Connect(hub, "shed"));
        // attic's probe completed a handshake to see the certificate, which takes the count to 2.
        // shed never connected, so the count stayed there.
        Assert.Equal(2, target.Handshakes);
    }

    [Fact]
    public void The_AC_Server_desktop_from_the_page_goes_checking_then_to_the_codes_answer()
    {
        using var hub = new HubProcess();
        using var target = new Target(hub);
        hub.Start().WaitReady();
        hub.SignIn();

        Desktops(hub, new { server = target.Desktop() });
        Assert.Equal([("checking", null), ("error", NotHosted)], Open(hub));
        Assert.Equal(1, target.Handshakes);
        // These events come after the error. The count of 6 below shows they add no rdp-state
        // message.
        hub.Event(new { ev = "rdp-fullscreen" });
        hub.Event(new { ev = "rdp-close" });

        Desktops(hub, new { away = true, server = target.Desktop() });
        Assert.Equal([("checking", null), ("away", null)], Open(hub));
        // An empty object has no server entry, and the program reports the 404 it got.
        Desktops(hub, new { });
        Assert.Equal([("checking", null), ("error", "The Hub said 404.")], Open(hub));
        // Three opens at two states each make 6.
        Assert.Equal(6, States(hub).Count);
    }

    [Fact]
    public void The_AC_Server_desktop_is_refused_on_a_wrong_certificate_or_silence_and_goes_ahead_unpinned()
    {
        using var hub = new HubProcess();
        using var target = new Target(hub);
        hub.Start().WaitReady();
        hub.SignIn();

        Desktops(hub, new { server = target.Desktop(sha256: WrongPin) });
        Assert.Equal([("checking", null), ("error", "AC-SERVER's Remote Desktop showed a certificate the Hub doesn't know, " +
            "so the app didn't connect. If Windows renewed it, try again in 10 minutes.")], Open(hub));
        Desktops(hub, new { server = target.Desktop(port: Silent()) });
        Assert.Equal([("checking", null), ("unreachable", null)], Open(hub));
        // No certSha256 at all, and the attempt still goes on to the window error.
        Desktops(hub, new { server = new { host = "127.0.0.1", port = target.Port } });
        Assert.Equal([("checking", null), ("error", NotHosted)], Open(hub));
        // One handshake for the wrong pin and one for the unpinned desktop; the silent port adds
        // none.
        Assert.Equal(2, target.Handshakes);
    }
}
