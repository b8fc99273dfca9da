/*
 * Entry point. A command-line request runs CliHost and returns its exit code without creating any
 * window. Anything else starts the dashboard, first restarting elevated when the saved preference
 * asks for it. The desktop start lives in its own method so that Main names no WPF type and the
 * command-line mode can run where WPF is not installed.
 */
using System.Runtime.CompilerServices;

namespace DiskForgeUltimate;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (CliHost.IsRequest(args)) return CliHost.RunAsync(args).GetAwaiter().GetResult();
        return RunDesktop(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunDesktop(string[] args)
    {
        // When the elevated copy has started, this unelevated one ends at once.
        if (SettingsStore.Load().AlwaysStartAsAdministrator && !ElevationManager.IsAdministrator && ElevationManager.Restart(args)) return 0;
        var app = new App();
        app.InitializeComponent();
        return app.Run(new MainWindow());
    }
}
