using System.Windows.Forms;

namespace HubDesktop.Screenshots;

/// <summary>A global shortcut such as "Alt+Shift+S": Ctrl, Alt or Win (Shift may join them) with one
/// letter, digit or F1-F12. Its text is the form the settings store, so two spellings of the same keys
/// compare equal once parsed.</summary>
internal sealed class Hotkey
{
    // Kept as RegisterHotKey's MOD_* flags and a virtual key, which is what registering it needs.
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModWin = 0x8;

    private readonly uint _modifiers;
    private readonly Keys _key;

    private Hotkey(uint modifiers, Keys key)
    {
        _modifiers = modifiers;
        _key = key;
    }

    /// <summary>RegisterHotKey's MOD_* flags.</summary>
    public uint Modifiers => _modifiers;

    /// <summary>The virtual key RegisterHotKey takes.</summary>
    public Keys Key => _key;

    /// <summary>the shortcut the text names, or null when it's not one that can be used.</summary>
    public static Hotkey? Parse(string spec)
    {
        uint modifiers = 0;
        Keys? key = null;
        foreach (string part in spec.Split('+'))
        {
            string p = part.Trim();
            uint flag = p.ToLowerInvariant() switch
            {
                "ctrl" or "control" => ModControl,
                "alt" => ModAlt,
                "shift" => ModShift,
                "win" => ModWin,
                _ => 0,
            };
            if (flag != 0)
            {
                modifiers |= flag;
            }
            else if (key == null && KeyOf(p) is { } k)
            {
                key = k;
            }
            else
            {
                return null;
            }
        }
        // Shift alone would take a key away from typing, so one of the others has to be there.
        return key is { } found && (modifiers & (ModControl | ModAlt | ModWin)) != 0 ? new Hotkey(modifiers, found) : null;
    }

    private static Keys? KeyOf(string text)
    {
        if (text.Length == 1 && char.ToUpperInvariant(text[0]) is var c && (c is >= 'A' and <= 'Z' || c is >= '0' and <= '9'))
        {
            // Keys.A..Z and Keys.D0..D9 have the characters' own codes.
            return (Keys)c;
        }
        // "F01" is not a key name, so a leading zero is refused rather than read as F1.
        if (text.Length is 2 or 3 && (text[0] is 'F' or 'f') && text[1] != '0'
            && int.TryParse(text.Substring(1), out int n) && n is >= 1 and <= 12)
        {
            return Keys.F1 + (n - 1);
        }
        return null;
    }

    /// <summary>the canonical text: modifiers in a fixed order, then the key.</summary>
    public override string ToString()
    {
        string text = "";
        if ((_modifiers & ModControl) != 0) text += "Ctrl+";
        if ((_modifiers & ModAlt) != 0) text += "Alt+";
        if ((_modifiers & ModShift) != 0) text += "Shift+";
        if ((_modifiers & ModWin) != 0) text += "Win+";
        // Digits are Keys.D0..D9, whose names carry a D the user never typed.
        return text + (_key is >= Keys.D0 and <= Keys.D9 ? ((char)_key).ToString() : _key.ToString());
    }
}
