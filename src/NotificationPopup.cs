using System.Drawing;
using System.Windows.Forms;

namespace HubDesktop;

/// <summary>
/// One on-screen notification: title, body, a round picture, an optional button and, for a chat, a reply
/// box. <see cref="PopupNotifier"/> stacks and closes these; the window itself comes with [notify].
/// </summary>
internal sealed class NotificationPopup : Form
{
    /// <summary>What a pop-up shows, as <see cref="Notifier"/> builds it: the tag it replaces by, the click it
    /// raises, and whether it offers a reply to <paramref name="FromName"/>.</summary>
    public sealed record Content(string Tag, string Title, string Body, Image? Picture, bool Call, string? Button,
        NotificationClick Click, bool CanReply = false, string? FromName = null);

    public NotificationPopup(Content content) => throw new NotImplementedException("[notify]");

    /// <summary>The pop-up or its button was clicked.</summary>
    public event Action<NotificationClick>? Clicked;

    /// <summary>A reply was sent from the pop-up: recipient and text.</summary>
    public event Action<string, string>? ReplyRequested;

    public string? NotificationTag => throw new NotImplementedException("[notify]");

    /// <summary>True while a reply is being typed or sent, so the pop-up is kept and updated in place.</summary>
    public bool Replying => throw new NotImplementedException("[notify]");

    public string? ReplyTo => throw new NotImplementedException("[notify]");

    public void UpdateMessage(string title, string body) => throw new NotImplementedException("[notify]");

    public void ShowReplyResult(bool ok) => throw new NotImplementedException("[notify]");

    /// <summary>Pixels scaled to this pop-up's display.</summary>
    public int Px(int pixels) => throw new NotImplementedException("[notify]");
}
