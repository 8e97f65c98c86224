using System.Windows;
using System.Windows.Threading;

namespace AlveRex.Models;

/// <summary>
/// The WPF UI thread, for state that the views bind to. Without a running application (a check
/// run outside the window) work runs on the calling thread.
/// </summary>
public static class UiThread
{
    public static Dispatcher? Dispatcher => Application.Current?.Dispatcher;

    /// <summary>Runs at once on the UI thread; from any other thread it is queued there.</summary>
    public static void Post(Action action)
    {
        var dispatcher = Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.BeginInvoke(action);
    }
}
