using System.Windows.Interop;

namespace HubDesktop;

/// <summary>
/// Who Windows thinks we are: the explicit AppUserModelID this process declares to the shell,
/// so the taskbar groups the Hub's windows under the Hub.
/// </summary>
internal static class AppIdentity
{
    /// <summary>The installed Hub's identity.</summary>
    public const string InstalledUserModelId = "SolraTix";

    /// <summary>What this process declares to the shell. A custom data directory gets an identity of its own.</summary>
    public static string UserModelId { get; private set; } = InstalledUserModelId;

    /// <summary>
    /// Run before any window opens, since the shell reads the identity when a window first appears
    /// on the taskbar.
    /// </summary>
    public static void Apply(LaunchOptions options)
    {
        // Separate IDs keep a test profile's windows in their own taskbar group, apart from the
        // installed Hub's.
        UserModelId = options.IsCustomDataDir ? InstalledUserModelId + ".Test" : InstalledUserModelId;
        var hr = NativeMethods.SetCurrentProcessExplicitAppUserModelID(UserModelId);
        // A nonzero HRESULT is only logged, and startup goes on under the default identity.
        if (hr != 0) Log.Info($"couldn't set the taskbar identity (0x{hr:X8})");
    }
}
