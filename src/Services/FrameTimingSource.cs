using System.Diagnostics;
using System.Runtime.InteropServices;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Frame times of a running game, taken by the PresentMon build shipped with the program
/// (AppPaths.PresentMonFile): it records every present through ETW, which needs administrator
/// rights, and writes one CSV row per frame that FrameCsvParser reads. A timed capture keeps the
/// frames of the game's renderer; a live capture streams every frame to a listener.
/// </summary>
public sealed class FrameTimingSource(LogService log, AdminService admin)
{
    private (DateTime Written, long Length, bool Signed)? _signature;

    public FrameSourceProbe Probe()
    {
        var path = AppPaths.PresentMonFile;
        if (!File.Exists(path))
            return new(FrameSourceStatus.NotInstalled, "PresentMon", Lang.T(
                $"Источник кадров не найден: {path}. Переустановите программу — PresentMon входит в её комплект.",
                $"The frame source is missing: {path}. Reinstall the app — PresentMon ships with it."));
        var name = "PresentMon " + FileVersionInfo.GetVersionInfo(path).ProductVersion;
        if (!IsSigned(path))
            return new(FrameSourceStatus.Tampered, name, Lang.T(
                "Файл PresentMon изменён: его цифровая подпись не сходится. Замер ему не доверяется — переустановите программу.",
                "The PresentMon file was altered: its digital signature does not verify. Runs will not trust it — reinstall the app."));
        if (!admin.IsAdministrator)
            return new(FrameSourceStatus.NeedsElevation, name, Lang.T(
                "Замер кадров идёт через ETW и требует прав администратора.", "Frame capture goes through ETW and needs administrator rights."));
        return new(FrameSourceStatus.Ready, name, "");
    }

    /// <summary>
    /// Records seconds of frames of every process and keeps the game's renderer. A cancelled
    /// capture throws; PresentMon's own failure comes back as a failed capture with its message.
    /// </summary>
    public async Task<FrameCapture> CaptureAsync(GameProcessCandidate game, int seconds, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(AppPaths.Proof);
        var csv = Path.Combine(AppPaths.Proof, $"capture-{Guid.NewGuid():N}.csv");
        try
        {
            var result = await ProcessRunner.RunAsync(AppPaths.PresentMonFile,
                $"--session_name AlveRexProof --stop_existing_session --no_console_stats --timed {seconds} --terminate_after_timed --output_file \"{csv}\"",
                TimeSpan.FromSeconds(seconds + 30), cancellationToken);
            var capture = ReadCapture(File.Exists(csv) ? File.ReadLines(csv) : [], game, !IsAlive(game.ProcessId), PathOf);
            if (capture.RowsSeen == 0 && !result.Success)
                return new FrameCapture { Outcome = ProofRunOutcome.SourceUnavailable, SourceName = "PresentMon", TargetExited = capture.TargetExited,
                    Message = Lang.T("PresentMon не записал кадры: ", "PresentMon recorded no frames: ") + (result.StandardError + " " + result.StandardOutput).Trim() };
            return capture;
        }
        finally
        {
            try { File.Delete(csv); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The game's frames out of a PresentMon CSV: the game process's own frames, or else those of
    /// the process drawing most from the game's folder (a launcher starting a separate renderer).
    /// </summary>
    internal static FrameCapture ReadCapture(IEnumerable<string> lines, GameProcessCandidate game, bool targetExited, Func<int, string> pathOf)
    {
        var parser = new FrameCsvParser();
        foreach (var line in lines) parser.Feed(line);
        var folder = Path.GetDirectoryName(game.ExecutablePath) ?? "";
        var renderer = parser.FramesByProcess.ContainsKey(game.ProcessId) ? game.ProcessId
            : parser.FramesByProcess.Where(item => folder.Length > 0 && string.Equals(Path.GetDirectoryName(pathOf(item.Key)), folder, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Value.Count).Select(item => item.Key).DefaultIfEmpty(-1).First();
        if (renderer < 0)
            return new FrameCapture
            {
                Outcome = ProofRunOutcome.InsufficientData, RowsSeen = parser.RowsSeen, TargetExited = targetExited, SourceName = "PresentMon",
                Message = Lang.T($"{game.DisplayName} не вывел ни одного кадра за замер: держите игру на экране.", $"{game.DisplayName} drew no frames during the run: keep the game on screen.")
            };
        return new FrameCapture
        {
            Outcome = ProofRunOutcome.Completed, FrameTimesMs = parser.FramesByProcess[renderer],
            GpuBusyMs = parser.GpuBusyByProcess.GetValueOrDefault(renderer) ?? [],
            DisplayLatencyMs = parser.DisplayLatencyByProcess.GetValueOrDefault(renderer) ?? [],
            DisplayLatencyColumn = parser.DisplayLatencyColumn, RowsSeen = parser.RowsSeen, TargetExited = targetExited, SourceName = "PresentMon"
        };
    }

    /// <summary>
    /// Streams every frame of every process (process id, frame time) to onFrame until disposed.
    /// Throws when the source is not ready or PresentMon does not start.
    /// </summary>
    public IDisposable StartLiveCapture(Action<int, double> onFrame)
    {
        var probe = Probe();
        if (!probe.Ready) throw new InvalidOperationException(probe.Message);
        var parser = new FrameCsvParser { StreamOnly = true, FrameObserver = onFrame };
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(AppPaths.PresentMonFile, "--session_name AlveRexLive --stop_existing_session --no_console_stats --output_stdout")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
            },
            EnableRaisingEvents = true
        };
        var capture = new LiveCapture(process);
        // PresentMon's warnings are read as they come, so a full error pipe never stalls the stream.
        var errors = new System.Text.StringBuilder();
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line) parser.Feed(line); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is { } line) lock (errors) errors.AppendLine(line); };
        process.Exited += (_, _) =>
        {
            if (capture.Disposed) return;
            if (LiveStreamEnded(true, parser.RowsSeen, parser.Frames.Count))
                log.Warning(Lang.T("Живой поток кадров оборвался", "The live frame stream ended"), Lang.T($"строк: {parser.RowsSeen}", $"rows: {parser.RowsSeen}"));
            else
                lock (errors) log.Warning(Lang.T("PresentMon остановился, не отдав ни одного кадра", "PresentMon stopped without a single frame"), errors.ToString());
        };
        try
        {
            process.Start();
        }
        catch
        {
            process.Dispose();
            throw;
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return capture;
    }

    /// <summary>
    /// A live stream that delivered rows and then ended was interrupted: the listener reopens it.
    /// A capture that never saw a row did not stream at all, and a timed capture without frames is
    /// a failure, not an interruption.
    /// </summary>
    public static bool LiveStreamEnded(bool live, int rowsSeen, int frames) => live && rowsSeen > 0 && frames == 0;

    /// <summary>
    /// Gameplay is at least 5 s of the selected game's own frames at 20 FPS or more with spikes in
    /// at most 5% of them: loading screens and hitching menus fail it, background rendering of
    /// another process never passes.
    /// </summary>
    public static bool IsStableGameplayWindow(bool selectedProcess, FrameCapture capture)
    {
        if (!selectedProcess || capture.Outcome != ProofRunOutcome.Completed || capture.TargetExited) return false;
        var metrics = ProofEngineService.MetricsFromFrames(capture.FrameTimesMs);
        return metrics.MeasuredSeconds >= 5 && metrics.AverageFps >= 20 && metrics.SpikeCount <= metrics.FrameCount * 0.05;
    }

    /// <summary>
    /// Waits up to three minutes for steady gameplay of the game: the frames already collected
    /// (snapshot) are judged first, and when they do not show it, a 6 s capture of its own.
    /// </summary>
    public async Task<GameplayReadiness> WaitForGameplayAsync(GameProcessCandidate game, Action<string> progress,
        Func<FrameCapture?>? snapshot, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsAlive(game.ProcessId))
                return new(false, true, Lang.T("Игра закрылась — проверка отложена.", "The game closed — verification is deferred."));
            var capture = snapshot?.Invoke();
            if (capture is null || !IsStableGameplayWindow(true, capture))
            {
                var probe = Probe();
                if (!probe.Ready) return new(false, false, probe.Message);
                capture = await CaptureAsync(game, 6, cancellationToken);
                if (capture.TargetExited)
                    return new(false, true, Lang.T("Игра закрылась — проверка отложена.", "The game closed — verification is deferred."));
            }
            if (IsStableGameplayWindow(true, capture))
                return new(true, false, Lang.T("Игра идёт ровно — начинаем замер.", "Gameplay is steady — starting the run."));
            if (clock.Elapsed >= TimeSpan.FromMinutes(3))
                return new(false, false, Lang.T("За 3 минуты ровного игрового кадра не было — проверка отложена.", "No steady gameplay within 3 minutes — verification is deferred."));
            progress(Lang.T("Ждём ровный игровой кадр: меню и загрузки не замеряются.", "Waiting for steady gameplay: menus and loading screens are not measured."));
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
        }
    }

    private static bool IsAlive(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    }

    private static string PathOf(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return BoostProcessTools.TryGetPath(process) ?? "";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return ""; }
    }

    /// <summary>The Authenticode check of the file, repeated only when the file changes.</summary>
    private bool IsSigned(string path)
    {
        var info = new FileInfo(path);
        if (_signature is { } known && known.Written == info.LastWriteTimeUtc && known.Length == info.Length) return known.Signed;
        var file = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        var filePointer = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePointer, false);
            var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2, UnionChoice = 1, File = filePointer };
            // WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI, the file form; 0 means a valid signature.
            var signed = WinVerifyTrust(-1, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref data) == 0;
            _signature = (info.LastWriteTimeUtc, info.Length, signed);
            return signed;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public string FilePath;
        public nint File, KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public int Size;
        public nint PolicyCallbackData, SipClientData;
        public int UiChoice, RevocationChecks, UnionChoice;
        public nint File;
        public int StateAction;
        public nint StateData;
        public string? UrlReference;
        public int ProviderFlags, UiContext;
        public nint SignatureSettings;
    }

    /// <summary>Ends the live PresentMon process when the listener is done with it.</summary>
    private sealed class LiveCapture(Process process) : IDisposable
    {
        public bool Disposed { get; private set; }

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            process.Dispose();
        }
    }
}
