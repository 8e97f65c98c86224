using System.Windows;
using AlveRex.Core;
using AlveRex.Services;

namespace AlveRex;

/// <summary>
/// Буфер повторов OBS: включить и выключить его, сохранить последние секунды игры в файл и открыть
/// сохранённые повторы из папки записей OBS. Всё идёт через WebSocket-сервер OBS.
/// </summary>
public partial class ReplayBufferWindow
{
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mkv", ".mp4", ".mov", ".flv", ".ts" };
    private bool _active;
    private string _directory = "";

    public ReplayBufferWindow()
    {
        InitializeComponent();
        HeaderTitle = Lang.T("Буфер повторов", "Replay buffer");
        HeaderSubtitle = Lang.T("Последние моменты игры через OBS", "The last moments of play through OBS");
        SaveButton.Content = Lang.T("Сохранить повтор", "Save replay");
        Loaded += async (_, _) => { App.Services.Localization.Apply(this); await RefreshAsync(); };
    }

    private async Task RefreshAsync()
    {
        var obs = App.Services.ObsInsight;
        var status = await obs.CallAsync("GetReplayBufferStatus");
        _directory = (await obs.CallAsync("GetRecordDirectory"))?["recordDirectory"]?.GetValue<string>() ?? _directory;
        ClipList.ItemsSource = Clips(_directory);
        if (status is null)
        {
            // OBS refuses the status when its replay buffer is switched off in the output settings.
            BufferButton.IsEnabled = SaveButton.IsEnabled = false;
            BufferButton.Content = Lang.T("Включить", "Turn on");
            BufferStatusText.Text = obs.LinkText + "\n" + Lang.T("Буфер повтора включается в OBS: Настройки → Вывод → «Включить буфер повтора».",
                "The replay buffer is enabled in OBS: Settings → Output → “Enable Replay Buffer”.");
            return;
        }
        _active = status["outputActive"]?.GetValue<bool>() == true;
        BufferButton.IsEnabled = true;
        SaveButton.IsEnabled = _active;
        BufferButton.Content = _active ? Lang.T("Выключить", "Turn off") : Lang.T("Включить", "Turn on");
        BufferStatusText.Text = _active ? Lang.T("Буфер повтора OBS пишет", "The OBS replay buffer is recording") : Lang.T("Буфер повтора OBS выключен", "The OBS replay buffer is off");
    }

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        BufferButton.IsEnabled = false;
        var stopping = _active;
        var done = await App.Services.ObsInsight.CallAsync(stopping ? "StopReplayBuffer" : "StartReplayBuffer") is not null;
        // OBS starts and stops its outputs asynchronously; the status is read once it has settled.
        if (done) await Task.Delay(800);
        await RefreshAsync();
        if (!done)
            BufferStatusText.Text = (stopping
                ? Lang.T("OBS не выключил буфер повтора.", "OBS refused to stop the replay buffer.")
                : Lang.T("OBS не включил буфер повтора.", "OBS refused to start the replay buffer.")) + "\n" + BufferStatusText.Text;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        SaveButton.IsEnabled = false;
        var obs = App.Services.ObsInsight;
        var before = (await obs.CallAsync("GetLastReplayBufferReplay"))?["savedReplayPath"]?.GetValue<string>();
        var accepted = await obs.CallAsync("SaveReplayBuffer") is not null;
        // The file is written by OBS after the request returns, so the newest path is polled briefly;
        // a refused save (the buffer is not recording) is not polled.
        string? saved = null;
        for (var attempt = 0; accepted && attempt < 10 && (saved is null || saved == before); attempt++)
        {
            await Task.Delay(500);
            saved = (await obs.CallAsync("GetLastReplayBufferReplay"))?["savedReplayPath"]?.GetValue<string>();
        }
        await RefreshAsync();
        BufferStatusText.Text = saved is not null && saved != before
            ? Lang.T($"Повтор сохранён: {saved}", $"Replay saved: {saved}")
            : Lang.T("OBS не сохранил повтор. Проверьте, что буфер повтора пишет.", "OBS did not save a replay. Check that the replay buffer is recording.");
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (ClipList.SelectedItem is ReplayClip clip) App.Services.Shell.Open(clip.Path);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (Directory.Exists(_directory)) App.Services.Shell.Open(_directory);
    }

    /// <summary>OBS names replay files “Replay …”; the newest 40 video files with that name, newest first.</summary>
    private static List<ReplayClip> Clips(string directory)
    {
        try
        {
            if (!Directory.Exists(directory)) return [];
            return new DirectoryInfo(directory).EnumerateFiles("Replay*")
                .Where(file => VideoExtensions.Contains(file.Extension))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Take(40)
                .Select(file => new ReplayClip(file.FullName, file.LastWriteTimeUtc, file.Length))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Services.Log.Warning("Replay buffer: clip list", ex.Message);
            return [];
        }
    }
}
