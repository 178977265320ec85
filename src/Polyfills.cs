using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace HubDesktop;

/// <summary>
/// The .NET 8 APIs that the code calls and .NET Framework 4.8 lacks, so the code compiles unchanged on
/// net48 (and so runs under Mono). Only what a line of the program calls is here.
/// </summary>
internal static class Polyfills
{
    extension(File)
    {
        public static void Move(string source, string destination, bool overwrite)
        {
            if (overwrite && File.Exists(destination)) File.Delete(destination);
            File.Move(source, destination);
        }
    }

    extension(Environment)
    {
        public static int ProcessId => Process.GetCurrentProcess().Id;

        /// <summary>This program's .exe (under Mono, not the mono binary that runs it).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(DateTime)
    {
        public static DateTime UnixEpoch => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    extension(Math)
    {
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
            for (var i = offset; i < offset + length; i++) sb.Append(bytes[i].ToString("X2"));
            return sb.ToString();
        }
    }

    extension(PipeOptions)
    {
        /// <summary>Not in net48; Mono's pipes are Unix sockets in the user's own temp folder.</summary>
        public static PipeOptions CurrentUserOnly => PipeOptions.None;
    }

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
            if (entireProcessTree)
                foreach (var child in Children(process.Id))
                    try { Process.GetProcessById(child).Kill(true); } catch (ArgumentException) { }
            process.Kill();
        }

        public Task WaitForExitAsync(CancellationToken ct = default) => Task.Run(() =>
        {
            while (!process.WaitForExit(100)) ct.ThrowIfCancellationRequested();
        }, ct);
    }

    extension(Task task)
    {
        public Task WaitAsync(TimeSpan timeout) => task.WaitAsync(timeout, CancellationToken.None);
        public Task WaitAsync(CancellationToken ct) => task.WaitAsync(Timeout.InfiniteTimeSpan, ct);

        public async Task WaitAsync(TimeSpan timeout, CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var done = await Task.WhenAny(task, Task.Delay(timeout, cts.Token)).ConfigureAwait(false);
            if (done != task)
            {
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException();
            }
            cts.Cancel();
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
            return task.Result;
        }
    }

    extension<TKey, TValue>(KeyValuePair<TKey, TValue> pair)
    {
        public void Deconstruct(out TKey key, out TValue value) { key = pair.Key; value = pair.Value; }
    }

    extension(Stream stream)
    {
        public void Write(byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
    }

    extension(string s)
    {
        public bool StartsWith(char c) => s.Length > 0 && s[0] == c;
        public bool EndsWith(char c) => s.Length > 0 && s[s.Length - 1] == c;
    }

    extension(Application)
    {
        /// <summary>Mono's Windows Forms has no DPI modes; it draws at the screen's own scale.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
        public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
    }

    private static readonly ConditionalWeakTable<ProcessStartInfo, ArgumentCollection> ArgumentLists = new();

    private sealed class ArgumentCollection(ProcessStartInfo psi) : Collection<string>
    {
        protected override void InsertItem(int index, string item) { base.InsertItem(index, item); Join(); }
        protected override void SetItem(int index, string item) { base.SetItem(index, item); Join(); }
        protected override void RemoveItem(int index) { base.RemoveItem(index); Join(); }
        protected override void ClearItems() { base.ClearItems(); Join(); }

        private void Join() => psi.Arguments = string.Join(" ", this.Select(Quote));

        private static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"']) < 0) return arg;
            var sb = new StringBuilder("\"");
            var slashes = 0;
            foreach (var c in arg)
            {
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
        if (!Directory.Exists("/proc")) yield break;
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var id)) continue;
            string stat;
            try { stat = File.ReadAllText(Path.Combine(dir, "stat")); } catch (IOException) { continue; } catch (UnauthorizedAccessException) { continue; }
            var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
            if (fields.Length > 1 && fields[1] == pid.ToString()) yield return id;
        }
    }
}

/// <summary>Not in net48's Windows Forms; Mono has no DPI modes to choose from.</summary>
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
