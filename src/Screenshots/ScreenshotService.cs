using System.Collections.Generic;
using System.Runtime.InteropServices;
using HubDesktop.Native;
using HubDesktop.UI;

namespace HubDesktop.Screenshots;

/// <summary>
/// Takes a screenshot the moment someone presses
/// <see cref="AppSettings.ScreenshotHotkey"/>: a window the desktop is frozen under, a region
/// dragged out, a file on disk, and the same pixels on the clipboard. On an HDR monitor the
/// brightness of the screen is kept in an Ultra HDR JPEG.
/// </summary>
internal sealed class ScreenshotService : IDisposable
{
    private readonly HubApp _app;
    private readonly HotkeyWindow _hotkey = new();
    private Hotkey? _registered;
    private string? _error;
    private bool _busy;
    private bool _suspended;
    private string? _pending; // a screenshot waiting for the page to be there for it

    public ScreenshotService(HubApp app)
    {
        // The hotkey window is subscribed before ApplyHotkey registers anything, so the first
        // press already reaches Start.
        _app = app;
        _hotkey.Pressed += Start;
        ApplyHotkey();
        // Old files are swept once per service start, off the UI thread; nothing sweeps again
        // while the app keeps running.
        _ = Task.Run(CleanUp);
    }

    private string Folder => Path.Combine(_app.Options.DataDir, "Screenshots");

    /// <summary>the hotkey as it's registered, or null when there is none.</summary>
    public string? HotkeyText => _registered?.ToString();

    /// <summary>
    /// Why the chosen one didn't take - Windows holds shortcuts like these for itself - so the
    /// menu can say so.
    /// </summary>
    public string? HotkeyError => _error;

    /// <summary>the hotkey as it stands, for the settings page to read back.</summary>
    public string Describe()
    {
        if (_registered != null)
        {
            return _registered.ToString();
        }
        return string.IsNullOrWhiteSpace(_app.Settings.ScreenshotHotkey)
            ? "none"
            : _app.Settings.ScreenshotHotkey + " - not working: " + _error;
    }

    public void ApplyHotkey()
    {
        // Any earlier registration is dropped first, so a changed or cleared setting never leaves
        // the old shortcut live.
        _hotkey.Unregister();
        _registered = null;
        _error = null;
        string spec = _app.Settings.ScreenshotHotkey;
        if (!_suspended && !string.IsNullOrWhiteSpace(spec))
        {
            Hotkey? wanted = Hotkey.Parse(spec);
            if (wanted == null)
            {
                _error = "That shortcut can't be used.";
            }
            else if (_hotkey.Register(wanted, out string? problem))
            {
                _registered = wanted;
            }
            else
            {
                _error = problem;
                Log.Info($"screenshot shortcut {wanted}: {problem}");
            }
        }
        // The menu shows HotkeyText and HotkeyError, so it is refreshed after every attempt,
        // including a failed one.
        _app.MenuBar?.Update();
    }

    /// <summary>stand the shortcut down while the settings page is asking for one to be pressed.</summary>
    public void Suspend(bool suspend)
    {
        // Only a real change re-registers; a repeated Suspend(true) would otherwise unregister and
        // re-check for nothing.
        if (_suspended != suspend)
        {
            _suspended = suspend;
            ApplyHotkey();
        }
    }

    public async void Start()
    {
        // A second press while one screenshot is still being picked or saved is ignored, not
        // queued.
        if (_busy || _app.Exiting)
        {
            return;
        }
        _busy = true;
        List<MonitorShot>? shots = null;
        try
        {
            // Capturing runs off the UI thread; the picker itself is awaited back on the calling
            // thread.
            shots = await Task.Run(ScreenGrab.CaptureAll);
            if (shots.Count == 0)
            {
                return;
            }
            RegionPicker.Pick? picked = await RegionPicker.PickAsync(shots, AppTheme.ToColor(AppTheme.Colors.Accent));
            if (picked == null)
            {
                return;
            }
            (string path, System.Drawing.Bitmap pasted) = await Task.Run(() => Save(picked));
            // The clipboard bitmap is disposed here whether or not SetImage succeeded; a clipboard
            // failure still keeps the file and delivery.
            using (pasted)
            {
                try
                {
                    System.Windows.Forms.Clipboard.SetImage(pasted);
                }
                catch (Exception e)
                {
                    Log.Error("the screenshot to the clipboard", e);
                }
            }
            Log.Info($"screenshot {picked.Region.Width}x{picked.Region.Height}" +
                $"{(picked.Shot.Hdr != null ? " (HDR monitor)" : "")}: {Path.GetFileName(path)}");
            // Kept in a field, not a local, so OnPageReady can finish the delivery if the page
            // isn't there yet.
            _pending = path;
            await DeliverAsync();
        }
        catch (Exception e)
        {
            Log.Error("screenshot", e);
            _app.Notifier.ShowInfo("The screenshot didn't work", e.Message, "info", null);
        }
        finally
        {
            if (shots != null)
            {
                // The monitor captures are released only after the picker and Save are done with
                // them, even on cancel or error.
                foreach (MonitorShot shot in shots)
                {
                    shot.Dispose();
                }
            }
            _busy = false;
        }
    }

    /// <summary>the page just appeared: put a screenshot taken while there was none into it.</summary>
    public void OnPageReady()
    {
        if (_pending != null)
        {
            // The page may signal readiness from another thread, so delivery is marshalled onto
            // the UI thread.
            _app.RunOnUi(async () => await DeliverAsync());
        }
    }

    private async Task DeliverAsync()
    {
        if (_pending is not string path)
        {
            return;
        }
        if (!_app.Main.PageReady)
        {
            // No page yet: the window is brought up and _pending stays set, so OnPageReady sends
            // it once the page appears.
            _app.Main.ShowFromTray();
            return;
        }
        // Cleared before the await, so a second OnPageReady during the send can't deliver the same
        // file twice.
        _pending = null;
        string? missed = await _app.Main.SendFilesToPageAsync(
            [path],
            new Dictionary<string, object?> { ["kind"] = "paste" },
            requireVisible: true);
        if (missed != null)
        {
            _app.Notifier.ShowInfo("Screenshot copied to the clipboard", "It couldn't go into the chat: " + missed, "info", null);
        }
    }

    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(3);

    /// <summary>
    /// Writes the region to disk - a PNG, or on an HDR monitor an Ultra HDR JPEG when there's
    /// brightness above white to keep - and returns its path alongside the bitmap to put on the
    /// clipboard.
    /// </summary>
    private (string Path, System.Drawing.Bitmap Pasted) Save(RegionPicker.Pick pick)
    {
        Directory.CreateDirectory(Folder);
        // Seconds are the finest step in the name; Unique adds " (2)", " (3)" and so on for shots
        // in the same second.
        string name = "Screenshot " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
        System.Drawing.Rectangle region = pick.Region;
        System.Half[]? hdr = pick.Shot.Hdr;
        if (hdr != null)
        {
            ToneMap.Result tone = ToneMap.Render(hdr, pick.Shot.Image.Width, region, pick.Shot.Display.SdrWhiteNits, withGainMap: true);
            System.Drawing.Bitmap pasted = ScreenGrab.ToBitmap(tone.Bgra, region.Width, region.Height);
            if (tone.GainMap is { } map)
            {
                string jpeg = Unique(name, ".jpg");
                File.WriteAllBytes(jpeg, UltraHdrJpeg.Encode(tone.Bgra, region.Width, region.Height, map));
                return (jpeg, pasted);
            }
            string png = Unique(name, ".png");
            pasted.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            return (png, pasted);
        }
        // The bitmap returned is also the clipboard copy; the caller disposes it.
        System.Drawing.Bitmap bitmap = pick.Shot.Image.Clone(region, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        string path = Unique(name, ".png");
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return (path, bitmap);
    }

    private string Unique(string name, string extension)
    {
        string path = Path.Combine(Folder, name + extension);
        for (int n = 2; File.Exists(path); n++)
        {
            path = Path.Combine(Folder, $"{name} ({n}){extension}");
        }
        return path;
    }

    private void CleanUp()
    {
        try
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }
            foreach (string file in Directory.EnumerateFiles(Folder))
            {
                try
                {
                    // Write time is compared in UTC, so a clock or time-zone change doesn't shift
                    // the three days.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > KeepFor)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // one that's still open somewhere can go next time around
                }
            }
        }
        catch (Exception e)
        {
            Log.Error("tidying old screenshots", e);
        }
    }

    public void Dispose()
    {
        _hotkey.Dispose();
    }
}
