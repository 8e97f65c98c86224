/*
 * Premium-only, always-on-top translator that sends short messages to the MyMemory web service and
 * shows the result. Typed text is translated from your own language into the chat language, and
 * clipboard text the other way. Optional global hotkeys, registered on this window's handle, open
 * the composer over the foreground game or translate the clipboard. While they are registered,
 * closing only hides the window so the hotkeys stay live. Any edit or language change cancels the
 * single in-flight request and clears the result. A one-second timer closes the window for good
 * once premium access is lost.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using AlveRex.Controls;
using AlveRex.ViewModels;

namespace AlveRex;

public sealed class GameTranslatorWindow : ToolWindow
{
    /// <summary>
    /// Hotkey ids passed to RegisterHotKey and matched against the message id in HotkeyMessage.
    /// </summary>
    private const int ComposeHotkey = 0x4510, ClipboardHotkey = 0x4511;
    /// <summary>
    /// Win32 modifier flags for Control, Shift and no-repeat, so holding the keys down does not
    /// fire the hotkey again.
    /// </summary>
    private const uint Modifiers = 0x0002 | 0x0004 | 0x4000;
    /// <summary>
    /// Shared client that does not follow redirects, gives up after 12 seconds and rejects response
    /// bodies over 256 KB.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 256 * 1024 };
    private static readonly (string Title, string Code)[] Languages = [("Русский","ru"),("English","en"),("Deutsch","de"),("Español","es"),("Français","fr"),("Українська","uk"),("Português","pt"),("Polski","pl"),("Türkçe","tr")];
    private readonly TextBox _input = new() { Height = 78, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _result = new() { Height = 78, IsReadOnly = true, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// SelectedIndex indexes Languages directly, so the defaults 0 and 1 pick Russian as your
    /// language and English as the chat language.
    /// </summary>
    private readonly ComboBox _own = LanguageBox(0), _other = LanguageBox(1);
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,8,0,0) };
    private readonly CheckBox _hotkeys = new() { Content = new TextBlock { Text = "Ctrl+Shift+F8 — написать\nCtrl+Shift+F9 — перевести буфер", TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0,8,0,0) };
    private readonly DispatcherTimer _accessMonitor = new() { Interval = TimeSpan.FromSeconds(1) };
    private HwndSource? _source;
    private CancellationTokenSource? _request;
    /// <summary>
    /// _registered is true only while both hotkeys are held, and _exit marks a real close rather
    /// than a hide.
    /// </summary>
    private bool _registered, _exit;
    private static bool HasAccess => App.Services.State.IsPremiumUnlocked;
    public GameTranslatorWindow()
    {
        HeaderTitle = "Переводчик"; HeaderSubtitle = "Premium · MyMemory"; Width = 525; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterOwner; Topmost = true; ShowMaximize = ShowMinimize = false;
        var root = new StackPanel { Margin = new Thickness(18) };
        var languages = new WrapPanel { Margin = new Thickness(0,0,0,8) };
        languages.Children.Add(new TextBlock { Text = "Мой язык", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,6,0) });
        languages.Children.Add(_own);
        languages.Children.Add(new TextBlock { Text = "Язык чата", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14,0,6,0) });
        languages.Children.Add(_other); root.Children.Add(languages); root.Children.Add(FieldLabel("Сообщение")); root.Children.Add(_input);
        var actions = new WrapPanel { Margin = new Thickness(0,8,0,8) };
        actions.Children.Add(Button("Перевести · Enter", async () => await TranslateAsync(_input.Text)));
        actions.Children.Add(Button("Копировать · Ctrl+Enter", () => { CopyResult(); return Task.CompletedTask; }));
        root.Children.Add(actions); root.Children.Add(FieldLabel("Перевод")); root.Children.Add(_result); root.Children.Add(_hotkeys);
        root.Children.Add(new TextBlock { Text = "Перевод отправляет текст в MyMemory. До 500 байт за запрос.", TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0,8,0,0) });
        root.Children.Add(_status);
        root.Children.Add(Button("Выключить и закрыть", () => { _exit = true; Close(); return Task.CompletedTask; }));
        Content = root;
        // The window handle exists only after SourceInitialized, so the hook is added here and
        // EnableHotkeys fails if the box is checked before then.
        SourceInitialized += (_,_) => { _source = (HwndSource?)PresentationSource.FromVisual(this); _source?.AddHook(HotkeyMessage); };
        _hotkeys.Checked += (_,_) => EnableHotkeys(); _hotkeys.Unchecked += (_,_) => Unregister();
        _input.TextChanged += (_,_) => InvalidateResult(); _own.SelectionChanged += (_,_) => InvalidateResult(); _other.SelectionChanged += (_,_) => InvalidateResult();
        // Only a bare Enter translates; Ctrl+Enter is handled by the window handler, and other
        // combinations fall through so AcceptsReturn can insert a newline.
        _input.PreviewKeyDown += async (_, args) => { if (args.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None) { args.Handled = true; await TranslateAsync(_input.Text); } };
        // Ctrl+Enter translates and copies when there is no result yet, and otherwise copies the
        // current result. After a successful copy the window hides only if hotkeys are registered
        // to bring it back.
        PreviewKeyDown += async (_, args) => { if (args.Key == Key.Escape) { args.Handled = true; CloseOrHide(); } else if (args.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control) { args.Handled = true; if (string.IsNullOrWhiteSpace(_result.Text)) await TranslateAsync(_input.Text, copy: true); else if (CopyResult() && _registered) Hide(); } };
        Loaded += (_,_) => { _accessMonitor.Start(); _input.Focus(); };
        _accessMonitor.Tick += (_,_) => { if (!HasAccess) { _exit = true; Close(); } };
        // While hotkeys are registered and access holds, closing becomes hiding so the hotkeys can
        // reopen the window. _exit bypasses this for the shutdown button and for lost access.
        Closing += (_, args) => { if (!_exit && _registered && HasAccess) { args.Cancel = true; _request?.Cancel(); Hide(); } };
        // Final cleanup releases the hotkeys and the message hook, and stops the access timer.
        Closed += (_,_) => { _exit = true; _request?.Cancel(); Unregister(); _source?.RemoveHook(HotkeyMessage); _accessMonitor.Stop(); };
    }
    public void ShowTranslator() { if (HasAccess) Reveal(activate: true); }
    private static ComboBox LanguageBox(int index) => new() { ItemsSource = Languages.Select(language => language.Title).ToArray(), SelectedIndex = index, Width = 128 };
    private static TextBlock FieldLabel(string text) => new() { Text = text, Margin = new Thickness(0,0,0,4) };
    private static Button Button(string caption, Func<Task> action)
    {
        var button = new Button { Content = caption, Margin = new Thickness(0,4,8,0), Height = 34, Padding = new Thickness(10,0,10,0), HorizontalAlignment = HorizontalAlignment.Left };
        button.SetResourceReference(StyleProperty, "SecondaryButton"); button.Click += async (_,_) => await action(); return button;
    }

    private void EnableHotkeys()
    {
        // Both hotkeys must register. If the clipboard hotkey fails, the compose hotkey is
        // released again so no half-registered state remains.
        if (HasAccess && _source is { } source && RegisterHotKey(source.Handle, ComposeHotkey, Modifiers, 0x77))
        {
            if (RegisterHotKey(source.Handle, ClipboardHotkey, Modifiers, 0x78)) { _registered = true; _status.Text = "Горячие клавиши включены"; return; }
            UnregisterHotKey(source.Handle, ComposeHotkey);
        }
        // Unchecking fires the Unchecked handler, whose Unregister does nothing here because
        // _registered is still false.
        _hotkeys.IsChecked = false; _status.Text = "Не удалось назначить клавиши. Проверьте, свободны ли F8 и F9 с Ctrl+Shift.";
    }
    private void Unregister()
    {
        if (_registered && _source is not null) { UnregisterHotKey(_source.Handle, ComposeHotkey); UnregisterHotKey(_source.Handle, ClipboardHotkey); _registered = false; }
    }
    private IntPtr HotkeyMessage(IntPtr hwnd, int message, IntPtr id, IntPtr lParam, ref bool handled)
    {
        // 0x312 is the Win32 hotkey message. handled is set only for this window's own ids, so
        // other messages pass through.
        if (message == 0x312 && _registered && HasAccess)
        {
            if (id == ComposeHotkey) { handled = true; Reveal(activate: true, target: GameOverlayHost.Foreground()); }
            else if (id == ClipboardHotkey) { handled = true; _ = TranslateClipboardAsync(); }
        }
        return IntPtr.Zero;
    }
    private void Reveal(bool activate, GameOverlayHost.Target? target = null)
    {
        // ShowActivated must be set before Show to take effect. Calling Show on an already visible
        // window is skipped.
        if (!IsVisible) { ShowActivated = activate; Show(); }
        if (target is { } game) GameOverlayHost.Place(this, game.Bounds);
        if (!activate) return;
        Activate(); _input.Focus();
    }
    private void CloseOrHide() { _request?.Cancel(); if (_registered) Hide(); else Close(); }
    private void InvalidateResult() { _request?.Cancel(); _result.Clear(); _status.Text = ""; }
    /// <summary>
    /// Skips if a request is already running. The window is shown without activation so the game
    /// keeps keyboard focus. ExternalException covers the clipboard being held open by another
    /// process.
    /// </summary>
    private async Task TranslateClipboardAsync()
    {
        if (_request is not null) return;
        Reveal(false, GameOverlayHost.Foreground());
        try { await TranslateAsync(Clipboard.GetText(), incoming: true); }
        catch (ExternalException) { _status.Text = "Буфер обмена занят"; }
    }

    private bool CopyResult()
    {
        if (!HasAccess || string.IsNullOrWhiteSpace(_result.Text)) return false;
        try { Clipboard.SetText(_result.Text); _status.Text = "Перевод скопирован"; return true; }
        catch (ExternalException) { _status.Text = "Буфер обмена занят"; return false; }
    }
    /// <summary>
    /// Only one request runs at a time. For example, with Русский (ru) as your language and English
    /// (en) as the chat language, typed text is sent as ru|en and clipboard text (incoming) as
    /// en|ru.
    /// </summary>
    private async Task TranslateAsync(string text, bool incoming = false, bool copy = false)
    {
        if (!HasAccess || _request is not null) return;
        text = text.Trim(); _result.Clear();
        if (text.Length == 0) { _status.Text = "Нет текста для перевода"; return; }
        // The limit counts UTF-8 bytes, not characters. 300 Cyrillic letters take 600 bytes and
        // are rejected, while 300 Latin letters pass.
        if (Encoding.UTF8.GetByteCount(text) > 500) { _status.Text = "Сократите текст до 500 байт"; return; }
        if (_own.SelectedIndex == _other.SelectedIndex) { _status.Text = "Выберите разные языки"; return; }
        var source = Languages[incoming ? _other.SelectedIndex : _own.SelectedIndex].Code;
        var target = Languages[incoming ? _own.SelectedIndex : _other.SelectedIndex].Code;
        // The source is stored in _request so InvalidateResult and closing can cancel it. The
        // finally block clears _request so the next call can run.
        using var request = _request = new CancellationTokenSource();
        _status.Text = "Переводим…";
        try
        {
            var translated = await RequestTranslationAsync(text, source, target, request.Token);
            // A result that arrives after cancellation or after access was lost is dropped.
            if (!HasAccess || request.IsCancellationRequested) return;
            _result.Text = translated; _status.Text = "";
            if (copy && CopyResult() && _registered) Hide();
        }
        catch (OperationCanceledException) { _status.Text = request.IsCancellationRequested ? "Отменено" : "MyMemory не ответил вовремя"; }
        catch (InvalidOperationException ex) { _status.Text = ex.Message; }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or KeyNotFoundException) { _status.Text = "Не удалось получить перевод от MyMemory"; }
        finally { _request = null; }
    }

    internal static async Task<string> RequestTranslationAsync(string text, string source, string target, CancellationToken cancellationToken)
    {
        // The text and language pair are escaped so characters such as & or | cannot break the
        // query string.
        var url = "https://api.mymemory.translated.net/get?q=" + Uri.EscapeDataString(text) + "&langpair=" + Uri.EscapeDataString(source + "|" + target);
        using var response = await Http.GetAsync(url, cancellationToken);
        if (response.StatusCode == HttpStatusCode.TooManyRequests) throw QuotaError();
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = document.RootElement;
        // Quota exhaustion arrives in three forms: HTTP 429, a quotaFinished flag, or a
        // responseStatus of 429. All three produce the same message.
        if (root.TryGetProperty("quotaFinished", out var quota) && quota.ValueKind == JsonValueKind.True) throw QuotaError();
        if (!root.TryGetProperty("responseStatus", out var status)) throw new InvalidOperationException("Неверный ответ MyMemory");
        // ToString handles responseStatus whether it arrives as a JSON number or a string.
        if (status.ToString() == "429") throw QuotaError();
        if (status.ToString() != "200") throw new InvalidOperationException("MyMemory не смог перевести текст");
        // Messages from the InvalidOperationExceptions thrown here are shown to the user as they
        // are by TranslateAsync.
        var translated = root.GetProperty("responseData").GetProperty("translatedText").GetString();
        if (string.IsNullOrWhiteSpace(translated)) throw new InvalidOperationException("MyMemory вернул пустой перевод");
        // The service returns HTML-escaped text, so entities like &amp;#39; are decoded before
        // display.
        return WebUtility.HtmlDecode(translated);
    }

    private static InvalidOperationException QuotaError() => new("Лимит MyMemory исчерпан. Попробуйте позже.");

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
}
