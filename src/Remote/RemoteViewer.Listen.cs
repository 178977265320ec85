namespace HubDesktop.Remote;

/// <summary>The listening half: one viewer connection to the Hub per other PC. Comes with [remote].</summary>
internal sealed partial class RemoteViewer
{
    /// <summary>Holds a viewer connection to the Hub for <paramref name="hostId"/> until <paramref name="ct"/>
    /// is cancelled; files that PC sends arrive through it.</summary>
    private Task ListenAsync(string hostId, CancellationToken ct) => throw new NotImplementedException("[remote]");
}
