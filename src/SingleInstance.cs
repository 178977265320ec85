using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace HubDesktop;

/// <summary>
/// One running copy per data folder: the first copy holds a lock file and listens on a pipe; a later
/// launch on the same folder hands its one command line to it and leaves.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private readonly string _pipeName;
    private readonly FileStream? _lock;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<string> _early = [];
    private Action<string>? _received;

    /// <summary>True when this process is the running copy for its data folder.</summary>
    public bool IsFirst { get; }

    /// <summary>A command from a later launch. Commands that came before anyone listened are handed
    /// to the first handler.</summary>
    public event Action<string>? CommandReceived
    {
        add
        {
            string[] early;
            lock (_early) { _received += value; early = [.. _early]; _early.Clear(); }
            foreach (var command in early) value?.Invoke(command);
        }
        remove { lock (_early) _received -= value; }
    }

    public SingleInstance(string dataDir)
    {
        _pipeName = PipeName(dataDir);
        Directory.CreateDirectory(dataDir);
        try
        {
            var file = new FileStream(Path.Combine(dataDir, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try { file.Lock(0, 1); _lock = file; IsFirst = true; }
            catch (IOException) { file.Dispose(); }
        }
        catch (IOException) { }
        if (IsFirst) _ = ListenAsync();
    }

    /// <summary>The pipe's name follows the data folder, so each folder has its own running copy.</summary>
    private static string PipeName(string dataDir)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(dataDir).TrimEnd('\\', '/').ToLowerInvariant()));
        return "ACServerHub-" + Convert.ToHexString(hash, 0, 12);
    }

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(_stop.Token);
                using var reader = new StreamReader(pipe, new UTF8Encoding(false));
                var line = await reader.ReadLineAsync();
                if (string.IsNullOrWhiteSpace(line)) continue;
                Action<string>? received;
                lock (_early) { received = _received; if (received == null) _early.Add(line!); }
                received?.Invoke(line!);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                if (_stop.IsCancellationRequested) return;
                Log.Error("instance pipe", ex);
                await Task.Delay(500);
            }
        }
    }

    /// <summary>Hands the command to the running copy.</summary>
    public void SendToFirst(string command)
    {
        if (!Send(_pipeName, command)) Log.Info("couldn't reach the running copy");
    }

    /// <summary>Hands the command to the copy running on that data folder; false when none runs.</summary>
    public static bool TrySend(string dataDir, string command) => Send(PipeName(dataDir), command);

    private static bool Send(string pipeName, string command)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            pipe.Connect(3000);
            var bytes = new UTF8Encoding(false).GetBytes(command.Replace('\n', ' ') + "\n");
            pipe.Write(bytes, 0, bytes.Length);
            pipe.Flush();
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _lock?.Dispose();
    }
}
