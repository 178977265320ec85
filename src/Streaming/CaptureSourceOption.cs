namespace HubDesktop.Streaming;

/// <summary>One thing the Video source dropdown can capture.</summary>
public record CaptureSourceOption(string Id, string DisplayName, int Width = 0, int Height = 0)
{
    /// <summary>"monitor" or "window" - the capture backend key.</summary>
    public string Kind { get; init; } = "monitor";

    /// <summary>The target window for window captures (an HWND); otherwise unset.</summary>
    public IntPtr Hwnd { get; init; }

    /// <summary>The window's process name, for window captures.</summary>
    public string Exe { get; init; } = "";

    /// <summary>The window's title.</summary>
    public string Title { get; init; } = "";

    /// <summary>The monitor's index among the displays.</summary>
    public int MonitorIndex { get; init; }
}
