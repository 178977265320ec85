// Stand-in for WinRT's Windows.UI.Notifications, here because it needs Windows SDK contracts that aren't served.
// No toast platform exists here, so no ToastNotifier is ever made (see ToastNotificationManagerCompat) and no
// ToastNotification is ever shown. Only what src/Notifier.cs names.
namespace Windows.UI.Notifications;

public sealed class ToastNotifier
{
    private ToastNotifier() { }

    /// <summary>Whether the user or policy allows the app's toasts.</summary>
    public NotificationSetting Setting { get; }
}

/// <summary>The callers only read it to see whether asking works, so no value is named.</summary>
public enum NotificationSetting { }

public sealed class ToastNotification
{
    private ToastNotification() { }

    /// <summary>With Group, identifies the toast in the history.</summary>
    public string Tag { get; set; } = "";
    public string Group { get; set; } = "";
}
