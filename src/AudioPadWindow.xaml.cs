using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using AlveRex.Core;
using Microsoft.Win32;

namespace AlveRex;

/// <summary>
/// Звуковая панель: свои звуковые файлы на кнопках, звук играет на текущем устройстве вывода
/// Windows, несколько звуков могут звучать вместе. Набор кнопок и громкость сохраняются.
/// </summary>
public partial class AudioPadWindow
{
    private readonly string _padsPath = Path.Combine(AppPaths.Root, "AudioPad", "pads.json");
    private readonly ObservableCollection<AudioPad> _pads = [];
    private readonly List<MediaPlayer> _playing = [];

    public AudioPadWindow()
    {
        InitializeComponent();
        HeaderTitle = Lang.T("Звуковая панель", "Audio pad");
        HeaderSubtitle = Lang.T("Свои звуки по кнопке", "Your own sounds on a button");
        PadList.ItemsSource = _pads;
        Load();
        Loaded += (_, _) => App.Services.Localization.Apply(this);
        Closed += (_, _) => StopAll();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Multiselect = true, Title = Lang.T("Звуковые файлы", "Sound files"), Filter = Lang.T("Звук", "Audio") + "|*.mp3;*.wav;*.wma;*.m4a;*.aac;*.flac|*.*|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var file in dialog.FileNames) _pads.Add(new AudioPad(Path.GetFileNameWithoutExtension(file), file));
        Save();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AudioPad pad) return;
        _pads.Remove(pad);
        Save();
    }

    private void Pad_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not AudioPad pad) return;
        if (!File.Exists(pad.Path))
        {
            StatusText.Text = Lang.T($"Файл не найден: {pad.Path}", $"File not found: {pad.Path}");
            return;
        }
        var player = new MediaPlayer { Volume = VolumeSlider.Value / 100 };
        player.MediaEnded += (_, _) => Release(player);
        player.MediaFailed += (_, args) =>
        {
            StatusText.Text = Lang.T($"Не удалось воспроизвести {pad.Name}: {args.ErrorException.Message}", $"Could not play {pad.Name}: {args.ErrorException.Message}");
            Release(player);
        };
        player.Open(new Uri(pad.Path));
        player.Play();
        _playing.Add(player);
        StatusText.Text = "▶ " + pad.Name;
    }

    private void StopAll_Click(object sender, RoutedEventArgs e) => StopAll();

    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        foreach (var player in _playing) player.Volume = e.NewValue / 100;
        // The first change comes from the XAML while the window is still being built.
        if (IsLoaded) Save();
    }

    private void StopAll()
    {
        foreach (var player in _playing.ToArray()) Release(player);
    }

    private void Release(MediaPlayer player)
    {
        player.Stop();
        player.Close();
        _playing.Remove(player);
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_padsPath)) return;
            var saved = JsonSerializer.Deserialize<SavedPads>(File.ReadAllText(_padsPath));
            if (saved is null) return;
            foreach (var pad in saved.Pads.Where(pad => !string.IsNullOrWhiteSpace(pad.Path))) _pads.Add(pad);
            VolumeSlider.Value = Math.Clamp(saved.Volume, 0, 100);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            App.Services.Log.Warning("AudioPad: pads load", ex.Message);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_padsPath)!);
            File.WriteAllText(_padsPath, JsonSerializer.Serialize(new SavedPads([.. _pads], VolumeSlider.Value)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Services.Log.Warning("AudioPad: pads save", ex.Message);
            StatusText.Text = Lang.T("Набор звуков не сохранён.", "The sound set was not saved.");
        }
    }

    public sealed record AudioPad(string Name, string Path);

    private sealed record SavedPads(List<AudioPad> Pads, double Volume);
}
