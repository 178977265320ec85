using System.Net;

namespace HubDesktop.Remote;

/// <summary>
/// A request body read from a stream in chunks, reporting the bytes sent so far and stopping when
/// <see cref="Cancel"/> fires, so a cancelled send stops mid-file. Comes with [remote].
/// </summary>
internal sealed class ProgressContent : HttpContent
{
    public ProgressContent(Stream source, Action<long> progress, CancellationTokenSource cancel)
        => throw new NotImplementedException("[remote]");

    /// <summary>Cancelling it stops the body being read.</summary>
    public CancellationTokenSource Cancel => throw new NotImplementedException("[remote]");

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => throw new NotImplementedException("[remote]");

    protected override bool TryComputeLength(out long length) => throw new NotImplementedException("[remote]");
}
