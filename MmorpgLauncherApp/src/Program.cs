namespace Mmorpg.Launcher.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] arguments)
    {
#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var startupOptions = LauncherStartupOptions.Parse(arguments);
        // Remove stale .old backups left behind by earlier self-updates.
        var platform = LauncherPlatform.Running;
        if (platform is not null)
        {
            try
            {
                LauncherSelfUpdater.DeleteStaleBackups(LauncherLayout.RunningRoot, platform);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A leftover .old is cosmetic; refusing to start over it is not.
            }

            // Move the command-line launcher into its tools folder on every normal start.
            if (LauncherIdentity.Running is not null)
                LauncherLayout.MoveToolsIntoPlace(LauncherLayout.RunningRoot, platform);
        }

        using var launcher = new LauncherForm(startupOptions);
        Application.Run(launcher);
        return launcher.ExitCode;
    }
}
