using System.Text.Json;

namespace HubDesktop.Games;

/// <summary>The games launcher behind HubApp.Native: gets the emulator, the game and its mods, starts
/// the game and feeds it the players' controllers. Filled in by the [games] issue.</summary>
internal sealed class GameLauncher : IDisposable
{
    private readonly HubApp _app;

    public GameLauncher(HubApp app) => _app = app;

    /// <summary>Whether this PC is set up for Switch games (Lichii).</summary>
    public bool IsSwitch { get; private set; }
    public void OpenLichii() => throw new NotImplementedException("[games]");
    /// <summary>How many Discord join requests wait for an answer: the page shows it with the party.</summary>
    public void JoinRequestsWaiting(int count) => _app.Main.Post("join-requests", new() { ["count"] = count });
    /// <summary>The page's <c>game-play</c>.</summary>
    public void Play(JsonElement msg) => throw new NotImplementedException("[games]");
    public void Dispose() { }
}
