namespace HubDesktop.Downloads;

/// <summary>The transfer half of the smaller-copy download: following the copy while the server encodes it,
/// and fetching byte ranges of it. Comes with [downloads].</summary>
internal sealed partial class EncodeDownloadService
{
    /// <summary>Fetches what the server has of the copy from <paramref name="pos"/> on, writing it in place;
    /// returns the new position and false if the server started the copy again.</summary>
    private Task<(long Pos, bool SameGeneration)> FollowAsync(Job job, FileStream file, long pos, long dataStart,
        string generation, CancellationToken ct) => throw new NotImplementedException("[downloads]");

    /// <summary>Fetches bytes <paramref name="from"/> up to <paramref name="to"/> of the copy and writes them
    /// at the same place in the file.</summary>
    private Task RangeAsync(Job job, FileStream file, long from, long to, CancellationToken ct)
        => throw new NotImplementedException("[downloads]");
}
