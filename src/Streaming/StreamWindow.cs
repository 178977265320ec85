namespace HubDesktop.Streaming;

/// <summary>
/// The small stream window: source, sound and quality choices, Start / Apply / Stop, and the live
/// figures. WPF, built in code (no XAML), shown modeless beside the Windows Forms message loop.
/// </summary>
internal sealed class StreamWindow : System.Windows.Window
{
    public StreamWindow(StreamService service) => throw new NotImplementedException("[stream]");
}
