using System.Net;
using System.Net.Http.Headers;

namespace HubDesktop.Downloads;

/// <summary>The transfer half of the smaller-copy download: following the copy while the server encodes it,
/// and fetching byte ranges of it. Every piece of the copy comes with the server's
/// <see cref="GenerationHeader"/>, which changes when the server starts the encode again.</summary>
internal sealed partial class EncodeDownloadService
{
    /// <summary>The copy's generation, on every answer of the copy's address.</summary>
    private const string GenerationHeader = "X-Encode-Generation";

    /// <summary>Fetches what the server has of the copy from <paramref name="pos"/> on, writing it in place;
    /// returns the new position and false if the server started the copy again.</summary>
    private async Task<(long Pos, bool SameGeneration)> FollowAsync(Job job, FileStream file, long pos, long dataStart,
        string generation, CancellationToken ct)
    {
        // Each answer holds what the copy had when it was asked for, so asking again gets what came since;
        // an empty answer (416) means it is all here for now.
        while (true)
        {
            var start = pos;
            try
            {
                using var response = await SendAsync(job, pos, null, ct);
                if (response.Headers.TryGetValues(GenerationHeader, out var values) && values.FirstOrDefault() != generation)
                    return (pos, false);
                // Caught up, or the job is gone: the caller asks the job which.
                if (response.StatusCode is HttpStatusCode.RequestedRangeNotSatisfiable or HttpStatusCode.NotFound
                    or HttpStatusCode.Forbidden)
                    return (pos, true);
                pos = await CopyAsync(job, response, file, pos, null, ct);
            }
            // A dropped connection or a stalled read keeps what came; the job's state decides what next.
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException
                && !ct.IsCancellationRequested)
            {
                Log.Info($"encode download {job.Id}: following stopped at {pos} ({ex.Message})");
                return (pos, true);
            }
            if (pos == start) return (pos, true);
        }
    }

    /// <summary>Fetches bytes <paramref name="from"/> up to <paramref name="to"/> of the copy and writes them
    /// at the same place in the file.</summary>
    private async Task RangeAsync(Job job, FileStream file, long from, long to, CancellationToken ct)
    {
        if (to <= from) return;
        using var response = await SendAsync(job, from, to - 1, ct);
        if (await CopyAsync(job, response, file, from, to, ct) != to)
            throw new Problem("The copy came down short.");
    }

    private static async Task<HttpResponseMessage> SendAsync(Job job, long from, long? last, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, job.FileUrl);
        request.Headers.UserAgent.ParseAdd("AC-Server Hub");
        request.Headers.Range = new RangeHeaderValue(from, last);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(TimeSpan.FromSeconds(30));
        return await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, wait.Token);
    }

    /// <summary>Writes the answer's body at <paramref name="pos"/>, returning the position after it. Only
    /// the part asked for is taken: a body from elsewhere in the copy would land in the wrong place.</summary>
    private async Task<long> CopyAsync(Job job, HttpResponseMessage response, FileStream file, long pos, long? to,
        CancellationToken ct)
    {
        if (response.StatusCode != HttpStatusCode.PartialContent || response.Content.Headers.ContentRange?.From != pos)
            throw new Problem($"The server didn't send the part of the copy asked for ({(int)response.StatusCode}).");
        using var body = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[1 << 16];
        file.Position = pos;
        while (to is null || pos < to)
        {
            int n;
            // A minute without a byte is a stall, not the end of the copy.
            using (var read = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                read.CancelAfter(TimeSpan.FromSeconds(60));
                n = await body.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, (to ?? long.MaxValue) - pos), read.Token);
            }
            if (n == 0) break;
            await file.WriteAsync(buffer, 0, n, ct);
            pos += n;
            job.Received = file.Length;
            _dirty = true;
        }
        await file.FlushAsync(ct);
        return pos;
    }
}
