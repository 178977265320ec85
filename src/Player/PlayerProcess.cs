namespace HubDesktop.Player;

/// <summary>The player's own process: this same exe, started through the browser with the command line that
/// <see cref="PlayerService"/> builds. Run is filled in by the [player] issue.</summary>
internal static class PlayerProcess
{
    /// <summary>PlayerService always puts "--player &lt;pipe&gt; --parent &lt;pid&gt;" first, so only that
    /// shape is taken for a helper launch; anything else goes on to the hub's own parsing.</summary>
    public static bool IsLaunch(string[] args) =>
        args.Length >= 4 && args[0] == "--player" && args[2] == "--parent" && int.TryParse(args[3], out _);

    /// <returns>The process's exit code.</returns>
    public static int Run(string[] args) => throw new NotImplementedException("[player]");
}
