namespace HubDesktop.Remote;

/// <summary>What this app and the Hub's server agree on for moves that can take another door than the front one.</summary>
internal static class SharedServer
{
    /// <summary>The cookie naming the door (scheme and authority, escaped) a move goes through, so the Hub can
    /// tell a LAN or direct move from one through the front door.</summary>
    public const string RouteCookie = "hub-route";
}
