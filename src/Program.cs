/*
 * Helper launches of the same executable go to their own entry points before any logging or option
 * parsing. A normal launch parses options, starts the log and may run the uninstaller. A second
 * copy forwards its request to the running one and exits. The first copy logs unhandled
 * exceptions, checks for the browser, then runs HubApp until it closes.
 */
using System;
using System.Windows.Forms;

namespace HubDesktop;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Helper processes run this same executable with a different command line.
        if (NativeMessaging.IsHostLaunch(args)) return NativeMessaging.RunHost(args);
        if (HubDesktop.Player.PlayerProcess.IsLaunch(args)) return HubDesktop.Player.PlayerProcess.Run(args);

        var options = LaunchOptions.Parse(args);
        Log.Init(options.DataDir, "app.log");

        if (options.Uninstall) { Uninstaller.Run(options); return 0; }

        using var single = new SingleInstance(options.DataDir);
        if (!single.IsFirst)
        {
            // Tell the running copy what was asked, then leave quietly.
            var command = options.InstanceCommand();
            // A background launch with no command sends nothing, so an autostart doesn't bring the
            // running window forward.
            if (command != null) single.SendToFirst(command);
            else if (!options.Background) single.SendToFirst("show");
            return 0;
        }

        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to the ThreadException handler below instead
        // of the default error dialog.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Log.Error("UI thread", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("unhandled", e.ExceptionObject as Exception);

        // Without the browser there's nothing useful to do.
        if (BrowserHost.FindExecutable() == null)
        {
            MessageBox.Show("AC-Server Hub's browser is missing from its folder. Reinstall AC-Server Hub to fix it.",
                "AC-Server Hub", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        Log.Info("starting " + UpdateChecker.CurrentVersionText + (options.Background ? " in the background" : ""));
        // The single-instance guard is disposed only after Application.Run returns, so it is held
        // for the app's whole run.
        using var app = new HubApp(options, single);
        Application.Run(app);
        return 0;
    }
}
