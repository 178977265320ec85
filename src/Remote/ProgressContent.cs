using System.Net;

namespace HubDesktop.Remote;

/// <summary>
/// A request body read from a stream in chunks, reporting the bytes sent so far and stopping when
/// <see cref="Cancel"/> fires, so a cancelled send stops mid-file.
/// </summary>
internal sealed class ProgressContent : HttpContent
{
    private readonly Stream _source;
    private readonly Action<long> _progress;

    public ProgressContent(Stream source, Action<long> progress, CancellationTokenSource cancel)
    {
        _source = source;
        _progress = progress;
        Cancel = cancel;
    }

    /// <summary>Cancelling it stops the body being read.</summary>
    public CancellationTokenSource Cancel { get; }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        var buffer = new byte[64 * 1024];
        long sent = 0;
        // Checked between chunks as well: a write to the request stream needn't look at the token.
        for (int n; (n = await _source.ReadAsync(buffer, 0, buffer.Length, Cancel.Token)) > 0;)
        {
            Cancel.Token.ThrowIfCancellationRequested();
            await stream.WriteAsync(buffer, 0, n, Cancel.Token);
            _progress(sent += n);
        }
    }

    /// <summary>A file's length is known, so the body goes with a Content-Length rather than in chunks.</summary>
    protected override bool TryComputeLength(out long length)
    {
        length = _source.CanSeek ? _source.Length : -1;
        return _source.CanSeek;
    }

    /// <summary>The sender hands over the open file and the token source with the body, and disposes only the request.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) { _source.Dispose(); Cancel.Dispose(); }
        base.Dispose(disposing);
    }
}
