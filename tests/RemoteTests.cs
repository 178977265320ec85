/*
 * Drives the Remote PCs feature between two copies of the program that share one server's data.
 * Each copy is started with --remote and signed in, and is then driven by page messages, the same
 * as its window's page would send. State reads the copy's latest "state" post, and Until keeps
 * waiting, asking for a refresh now and then, until a condition holds. Host, Transfer and Note
 * pick single entries out of that state. Tests change the server's JSON files directly to set up
 * known PCs or limits. The copies are disposed at the end of each test.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static HubDesktop.Tests.HubProcess;

namespace HubDesktop.Tests;

/// <summary>Issue 15's jobs: two copies of the program, on data dirs of their own, against one server stand-in,
/// each driven through its Remote PCs window as its page would.</summary>
public class RemoteTests
{
    /// <summary>A copy with the Remote PCs window open, signed in; a debug port lets the page hand over paths.</summary>
    private static HubProcess Copy(HubProcess? shared = null, string user = "demo")
    {
        // The first copy gets debug port 9331 and a copy built with it gets 9332, so two copies
        // can run at once.
        var hub = new HubProcess(shared).Start("--remote", "--remote-debugging-port", shared == null ? "9331" : "9332").WaitReady();
        // Signs in with the user name passed for both arguments, so "demo" and "guest" each get
        // their own account.
        hub.SignIn(user, user);
        // The ready message makes the copy start posting state to the remote page.
        hub.Page("remote", new { type = "ready" });
        return hub;
    }

    /// <summary>
    /// Falls back to an empty object before any state arrives, so property reads throw
    /// KeyNotFoundException, which Until treats as not matched yet.
    /// </summary>
    private static JsonElement State(HubProcess hub) =>
        hub.Posts("remote").LastOrDefault(m => Is(m, "type", "state")) is { ValueKind: JsonValueKind.Object } s ? s : JsonDocument.Parse("{}").RootElement;

    /// <summary>Waits until the window's latest state matches, asking the page's "refresh" now and then.</summary>
    private static JsonElement Until(HubProcess hub, Func<JsonElement, bool> match, string what)
    {
        // Time of the last refresh request; a new one is sent once more than 3 s have passed, so a
        // state that has gone stale is renewed while waiting.
        var asked = DateTime.UtcNow;
        WaitFor(() =>
        {
            if (DateTime.UtcNow - asked > TimeSpan.FromSeconds(3)) { hub.Page("remote", new { type = "refresh" }); asked = DateTime.UtcNow; }
            try { return match(State(hub)); }
            catch (KeyNotFoundException) { return false; }
        }, what);
        // Returns the latest state after the match, not the exact state that matched.
        return State(hub);
    }

    /// <summary>
    /// The cast to nullable makes FirstOrDefault return null when there is no match, instead of a
    /// default JsonElement.
    /// </summary>
    private static JsonElement? Host(JsonElement state, string id) =>
        state.GetProperty("hosts").EnumerateArray().Where(h => h.GetProperty("id").GetString() == id).Cast<JsonElement?>().FirstOrDefault();

    private static JsonElement? Transfer(JsonElement state, string name) =>
        state.GetProperty("transfers").EnumerateArray().Where(t => t.GetProperty("name").GetString() == name).Cast<JsonElement?>().FirstOrDefault();

    /// <summary>
    /// An id without a note gives an empty string, so callers can test Length.
    /// </summary>
    private static string Note(JsonElement state, string id) =>
        state.GetProperty("notes").TryGetProperty(id, out var n) ? n.GetString()! : "";

    /// <summary>Switches sharing on in the window and waits until the Hub has stored its hello; the PC's id.</summary>
    private static string Share(HubProcess hub)
    {
        hub.Page("remote", new { type = "set", key = "RemoteHost", value = true });
        // Sharing counts as on only when the host reports hosting and this PC's own id (self)
        // appears in the list of hosts.
        return Until(hub, s => s.GetProperty("host").GetProperty("hosting").GetBoolean() && Host(s, s.GetProperty("self").GetString()!) != null, "sharing")
            .GetProperty("self").GetString()!;
    }

    private static string MakeFile(HubProcess hub, string name, int size)
    {
        var path = Path.Combine(hub.Home, name);
        var bytes = new byte[size];
        // Seeding with the size makes the content repeatable, and the three test sizes give three
        // different contents.
        new Random(size).NextBytes(bytes);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Shared_PC_shows_in_the_other_copy_by_name_and_goes_when_switched_off()
    {
        using var a = Copy();
        using var b = Copy(a);
        var id = Share(a);
        // B sees A only through the shared server, and A's entry must be marked online.
        var listed = Until(b, s => Host(s, id) is { } h && h.GetProperty("online").GetBoolean(), "A online in B's list");
        Assert.Equal(Environment.MachineName, Host(listed, id)!.Value.GetProperty("name").GetString());
        // The Remote PCs item appears in B's menu once there is a PC to act on.
        WaitFor(() => b.HasReceived(m => Is(m, "type", "menu") && m.ToString().Contains("\"id\":\"remote\"")), "the Remote PCs menu item");

        a.Page("remote", new { type = "set", key = "RemoteHost", value = false });
        Until(b, s => Host(s, id) is { } h && !h.GetProperty("online").GetBoolean(), "A gone offline in B's list");
        // Only the latest state is read here; B seeing A offline has already shown that the change
        // went through.
        Assert.Equal("Off", State(a).GetProperty("host").GetProperty("status").GetString());
    }

    [Fact]
    public void Wake_and_forget_from_the_list_and_this_PC_says_hello_again()
    {
        using var a = Copy();
        var self = Share(a);
        // Two PCs the Hub knew from before, switched off: one it has a network address for, one it hasn't.
        var known = Path.Combine(a.ServerData, "remote-hosts.json");
        var hosts = JsonNode.Parse(File.ReadAllText(known))!.AsArray();
        hosts.Add(JsonNode.Parse("""{"id":"den","name":"DEN","mac":"0A-0B-0C-0D-0E-0F"}"""));
        hosts.Add(JsonNode.Parse("""{"id":"attic","name":"ATTIC"}"""));
        File.WriteAllText(known, hosts.ToJsonString());
        // Waits for den, which shows the edited file has been read.
        Until(a, s => Host(s, "den") != null, "den listed");

        a.Page("remote", new { type = "wake", id = "den" });
        a.Page("remote", new { type = "wake", id = "attic" });
        var woken = Until(a, s => Note(s, "den").Length > 0 && Note(s, "attic").Length > 0, "the wake notes");
        // Den has a MAC address, so a wake is sent.
        Assert.Equal("Wake signal sent - it takes a moment to come up.", Note(woken, "den"));
        // Attic has none, so the note asks for it to be shared once while it's on.
        Assert.Equal("The Hub has no network address for that PC - share it once while it's on.", Note(woken, "attic"));
        // The wake is recorded on the server with den's MAC.
        Assert.Contains("0A-0B-0C-0D-0E-0F", File.ReadAllText(Path.Combine(a.ServerData, "remote-wakes.json")));

        a.Page("remote", new { type = "forget", id = "den" });
        Until(a, s => Host(s, "den") == null, "den forgotten");

        // The self entry's seen value is kept, so the wait below can tell a fresh hello from the
        // old entry.
        var before = Host(State(a), self)!.Value.GetProperty("seen").GetString();
        a.Page("remote", new { type = "forget", id = self });
        // Forgetting this PC while sharing is still on brings it back with a new seen value.
        var back = Until(a, s => Host(s, self) is { } h && h.GetProperty("online").GetBoolean() && h.GetProperty("seen").GetString() != before, "this PC back");
        Assert.Equal("On - this PC can be woken and sent files through the Hub.", back.GetProperty("host").GetProperty("status").GetString());
    }

    [Fact]
    public void Send_files_to_a_PC_with_progress_cancel_retry_and_refusal()
    {
        using var a = Copy();
        using var b = Copy(a);
        var id = Share(a);
        Until(b, s => Host(s, id) is { } h && h.GetProperty("online").GetBoolean(), "A in B's list");
        // remote.json in the server data holds the limits that the parts of this test set one
        // after another.
        var limits = Path.Combine(a.ServerData, "remote.json");

        var big = MakeFile(b, "big.bin", 3_000_000);
        b.Page("remote", new { type = "send-files", id, paths = new[] { big } });
        var sent = Until(b, s => Transfer(s, "big.bin") is { } t && t.GetProperty("state").GetString() == "done", "the send");
        // done counts bytes sent, and it equals the whole 3,000,000.
        Assert.Equal(3_000_000, Transfer(sent, "big.bin")!.Value.GetProperty("done").GetInt64());
        var got = Until(a, s => Transfer(s, "big.bin") is { } t && t.GetProperty("state").GetString() == "done", "A's download");
        Assert.True(Transfer(got, "big.bin")!.Value.GetProperty("path").GetBoolean());
        // The received copy in A's Hub Remote folder must match byte for byte.
        Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(Path.Combine(a.DataDir, "Hub Remote", "big.bin")));

        // Short of space: the code's words, then a retry once there is room.
        File.WriteAllText(limits, """{"spaceBytes": 1000}""");
        var small = MakeFile(b, "small.bin", 5000);
        b.Page("remote", new { type = "send-files", id, paths = new[] { small } });
        var refused = Until(b, s => Transfer(s, "small.bin") is { } t && t.GetProperty("state").GetString() == "failed", "the refusal");
        Assert.Equal("The Hub's server is short of space for that file.", Transfer(refused, "small.bin")!.Value.GetProperty("error").GetString());
        // Clearing the limits before the retry lets the same transfer id go through.
        File.WriteAllText(limits, "{}");
        b.Page("remote", new { type = "transfer-retry", id = Transfer(refused, "small.bin")!.Value.GetProperty("id").GetString() });
        Until(b, s => Transfer(s, "small.bin") is { } t && t.GetProperty("state").GetString() == "done", "the retried send");

        // Busy: the send waits on the Hub's limiter, and cancel stops it.
        File.WriteAllText(limits, """{"uploads": 0}""");
        var late = MakeFile(b, "late.bin", 7000);
        b.Page("remote", new { type = "send-files", id, paths = new[] { late } });
        var waiting = Until(b, s => Transfer(s, "late.bin") is { } t && t.GetProperty("state").GetString() == "sending", "the waiting send");
        b.Page("remote", new { type = "transfer-cancel", id = Transfer(waiting, "late.bin")!.Value.GetProperty("id").GetString() });
        Until(b, s => Transfer(s, "late.bin") is { } t && t.GetProperty("state").GetString() == "cancelled", "the cancel");

        // A receive stopped partway leaves nothing under the file's name.
        File.WriteAllText(limits, """{"bytesPerSecond": 200000}""");
        var slow = MakeFile(b, "slow.bin", 3_000_000);
        b.Page("remote", new { type = "send-files", id, paths = new[] { slow } });
        var receiving = Until(a, s => Transfer(s, "slow.bin") is { } t && t.GetProperty("done").GetInt64() > 0, "A's download under way");
        a.Page("remote", new { type = "transfer-cancel", id = Transfer(receiving, "slow.bin")!.Value.GetProperty("id").GetString() });
        Until(a, s => Transfer(s, "slow.bin") is { } t && t.GetProperty("state").GetString() == "cancelled", "A's download cancelled");
        // The partial download must not remain under its final name.
        WaitFor(() => !File.Exists(Path.Combine(a.DataDir, "Hub Remote", "slow.bin")), "the cut-short file to go");
    }

    [Fact]
    public void Send_from_this_PC_reaches_the_copies_listening_and_says_when_nobody_is()
    {
        using var a = Copy();
        Share(a);
        // The sleep gives the Hub's count of listeners time to take in the hello, so the first
        // send is refused for having no listeners and not for being too early.
        Thread.Sleep(1000); // the Hub's count of listeners follows the hello
        var note = MakeFile(a, "note.txt", 1234);
        a.Page("remote", new { type = "send-from-host", paths = new[] { note } });
        Assert.StartsWith("No other device's Hub app is listening right now",
            Until(a, s => s.GetProperty("host").GetProperty("note").GetString()!.Length > 0, "the note").GetProperty("host").GetProperty("note").GetString());

        // B is started only after the first send, so that send had no other copy listening.
        using var b = Copy(a);
        // Sends again every second until A lists a transfer for note.txt, which only happens once
        // B is counted as listening.
        WaitFor(() =>
        {
            a.Page("remote", new { type = "send-from-host", paths = new[] { note } });
            Thread.Sleep(1000);
            return Transfer(State(a), "note.txt") != null;
        }, "B listening");
        var got = Until(b, s => Transfer(s, "note.txt") is { } t && t.GetProperty("state").GetString() == "done", "B's download");
        // The sender is named by A's machine name.
        Assert.Equal(Environment.MachineName, Transfer(got, "note.txt")!.Value.GetProperty("from").GetString());
        Assert.Equal(File.ReadAllBytes(note), File.ReadAllBytes(Path.Combine(b.DataDir, "Hub Remote", "note.txt")));
    }

    [Fact]
    public void A_user_who_is_not_an_admin_is_refused_and_gets_no_menu_item()
    {
        using var guest = Copy(user: "guest");
        // A wake for an id that doesn't exist is enough to see the refusal.
        guest.Page("remote", new { type = "wake", id = "den" });
        var refused = Until(guest, s => Note(s, "den").Length > 0, "the refusal");
        Assert.Equal("Only Hub admins can do that.", Note(refused, "den"));
        // available false shows the feature is off for this user as well as the single action
        // being refused.
        Assert.False(refused.GetProperty("available").GetBoolean());
        Assert.False(guest.HasReceived(m => Is(m, "type", "menu") && m.ToString().Contains("\"id\":\"remote\"")));
    }
}
