using System.Windows;

namespace AlveRex;

public partial class App : Application
{
    /// <summary>
    /// A smoke test (--smoke-test) is a clean start that checks the binary: no automation, no
    /// network and no scans start in it.
    /// </summary>
    public static bool IsSmokeTest { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        IsSmokeTest = e.Args.Contains("--smoke-test", StringComparer.OrdinalIgnoreCase);
        base.OnStartup(e);
    }

    /// <summary>
    /// Queued on the dispatcher, so a view can ask for shutdown from inside its own event handler
    /// and finish that handler first.
    /// </summary>
    public static void RequestApplicationShutdown(int exitCode = 0)
    {
        Current.Dispatcher.BeginInvoke(() => Current.Shutdown(exitCode));
    }
}
