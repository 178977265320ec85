using Microsoft.Win32;

namespace HubDesktop;

/// <summary><c>--uninstall</c>: takes away what the program registered for this user.</summary>
internal static class Uninstaller
{
    public static void Run(LaunchOptions options)
    {
        Log.Info("uninstalling");
        NativeMessaging.Unregister();
        try
        {
            var folder = Path.Combine(options.DataDir, "native-messaging");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
        catch (Exception ex) { Log.Error("removing the native-messaging files", ex); }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\discord-" + DiscordPresence.ApplicationId, false); }
        catch (Exception ex) { Log.Error("removing the Discord protocol key", ex); }
        Autostart.Apply(false);
        Autostart.ApplySendTo(false);
        Notifier.Uninstall();
    }
}

/// <summary>The two places Windows starts the program from: the Run key at sign-in, and Explorer's Send To menu.</summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "AC-Server Hub";

    private static string SendToFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "SendTo", Name + ".cmd");

    public static void Apply(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (on) key.SetValue(Name, $"\"{Environment.ProcessPath}\" --background");
            else key.DeleteValue(Name, false);
        }
        catch (Exception ex) { Log.Error("setting the autostart entry", ex); }
    }

    /// <summary>Send To runs the entry with the chosen files after it, which <c>--send</c> takes.</summary>
    public static void ApplySendTo(bool on)
    {
        try
        {
            if (on)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SendToFile)!);
                File.WriteAllText(SendToFile, $"@start \"\" \"{Environment.ProcessPath}\" --send %*\r\n");
            }
            else if (File.Exists(SendToFile)) File.Delete(SendToFile);
        }
        catch (Exception ex) { Log.Error("setting the Send To entry", ex); }
    }
}
