using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace HubDesktop.Player;

/// <summary>The custom-bitrate box over the quality pill: a size and a bitrate of the viewer's own, handed back
/// as the quality id "custom:&lt;size&gt;:&lt;kbps&gt;" (<see cref="PlayerWindow.QualityOption.Custom"/>) through
/// choose. Picking another size starts its bitrate where that size's copies are.</summary>
internal sealed class CustomQualityBox : Form
{
    /// <summary>A size the server can make, with the bitrate the box starts at for it.</summary>
    public sealed record SizeChoice(string Size, string? Codec, int Kbps);

    /// <param name="scale">The controls' UI scale, so the box matches them.</param>
    public CustomQualityBox(IReadOnlyList<SizeChoice> sizes, string selectedSize, int minKbps, int maxKbps,
        float scale, Action<string> choose)
    {
        int Px(float logical) => (int)Math.Round(logical * scale);
        var back = AppTheme.ToColor(AppTheme.Colors.BgElev);
        var text = AppTheme.ToColor(AppTheme.Colors.Text);
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Text = "Custom quality";
        BackColor = back;
        ForeColor = text;
        Font = new Font("Segoe UI", 13 * scale, GraphicsUnit.Pixel);
        ClientSize = new Size(Px(300), Px(150));

        var size = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(Px(12), Px(12), Px(276), Px(28)) };
        foreach (var choice in sizes) size.Items.Add(choice.Codec is null ? choice.Size : choice.Size + " · " + choice.Codec);
        var kbps = new NumericUpDown
        {
            Minimum = minKbps, Maximum = maxKbps, Increment = 100, ThousandsSeparator = true,
            Bounds = new Rectangle(Px(12), Px(52), Px(180), Px(28)),
        };
        var unit = new Label { Text = "kbps", AutoSize = true, Location = new Point(Px(200), Px(56)) };
        var watch = new Button
        {
            Text = "Watch", FlatStyle = FlatStyle.Flat, BackColor = AppTheme.ToColor(AppTheme.Colors.Accent),
            ForeColor = AppTheme.ToColor(AppTheme.Colors.OnAccent), Bounds = new Rectangle(Px(188), Px(104), Px(100), Px(32)),
        };
        size.SelectedIndexChanged += (_, _) => kbps.Value = Math.Max(minKbps, Math.Min(maxKbps, sizes[size.SelectedIndex].Kbps));
        size.SelectedIndex = sizes.Select((c, i) => (c, i)).FirstOrDefault(x => x.c.Size == selectedSize).i;
        watch.Click += (_, _) =>
        {
            choose("custom:" + sizes[size.SelectedIndex].Size + ":" + ((int)kbps.Value).ToString(CultureInfo.InvariantCulture));
            Close();
        };
        AcceptButton = watch;
        Controls.AddRange([size, kbps, unit, watch]);
    }
}
