using System.Diagnostics;
using System.Windows.Threading;

namespace AlveRex.Models;

/// <summary>
/// Notices when the UI thread stops answering. A background thread queues a no-op on the
/// dispatcher once a second; when it waits longer than the freeze limit, the freeze is reported
/// once with what the program said it was busy with, and again when the window answers, with the
/// total time.
/// </summary>
public static class UiWatchdog
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan FreezeLimit = TimeSpan.FromSeconds(5);
    private static Thread? _thread;

    public static void Start(Dispatcher dispatcher, Func<string> busyContext, Action<string, string> report)
    {
        if (_thread is not null) return;
        _thread = new Thread(() => Watch(dispatcher, busyContext, report)) { IsBackground = true, Name = "UI watchdog" };
        _thread.Start();
    }

    private static void Watch(Dispatcher dispatcher, Func<string> busyContext, Action<string, string> report)
    {
        while (!dispatcher.HasShutdownStarted)
        {
            var answered = new ManualResetEventSlim();
            var waited = Stopwatch.StartNew();
            dispatcher.BeginInvoke(DispatcherPriority.Normal, () => answered.Set());
            if (!answered.Wait(FreezeLimit))
            {
                var busy = busyContext();
                report("Интерфейс не отвечает", $"дольше {FreezeLimit.TotalSeconds:0} с" + (busy.Length > 0 ? "; " + busy : ""));
                while (!answered.Wait(Interval))
                {
                    if (dispatcher.HasShutdownStarted) return;
                }
                report("Интерфейс снова отвечает", $"пауза {waited.Elapsed.TotalSeconds:0.0} с");
            }
            Thread.Sleep(Interval);
        }
    }
}
