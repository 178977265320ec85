namespace HubDesktop;

/// <summary>A notification the page asks for (its <c>notify</c> event).</summary>
internal sealed record HubNotification(string Title, string Body, string? Tag = null, string? From = null,
    string? FromName = null, string? Icon = null, bool Call = false, bool Silent = false);

/// <summary>What a click on a notification or notice means: its kind, and for a chat who it's from.</summary>
internal sealed record NotificationClick(string Kind, string? From = null, bool Call = false, string? Action = null);
