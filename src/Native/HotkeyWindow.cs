using HubDesktop.Screenshots;

namespace HubDesktop.Native;

/// <summary>Owns a global shortcut and says when it's pressed. Registering is filled in by the
/// [screenshot] issue; until then every shortcut is refused with a reason, which the screenshot
/// service already shows as it would a shortcut Windows holds for itself.</summary>
internal sealed class HotkeyWindow : IDisposable
{
    public event Action? Pressed;

    public bool Register(Hotkey hotkey, out string? problem)
    {
        problem = "global shortcuts aren't available yet";
        return false;
    }

    /// <summary>Nothing is ever registered yet, so there is nothing to drop.</summary>
    public void Unregister()
    {
    }

    public void Dispose()
    {
    }
}
