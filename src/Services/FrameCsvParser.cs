using System.Globalization;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Разбор CSV, который выдаёт PresentMon: одна строка на кадр, а в строке — и имя
/// процесса, которому этот кадр принадлежит.
/// </summary>
public sealed class FrameCsvParser
{
    /// <summary>
    /// Column positions stay -1 until a header row is recognised; -1 means the layout has no such
    /// column and every read of it is skipped.
    /// </summary>
    int _frameIndex = -1;
    int _gpuIndex = -1;
    int _droppedIndex = -1;
    int _processIndex = -1;
    int _latencyIndex = -1;

    /// <summary>
    /// Колонка задержки показа кадра на экран: <c>DisplayLatency</c> в CSV PresentMon 2.x
    /// и <c>msUntilDisplayed</c> в CSV PresentMon 1.x.
    /// </summary>
    static readonly string[] DisplayLatencyColumns = ["DisplayLatency", "msUntilDisplayed"];
    /// <summary>
    /// Names are tried in array order across the whole header, so an earlier name wins even if a
    /// later one sits further left.
    /// </summary>
    static readonly string[] FrameTimeColumns = ["FrameTime", "msBetweenPresents"];
    /// <summary>
    /// If both GPUBusy and GPUTime are present, GPUBusy is taken, as the 2.x sample checks by
    /// expecting 7.40 rather than 9.0.
    /// </summary>
    static readonly string[] GpuBusyColumns = ["GPUBusy", "msGPUActive", "GPUTime"];
    static readonly string[] DroppedColumns = ["Dropped"];
    static readonly string[] ProcessIdColumns = ["ProcessID", "ProcessId"];

    public List<double> Frames { get; } = [];

    /// <summary>
    /// Фреймтайм по процессам: у PresentMon в одном CSV бывают и другие приложения, а пруф
    /// обязан смотреть только на собственное окно игры. Без этого весь CSV считался бы одним.
    /// </summary>
    public Dictionary<int, List<double>> FramesByProcess { get; } = [];

    /// <summary>Время GPU по процессам: в полном замере оверлей должен видеть ровно свою игру.</summary>
    public Dictionary<int, List<double>> GpuBusyByProcess { get; } = [];

    public List<double> GpuBusyMs { get; } = [];

    /// <summary>Задержка показа каждого кадра на экран — из той же строки CSV, что и фреймтайм.</summary>
    public List<double> DisplayLatencyMs { get; } = [];

    /// <summary>
    /// Задержка показа по процессам: пруф смотрит только на собственное окно игры, и без этого
    /// задержка других приложений на том же захвате смешивалась бы с задержкой игры.
    /// </summary>
    public Dictionary<int, List<double>> DisplayLatencyByProcess { get; } = [];

    /// <summary>Как именно колонка названа в этом CSV: <c>DisplayLatency</c> или <c>msUntilDisplayed</c>.</summary>
    public string DisplayLatencyColumn { get; private set; } = "";

    /// <summary>Заголовок CSV распознан.</summary>
    public bool HeaderSeen { get; private set; }

    /// <summary>Строк данных после заголовка, в которых есть колонка фреймтайма.</summary>
    public int RowsSeen { get; private set; }

    /// <summary>Кадры, помеченные PresentMon как пропущенные.</summary>
    public int Dropped { get; private set; }

    /// <summary>
    /// Reads only the field at a zero-based index without splitting the line. It ignores quotes, so
    /// a quoted comma before the index shifts the count. It returns false when the line has fewer
    /// fields or the field is not an integer, and value is then 0.
    /// </summary>
    internal static bool TryFieldInt(string line, int index, out int value)
    {
        value = 0;
        var start = 0;
        for (var i = 0; i < index; i++)
        {
            var comma = line.IndexOf(',', start);
            if (comma < 0) return false;
            start = comma + 1;
        }

        var end = line.IndexOf(',', start);
        var field = (end < 0 ? line.AsSpan(start) : line.AsSpan(start, end - start)).Trim();
        return int.TryParse(field, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Отсев строк данных по номеру процесса из колонки <c>ProcessID</c>; строка заголовка
    /// проходит всегда.
    /// </summary>
    public Func<int, bool>? ProcessFilter { get; set; }

    /// <summary>
    /// Слушатель живого потока: вызывается на каждый кадр с допустимым фреймтаймом,
    /// получает номер процесса и фреймтайм.
    /// </summary>
    public Action<int, double>? FrameObserver { get; set; }

    /// <summary>
    /// Только поток: кадры не копятся в списках и словарях, их получает лишь
    /// <see cref="FrameObserver"/>.
    /// </summary>
    public bool StreamOnly { get; set; }

    /// <summary>
    /// Takes one CSV line at a time. Lines before the first header that holds a frame-time column
    /// are ignored, and that header fixes the column positions for every later line.
    /// </summary>
    public void Feed(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;

        // Строка чужого процесса отбрасывается до разбора. Заголовок сюда не попадает:
        // отсев начинает работать только после того, как заголовок распознан.
        if (HeaderSeen
            && ProcessFilter is { } filter
            && _processIndex >= 0
            && TryFieldInt(line, _processIndex, out var lineProcess)
            && !filter(lineProcess))
        {
            return;
        }

        // The split happens only after the cheap process check above, so rows of other processes
        // never allocate cells.
        var cells = SplitCsv(line);
        if (!HeaderSeen)
        {
            var idx = IndexOfAny(cells, FrameTimeColumns);
            // A preamble or unknown line is skipped without marking the header seen, so the next
            // line gets another chance to be the header.
            if (idx < 0) return;
            _frameIndex = idx;
            _gpuIndex = IndexOfAny(cells, GpuBusyColumns);
            _droppedIndex = IndexOfAny(cells, DroppedColumns);
            _processIndex = IndexOfAny(cells, ProcessIdColumns);
            _latencyIndex = IndexOfAny(cells, DisplayLatencyColumns);
            if (_latencyIndex >= 0 && _latencyIndex < cells.Length)
            {
                DisplayLatencyColumn = cells[_latencyIndex].Trim();
            }
            HeaderSeen = true;
            return;
        }

        // A row too short to reach the frame-time column is not counted in RowsSeen.
        if (_frameIndex < 0 || cells.Length <= _frameIndex) return;
        RowsSeen++;

        // A dropped mark is counted even when the row's frame time is later rejected, so Dropped
        // can exceed the number of kept frames.
        if (_droppedIndex >= 0 && _droppedIndex < cells.Length && cells[_droppedIndex].Trim() == "1")
        {
            Dropped++;
        }

        if (!TryParse(cells[_frameIndex], out var frametime)) return;
        // Frame times of zero, below zero or above 5000 ms drop the whole row: its GPU time and
        // latency are not stored either, which keeps every list aligned with Frames.
        if (frametime is <= 0 or > 5000) return;
        if (!StreamOnly)
        {
            Frames.Add(frametime);
        }

        double? gpu = null;
        // A GPU time of zero is kept, unlike frame time and latency, which must be above zero.
        if (_gpuIndex >= 0 && _gpuIndex < cells.Length && TryParse(cells[_gpuIndex], out var gpuValue) && gpuValue >= 0)
        {
            if (!StreamOnly)
            {
                GpuBusyMs.Add(gpuValue);
            }
            gpu = gpuValue;
        }

        double? latency = null;
        if (_latencyIndex >= 0 && _latencyIndex < cells.Length
            && TryParse(cells[_latencyIndex], out var latencyValue)
            && latencyValue is > 0 and <= 5000)
        {
            if (!StreamOnly)
            {
                DisplayLatencyMs.Add(latencyValue);
            }
            latency = latencyValue;
        }

        // Процесс читается раньше вызова слушателя: тот получает кадр вместе с номером процесса.
        var proc = -1;
        // When there is no process column or the field is not an integer, the observer gets -1,
        // and the frame is left out of the per-process maps.
        var hasProcess = _processIndex >= 0 && _processIndex < cells.Length
                         && int.TryParse(cells[_processIndex].Trim(), NumberStyles.Integer,
                             CultureInfo.InvariantCulture, out proc);
        FrameObserver?.Invoke(proc, frametime);

        // StreamOnly returns before any per-process map is touched, so those maps stay empty in
        // stream mode.
        if (StreamOnly) return;
        if (!hasProcess) return;

        if (!FramesByProcess.TryGetValue(proc, out var perProcess))
        {
            perProcess = [];
            FramesByProcess[proc] = perProcess;
        }
        perProcess.Add(frametime);

        // A process can therefore have fewer latency or GPU entries than frames, because those
        // values are added only when they parse and fall in range.
        if (latency is { } latencyForProcess)
        {
            if (!DisplayLatencyByProcess.TryGetValue(proc, out var perProcessLatency))
            {
                perProcessLatency = [];
                DisplayLatencyByProcess[proc] = perProcessLatency;
            }
            perProcessLatency.Add(latencyForProcess);
        }

        if (gpu is not { } gpuForProcess) return;
        if (!GpuBusyByProcess.TryGetValue(proc, out var perGpu))
        {
            perGpu = [];
            GpuBusyByProcess[proc] = perGpu;
        }
        perGpu.Add(gpuForProcess);
    }

    /// <summary>
    /// Matching trims each header cell and ignores case, so " frametime" still matches FrameTime.
    /// </summary>
    static int IndexOfAny(string[] cells, string[] names)
    {
        foreach (var name in names)
        {
            for (var i = 0; i < cells.Length; i++)
            {
                if (cells[i].Trim().Equals(name, StringComparison.OrdinalIgnoreCase)) return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Uses the invariant culture so that "16.70" parses the same on machines whose decimal
    /// separator is a comma.
    /// </summary>
    static bool TryParse(string value, out double parsed) =>
        double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed);

    /// <summary>
    /// Quote characters toggle quoting and are dropped from the cell, so "Game, The" becomes a
    /// single cell. Doubled quotes are not kept as literal quotes. An empty line still yields one
    /// empty cell.
    /// </summary>
    static string[] SplitCsv(string line)
    {
        var cells = new List<string>(24);
        var sb = new System.Text.StringBuilder(32);
        var quoted = false;
        foreach (var c in line)
        {
            if (c == '"') { quoted = !quoted; continue; }
            if (c == ',' && !quoted)
            {
                cells.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }
        cells.Add(sb.ToString());
        return [.. cells];
    }

    /// <summary>Встроенная проверка разбора CSV на образцах строк.</summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var problems = new List<string>();

        // --- PresentMon 2.x (current): ProcessID/FrameTime/GPUBusy -------------
        var current = new FrameCsvParser();
        current.Feed("Application,ProcessID,SwapChainAddress,PresentRuntime,SyncInterval,PresentFlags,AllowsTearing,PresentMode,FrameType,CPUStartTime,FrameTime,CPUBusy,CPUWait,GPULatency,GPUTime,GPUBusy,GPUWait,DisplayLatency,DisplayedTime");
        current.Feed("game.exe,1234,0x1,DXGI,0,0,1,Hardware: Legacy Flip,Application,10.5,16.70,8.10,1.20,4.0,9.0,7.40,0.6,12.0,16.7");
        current.Feed("game.exe,1234,0x1,DXGI,0,0,1,Hardware: Legacy Flip,Application,27.2,8.30,4.10,0.90,3.0,5.0,3.20,0.4,9.0,8.3");
        // Невалидная строка (FrameTime = -1): кадр отбрасывается целиком.
        current.Feed("game.exe,1234,0x1,DXGI,0,0,1,Hardware: Legacy Flip,Application,35.5,-1.00,0,0,0,0,0,0,0,0");
        if (!current.HeaderSeen) problems.Add("PresentMon 2.x: заголовок не распознан");
        if (current.Frames.Count != 2)
        {
            problems.Add($"PresentMon 2.x: кадров {current.Frames.Count}, ожидалось 2");
        }
        else if (Math.Abs(current.Frames[0] - 16.7) > 0.001 || Math.Abs(current.Frames[1] - 8.3) > 0.001)
        {
            problems.Add("PresentMon 2.x: взята не та колонка фреймтайма");
        }
        if (current.GpuBusyMs.Count != 2 || Math.Abs(current.GpuBusyMs[0] - 7.4) > 0.001)
        {
            problems.Add("PresentMon 2.x: взята не та колонка GPUBusy");
        }
        if (current.DisplayLatencyMs.Count != 2)
        {
            problems.Add($"PresentMon 2.x: задержек показа {current.DisplayLatencyMs.Count}, ожидалось 2");
        }
        else if (Math.Abs(current.DisplayLatencyMs[0] - 12.0) > 0.001
                 || Math.Abs(current.DisplayLatencyMs[1] - 9.0) > 0.001)
        {
            problems.Add("PresentMon 2.x: взята не та колонка задержки показа");
        }
        if (!current.DisplayLatencyColumn.Equals("DisplayLatency", StringComparison.OrdinalIgnoreCase))
        {
            problems.Add("PresentMon 2.x: источник задержки назван «" + current.DisplayLatencyColumn + "»");
        }
        if (!current.DisplayLatencyByProcess.TryGetValue(1234, out var currentLatencyByProcess) || currentLatencyByProcess.Count != 2)
        {
            problems.Add("PresentMon 2.x: задержка показа не разложена по процессам");
        }

        // --- Живой поток: срабатывает на каждый кадр, а накопления нет ----------
        var streamed = new List<(int Process, double Frame)>();
        var live = new FrameCsvParser { StreamOnly = true, FrameObserver = (pid, ft) => streamed.Add((pid, ft)) };
        live.Feed("Application,ProcessID,FrameTime,GPUBusy");
        live.Feed("game.exe,4242,16.70,7.40");
        // Длинный, но допустимый кадр тоже доходит до слушателя.
        live.Feed("game.exe,4242,120.00,9.00");
        // Отрицательный фреймтайм отбрасывается, в стрим он не идёт.
        live.Feed("game.exe,4242,-3.00,1.00");
        if (streamed.Count != 2)
        {
            problems.Add($"Живой поток: кадров у слушателя {streamed.Count}, ожидалось 2");
        }
        else
        {
            if (streamed[0].Process != 4242) problems.Add("Живой поток: процесс кадра не дошёл до слушателя");
            if (Math.Abs(streamed[1].Frame - 120.0) > 0.001) problems.Add("Живой поток: фреймтайм дошёл до слушателя искажённым");
        }
        if (live.Frames.Count != 0 || live.FramesByProcess.Count != 0)
        {
            problems.Add("Живой поток: кадры копятся в памяти, хотя копить их незачем");
        }

        // --- Отсев по процессу: оверлей не накапливает чужое окно ---------------
        var kept = new List<(int Process, double Frame)>();
        var filtered = new FrameCsvParser
        {
            StreamOnly = true,
            ProcessFilter = pid => pid == 4242,
            FrameObserver = (pid, ft) => kept.Add((pid, ft)),
        };
        filtered.Feed("Application,ProcessID,FrameTime,GPUBusy");
        filtered.Feed("game.exe,4242,16.70,7.40");
        // Браузер и OBS в том же CSV: без отсева их кадры шли бы как свои.
        filtered.Feed("browser.exe,777,33.00,2.00");
        filtered.Feed("obs64.exe,888,8.00,1.00");
        filtered.Feed("game.exe,4242,8.30,3.20");
        if (kept.Count != 2)
        {
            problems.Add($"Отсев по процессу: кадров у слушателя {kept.Count}, ожидалось 2");
        }
        else if (kept.Any(k => k.Process != 4242))
        {
            problems.Add("Отсев по процессу: чужой кадр дошёл до слушателя");
        }
        else if (Math.Abs(kept[0].Frame - 16.7) > 0.001 || Math.Abs(kept[1].Frame - 8.3) > 0.001)
        {
            problems.Add("Отсев по процессу: свой кадр дошёл искажённым");
        }
        // Rows of other processes are discarded before RowsSeen is incremented, so only the two
        // rows of process 4242 count.
        if (filtered.RowsSeen != 2)
        {
            problems.Add($"Отсев по процессу: разобрано строк {filtered.RowsSeen}, а должно быть только две своих");
        }

        // Замер (не оверлей) копит всё: по накопленному ищется рисующий процесс,
        // без разбора по процессам он сводился бы к главному.
        var batch = new FrameCsvParser();
        batch.Feed("Application,ProcessID,FrameTime,GPUBusy");
        batch.Feed("game.exe,4242,16.70,7.40");
        batch.Feed("browser.exe,777,33.00,2.00");
        if (batch.FramesByProcess.Count != 2) problems.Add("Замер без фильтра потерял процессы, по которым ищется рисующий");

        // Фильтр, отвергающий любой процесс, не должен съедать строку заголовка.
        var unfiltered = new FrameCsvParser { StreamOnly = true };
        // The process filter applies only after HeaderSeen, so even a filter that rejects
        // everything must still let the header be recognised.
        unfiltered.ProcessFilter = _ => false;
        unfiltered.Feed("Application,ProcessID,FrameTime,GPUBusy");
        if (!unfiltered.HeaderSeen) problems.Add("Отсев съел строку заголовка");

        if (!TryFieldInt("game.exe,4242,16.70,7.40", 1, out var second) || second != 4242)
        {
            problems.Add("Поле процесса прочитано неверно");
        }

        // Последнее поле строки читается без запятой на конце.
        if (!TryFieldInt("a,b,c,99", 3, out var last) || last != 99) problems.Add("Последнее поле строки не читается");
        if (TryFieldInt("game.exe,4242,16.70", 9, out _)) problems.Add("Номер поля за пределами строки должен возвращать неудачу");
        if (TryFieldInt("game.exe,notanumber,16.70", 1, out _)) problems.Add("Нечисловое поле должно возвращать неудачу, а не ноль");

        // 360 frames of 16.67 ms give about six seconds of steady rendering. The check must accept
        // this only for the selected process.
        var capture = new FrameCapture
        {
            Outcome = ProofRunOutcome.Completed,
            FrameTimesMs = Enumerable.Repeat(16.67, 360).ToArray(),
        };
        if (!FrameTimingSource.IsStableGameplayWindow(selectedProcess: true, capture)) problems.Add("Проверка игровой фазы: устойчивый рендер не распознан");
        if (FrameTimingSource.IsStableGameplayWindow(selectedProcess: false, capture)) problems.Add("Проверка игровой фазы: фоновой рендер ошибочно принят за игру");

        // Обычный разбор (счётчик кадров) не должен рваться из-за флагов живого потока.
        var plain = new FrameCsvParser();
        plain.Feed("Application,ProcessID,FrameTime,GPUBusy");
        plain.Feed("game.exe,4242,16.70,7.40");
        if (plain.Frames.Count != 1 || plain.FramesByProcess.Count != 1)
        {
            problems.Add("Обычный разбор сломался после добавления живого потока");
        }

        // --- PresentMon 1.x: SwapChainAddress/Runtime/SyncInterval/.../Dropped/TimeInSeconds --
        var old = new FrameCsvParser();
        old.Feed("Application,ProcessID,SwapChainAddress,Runtime,SyncInterval,PresentFlags,Dropped,TimeInSeconds,msInPresentAPI,msBetweenPresents,msGPUActive");
        old.Feed("game.exe,1234,0x1,DXGI,0,0,0,1.0,0.4,16.70,7.40");
        // The Dropped field is 1 here and its msBetweenPresents is valid, so the frame is counted
        // both as kept and as dropped.
        old.Feed("game.exe,1234,0x1,DXGI,0,0,1,1.02,0.4,20.00,8.00");
        if (old.Frames.Count != 2)
        {
            problems.Add($"PresentMon 1.x: кадров {old.Frames.Count}, ожидалось 2");
        }
        else if (Math.Abs(old.Frames[0] - 16.7) > 0.001)
        {
            problems.Add("PresentMon 1.x: взята не та колонка фреймтайма");
        }
        if (old.Dropped != 1)
        {
            problems.Add($"PresentMon 1.x: пропущенных {old.Dropped}, ожидался 1");
        }

        // --- Два процесса в одном CSV: каждый кадр на своём счету --------------
        var multi = new FrameCsvParser();
        multi.Feed("Application,ProcessID,FrameTime,GPUBusy");
        multi.Feed("launcher.exe,100,16.70,7.40");
        multi.Feed("game.exe,200,8.30,3.20");
        multi.Feed("game.exe,200,8.10,3.10");
        if (multi.FramesByProcess.Count != 2)
        {
            problems.Add($"Процессов в разборе {multi.FramesByProcess.Count}, ожидалось 2");
        }
        else if (multi.FramesByProcess[200].Count != 2 || multi.FramesByProcess[100].Count != 1)
        {
            problems.Add("Кадры разложены не по тем процессам");
        }
        // This check only runs when process 200 has GPU entries, so a missing entry for 200 does
        // not add a problem.
        if (multi.GpuBusyByProcess.TryGetValue(200, out var multiGpu) && multiGpu.Count != 2)
        {
            problems.Add("GPUBusy разложен не по тем процессам");
        }

        // --- Запятая в имени приложения: кавычки защищают её ---------------
        var quoted = new FrameCsvParser();
        quoted.Feed("Application,ProcessID,FrameTime");
        quoted.Feed("\"Game, The\",1234,12.50");
        if (quoted.Frames.Count != 1 || Math.Abs(quoted.Frames[0] - 12.5) > 0.001)
        {
            problems.Add("Запятая в имени приложения сдвинула колонки");
        }

        return problems;
    }
}
