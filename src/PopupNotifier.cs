using System.Windows.Forms;
using HubDesktop.Downloads;

namespace HubDesktop;

/// <summary>
/// Owns the on-screen pop-ups: one window per notification, stacked bottom-right above the
/// downloads (which place themselves). A notification reusing the tag of a pop-up that is in a
/// reply updates that pop-up; otherwise the old pop-up with that tag goes and a new one is added.
/// </summary>
internal sealed class PopupNotifier
{
    /// Safety cap - when the stack goes past this, the oldest pop-up not in a reply goes.
    private const int MaxOpen = 4;

    private readonly List<NotificationPopup> _open = [];

    public PopupNotifier() => DownloadsPopup.LayoutChanged += Arrange;

    /// Shows (or updates) a pop-up. False if notifications may not be shown now or the pop-up
    /// couldn't be built/shown.
    public bool Show(NotificationPopup.Content content, bool silent)
    {
        // A pop-up with the same tag that is in a reply gets the new message instead.
        if (content.Tag != null)
        {
            // Only a pop-up in a reply is updated in place, so typed reply text is kept; other
            // pop-ups with the tag are replaced below.
            var existing = _open.FirstOrDefault(p => p.NotificationTag == content.Tag && p.Replying);
            if (existing != null)
            {
                existing.UpdateMessage(content.Title, content.Body);
                if (!silent) NativeMethods.PlayNotificationSound();
                return true;
            }
        }

        // A fresh notification with the same tag replaces the old one.
        if (content.Tag != null) Remove(content.Tag);
        if (!NativeMethods.MayShowNotification(content.Call)) return false;

        try
        {
            NotificationPopup popup = new(content);
            popup.Clicked += click => Clicked?.Invoke(click);
            popup.ReplyRequested += (to, text) => Replied?.Invoke(to, text);
            popup.SizeChanged += (_, _) => Arrange();
            // Closing from any path (user, cap, Remove, CloseAll) drops the pop-up from the list
            // and restacks.
            popup.FormClosed += (_, _) => { _open.Remove(popup); Arrange(); };
            _open.Add(popup);

            // Close raises FormClosed, which removes the victim from _open, so the count drops
            // each pass; if every pop-up is replying the loop stops and the stack may exceed the
            // cap.
            while (_open.Count > MaxOpen)
            {
                // Safety cap: shed the oldest pop-up that isn't in a reply.
                var victim = _open.FirstOrDefault(p => p != popup && !p.Replying);
                if (victim is null) break;
                victim.Close();
            }
            // Placed before Show so the new pop-up appears in its slot rather than moving after it
            // appears.
            Arrange();
            popup.Show();
            if (!silent) NativeMethods.PlayNotificationSound();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("showing a pop-up", ex);
            return false;
        }
    }

    /// <summary>Result of a reply: the reply pop-ups for that user show it.</summary>
    public void OnReplyResult(string to, bool ok)
    {
        // Copied with ToList because showing the result may change the list while it is walked.
        foreach (var p in _open.Where(p => p.Replying && string.Equals(p.ReplyTo, to, StringComparison.OrdinalIgnoreCase)).ToList())
            p.ShowReplyResult(ok);
    }

    /// <summary>Closes the pop-up shown for this tag, if any.</summary>
    public void Remove(string tag)
    {
        // Copied first because each Close removes the pop-up from _open during the loop.
        foreach (var p in _open.Where(p => p.NotificationTag == tag).ToList()) p.Close();
    }

    /// <summary>Closed with the app: every open pop-up goes.</summary>
    public void CloseAll()
    {
        foreach (var p in _open.ToList()) p.Close();
    }

    /// <summary>Restacks every pop-up bottom-right, above the downloads stack (which places itself).</summary>
    private void Arrange()
    {
        // With no primary screen a 1280x800 area is assumed so stacking still gives positions.
        var area = Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1280, 800);
        // Newest directly above the downloads stack; windows size themselves from content.
        var y = area.Bottom - DownloadsPopup.ReservedHeight;
        // Walking newest to oldest, each pop-up sits 8 scaled pixels above the previous one; e.g.
        // heights 100 and 120 at 100% scale put the second bottom edge 120 + 8 higher.
        for (var i = _open.Count - 1; i >= 0; i--) // _open is oldest-first: the newest lands at the bottom
        {
            var p = _open[i];
            var margin = p.Px(12);
            p.Location = new System.Drawing.Point(area.Right - margin - p.Width, y - margin - p.Height);
            y -= p.Height + p.Px(8);
        }
    }

    /// <summary>Fired when a pop-up (or its body) is clicked.</summary>
    public event Action<NotificationClick>? Clicked;

    /// <summary>Fired when a reply is sent from a pop-up: recipient and text.</summary>
    public event Action<string, string>? Replied;
}
