namespace HubDesktop.Player;

/// <summary>What the player tells whoever owns it: <see cref="PlayerService"/> in the hub, or the helper process,
/// which sends the same four over its pipe as the "state", "error", "closed" and "show-hub" messages.</summary>
internal interface IPlayerHost
{
    /// <summary>Changed state for the page ("time", "paused", "duration", ...).</summary>
    void PostState(Dictionary<string, object?> fields);
    void PostError(string message, double session);
    void OnClosed(double session);
    void ShowHub();
}
