namespace HubDesktop.Games;

/// <summary>Which game is being played, and the user's list of games (AppSettings.RegisteredGames).
/// Filled in by the [settings] issue.</summary>
internal sealed class GameDetector : IDisposable
{
    private readonly HubApp _app;

    public GameDetector(HubApp app) => _app = app;

    /// <summary>A game being played: the Hub's own (an emulated game) or a program on this PC.</summary>
    public sealed record Game(string Name, string ExePath, bool Hub, nint? Window, string? System = null,
        string? SystemLabel = null, string? Where = null, string? Emulator = null, DateTime StartedUtc = default);

    /// <summary>A running program that can be added as a game.</summary>
    public sealed record Running(string Exe, string Name, string Title);

    public event Action? Changed;
    public event Action? RegistryChanged;
    /// <summary>The game being played, or null.</summary>
    public Game? Current { get; private set; }
    public IEnumerable<RegisteredGame> Registered => throw new NotImplementedException("[settings]");
    public void SetOff(string exe, bool off) => throw new NotImplementedException("[settings]");
    public void Rename(string exe, string? name) => throw new NotImplementedException("[settings]");
    public void Add(string exe) => throw new NotImplementedException("[settings]");
    public void Forget(string exe) => throw new NotImplementedException("[settings]");
    public IReadOnlyList<Running> RunningPrograms() => throw new NotImplementedException("[settings]");
    public void Dispose() { }
}
