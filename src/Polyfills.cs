/*
 * Lets code written against .NET 8 build for .NET Framework 4.8 and Mono. C# extension blocks
 * attach the missing static and instance members to the framework's own types. Where a whole type
 * is absent, a small class with the same name and namespace fills the gap. Most members forward to
 * the older overload that takes an array, offset and count, or wrap a synchronous call in
 * Task.Run. Two pieces of shared state live at the bottom: one Random for Random.Shared, and a
 * weak table that gives each ProcessStartInfo a single argument list, which rewrites Arguments on
 * every change.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace HubDesktop
{

/// <summary>
/// The .NET 8 APIs that the code calls and .NET Framework 4.8 lacks, so the code compiles unchanged on
/// net48 (and so runs under Mono). Only what a line of the program calls is here.
/// </summary>
internal static class Polyfills
{
    extension(File)
    {
        // With overwrite, an existing destination is replaced through File.Replace, with no backup
        // file. Otherwise File.Move runs and fails if the destination exists.
        public static void Move(string source, string destination, bool overwrite)
        {
            // Replace renames over the old file in one step, as .NET 8 does, so no reader finds it gone.
            if (overwrite && File.Exists(destination)) File.Replace(source, destination, null);
            else File.Move(source, destination);
        }
    }

    extension(Environment)
    {
        // Looks up the current process on every read.
        public static int ProcessId => Process.GetCurrentProcess().Id;

        /// <summary>This program's .exe (under Mono, not the mono binary that runs it).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(DateTime)
    {
        // Built with DateTimeKind.Utc so the epoch compares and subtracts as UTC.
        public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    extension(Math)
    {
        // The lower bound is tested first, so when min > max the result is min; Clamp(5, 10, 0)
        // gives 10.
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => ToHexString(bytes, 0, bytes.Length);

        public static string ToHexString(byte[] bytes, int offset, int length)
        {
            var sb = new StringBuilder(length * 2);
            // Two upper-case hex digits per byte, so { 0x0A, 0xFF } gives "0AFF".
            for (var i = offset; i < offset + length; i++) sb.Append(bytes[i].ToString("X2"));
            return sb.ToString();
        }
    }

    extension(PipeOptions)
    {
        /// <summary>Not in net48; Mono's pipes are Unix sockets in the user's own temp folder.</summary>
        public static PipeOptions CurrentUserOnly => PipeOptions.None;
    }

    /// <summary>
    /// The weak table hands back the same collection for the same ProcessStartInfo. Repeated
    /// ArgumentList.Add calls therefore build one list, and the list lives as long as that object.
    /// </summary>
    extension(ProcessStartInfo psi)
    {
        /// <summary>Arguments one by one, quoted into <see cref="ProcessStartInfo.Arguments"/> as the
        /// Windows command line rules read them.</summary>
        public Collection<string> ArgumentList => ArgumentLists.GetValue(psi, p => new ArgumentCollection(p));
    }

    extension(Process process)
    {
        /// <summary>Kills the process and, with <paramref name="entireProcessTree"/>, the processes it started.</summary>
        public void Kill(bool entireProcessTree)
        {
            // Children are killed first, each through this same method with true, so grandchildren
            // go too. A child that has already exited makes GetProcessById throw
            // ArgumentException, which is skipped. Without /proc only the process itself is
            // killed.
            if (entireProcessTree)
                foreach (var child in Children(process.Id))
                    try { Process.GetProcessById(child).Kill(true); } catch (ArgumentException) { }
            process.Kill();
        }

        // Polls every 100 ms, so a cancellation is noticed within about that time and surfaces as
        // OperationCanceledException.
        public Task WaitForExitAsync(CancellationToken ct = default) => Task.Run(() =>
        {
            while (!process.WaitForExit(100)) ct.ThrowIfCancellationRequested();
        }, ct);
    }

    extension(Task task)
    {
        public Task WaitAsync(TimeSpan timeout) => task.WaitAsync(timeout, CancellationToken.None);
        public Task WaitAsync(CancellationToken ct) => task.WaitAsync(Timeout.InfiniteTimeSpan, ct);

        // Whichever finishes first wins: the task, the timeout, or the caller's token. An infinite
        // timeout leaves only the task and the token.
        public async Task WaitAsync(TimeSpan timeout, CancellationToken ct)
        {
            // A linked source, so the delay can be cancelled here without touching the caller's
            // token.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var done = await Task.WhenAny(task, Task.Delay(timeout, cts.Token)).ConfigureAwait(false);
            if (done != task)
            {
                // The delay ended first. If the caller's token caused it, a cancellation is
                // thrown; otherwise the timeout elapsed.
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException();
            }
            // Stops the pending delay so its timer doesn't stay alive after the task has won.
            cts.Cancel();
            // Awaiting the finished task passes on its own exception or cancellation.
            await task.ConfigureAwait(false);
        }
    }

    extension<T>(Task<T> task)
    {
        public Task<T> WaitAsync(TimeSpan timeout) => task.WaitAsync(timeout, CancellationToken.None);
        public Task<T> WaitAsync(CancellationToken ct) => task.WaitAsync(Timeout.InfiniteTimeSpan, ct);

        public async Task<T> WaitAsync(TimeSpan timeout, CancellationToken ct)
        {
            await ((Task)task).WaitAsync(timeout, ct).ConfigureAwait(false);
            // The task has already completed at this point, so Result doesn't block.
            return task.Result;
        }
    }

    extension<TKey, TValue>(KeyValuePair<TKey, TValue> pair)
    {
        // Lets a dictionary be read with foreach (var (key, value) in ...).
        public void Deconstruct(out TKey key, out TValue value) { key = pair.Key; value = pair.Value; }
    }

    extension(Stream stream)
    {
        public void Write(byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
    }

    extension(string s)
    {
        // An empty string never starts or ends with any character.
        public bool StartsWith(char c) => s.Length > 0 && s[0] == c;
        public bool EndsWith(char c) => s.Length > 0 && s[s.Length - 1] == c;
    }

    extension(FolderBrowserDialog dialog)
    {
        // The value is ignored and always reads as false.
        public bool UseDescriptionForTitle { get => false; set { } }
        // The old dialog opens at SelectedPath, so the start folder is routed there.
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }


    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(nint value)
    {
        public long ToInt64() => value;
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(MathF)
    {
        // Change of base: ln x / ln 2, so Log2(8) gives 3.
        public static float Log2(float x) => (float)(Math.Log(x) / Math.Log(2));
    }

    extension(char)
    {
        public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';
        // ASCII only; letters with accents and other scripts are rejected.
        public static bool IsAsciiLetterOrDigit(char c) => c is >= '0' and <= '9' or >= 'a' and <= 'z' or >= 'A' and <= 'Z';
    }

    extension(StringSplitOptions)
    {
        // net48's own Split ignores this flag, so the Split below tests for it itself.
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(string s)
    {
        public string[] Split(char separator, StringSplitOptions options)
        {
            var parts = s.Split(separator).AsEnumerable();
            // Trimming runs before empty entries are removed. With both options, "a, ,b" gives
            // ["a", "b"]; without trimming the " " entry would be kept.
            if ((options & StringSplitOptions.TrimEntries) != 0) parts = parts.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return [.. parts];
        }

        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var sb = new StringBuilder();
            int at = 0, found;
            // An empty oldValue makes no replacement and returns a copy. The scan resumes after
            // each match, so inserted text is never searched again: "aa" with "a" → "aa" gives
            // "aaaa".
            while (oldValue.Length > 0 && (found = s.IndexOf(oldValue, at, comparison)) >= 0)
            {
                sb.Append(s, at, found - at).Append(newValue);
                at = found + oldValue.Length;
            }
            return sb.Append(s, at, s.Length - at).ToString();
        }
    }

    extension(Environment)
    {
        // Stopwatch ticks converted to milliseconds.
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    extension(Random)
    {
        public static Random Shared => SharedRandom;
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode InsufficientStorage => (HttpStatusCode)507;
    }

    extension(Path)
    {
        public static string GetRelativePath(string relativeTo, string path)
        {
            // The trailing separator makes the Uri treat relativeTo as a folder. C:\a and
            // C:\a\b\c.txt then give b\c.txt; without it the result would be computed from C:\ and
            // read a/b/c.txt.
            var from = new Uri(Path.GetFullPath(relativeTo).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            // Uri escapes characters such as spaces (%20), which are turned back here; its '/'
            // separators are then swapped for the platform's.
            var relative = Uri.UnescapeDataString(from.MakeRelativeUri(new Uri(Path.GetFullPath(path))).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }

        // Counts Unix-rooted "/...", UNC "\\..." and a drive letter followed by a separator.
        // "C:foo" and "\foo" don't count.
        public static bool IsPathFullyQualified(string path) =>
            path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith(@"\\", StringComparison.Ordinal)
            || (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/');
    }

    extension(File)
    {
        public static Task AppendAllTextAsync(string path, string text) => Task.Run(() => File.AppendAllText(path, text));
    }

    extension(Marshal)
    {
        public static string? PtrToStringUTF8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null;
            // Counts bytes up to the terminating zero, which is not copied; a null pointer gives
            // null.
            var length = 0;
            while (Marshal.ReadByte(ptr, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(ptr, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        public static IntPtr StringToCoTaskMemUTF8(string s)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            var ptr = Marshal.AllocCoTaskMem(bytes.Length + 1);
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            // A terminating zero byte follows the UTF-8 bytes; the block comes from
            // AllocCoTaskMem, whose counterpart for freeing is FreeCoTaskMem.
            Marshal.WriteByte(ptr, bytes.Length, 0);
            return ptr;
        }
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
    }

    extension(HashAlgorithm hash)
    {
        // Hashes on a pool thread; the token only prevents a start that hasn't happened yet.
        public Task<byte[]> ComputeHashAsync(Stream stream, CancellationToken ct) => Task.Run(() => hash.ComputeHash(stream), ct);
    }

    extension(RandomNumberGenerator)
    {
        public static byte[] GetBytes(int count)
        {
            var bytes = new byte[count];
            using var rng = RandomNumberGenerator.Create();
            // Fills count bytes from the platform's cryptographic generator; a count of 0 gives an
            // empty array.
            rng.GetBytes(bytes);
            return bytes;
        }
    }

    extension(Task task)
    {
        // Only RanToCompletion counts; faulted and cancelled tasks don't.
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
    {
        public TValue? GetValueOrDefault(TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
        public TValue GetValueOrDefault(TKey key, TValue fallback) => dictionary.TryGetValue(key, out var value) ? value : fallback;
    }

    extension<T>(IEnumerable<T> source)
    {
        // Sorts the whole sequence and takes the first; an empty one gives default.
        public T? MinBy<TKey>(Func<T, TKey> key) => source.OrderBy(key).FirstOrDefault();
    }

    extension(Stream stream)
    {
        public int Read(byte[] buffer) => stream.Read(buffer, 0, buffer.Length);

        // net48 streams read only into arrays, so the data passes through a temporary array and
        // only the n bytes read are copied into the span.
        public int Read(Span<byte> buffer)
        {
            var bytes = new byte[buffer.Length];
            var n = stream.Read(bytes, 0, bytes.Length);
            bytes.AsSpan(0, n).CopyTo(buffer);
            return n;
        }
        public void Write(ReadOnlySpan<byte> bytes) => stream.Write(bytes.ToArray(), 0, bytes.Length);
        public Task<int> ReadAsync(byte[] buffer, CancellationToken ct) => stream.ReadAsync(buffer, 0, buffer.Length, ct);
        public Task WriteAsync(byte[] buffer, CancellationToken ct) => stream.WriteAsync(buffer, 0, buffer.Length, ct);

        // When the memory wraps an array, that array is written directly; otherwise it is copied
        // into a new one.
        public Task WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct) =>
            MemoryMarshal.TryGetArray(buffer, out var segment)
                ? stream.WriteAsync(segment.Array!, segment.Offset, segment.Count, ct)
                : stream.WriteAsync(buffer.ToArray(), 0, buffer.Length, ct);

        public async Task ReadExactlyAsync(byte[] buffer, CancellationToken ct)
        {
            // Reads again until the buffer is full, because one read may return fewer bytes. A 0
            // before then means the stream ended early.
            for (var done = 0; done < buffer.Length;)
            {
                var n = await stream.ReadAsync(buffer, done, buffer.Length - done, ct).ConfigureAwait(false);
                if (n == 0) throw new EndOfStreamException();
                done += n;
            }
        }

        // Disposes synchronously and returns an already completed ValueTask.
        public ValueTask DisposeAsync() { stream.Dispose(); return default; }
    }

    extension(HttpContent content)
    {
        public Task<Stream> ReadAsStreamAsync(CancellationToken ct) => content.ReadAsStreamAsync();
        public Task<string> ReadAsStringAsync(CancellationToken ct) => content.ReadAsStringAsync();
    }

    extension(UdpClient udp)
    {
        public async Task<UdpReceiveResult> ReceiveAsync(CancellationToken ct)
        {
            // Cancellation disposes the client, which ends the pending receive. The
            // ObjectDisposedException that follows is turned into a cancellation. After that the
            // client can't be used again.
            using (ct.Register(udp.Dispose)) 
            {
                try { return await udp.ReceiveAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            }
        }
    }

    extension(TcpClient tcp)
    {
        public async Task ConnectAsync(string host, int port, CancellationToken ct)
        {
            // Same pattern as the receive above, except that any exception raised once the token
            // is cancelled is reported as a cancellation.
            using (ct.Register(tcp.Dispose))
            {
                try { await tcp.ConnectAsync(host, port).ConfigureAwait(false); }
                catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            }
        }
    }

    extension(SslStream ssl)
    {
        // Only TargetHost is taken from the options. The token is applied through the WaitAsync
        // above, so a cancellation ends the wait.
        public Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken ct) =>
            ssl.AuthenticateAsClientAsync(options.TargetHost).WaitAsync(ct);
    }

    extension(WebSocket socket)
    {
        public Task SendAsync(byte[] buffer, WebSocketMessageType type, bool endOfMessage, CancellationToken ct) =>
            socket.SendAsync(new ArraySegment<byte>(buffer), type, endOfMessage, ct);
        public Task<WebSocketReceiveResult> ReceiveAsync(byte[] buffer, CancellationToken ct) =>
            socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
    }

    extension(ClientWebSocket socket)
    {
        /// <summary>net48 doesn't report the status of a refused upgrade.</summary>
        public HttpStatusCode HttpStatusCode => 0;
    }

    extension(ClientWebSocketOptions options)
    {
        /// <summary>net48 has no such option: it keeps no status to collect (HttpStatusCode above).</summary>
        public bool CollectHttpResponseDetails { get => false; set { } }
    }

    /// <summary>
    /// The single instance returned by Random.Shared.
    /// </summary>
    private static readonly Random SharedRandom = new();

    /// <summary>
    /// Keyed weakly, so an entry goes away with its ProcessStartInfo.
    /// </summary>
    private static readonly ConditionalWeakTable<ProcessStartInfo, ArgumentCollection> ArgumentLists = new();

    /// <summary>
    /// Every change rewrites psi.Arguments from the whole list, so the last change always wins over
    /// any Arguments set directly before it.
    /// </summary>
    private sealed class ArgumentCollection(ProcessStartInfo psi) : Collection<string>
    {
        protected override void InsertItem(int index, string item) { base.InsertItem(index, item); Join(); }
        protected override void SetItem(int index, string item) { base.SetItem(index, item); Join(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Join(); }
        protected override void ClearItems() { base.ClearItems(); Join(); }

        private void Join() => psi.Arguments = string.Join(" ", this.Select(Quote));

        private static string Quote(string arg)
        {
            // Mono on Unix splits Arguments as a POSIX shell does: a backslash outside quotes escapes, and
            // inside them \\ and \" do, so every argument is quoted with those two escaped.
            if (Environment.OSVersion.Platform == PlatformID.Unix) return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // A non-empty argument with no space, tab or quote goes in unquoted; an empty one
            // becomes "".
            if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"']) < 0) return arg;
            var sb = new StringBuilder("\"");
            var slashes = 0;
            foreach (var c in arg)
            {
                // Backslashes are held back until the next character. Before a quote they are
                // doubled plus one; before anything else they stay as they are. Trailing ones are
                // doubled ahead of the closing quote. So a\"b becomes "a\\\"b", and "x y\" becomes
                // "x y\\".
                if (c == '\\') { slashes++; continue; }
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }
    }

    /// <summary>The processes whose parent is <paramref name="pid"/> (from /proc, where there is one).</summary>
    private static IEnumerable<int> Children(int pid)
    {
        // No /proc (as on Windows) means no children are found.
        if (!Directory.Exists("/proc")) yield break;
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var id)) continue;
            string stat;
            // A process can exit between the folder listing and this read, so unreadable entries
            // are skipped.
            try { stat = File.ReadAllText(Path.Combine(dir, "stat")); } catch (IOException) { continue; } catch (UnauthorizedAccessException) { continue; }
            // The command name is in parentheses and may itself contain spaces or ')'. Cutting
            // after the last ')' plus one space leaves the state as fields[0] and the parent's id
            // as fields[1].
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            if (fields.Length > 1 && fields[1] == pid.ToString()) yield return id;
        }
    }
}

/// <summary>Apart from <see cref="Polyfills"/>, where SHA256's HashData has the same signature.</summary>
internal static class Sha1Polyfill
{
    extension(SHA1)
    {
        public static byte[] HashData(byte[] data) { using var sha = SHA1.Create(); return sha.ComputeHash(data); }
    }
}

/// <summary>net48 has no NativeLibrary; under Mono (and Linux) dlopen does its work.</summary>
internal static class NativeLibrary
{
    public static IntPtr Load(string path)
    {
        // Win32NT uses kernel32; everything else goes through libdl.
        var handle = Environment.OSVersion.Platform == PlatformID.Win32NT ? LoadLibrary(path) : dlopen(path, 2);
        // A zero handle becomes an exception, so callers get a usable handle or a throw.
        return handle != IntPtr.Zero ? handle : throw new DllNotFoundException("couldn't load " + path);
    }

    public static IntPtr GetExport(IntPtr library, string name)
    {
        var symbol = Environment.OSVersion.Platform == PlatformID.Win32NT ? GetProcAddress(library, name) : dlsym(library, name);
        // A missing symbol throws EntryPointNotFoundException instead of returning zero.
        return symbol != IntPtr.Zero ? symbol : throw new EntryPointNotFoundException(name);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr LoadLibrary(string path);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] private static extern IntPtr GetProcAddress(IntPtr library, string name);
    [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string path, int flags);
    [DllImport("libdl.so.2")] private static extern IntPtr dlsym(IntPtr library, string name);
}

/// <summary>The handler of .NET Core; net48's own handler pools connections by itself.</summary>
internal sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan PooledConnectionLifetime { get; set; }
}

/// <summary>What the code sets of .NET Core's TLS client options.</summary>
internal sealed class SslClientAuthenticationOptions
{
    public string TargetHost { get; set; } = "";
}
}

namespace System.Windows.Forms
{
    /// <summary>Not in net48's Windows Forms; Mono has no DPI modes to choose from.</summary>
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    internal static class HighDpiPolyfill
    {
        extension(Application)
        {
            /// <summary>Mono's Windows Forms draws at the screen's own scale, whatever is asked.</summary>
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
    }
}

namespace System.Runtime.InteropServices
{
    internal static unsafe class NativeMemory
    {
        /// <summary>
        /// The size goes through long to become an IntPtr for AllocHGlobal; FreeHGlobal below
        /// releases it.
        /// </summary>
        public static void* Alloc(nuint size) => (void*)Marshal.AllocHGlobal((IntPtr)(long)size);
        /// <summary>
        /// count * size bytes in one block.
        /// </summary>
        public static void* Alloc(nuint count, nuint size) => Alloc(count * size);
        public static void Free(void* ptr) => Marshal.FreeHGlobal((IntPtr)ptr);
    }
}

namespace System.Threading
{
    /// <summary>A timer awaited tick by tick, as in .NET 6+.</summary>
    internal sealed class PeriodicTimer(TimeSpan period) : IDisposable
    {
        private readonly CancellationTokenSource _disposed = new();
        /// <summary>
        /// The first tick falls one period after construction, not after the first call.
        /// </summary>
        private DateTime _next = DateTime.UtcNow + period;

        public async Task<bool> WaitForNextTickAsync(CancellationToken ct = default)
        {
            // Either the caller's token or Dispose ends the wait.
            using var both = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposed.Token);
            var wait = _next - DateTime.UtcNow;
            // A call that comes late, after _next has passed, returns without waiting.
            try { if (wait > TimeSpan.Zero) await Task.Delay(wait, both.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (_disposed.IsCancellationRequested) { return false; }
            // The schedule keeps its rhythm unless more than a period behind. With a 1 s period
            // and _next at 10 s, a call at 10.2 s sets 11 s, but one at 12.5 s sets 13.5 s instead
            // of firing a burst.
            _next = DateTime.UtcNow > _next + period ? DateTime.UtcNow + period : _next + period;
            return true;
        }

        /// <summary>
        /// Disposing cancels any pending wait, and every later call returns false.
        /// </summary>
        public void Dispose() => _disposed.Cancel();
    }
}

namespace System.Threading.Tasks
{
    /// <summary>The non-generic completion source of .NET 5+.</summary>
    internal sealed class TaskCompletionSource(TaskCreationOptions options = TaskCreationOptions.None)
    {
        /// <summary>
        /// Wraps the generic source; its bool result only carries completion.
        /// </summary>
        private readonly TaskCompletionSource<bool> _inner = new(options);
        public Task Task => _inner.Task;
        public bool TrySetResult() => _inner.TrySetResult(true);
        public void SetResult() => _inner.SetResult(true);
        public bool TrySetException(Exception ex) => _inner.TrySetException(ex);
        public bool TrySetCanceled() => _inner.TrySetCanceled();
    }
}

namespace System
{
    /// <summary>The 16-bit float of .NET 5+, as far as the code reads it: HDR pixels converted to float.</summary>
    internal readonly struct Half(ushort bits)
    {
        public static explicit operator float(Half h)
        {
            // Half layout: 1 sign bit, 5 exponent bits, 10 fraction bits.
            int sign = (h.Bits >> 15) & 1, exponent = (h.Bits >> 10) & 0x1F, fraction = h.Bits & 0x3FF;
            // Exponent 0 is subnormal, so bits 0x0001 give 1/1024 × 1/16384 = 2^-24. Otherwise the
            // value is (1 + f/1024) × 2^(e − 15). Bits 0x3C00 (e = 15, f = 0) give 1.0, and 0xC000
            // gives −2.0 through the sign below.
            float value = exponent switch
            {
                0 => fraction / 1024f * (1f / 16384f),
                0x1F => fraction == 0 ? float.PositiveInfinity : float.NaN,
                _ => (1 + fraction / 1024f) * (float)Math.Pow(2, exponent - 15),
            };
            return sign == 1 ? -value : value;
        }

        public ushort Bits { get; } = bits;
    }
}
