/*
 * Shows each notification through the app's own popups first, and builds a Windows toast only when
 * the popup notifier returns false. A message picture arrives as a data URL and is saved once as a
 * small PNG. The popup loads that file into a bitmap, and the toast points at it by file URI.
 * Clicks and replies come from popups and toasts alike and are raised as the same Clicked and
 * Replied events. A background task deletes pictures whose files have not been written or reused
 * for 14 days.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;

namespace HubDesktop;

/// <summary>Shows notifications: the app's own popups, or Windows toasts when a popup isn't shown.
/// Message pictures are kept as small PNG files for the toasts and cleaned up after two weeks.</summary>
internal sealed class Notifier
{
    /// <summary>
    /// Every toast shares this group, so Remove can find a toast again by its tag plus the group.
    /// </summary>
    private const string Group = "hub";

    /// <summary>
    /// ShowWindows treats an exception with this HResult as toasts having stopped for good; any
    /// other failure is only logged.
    /// </summary>
    private const int PlatformUnavailable = unchecked((int)0x803E0105);

    private readonly PopupNotifier _popups = new();
    private readonly string _imagesDir;
    /// <summary>
    /// Set by the probe in the constructor and only ever cleared afterwards, in ShowWindows. Every
    /// toast call checks it first.
    /// </summary>
    private bool _windowsAvailable;

    public event Action<NotificationClick>? Clicked;
    public event Action<string, string>? Replied;

    public Notifier(string dataDir)
    {
        _imagesDir = Path.Combine(dataDir, "notification-images");
        // If subscribing fails, the error is logged and construction goes on, so the popups still
        // work.
        try { ToastNotificationManagerCompat.OnActivated += OnActivated; }
        catch (Exception ex) { Log.Error("notifications", ex); }
        // The popups' events are forwarded, so subscribers handle one pair of events whatever
        // showed the notification.
        _popups.Clicked += c => Clicked?.Invoke(c);
        _popups.Replied += (to, text) => Replied?.Invoke(to, text);
        _windowsAvailable = WindowsNotificationsWork();
        // Cleanup runs on the thread pool so construction doesn't wait on disk I/O.
        Task.Run(CleanOldImages);
    }

    private static bool WindowsNotificationsWork()
    {
        // Reading Setting makes the platform answer; any exception means toasts can't be shown
        // here.
        try { _ = ToastNotificationManagerCompat.CreateToastNotifier().Setting; return true; }
        catch (Exception ex)
        {
            // Only the first line of the exception message is kept.
            Log.Info("Windows notifications aren't available here (" + ex.Message.Split('\n')[0].Trim() + ") - the app's own only");
            return false;
        }
    }

    /// <summary>Always "granted": we notify ourselves, with our own switches.</summary>
    public string Permission => "granted";

    public void Show(HubNotification n)
    {
        // Saved before the popup attempt because both the popup and the toast use the same file;
        // null when there is no usable picture.
        var picture = SavePicture(n.Icon);
        // Without a tag, a fresh 32-character GUID makes the notification unique, so it replaces
        // no other.
        var tag = Clip(n.Tag ?? Guid.NewGuid().ToString("N"));
        // Calls and senders starting with '#' get no reply box.
        var canReply = !n.Call && !string.IsNullOrEmpty(n.From) && !n.From!.StartsWith('#');
        // A true result means a popup was shown and no toast is needed.
        if (_popups.Show(new NotificationPopup.Content(tag, n.Title, n.Body, LoadPicture(picture), n.Call,
            null, new NotificationClick("chat", n.From, n.Call), canReply, n.FromName), n.Silent)) return;
        ShowWindows("showing a notification", () =>
        {
            // These arguments make up the launch string that OnActivated parses back into a click.
            var builder = new ToastContentBuilder()
                .AddArgument("kind", "chat")
                .AddArgument("from", n.From ?? "")
                .AddArgument("call", n.Call ? "1" : "0")
                .AddText(n.Title, hintMaxLines: 1)
                .AddText(n.Body);
            if (picture is not null) builder.AddAppLogoOverride(new Uri(picture), ToastGenericAppLogoCrop.Circle);
            if (n.Call)
            {
                builder.SetToastScenario(ToastScenario.IncomingCall)
                    .AddButton(new ToastButton().SetContent("Answer").AddArgument("action", "answer"))
                    .AddButton(new ToastButton().SetContent("Decline").AddArgument("action", "decline"));
            }
            else if (canReply)
            {
                // The box id "reply" must match SetTextBoxId and the UserInput key read in
                // OnActivated.
                builder.AddInputTextBox("reply", "Reply to " + (n.FromName ?? n.From))
                    .AddButton(new ToastButton().SetContent("Send").AddArgument("action", "reply").SetTextBoxId("reply"));
            }
            if (n.Silent) builder.AddAudio(new ToastAudio { Silent = true });
            builder.Show(toast =>
            {
                // The tag and group are what Remove and History use to find this toast later.
                toast.Tag = tag;
                toast.Group = Group;
            });
        });
    }

    /// <summary>A short notice of the given kind, with an optional button.</summary>
    public void ShowInfo(string title, string body, string kind = "info", string? button = null)
    {
        // A notice's tag is its kind, so a newer notice of the same kind gets the same tag;
        // notices are always passed as silent.
        if (_popups.Show(new NotificationPopup.Content(Clip(kind), title, body, null, false, button, new NotificationClick(kind)), true)) return;
        ShowWindows("showing a notice", () =>
        {
            var toastBuilder = new ToastContentBuilder()
                .AddArgument("kind", kind)
                .AddText(title)
                .AddText(body);
            // The "button" action reaches subscribers as the action of the Clicked event.
            if (button is not null) toastBuilder.AddButton(new ToastButton().SetContent(button).AddArgument("action", "button"));
            toastBuilder.Show(toast =>
            {
                toast.Tag = Clip(kind);
                toast.Group = Group;
            });
        });
    }

    /// <summary>Best-effort: a notification failing should never take the app down with it.</summary>
    private void ShowWindows(string what, Action show)
    {
        if (!_windowsAvailable) return;
        // Failures are contained here so that a broken notification never throws into the caller.
        try { show(); }
        catch (Exception ex) when (ex.HResult == PlatformUnavailable)
        {
            Log.Info("Windows notifications stopped working");
            _windowsAvailable = false;
        }
        catch (Exception ex) { Log.Error(what, ex); }
    }

    /// <summary>The server's answer to a reply sent from a popup.</summary>
    public void OnReplyResult(string to, bool ok) => _popups.OnReplyResult(to, ok);

    /// <summary>Takes a notification away, from the popups and from Notification Centre.</summary>
    public void Remove(string tag)
    {
        // The tag is clipped the same way as when shown, so a tag longer than 64 characters still
        // matches.
        _popups.Remove(Clip(tag));
        if (!_windowsAvailable) return;
        try { ToastNotificationManagerCompat.History.Remove(Clip(tag), Group); }
        catch (Exception ex) { Log.Error("removing a notification", ex); }
    }

    /// <summary>Closes every popup and clears Notification Centre.</summary>
    public void ClearAll()
    {
        _popups.CloseAll();
        if (!_windowsAvailable) return;
        try { ToastNotificationManagerCompat.History.Clear(); }
        catch { }
    }

    /// <summary>Removes the app's notification registration.</summary>
    public static void Uninstall()
    {
        try { ToastNotificationManagerCompat.Uninstall(); }
        catch (Exception ex) { Log.Error("removing notification registration", ex); }
    }

    /// <summary>The saved picture for the popup, or null.</summary>
    private static Image? LoadPicture(string? path)
    {
        if (path is null) return null;
        // Copying into a new Bitmap lets the stream and image be disposed, so the file isn't held
        // open.
        try { using var f = File.OpenRead(path); using var image = Image.FromStream(f); return new Bitmap(image); }
        catch { return null; }
    }

    // Toast tags are capped at 64 characters, so a longer tag is clipped.
    private static string Clip(string tag) => tag.Length <= 64 ? tag : tag[..64];

    private void OnActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        try
        {
            var args = ToastArguments.Parse(e.Argument);
            var from = Arg("from");
            // A reply raises only Replied, and only when there is a sender and the trimmed text
            // isn't empty; it never raises Clicked.
            if (Arg("action") == "reply")
            {
                if (!string.IsNullOrEmpty(from) && e.UserInput.TryGetValue("reply", out var r) && r is string s
                    && s.Trim().Length > 0) Replied?.Invoke(from, s.Trim());
                return;
            }
            // A missing kind means "chat", an empty sender becomes null, and only "1" counts as a
            // call.
            Clicked?.Invoke(new NotificationClick(Arg("kind") ?? "chat", string.IsNullOrEmpty(from) ? null : from, Arg("call") == "1", Arg("action")));
            string? Arg(string key) => args.TryGetValue(key, out var v) ? v : null;
        }
        catch (Exception ex) { Log.Error("notification click", ex); }
    }

    /// <summary>A message picture as a small PNG file for the toast, named by the hash of its bytes;
    /// no file (and therefore no picture) if it's too big or can't be read.</summary>
    private string? SavePicture(string? dataUrl)
    {
        // Only base64 image data URLs are accepted, e.g. "data:image/png;base64,AAAA": the text
        // before the first comma ends in ";base64".
        if (string.IsNullOrEmpty(dataUrl) || !dataUrl.StartsWith("data:image/", StringComparison.Ordinal)) return null;
        var comma = dataUrl.IndexOf(',');
        if (comma < 0 || !dataUrl.AsSpan(0, comma).EndsWith(";base64", StringComparison.Ordinal)) return null;
        try
        {
            var bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
            // Pictures over 3,000,000 decoded bytes are skipped.
            if (bytes.Length > 3_000_000) return null;
            // The first 24 hex characters of the SHA-256 name the file, so identical bytes always
            // map to the same file.
            var path = Path.Combine(_imagesDir, Convert.ToHexString(SHA256.HashData(bytes))[..24] + ".png");
            // Touching an existing file keeps CleanOldImages from deleting a picture that is still
            // in use.
            if (File.Exists(path)) { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); return path; }
            Directory.CreateDirectory(_imagesDir);
            using var ms = new MemoryStream(bytes);
            using var image = Image.FromStream(ms);
            // Pictures are only ever shrunk to 256 pixels on the longer side: 1024x512 gives a
            // scale of 0.25 and becomes 256x128, while 100x50 keeps a scale of 1.
            var scale = Math.Min(1.0, 256.0 / Math.Max(image.Width, image.Height));
            // Max(1, …) keeps thin images valid: 5000x10 scales to 256x0.512, so the height
            // becomes 1.
            using var small = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
            small.Save(path, ImageFormat.Png);
            return path;
        }
        catch { return null; }
    }

    private void CleanOldImages()
    {
        try
        {
            if (!Directory.Exists(_imagesDir)) return;
            foreach (var f in Directory.EnumerateFiles(_imagesDir, "*.png"))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-14)) File.Delete(f);
        }
        catch { }
    }
}
