using System.Windows.Forms;

namespace HubDesktop.Downloads;

/// <summary>
/// The bottom-right downloads list shown when the page can't show it: <see cref="DownloadsService.Rows"/> with
/// their buttons. It reserves its height so notification pop-ups stack above it. Comes with [downloads].
/// </summary>
internal sealed class DownloadsPopup : Form
{
    public DownloadsPopup(DownloadsService service) => throw new NotImplementedException("[downloads]");

    /// <summary>True while every show since it appeared was automatic rather than asked for.</summary>
    public bool AutoShown
    {
        get => throw new NotImplementedException("[downloads]");
        set => throw new NotImplementedException("[downloads]");
    }

    public void SetRows(IReadOnlyList<DownloadsService.Row> rows) => throw new NotImplementedException("[downloads]");

    /// <summary>Raised when the popup's height changes, so the notification pop-ups restack above it.</summary>
    public static event Action? LayoutChanged;

    /// <summary>The screen height the popup takes at the bottom right, 0 when none is shown.</summary>
    public static int ReservedHeight => throw new NotImplementedException("[downloads]");
}
