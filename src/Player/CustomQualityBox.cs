using System.Windows.Forms;

namespace HubDesktop.Player;

/// <summary>The custom-bitrate box over the quality pill: a size and a bitrate of the viewer's own, handed back
/// as a quality id through choose. Filled in by the [player] issue.</summary>
internal sealed class CustomQualityBox : Form
{
    /// <summary>A size the server can make, with the bitrate the box starts at for it.</summary>
    public sealed record SizeChoice(string Size, string? Codec, int Kbps);

    /// <param name="scale">The controls' UI scale, so the box matches them.</param>
    public CustomQualityBox(IReadOnlyList<SizeChoice> sizes, string selectedSize, int minKbps, int maxKbps,
        float scale, Action<string> choose) => throw new NotImplementedException("[player]");
}
