namespace HubDesktop.Streaming;

/// <summary>Where the broadcast is. Idle comes first, so a publisher that never started reads as
/// idle.</summary>
public enum StreamState
{
    Idle,
    Connecting,
    Streaming,
    Error,
}
