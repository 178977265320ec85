/*
 * Runs a separate browser executable as a child process and exchanges one JSON object per line
 * with it over a private named pipe. Launch creates the pipe and starts the process. RunPipeAsync
 * waits for the child to connect, checks the client's process id, installs the writer on the UI
 * thread and flushes commands that Send queued. It then reads lines, handing replies to
 * RequestAsync callers by id, logging log lines and raising other messages on the UI thread.
 * OnExited clears the shared writer, queue and pending requests, and relaunches the browser a
 * limited number of times.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace HubDesktop;

internal sealed class BrowserHost : IDisposable
{
    public const string ExeName = "SolraTixBrowser.exe";

    private readonly HubApp _app;
    private readonly string _exe;
    /// <summary>
    /// Guards _writer and _queue, so a line can't be queued after the queue was flushed and lines
    /// written from different threads don't interleave on the pipe.
    /// </summary>
    private readonly object _sendLock = new();
    /// <summary>
    /// Pending requests keyed by id: the reader loop completes them, OnExited fails them, and
    /// RequestAsync removes its own entry whatever the outcome.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _requests = new();
    /// <summary>
    /// Capped at 500 lines in Send, written in order once connected, and cleared when the process
    /// exits.
    /// </summary>
    private readonly List<string> _queue = new(); // commands sent before the browser connects
    /// <summary>
    /// UTC times of recent automatic relaunches; OnExited prunes entries older than two minutes.
    /// </summary>
    private readonly List<DateTime> _restarts = new();

    private Process? _process;
    private StreamWriter? _writer;
    /// <summary>
    /// Completed when a browser connects and replaced by an uncompleted source when it exits, so
    /// RequestAsync always waits on the current connection.
    /// </summary>
    private TaskCompletionSource _connected = NewConnectedSource();
    private int _nextRequestId;
    private bool _disposed;

    /// <summary>Raised on the UI thread when the browser has connected.</summary>
    public event Action? Connected;

    /// <summary>Raised on the UI thread when a connected browser goes away unexpectedly.</summary>
    public event Action? Disconnected;

    /// <summary>Raised on the UI thread with the browser's messages that are neither replies nor
    /// log lines.</summary>
    public event Action<string, JsonElement>? EventReceived;

    /// <summary>
    /// True from launch until OnExited, including the time before the pipe connects.
    /// </summary>
    public bool IsStarted => _process != null;
    public bool IsConnected { get; private set; }

    /// <summary>The browser's process id while it's running.</summary>
    public int? ProcessId { get; private set; }

    BrowserHost(HubApp app, string exe)
    {
        _app = app;
        _exe = exe;
    }

    /// <summary>A host for the browser beside this program, or <see langword="null"/> when it isn't
    /// there.</summary>
    public static BrowserHost? Create(HubApp app)
    {
        var exe = FindExecutable();
        return exe == null ? null : new BrowserHost(app, exe);
    }

    /// <summary>Where the browser lives, or <see langword="null"/>: beside this program in the
    /// installed build, or in the build folder at the root when running from source.</summary>
    public static string? FindExecutable()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "browser", ExeName);
        if (File.Exists(beside))
        {
            return beside;
        }
        // Otherwise walks up through each parent of the base directory to the root and returns the
        // first "browser-dist" folder holding the executable.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var fromSource = Path.Combine(dir.FullName, "browser-dist", ExeName);
            if (File.Exists(fromSource))
            {
                return fromSource;
            }
        }
        return null;
    }

    /// <summary>Start the browser process.</summary>
    public void Start()
    {
        // Does nothing while a process exists or after Dispose; relaunching after an exit happens
        // in OnExited instead.
        if (_process != null || _disposed)
        {
            return;
        }
        Launch();
    }

    /// <summary>Launches one browser process and sets up its pipe.</summary>
    void Launch()
    {
        // The process id plus a fresh GUID gives each launch a distinct pipe name.
        var pipeName = $"SolraTix-{Environment.ProcessId}-{Guid.NewGuid():N}";
        NamedPipeServerStream pipe;
        Process process;
        try
        {
            // A single instance means no second client can connect; CurrentUserOnly restricts
            // clients to this user, and Asynchronous allows the awaited connect and reads.
            pipe = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

            var psi = new ProcessStartInfo(_exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(_exe),
            };
            // ArgumentList passes each argument separately, so paths containing spaces arrive
            // intact.
            psi.ArgumentList.Add("--hub-pipe=" + pipeName);
            psi.ArgumentList.Add("--hub-data=" + _app.Options.DataDir);
            psi.ArgumentList.Add($"--hub-server={_app.Settings.ServerUri}");
            psi.ArgumentList.Add("--hub-exe=" + Environment.ProcessPath);
            psi.ArgumentList.Add("--hub-aumid=" + AppIdentity.UserModelId);
            if (_app.Options.DebugPort is { } port)
            {
                psi.ArgumentList.Add($"--remote-debugging-port={port}");
            }
            // A null from Process.Start takes the same failure path as an exception.
            process = Process.Start(psi) ?? throw new InvalidOperationException("it didn't start");
        }
        catch (Exception ex)
        {
            Log.Error("starting the browser", ex);
            // Fail ends the app, so a failed launch is fatal, including a relaunch started by
            // OnExited.
            Fail("AC-Server Hub couldn't start its browser.\n\n" + ex.Message);
            return;
        }

        _process = process;
        ProcessId = process.Id;
        // Exited only fires with EnableRaisingEvents set; passing this process lets OnExited
        // ignore exits of a process that was already replaced.
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) => _app.RunOnUi(() => OnExited(process));
        Log.Info($"browser started (pid {process.Id})");

        // Not awaited: RunPipeAsync catches its own errors and owns the pipe from here.
        _ = RunPipeAsync(pipe, process);
    }

    async Task RunPipeAsync(NamedPipeServerStream pipe, Process process)
    {
        // The pipe must be closed even when connecting it fails.
        using (pipe)
        {
            try
            {
                // The browser gets 60 seconds to connect; on timeout the wait throws and the
                // process is killed below.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    await pipe.WaitForConnectionAsync(timeout.Token);
                }

                // Only the launched process may use the pipe; any other client gets the browser
                // killed, which then goes through OnExited's relaunch limit.
                if (!NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var clientProcessId) || clientProcessId != process.Id)
                {
                    Log.Info($"browser pipe: unexpected client {clientProcessId}");
                    try { process.Kill(true); } catch { }
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error("browser pipe", ex);
                // Without the pipe the browser is of no use.
                try { process.Kill(true); } catch { }
                return;
            }

            // No byte order mark and "\n" endings keep each command to exactly one JSON line;
            // AutoFlush sends it at once.
            var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            // Lets the read loop wait until the UI thread has installed this writer or rejected
            // the connection.
            var connected = new TaskCompletionSource();
            _app.RunOnUi(() =>
            {
                // The browser was replaced or had exited before this ran. Its writer is not
                // installed, and the read below is called off, so its pipe is closed.
                if (_process != process)
                {
                    connected.TrySetCanceled();
                    return;
                }
                lock (_sendLock)
                {
                    _writer = writer;
                }
                IsConnected = true;
                // The finally block flushes the queue and completes both sources even if a
                // Connected handler throws, so queued commands and waiting requests aren't left
                // hanging.
                try
                {
                    Connected?.Invoke();
                }
                finally
                {
                    string[] queued;
                    lock (_sendLock)
                    {
                        // The queue is copied and cleared under the lock and then written in its
                        // original order; a Send arriving now already sees _writer set and writes
                        // directly.
                        queued = _queue.ToArray();
                        _queue.Clear();
                    }
                    foreach (var line in queued)
                    {
                        Write(line);
                    }
                    _connected.TrySetResult();
                    connected.TrySetResult();
                }
            });

            // If the UI callback cancelled the source, this await throws outside the try below and
            // the using block closes the pipe.
            await connected.Task;
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8);
                while (await reader.ReadLineAsync() is { } line)
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }
                    JsonElement message;
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        // Clone copies the element out of the document disposed at the end of this
                        // block, so the message stays valid later on the UI thread.
                        message = doc.RootElement.Clone();
                    }
                    catch (JsonException)
                    {
                        continue;
                    }
                    if (!(message.TryGetProperty("ev", out var ev) && ev.GetString() is { } name))
                    {
                        continue;
                    }
                    switch (name)
                    {
                        case "reply":
                            // A reply without an integer id is dropped, and one whose id is no
                            // longer pending (timed out or failed) is ignored.
                            if (!message.TryGetProperty("id", out var idProp) || !idProp.TryGetInt32(out var id))
                            {
                                continue;
                            }
                            if (_requests.TryRemove(id, out var waiting))
                            {
                                // The source runs continuations asynchronously, so the waiting
                                // caller doesn't resume on this read loop.
                                waiting.TrySetResult(message);
                            }
                            continue;
                        case "log":
                            Log.Info("browser: " + (message.TryGetProperty("text", out var text) ? text.GetString() : ""));
                            continue;
                    }
                    _app.RunOnUi(() => EventReceived?.Invoke(name, message));
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // the browser went away
            }
            catch (Exception ex)
            {
                // Any error ends the read loop; the using block closes the pipe and the state is
                // cleared by OnExited when the process ends.
                Log.Error("browser pipe", ex);
            }
        }
    }

    void OnExited(Process process)
    {
        // Ignores the exit of a process that is no longer the current one.
        if (_process != process)
        {
            return;
        }
        // Read before Dispose; SafeExitCode turns an unavailable code into null.
        var exitCode = SafeExitCode(process);
        process.Dispose();
        _process = null;
        ProcessId = null;
        var wasConnected = IsConnected;
        IsConnected = false;
        lock (_sendLock)
        {
            _writer = null;
            _queue.Clear();
        }
        // Each pending request fails with an IOException so callers don't wait out their timeout;
        // TryRemove ensures one completion per request.
        foreach (var (id, waiting) in _requests)
        {
            if (_requests.TryRemove(id, out _))
            {
                waiting.TrySetException(new IOException("The browser closed."));
            }
        }
        _connected = NewConnectedSource();

        // During Dispose or app shutdown only the cleanup above happens: no event and no relaunch.
        if (_disposed || _app.Exiting)
        {
            return;
        }
        Log.Info($"browser exited unexpectedly (code {exitCode})");
        if (wasConnected)
        {
            Disconnected?.Invoke();
        }

        // Bounded so a browser that can't stay up doesn't loop forever.
        var now = DateTime.UtcNow;
        // Restarts older than two minutes are dropped first. Exits at 0, 10, 20 and 30 seconds are
        // each relaunched; a fifth at 40 seconds finds four entries and calls Fail.
        _restarts.RemoveAll(t => now - t > TimeSpan.FromMinutes(2));
        if (_restarts.Count >= 4)
        {
            Fail("AC-Server Hub's browser keeps closing unexpectedly. Try reinstalling AC-Server Hub.");
            return;
        }
        _restarts.Add(now);
        // Relaunches after one second on the UI thread, checking disposal and shutdown again since
        // either can happen during the delay.
        Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
        {
            _app.RunOnUi(() =>
            {
                if (!_disposed && !_app.Exiting)
                {
                    Launch();
                }
            });
        });
    }

    static int? SafeExitCode(Process process)
    {
        try { return process.ExitCode; } catch { return null; }
    }

    void Fail(string message)
    {
        // The modal dialog blocks until dismissed, and only then is the app asked to exit.
        System.Windows.Forms.MessageBox.Show(message, "AC-Server Hub",
            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        _app.Exit(false, false);
    }

    /// <summary>
    /// Keeps awaiting code from running synchronously inside TrySetResult on the UI thread.
    /// </summary>
    static TaskCompletionSource NewConnectedSource() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Sends a command. Before the browser is connected the line is queued; after it has
    /// gone away it's dropped.</summary>
    public void Send(object command)
    {
        var line = JsonSerializer.Serialize(command);
        lock (_sendLock)
        {
            if (_writer == null)
            {
                // Before connecting, a line is queued only while a process exists and fewer than
                // 500 lines are waiting; otherwise it is dropped silently.
                if (_process != null && _queue.Count < 500)
                {
                    _queue.Add(line);
                }
                return;
            }
        }
        // Write rechecks _writer under the lock, so a line racing with OnExited is dropped rather
        // than written to a closed pipe.
        Write(line);
    }

    void Write(string line)
    {
        lock (_sendLock)
        {
            try
            {
                _writer?.WriteLine(line);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // shutting down
            }
        }
    }

    /// <summary>Sends a request to the browser and waits for its reply. Throws if the browser isn't
    /// there, goes away, or doesn't answer in time.</summary>
    public async Task<JsonElement> RequestAsync(Dictionary<string, object?> command, TimeSpan timeout)
    {
        // The timeout applies to connecting and again to the reply, so with 20 seconds a call can
        // take up to 40 seconds before TimeoutException.
        await _connected.Task.WaitAsync(timeout);
        // The waiter is registered before the command is sent, so even a quick reply finds it.
        var id = Interlocked.Increment(ref _nextRequestId);
        var waiting = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _requests[id] = waiting;
        // The id is written into the caller's own dictionary.
        command["id"] = id;
        Send(command);
        try
        {
            var reply = await waiting.Task.WaitAsync(timeout);
            // A reply carrying "error" becomes an IOException with that text.
            if (reply.TryGetProperty("error", out var error))
            {
                throw new IOException(error.GetString());
            }
            return reply;
        }
        finally
        {
            // Runs on timeout and error as well, so a late reply for this id is ignored by the
            // read loop.
            _requests.TryRemove(id, out _);
        }
    }

    /// <summary>Lets the browser's process take the foreground.</summary>
    public void AllowForeground()
    {
        if (ProcessId is { } processId)
        {
            NativeMethods.AllowSetForegroundWindow(processId);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first, so an exit caused by the shutdown below skips the relaunch in OnExited.
        _disposed = true;
        var process = _process;
        if (process == null)
        {
            return;
        }
        try
        {
            // A connected browser is asked to quit and given six seconds before its process tree
            // is killed; otherwise it is killed at once. Errors, such as the process already being
            // gone, are swallowed.
            if (IsConnected)
            {
                Send(new { cmd = "quit" });
                if (!process.WaitForExit(6000))
                {
                    process.Kill(true);
                }
            }
            else
            {
                process.Kill(true);
            }
        }
        catch
        {
        }
        lock (_sendLock)
        {
            _writer = null;
        }
    }
}
