namespace RemotePC;

/// <summary>
/// ValnoZa.exe is both the Host service (with its consoles and updater) and the Viewer; the first
/// argument picks the mode. Without arguments the Viewer opens.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var mode = args.Length > 0 ? args[0] : null;
        switch (mode)
        {
            case null:
                Viewer(null);
                break;
            // Service command line written by the Host setup (HostService.Command).
            case "--service":
                ServiceRuntime.Run(args);
                break;
            // Elevated console (ServiceConsoleWindow) and the status tray started at sign-in with
            // "--service-console --tray" (HostConfiguration autostart).
            case "--service-console":
                ApplicationConfiguration.Initialize();
                ConsoleInstance.Run(args.Skip(1).Contains("--tray"));
                break;
            // The older HKCU Run entry (StartupRegistration).
            case "--startup":
                ApplicationConfiguration.Initialize();
                ConsoleInstance.Run(true);
                break;
            case "--prepare-update" or "--apply-update" or "--recover-update" when args.Length == 2:
                UpdateInstaller.Run(mode, args[1]);
                break;
            // The candidate Host must encode one H.264 frame and load its update trust key within
            // the installer's 30 s.
            case "--update-self-test":
                SelfTest(() => { _ = UpdatePackage.TrustKey; DesktopVideoEncoder.SelfTest(); });
                break;
            case "--viewer-update-prepare" or "--viewer-update-apply" or "--viewer-update-recover":
                ViewerUpdateInstaller.Run(args);
                break;
            case "--viewer-update-self-test":
                SelfTest(ViewerUpdateInstaller.SelfTest);
                break;
            // Runs from the job's runner copy and reopens the Viewer with the result.
            case "--viewer-update-watch" when args.Length == 2:
                ApplicationConfiguration.Initialize();
                ViewerUpdateInstaller.Watch(args[1]);
                break;
            // The desktop and audio workers SessionDesktop starts in the console session.
            case "--desktop-worker" when args.Length == 2:
                Environment.ExitCode = DesktopWorker.Run(args);
                break;
            case "--viewer-update-result" when args.Length == 2:
                Viewer(args[1]);
                break;
            default:
                Environment.ExitCode = 2;
                break;
        }
    }

    private static void Viewer(string? updateResult)
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new ClientWindow(ProductDataPaths.Viewer, PcAvailability.Check, updateResult));
    }

    /// <summary>The updaters only read the exit code, so any failure becomes 1.</summary>
    private static void SelfTest(Action test)
    {
        try { test(); }
        catch { Environment.ExitCode = 1; }
    }
}
