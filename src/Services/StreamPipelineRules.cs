/*
 * Turns OBS pipeline counters and a window of game frame times into per-stage readings and one
 * verdict that names the stage losing the most frames relative to its own threshold. Diagnose
 * takes the counters as an ObsPipelineDelta. FromLog instead builds ObsPipelineCounters from OBS
 * log text, using Numbers to pull integers out of each line, and FromFrames turns raw frame times
 * into the game reading. Stages builds four readings in the fixed order Game, Render, Encode,
 * Transmit. Weakest ranks the alarming readings, and Diagnose turns the result into a headline,
 * detail and advice, each written in Russian and English for Lang.T. SelfCheck runs these rules on
 * fixed inputs and returns the messages of any checks that fail.
 */
using AlveRex.Core;

namespace AlveRex.Services;

/// Which stage of OBS's encode→stream pipeline loses frames, named from OBS's own counters, and the pure tested pieces behind it.
public static class StreamPipelineRules
{
    // How much of its frames a stage may lose before it is named as the cause, in percent. The transmit threshold is tighter,
    // because a frame OBS could not send is lost for good.
    internal const double GameWarnPercent = 1;
    internal const double RenderWarnPercent = 1;
    internal const double EncodeWarnPercent = 1;
    /// <summary>
    /// Weakest divides each loss by its stage's value here, so 1% lost in the channel scores 2
    /// while 1% lost while composing scores only 1.
    /// </summary>
    internal const double TransmitWarnPercent = 0.5;

    // How full the send buffer may be before "the channel is on the limit" is said, as a fraction. It is reported as a warning
    // before it is reported as lost frames.
    internal const double CongestionWarn = 0.3;

    // A game window with fewer inter-frame gaps than this is not judged at all.
    internal const int MinGameFrames = 120;
    // The loss percentage at which a stage's bar fills its track, and the track's width.
    public const double FullBarPercent = 5;
    /// <summary>
    /// The full length of a bar. The self-check expects a render loss of 20%, four times
    /// FullBarPercent, to still stay within it.
    /// </summary>
    public const double BarTrackWidth = 150;

    /// The percentage of its own frames a stage may lose before it is reported.
    public static double Threshold(Models.StreamStage stage) => stage switch
    {
        Models.StreamStage.Game => GameWarnPercent,
        Models.StreamStage.Render => RenderWarnPercent,
        Models.StreamStage.Encode => EncodeWarnPercent,
        _ => TransmitWarnPercent,
    };

    /// Reads the game's share of late frames out of a window of how long each one took to leave the game, or
    /// reports nothing measured when there are too few gaps to judge. The average frame rate and the one-percent low ride along
    /// because the diagnosis wants to say how hard the game was actually hitting, not only that frames were late.
    public static Models.StreamGameFrames FromFrames(IReadOnlyList<double> frameTimesMs)
    {
        // An empty list also stops here, so MetricsFromFrames only ever sees at least 120 gaps.
        if (frameTimesMs.Count < MinGameFrames)
            return Models.StreamGameFrames.NotMeasured;
        // Only FrameCount, AverageFps, OnePercentLowFps and SpikeCount are used from the result;
        // how a single frame is judged a spike is left to MetricsFromFrames.
        var metrics = ProofEngineService.MetricsFromFrames(frameTimesMs);
        // A second guard, because the division below by a zero FrameCount would not give a usable
        // percentage.
        if (metrics.FrameCount == 0)
            return Models.StreamGameFrames.NotMeasured;
        // The hitch share is spikes over frames: 30 spikes in 600 frames gives 30 * 100 / 600 = 5.
        // The leading true marks the reading as measured.
        return new Models.StreamGameFrames(true, metrics.FrameCount, metrics.AverageFps, metrics.OnePercentLowFps,
            metrics.SpikeCount * 100d / metrics.FrameCount);
    }

    /// <summary>
    /// Loss as a percentage of the total, e.g. 9 of 1000 gives 0.9. A zero or negative total yields
    /// 0 rather than a division by zero, which is why Stages checks each total separately to tell
    /// "no data" apart from "no loss".
    /// </summary>
    private static double Percent(long lost, long total) => total > 0 ? lost * 100d / total : 0;

    /// The game and the three OBS stages as percentages. A stage with no data measures nothing rather than 0%.
    public static IReadOnlyList<Models.StreamStageReading> Stages(Models.ObsPipelineDelta obs, Models.StreamGameFrames game)
    {
        // Each reading carries its stage, whether it was measured, its loss percent, a short
        // figure and a note. The game's loss is its hitch share, not dropped frames. Render and
        // Encode count as measured when their total is positive. Transmit also needs Streaming, so
        // counters from a broadcast that is not running are not judged. When HandedOff, an
        // unmeasured Encode or Transmit says the work happens in the other app instead of "no
        // data". MissingNote lists names in this order, and the self-check reads index 0 as the
        // game.
        return
        [
            new(Models.StreamStage.Game, game.Measured, game.SpikePercent,
                game.Measured ? Lang.T($"{game.AverageFps:0} к/с · 1% low {game.OnePercentLowFps:0}", $"{game.AverageFps:0} fps · 1% low {game.OnePercentLowFps:0}") : Lang.T("не измеряется", "not measured"),
                game.Measured ? Lang.T($"кадров с рывком: {game.SpikePercent:0.0}%", $"frames with a hitch: {game.SpikePercent:0.0}%") : Lang.T("поток кадров игры не идёт", "the game frame feed is not running")),
            new(Models.StreamStage.Render, obs.RenderTotal > 0, Percent(obs.RenderSkipped, obs.RenderTotal),
                obs.RenderTotal > 0 ? Lang.T($"{obs.RenderSkipped} из {obs.RenderTotal}", $"{obs.RenderSkipped} of {obs.RenderTotal}") : Lang.T("нет данных", "no data"),
                Lang.T("кадры, которые OBS не успел собрать", "frames OBS could not compose in time")),
            new(Models.StreamStage.Encode, obs.EncodeTotal > 0, Percent(obs.EncodeSkipped, obs.EncodeTotal),
                obs.EncodeTotal > 0 ? Lang.T($"{obs.EncodeSkipped} из {obs.EncodeTotal}", $"{obs.EncodeSkipped} of {obs.EncodeTotal}")
                    : obs.HandedOff ? Lang.T("в другой программе", "in the other app") : Lang.T("нет данных", "no data"),
                obs.HandedOff ? Lang.T("кодирует программа, которая ведёт эфир", "the app running the broadcast does the encoding") : Lang.T("кадры, выброшенные кодировщиком", "frames the encoder dropped")),
            new(Models.StreamStage.Transmit, obs.Streaming && obs.SendTotal > 0, Percent(obs.SendDropped, obs.SendTotal),
                obs.Streaming && obs.SendTotal > 0 ? Lang.T($"{obs.SendDropped} из {obs.SendTotal}", $"{obs.SendDropped} of {obs.SendTotal}")
                    : obs.HandedOff ? Lang.T("в другой программе", "in the other app") : Lang.T("эфир не идёт", "no broadcast running"),
                obs.HandedOff ? Lang.T("поток отдаёт программа, которая ведёт эфир", "the app running the broadcast sends the stream") : Lang.T("кадры, не ушедшие на площадку", "frames that never left for the platform")),
        ];
    }

    /// <summary>
    /// Picks the reading to blame: among readings flagged Alarming, the one whose loss is the
    /// largest multiple of its own threshold. With 1.5% lost while composing and 1.0% in the
    /// channel, render scores 1.5 and the channel 2.0, so the channel wins despite its smaller
    /// percentage. Equal scores go to the stage with the larger enum value. Returns null when no
    /// reading is alarming.
    /// </summary>
    internal static Models.StreamStageReading? Weakest(IReadOnlyList<Models.StreamStageReading> stages)
        => stages.Where(item => item.Alarming).OrderByDescending(item => item.LossPercent / Threshold(item.Stage))
            .ThenByDescending(item => (int)item.Stage).FirstOrDefault();

    /// The diagnosis, or an "unknown" report when nothing was measured or there is no source.
    public static Models.StreamPipelineReport Diagnose(Models.ObsPipelineDelta obs, Models.StreamGameFrames game, Models.StreamPipelineSource source, string sourceText)
    {
        // Built once and handed back inside every report below, so the displayed stages and the
        // verdict rest on the same readings.
        var stages = Stages(obs, game);
        var measured = stages.Count(item => item.Measured);
        // A None source gives the unavailable report even when stages were measured. That report
        // has the Unknown headline, empty detail and advice, and still carries the stage readings.
        if (measured == 0 || source == Models.StreamPipelineSource.None)
            return new(false, Models.StreamPipelineSource.None, null, Models.StreamPipelineReport.Unknown.Headline, "", "", sourceText, stages);

        // True when any OBS stage, as opposed to the game, had data. It decides whether the texts
        // may speak of the scene, the encoder and the channel, or only of the game.
        var drew = stages.Any(item => item.Stage != Models.StreamStage.Game && item.Measured);
        // Null when no reading is alarming, which leads into the no-culprit branches below.
        var weakest = Weakest(stages);

        // Three outcomes are tried in order: a congested send buffer, then a broadcast handed off
        // to another app, then an all-clear.
        if (weakest is null)
        {
            // Leaving the buffer nearly full is reported as soon as the channel hits the limit, not after it starts losing
            // frames: "your network is about to throw", not "it just did".
            if (obs.Streaming && obs.Congestion >= CongestionWarn)
            {
                // Transmit is named even though that stage is not alarming. With Congestion at 0.5
                // this branch fires (0.5 ≥ 0.3); at 0.1 it does not. Because Streaming is
                // required, a full buffer with no broadcast running falls through.
                return new(true, source, Models.StreamStage.Transmit, Lang.T("Канал на пределе", "The channel is at its limit"),
                    Lang.T($"Кадры пока доходят, но буфер отправки занят на {obs.Congestion * 100:0}%. Первый же всплеск битрейта — яркая сцена, взрыв, смена карты — превратит эту очередь в потерянные кадры.",
                        $"Frames still arrive, but the send buffer is {obs.Congestion * 100:0}% full. The first bitrate spike — a bright scene, an explosion, a map change — turns that queue into lost frames."),
                    TransmitFix(), sourceText, stages);
            }
            // Checked after congestion, so a nearly full buffer is still reported first. No stage
            // is named, since encoding and sending are not observed here, and the advice points at
            // the other app's settings rather than at OBS.
            if (obs.HandedOff)
            {
                // The detail mentions the game only when its frame feed was measured, and
                // MissingNote then lists the readings that had no data.
                return new(true, source, null, Lang.T("Эфир уходит через виртуальную камеру", "The broadcast goes out through the virtual camera"),
                    Lang.T("OBS рисует сцену и отдаёт её виртуальной камерой, а кодирует и отправляет поток другая программа — TikTok LIVE Studio или подобная. Здесь видно только её начало: сцена" + (game.Measured ? " и игра" : "") + ". Кодирование и передачу ведёт та программа, и её счётчиков у нас нет.",
                        "OBS composes the scene and hands it to the virtual camera, while another app — TikTok LIVE Studio or similar — encodes and sends the stream. Only the start of the chain is visible here: the scene" + (game.Measured ? " and the game" : "") + ". Encoding and transmission happen in that app, and its counters are not available to us.") + MissingNote(stages),
                    Lang.T("Битрейт, разрешение и кодировщик настраиваются в той программе, а не в OBS. В OBS остаётся то, что видно здесь: FPS холста, источники и фильтры сцены.",
                        "Bitrate, resolution and encoder are set in that app, not in OBS. What stays in OBS is what is visible here: canvas FPS, sources and scene filters."),
                    sourceText, stages);
            }
            // The four-stage sentence needs both the game and at least one OBS stage measured. Any
            // stage still unmeasured is named by the MissingNote appended below.
            var healthy = drew && game.Measured
                ? Lang.T("Ни один из четырёх этапов не потерял кадров сверх порога: и игра, и сцена, и кодировщик, и канал успевают.",
                    "None of the four stages lost frames beyond its threshold: the game, the scene, the encoder and the channel all keep up.")
                : Lang.T("Измеренные этапы кадров не теряют.", "The measured stages are not losing frames.");
            // With no OBS stage measured, only the game can be vouched for. The self-check
            // requires this title to differ from the full broadcast all-clear.
            var healthyTitle = drew ? Lang.T("Эфир идёт ровно", "The broadcast is steady") : Lang.T("Игра идёт ровно", "The game is steady");
            // The advice is an empty string here; the self-check expects a report where nothing is
            // over its threshold to have HasFix false.
            return new(true, source, null, healthyTitle, healthy + MissingNote(stages), "", sourceText, stages);
        }

        // A stage over its threshold was found, and each stage gets its own headline, detail and
        // advice. The game arm uses drew to say whether OBS readings back up "the viewer sees what
        // you see". The render arm appends RenderFpsNote and GameContrast. The encode arm quotes
        // its skipped and total pair. The last arm covers Transmit and any other value; it quotes
        // the send buffer fill and shares TransmitFix with the congestion warning.
        return weakest.Stage switch
        {
            Models.StreamStage.Game => new(true, source, Models.StreamStage.Game, Lang.T("Рвётся сама игра", "The game itself is breaking up"),
                Lang.T($"Кадров с рывком: {game.SpikePercent:0.0}% при {game.AverageFps:0} к/с в среднем и 1% low {game.OnePercentLowFps:0}. ",
                    $"Frames with a hitch: {game.SpikePercent:0.0}% at {game.AverageFps:0} fps average and a 1% low of {game.OnePercentLowFps:0}. ")
                + (drew ? Lang.T("Сцена, кодировщик и канал за то же время кадров не теряли — зритель видит ровно то же, что и вы.",
                    "The scene, the encoder and the channel lost nothing over the same window — the viewer sees exactly what you see.")
                        : Lang.T("Показатели OBS недоступны, поэтому сказано только про игру.", "The OBS readings are unavailable, so this is about the game alone.")),
                Lang.T("В OBS менять нечего. Это лечится игровым режимом и разбором фризов, а результат проверяется замером «до/после» в Proof Engine.",
                    "There is nothing to change in OBS. This is fixed by game mode and stutter hunting, and the result is checked with a before/after run in Proof Engine."),
                    sourceText, stages),
            Models.StreamStage.Render => new(true, source, Models.StreamStage.Render, Lang.T("OBS не успевает собрать сцену", "OBS cannot compose the scene in time"),
                Lang.T($"Потеряно при сборке: {obs.RenderSkipped} из {obs.RenderTotal} кадров ({Percent(obs.RenderSkipped, obs.RenderTotal):0.0}%)."
                    + $" Сцену собирает та же видеокарта, которая рисует игру{RenderFpsNote(obs)}.",
                    $"Lost while composing: {obs.RenderSkipped} of {obs.RenderTotal} frames ({Percent(obs.RenderSkipped, obs.RenderTotal):0.0}%). The scene is composed by the same GPU that draws the game{RenderFpsNote(obs)}.")
                + GameContrast(game, drew),
                Lang.T("Скройте лишние источники и фильтры в активной сцене, опустите FPS холста до 60 или ограничьте кадры игры — видеокарте нужно время и на сборку картинки.",
                    "Hide the extra sources and filters in the active scene, drop the canvas FPS to 60, or cap the game's frame rate — the GPU needs time for composing too."), sourceText, stages),
            Models.StreamStage.Encode => new(true, source, Models.StreamStage.Encode, Lang.T("Кодировщик не успевает", "The encoder cannot keep up"),
                Lang.T($"Выброшено при сжатии: {obs.EncodeSkipped} из {obs.EncodeTotal} кадров ({Percent(obs.EncodeSkipped, obs.EncodeTotal):0.0}%)."
                    + " Кадр не сжался вовремя и не попал в поток целиком — у зрителя это скачок картинки при ровной игре.",
                    $"Dropped while compressing: {obs.EncodeSkipped} of {obs.EncodeTotal} frames ({Percent(obs.EncodeSkipped, obs.EncodeTotal):0.0}%). The frame missed its slot and never entered the stream — the viewer sees a jump while the game runs smoothly."),
                Lang.T("Пресет полегче (P4 вместо P5–P7), ниже разрешение вывода или битрейт. Буфер повтора и запись поверх эфира занимают тот же блок кодирования — они же и отнимают у него время.",
                    "A lighter preset (P4 instead of P5–P7), a lower output resolution or bitrate. The replay buffer and recording on top of the stream use the same encode engine — that is what takes its time."), sourceText, stages),
            _ => new(true, source, Models.StreamStage.Transmit, Lang.T("Канал не увозит поток", "The channel cannot carry the stream"),
                Lang.T($"Потеряно в канале: {obs.SendDropped} из {obs.SendTotal} кадров ({Percent(obs.SendDropped, obs.SendTotal):0.0}%)."
                    + $" Буфер отправки занят на {obs.Congestion * 100:0}%. Эти кадры не восстановит ничто: у зрителя они выглядят как замершая картинка.",
                    $"Lost in the channel: {obs.SendDropped} of {obs.SendTotal} frames ({Percent(obs.SendDropped, obs.SendTotal):0.0}%). The send buffer is {obs.Congestion * 100:0}% full. Nothing recovers those frames: the viewer sees the picture freeze."),
                TransmitFix(), sourceText, stages),
        };
    }

    /// <summary>
    /// Shared by the congestion warning and the Transmit verdict, so both give the same network
    /// advice.
    /// </summary>
    private static string TransmitFix() => Lang.T("Снизьте битрейт примерно на четверть, проверьте провод вместо Wi-Fi и выберите ближайший сервер площадки. На той же машине помогает «Придержать фон на время эфира».",
        "Lower the bitrate by about a quarter, use a cable instead of Wi-Fi and pick the nearest platform server. On the same machine, “Hold background during the broadcast” helps too.");

    /// <summary>
    /// Adds a clause only when both rates are known and the canvas runs more than one frame per
    /// second below target. A target of 60 with 58.5 active adds it, 59.2 does not, and a zero in
    /// either leaves it out. The leading comma lets it sit directly inside the render sentence.
    /// </summary>
    private static string RenderFpsNote(Models.ObsPipelineDelta obs)
        => obs.TargetFps > 0 && obs.ActiveFps > 0 && obs.ActiveFps < obs.TargetFps - 1
            ? Lang.T($", и холст идёт на {obs.ActiveFps:0.0} к/с вместо {obs.TargetFps:0}", $", and the canvas runs at {obs.ActiveFps:0.0} fps instead of {obs.TargetFps:0}") : "";

    // The game's own hitch rate in the same window, said beside a render verdict, so the verdict tells whether the game
    // was breaking up at the same time. No comparison is made when either side was not measured.
    private static string GameContrast(Models.StreamGameFrames game, bool obsMeasured)
        => !obsMeasured || !game.Measured ? ""
            : game.SpikePercent >= 1
                ? Lang.T($" Игра в это же время тоже рвалась ({game.SpikePercent:0.0}% кадров с рывком) — разберитесь сперва с ней, сцена может успокоиться сама.",
                    $" The game was breaking up at the same time ({game.SpikePercent:0.0}% of frames with a hitch) — deal with that first; the scene may settle on its own.")
                : Lang.T($" Сама игра шла ровно ({game.AverageFps:0} к/с, рывков {game.SpikePercent:0.0}%) — дело не в ней.",
                    $" The game itself was steady ({game.AverageFps:0} fps, {game.SpikePercent:0.0}% hitches) — it is not the cause.");

    /// <summary>
    /// Builds a trailing sentence that names every unmeasured reading by its Name, lowercased and
    /// comma-joined in stage order. It is empty when all four were measured; the leading space lets
    /// it follow a finished sentence.
    /// </summary>
    private static string MissingNote(IReadOnlyList<Models.StreamStageReading> stages)
    {
        var missing = stages.Where(item => !item.Measured).Select(item => item.Name).ToList();
        return missing.Count == 0 ? "" : Lang.T(" Не измерено: " + string.Join(", ", missing).ToLowerInvariant() + ".", " Not measured: " + string.Join(", ", missing).ToLowerInvariant() + ".");
    }

    /// The pipeline counters out of OBS's own log. Only stream outputs are counted, and each "Total frames output" line starts
    /// a new tally, so the last broadcast in the log wins. Nothing is returned when no broadcast is in the lines: a session that
    /// never ran a broadcast has no pipeline to be wrong about.
    internal static Models.ObsPipelineCounters? FromLog(IEnumerable<string> lines)
    {
        // Tallies for the current broadcast. RenderDrawn ends up holding the attempted count and
        // is passed in the render-total position.
        long RenderSkipped = 0, RenderDrawn = 0, EncodeSkipped = 0, EncodeTotal = 0, SendDropped = 0, SendTotal = 0;
        // Set only by a stream output's "Total frames output" line. A log with only virtual camera
        // or encoder lines therefore returns null.
        var hasData = false;
        foreach (var line in lines)
        {
            // Checked before the stream filter because this line names no output. The broadcast
            // reset below never touches it, so the last such line in the log is the one returned.
            if (line.Contains("skipped frames due to encoding lag", StringComparison.OrdinalIgnoreCase))
            {
                // The encode pair sits on its own line, e.g. "Video stopped, number of skipped frames due to encoding lag: 6793/909047".
                var numbers = Numbers(line);
                if (numbers.Count >= 2) { EncodeSkipped = numbers[0]; EncodeTotal = numbers[1]; }
                continue;
            }
            // Every remaining counter must come from an output whose quoted name ends in
            // "_stream", which keeps lines such as those for 'virtualcam_output' out.
            if (!line.Contains("_stream'", StringComparison.OrdinalIgnoreCase))
                continue;
            if (line.Contains("Total frames output:", StringComparison.OrdinalIgnoreCase))
            {
                var numbers = Numbers(line);
                // A new broadcast's summary starts here, so its totals replace the earlier
                // broadcast's instead of adding to them. Drops reset to zero, so a broadcast with
                // no bandwidth line reports none. As in the self-check's sample, the total line
                // comes before the drawn and lagged lines of the same output, and these resets
                // rely on that order.
                if (numbers.Count >= 1) { SendTotal = numbers[0]; SendDropped = 0; RenderSkipped = 0; RenderDrawn = 0; hasData = true; }
            }
            else if (line.Contains("Total drawn frames:", StringComparison.OrdinalIgnoreCase))
            {
                var numbers = Numbers(line);
                // For "Total drawn frames: 394658 (400982 attempted)", Numbers keeps the bracket
                // because it holds no '%', and returns both numbers. The second, the attempted
                // count, is taken so losses are measured against the frames OBS tried to draw.
                // With a single number, that one is used.
                if (numbers.Count >= 2) RenderDrawn = numbers[1];
                else if (numbers.Count == 1) RenderDrawn = numbers[0];
            }
            else if (line.Contains("lagged frames due to rendering lag", StringComparison.OrdinalIgnoreCase))
            {
                var numbers = Numbers(line);
                // The lagged count comes first; Numbers has already cut off the "(1.6%)" part.
                if (numbers.Count >= 1) RenderSkipped = numbers[0];
            }
            else if (line.Contains("dropped frames due to insufficient bandwidth", StringComparison.OrdinalIgnoreCase))
            {
                var numbers = Numbers(line);
                if (numbers.Count >= 1) SendDropped = numbers[0];
            }
        }
        // Values the log does not carry are passed as zero. The two trailing flags are the pair
        // the self-check uses for a live broadcast that is not handed off.
        return hasData ? new(RenderSkipped, RenderDrawn, EncodeSkipped, EncodeTotal, SendDropped, SendTotal, 0, 0, 0, 0, true, false) : null;
    }

    /// The integers in a log line with the clock at its start and any percentage cut off. The timestamp is only the part
    /// before the last colon, and the percentage only the part in brackets.
    internal static List<long> Numbers(string line)
    {
        var text = line;
        // Keeping only what follows the last colon drops both the clock and the label:
        // "23:05:57.423: Output ...: Total frames output: 400867" leaves " 400867". A colon in the
        // final position cuts nothing, and a line with no colon is kept whole.
        var clock = text.LastIndexOf(':');
        if (clock >= 0 && clock < text.Length - 1)
            text = text[(clock + 1)..];
        var percent = text.IndexOf('(');
        // A bracket is cut only when a '%' follows it, so "(0.7%)" goes while "(28385 attempted)"
        // stays.
        if (percent >= 0 && text[percent..].Contains('%'))
            text = text[..percent];
        var result = new List<long>();
        // Collects each run of ASCII digits as one number. Any other character splits runs, so
        // "6793/909047" gives two numbers and "2.00" gives 2 and 0.
        for (var index = 0; index < text.Length; index++)
        {
            if (!char.IsAsciiDigit(text[index]))
                continue;
            int start = index;
            while (index < text.Length && char.IsAsciiDigit(text[index])) index++;
            // TryParse skips a run too long for a long instead of throwing.
            if (long.TryParse(text.AsSpan(start, index - start), out var number))
                result.Add(number);
        }
        return result;
    }

    // ------------------------------------------------------- self check --

    public static IReadOnlyList<string> SelfCheck()
    {
        // Every failed check adds its message, so an empty result means all checks held.
        var failures = new List<string>();
        void Check(bool condition, string message)
        {
            if (!condition) failures.Add(message);
        }
        // One delta with the same total (1000 by default) for render, encode and send, so a loss
        // count reads directly in tenths of a percent: 9 is 0.9%.
        static Models.ObsPipelineDelta Delta(long renderSkipped = 0, long encodeSkipped = 0, long sendDropped = 0, long total = 1000)
            => new(renderSkipped, total, encodeSkipped, total, sendDropped, total, 0, 60, 60, 3, true, false);

        // ---- ObsPipelineCounters.Between ---------------------------------
        var earlier = new Models.ObsPipelineCounters(100, 10000, 50, 10000, 5, 9000, 0.1, 60, 60, 3, true, false);
        // Ten more render losses over 180 more frames than earlier, while encode losses stay at
        // 50, so Between must subtract stage by stage.
        var later = new Models.ObsPipelineCounters(110, 10180, 50, 10180, 5, 9180, 0.1, 60, 60, 3, true, false);
        var between = Models.ObsPipelineDelta.Between(earlier, later);
        Check(between.RenderSkipped == 10 && between.RenderTotal == 180, "The delta between two snapshots must be the difference, not the totals");
        Check(between.EncodeSkipped == 0, "A stage without new losses must show none");
        // OBS can be restarted between two snapshots, and its counters drop. That must not be read as a perfect pipeline.
        var restarted = new Models.ObsPipelineCounters(2, 40, 0, 40, 0, 30, 0.1, 60, 60, 3, true, false);
        // Every counter in restarted is below earlier, as after an OBS restart.
        var afterRestart = Models.ObsPipelineDelta.Between(earlier, restarted);
        Check(afterRestart.RenderTotal == 0 && afterRestart.RenderSkipped == 0, "A counter reset must not be read as a clean stage");
        Check(!Stages(afterRestart, Models.StreamGameFrames.NotMeasured).Any(item => item.Measured),
            "A reset snapshot must leave every stage unmeasured");
        // Identical snapshots give zero new frames, which must read as no data rather than zero
        // loss.
        Check(!Stages(Models.ObsPipelineDelta.Between(earlier, earlier), Models.StreamGameFrames.NotMeasured).Any(item => item.Measured),
            "A tick with no new frames must not report a clean pipeline");

        // ---- Stages and threshold comparisons -----------------------------
        var steadyGame = new Models.StreamGameFrames(true, 900, 150, 120, 0.1);
        // Reads one stage from a delta while the game is held steady at 0.1% hitches, so only the
        // OBS numbers vary.
        Models.StreamStageReading Stage(Models.ObsPipelineDelta delta, Models.StreamStage stage) => Stages(delta, steadyGame).First(item => item.Stage == stage);
        var justUnder = Delta(renderSkipped: 9);   // 9 of 1000 = 0.9% on a 1% threshold
        var justOver = Delta(renderSkipped: 11);
        Check(!Stage(justUnder, Models.StreamStage.Render).Alarming, "0.9% of frames lost while composing is below the threshold");
        Check(Stage(justOver, Models.StreamStage.Render).Alarming, "1.1% of frames lost while composing must be reported");
        // 6 of 1000 is 0.6%, over the channel's 0.5% but under render's 1%. The next check uses
        // the same 0.6% on render to show that thresholds are per stage.
        Check(Stage(Delta(sendDropped: 6), Models.StreamStage.Transmit).Alarming, "0.6% dropped in the channel must be reported");
        Check(!Stage(Delta(renderSkipped: 6), Models.StreamStage.Render).Alarming,
            "The channel threshold must not be applied to scene composition");
        Check(!Stage(Delta(sendDropped: 6) with { Streaming = false }, Models.StreamStage.Transmit).Measured,
            "With no broadcast running the channel stage must stay unmeasured");
        // 15 and 10 of 1000 are 1.5% and 1.0%; divided by 1% and 0.5% they score 1.5 and 2.0, so
        // the channel wins.
        Check(Weakest(Stages(Delta(renderSkipped: 15, sendDropped: 10), steadyGame))?.Stage == Models.StreamStage.Transmit,
            "The stage that exceeds its own threshold the most must win, not the bigger percentage");
        // 30 is three times the scene's 1% threshold and wins; 10 is twice the channel's 0.5% and loses.
        Check(Weakest(Stages(Delta(renderSkipped: 30, sendDropped: 10), steadyGame))?.Stage == Models.StreamStage.Render,
            "A scene losing three times its threshold must outweigh the channel at twice its own");

        // ---- Diagnosis --------------------------------------------------
        var gameSpiking = new Models.StreamGameFrames(true, 900, 140, 40, 5);
        // All losses are zero with Congestion 0 and Streaming true, so only the game's 5% hitch
        // rate can be over its threshold.
        var clean = Delta();   // nothing lost anywhere
        var report = Diagnose(clean, gameSpiking, Models.StreamPipelineSource.Live, "test");
        Check(report.Weakest == Models.StreamStage.Game, "A stuttering game with a clean OBS must be named as the cause");
        Check(report.Available && report.HasFix, "A verdict must say what to do about it");

        // Render at 3% with a steady game; the next check compares its advice with the game
        // verdict's.
        var lagging = Diagnose(Delta(renderSkipped: 30), steadyGame, Models.StreamPipelineSource.Live, "test");
        Check(lagging.Weakest == Models.StreamStage.Render, "A clean game must not be blamed for the scene falling behind");
        Check(lagging.Fix != report.Fix, "Different stages must not be handed the same advice");
        // The same render loss with a hitching game: at 5% hitches GameContrast switches to its
        // breaking-up sentence, so the details differ.
        Check(lagging.Detail != Diagnose(Delta(renderSkipped: 30), gameSpiking, Models.StreamPipelineSource.Live, "test").Detail,
            "The verdict must read differently when the game was breaking up at the same time");

        // A broadcast sent by another app over the virtual camera: only the scene is visible, encoding and sending are not.
        var handedOff = new Models.ObsPipelineDelta(0, 1800, 0, 0, 0, 0, 0, 60, 60, 3, false, true);
        // Virtual camera handoff: 1800 scene frames, no encode or send totals, Streaming false and
        // HandedOff true.
        var handedOffReport = Diagnose(handedOff, steadyGame, Models.StreamPipelineSource.Live, "test");
        Check(handedOffReport.Available, "Сцену видно и при эфире через виртуальную камеру — разбор обязан работать");
        Check(!handedOffReport.Weakest.HasValue, "Виноватый этап назван по конвейеру, половина которого не измерялась");
        // Encode and Transmit have no totals here, so they stay unmeasured, and their notes must
        // speak of the other app rather than OBS's own encoder.
        var handedOffEncode = Stages(handedOff, steadyGame).First(item => item.Stage == Models.StreamStage.Encode);
        var handedOffTransmit = Stages(handedOff, steadyGame).First(item => item.Stage == Models.StreamStage.Transmit);
        Check(!handedOffEncode.Measured && !handedOffTransmit.Measured,
            "Этапы, которые ведёт другая программа, показаны измеренными");
        Check(handedOffEncode.Note != Stages(Delta(), steadyGame).First(item => item.Stage == Models.StreamStage.Encode).Note,
            "Про чужой кодировщик сказано то же, что про свой");
        // The fully measured all-clear, used as the reference headline in the checks that follow.
        var play = Diagnose(clean, steadyGame, Models.StreamPipelineSource.Live, "test");
        Check(handedOffReport.Headline != play.Headline,
            "Эфир через виртуальную камеру объявлен ровным наравне с полностью измеренным");
        // Nothing alarming and no congestion: the report is available with no stage named.
        Check(play.Available && !play.Weakest.HasValue, "A pipeline without losses must not name a culprit");
        Check(!play.HasFix, "There is nothing to fix when nothing is broken");
        // Only the game is expected to be measured here, so the title must differ from the full
        // broadcast all-clear.
        var launched = Diagnose(Models.ObsPipelineDelta.Empty, steadyGame, Models.StreamPipelineSource.Live, "test");
        Check(launched.Available && launched.Headline != play.Headline,
            "An all-clear on the game alone must not be announced as a steady broadcast");

        // Congestion 0.5 is over the 0.3 warning with no frames lost, so the warning branch names
        // Transmit; 0.1 stays an all-clear.
        var queueFull = Diagnose(clean with { Congestion = 0.5 }, steadyGame, Models.StreamPipelineSource.Live, "test");
        Check(queueFull.Weakest == Models.StreamStage.Transmit, "A send buffer at half capacity must be raised before frames are lost");
        Check(queueFull.Headline != play.Headline, "A warning must not read like an all-clear");
        Check(Diagnose(clean with { Congestion = 0.1 }, steadyGame, Models.StreamPipelineSource.Live, "test").Weakest is null,
            "An ordinary send queue must not be reported as a problem");

        // ---- No data ---------------------------------------------------
        Check(!Diagnose(Models.ObsPipelineDelta.Empty, Models.StreamGameFrames.NotMeasured, Models.StreamPipelineSource.None, "").Available,
            "A report with nothing measured must not claim to be available");
        // Without game frames the OBS stages alone still make the report available. The all-clear
        // then adds a not-measured note, so its detail differs.
        Check(Diagnose(clean, Models.StreamGameFrames.NotMeasured, Models.StreamPipelineSource.Live, "test").Available,
            "Measured OBS stages must be reported even without the game frame feed");
        Check(Diagnose(clean, Models.StreamGameFrames.NotMeasured, Models.StreamPipelineSource.Live, "test").Detail
                != Diagnose(clean, steadyGame, Models.StreamPipelineSource.Live, "test").Detail,
            "An all-clear must say which stages were not measured");

        // ---- Game frame window -------------------------------------------
        var steady = Enumerable.Repeat(16.7, 600).ToList();
        // 600 gaps of 16.7 ms, well over the 120 minimum; the average must come out near 1000 /
        // 16.7 ≈ 59.9 fps.
        var frames = FromFrames(steady);
        Check(frames.Measured && frames.SpikePercent < 0.001, "A steady frame feed must show no hitches");
        Check(Math.Abs(frames.AverageFps - 1000 / 16.7) < 0.5, "The average frame rate must come from the frames themselves");
        var hitched = new List<double>(steady);
        // Every twentieth gap becomes 60 ms: indexes 0, 20, … 580 make 30 hitches in 600.
        for (var index = 0; index < 30; index++) hitched[index * 20] = 60;   // 30 late frames out of 600
        var hitchedFrames = FromFrames(hitched);
        Check(hitchedFrames.SpikePercent is > 4.5 and < 5.5, $"30 hitches out of 600 frames must read as 5%, got {hitchedFrames.SpikePercent:0.00}");
        Check(hitchedFrames.OnePercentLowFps < frames.OnePercentLowFps, "Hitches must pull the 1% low down");
        // 119 is one short of MinGameFrames; the empty list in the next check hits the same guard.
        Check(!FromFrames(Enumerable.Repeat(16.7, 119).ToList()).Measured, "A window too short to judge must stay unmeasured");
        Check(!FromFrames([]).Measured, "An empty frame window must stay unmeasured");

        // ---- Log parser --------------------------------------------------
        var log = FromLog(
        [
            "21:14:32.282: Output 'simple_stream': stopping",
            "21:14:32.282: Output 'simple_stream': Total frames output: 28285",
            "21:14:32.282: Output 'simple_stream': Total drawn frames: 28379 (28385 attempted)",
            "21:14:32.282: Output 'simple_stream': Number of lagged frames due to rendering lag/stalls: 6 (0.0%)",
            "21:14:32.282: Output 'simple_stream': Reconnecting in 2.00 seconds..",
            "23:05:57.423: Output 'simple_stream': stopping",
            "23:05:57.423: Output 'simple_stream': Total frames output: 400867",
            "23:05:57.423: Output 'simple_stream': Total drawn frames: 394658 (400982 attempted)",
            "23:05:57.423: Output 'simple_stream': Number of lagged frames due to rendering lag/stalls: 6324 (1.6%)",
            "23:05:59.921: Output 'virtualcam_output': Total frames output: 479816",
            "23:05:59.921: Output 'virtualcam_output': Number of lagged frames due to rendering lag/stalls: 6588 (1.4%)",
            "23:05:59.921: Video stopped, number of skipped frames due to encoding lag: 6793/909047 (0.7%)",
        ]);
        // The log holds two broadcasts and a virtual camera output. Only the second broadcast's
        // stream lines and the encoder line should survive.
        Check(log is not null, "A log with a finished broadcast must be readable");
        if (log is not null)
        {
            Check(log.SendTotal == 400867, $"The last broadcast must win, got {log.SendTotal}");
            Check(log.RenderSkipped == 6324 && log.RenderTotal == 400982,
                $"Scene losses must be read against the attempted frames, got {log.RenderSkipped}/{log.RenderTotal}");
            Check(log.EncodeSkipped is 6793 && log.EncodeTotal == 909047,
                $"Encoder losses must be read as a pair, got {log.EncodeSkipped}/{log.EncodeTotal}");
            // The sample has no bandwidth line, and the reset at the second broadcast's total
            // keeps SendDropped at zero.
            Check(log.SendDropped == 0, "A line OBS never wrote must not become a loss");
            // 6588 is the virtual camera's lagged count, which the "_stream'" filter skips.
            Check(log.RenderSkipped != 6588, "The virtual camera counters must not be mixed into the broadcast");
        }
        // A virtual camera total alone never sets hasData.
        Check(FromLog(["23:05:57.423: Output 'virtualcam_output': Total frames output: 479816"]) is null,
            "A log without a broadcast must produce nothing rather than zeros");
        Check(FromLog([]) is null, "An empty log must produce nothing");
        // Exercises the last-colon cut: only the number after the label remains.
        var plain = Numbers("23:05:57.423: Output 'simple_stream': Total frames output: 400867");
        Check(plain.Count == 1 && plain[0] == 400867, "The timestamp must not be read as a counter");
        // Exercises the bracket cut: the '/' pair stays and "(0.7%)" goes.
        var withPercent = Numbers("23:05:59.921: Video stopped, number of skipped frames due to encoding lag: 6793/909047 (0.7%)");
        Check(withPercent.Count == 2 && withPercent[0] == 6793 && withPercent[1] == 909047,
            "The percentage in brackets must not become a counter");

        // ---- Bars ---------------------------------------------------------
        var cleanStage = Stage(Delta(renderSkipped: 0), Models.StreamStage.Render);
        // 40 of 1000 is 4%, just under FullBarPercent, so its bar must be longer than the clean
        // stage's. 200 of 1000 in the next check is 20% and must still be held to BarTrackWidth.
        var lossy = Stage(Delta(renderSkipped: 40), Models.StreamStage.Render);
        Check(cleanStage.BarWidth > 0 && cleanStage.BarWidth < lossy.BarWidth, "A clean stage must still show a track, and a lossy one a longer bar");
        Check(Stage(Delta(renderSkipped: 200), Models.StreamStage.Render).BarWidth <= BarTrackWidth + 0.001, "The bar must not run past its track");
        // A reading with nothing measured must draw no bar at all, unlike a measured clean stage,
        // which must still show some width.
        Check(Stages(Models.ObsPipelineDelta.Empty, Models.StreamGameFrames.NotMeasured).All(item => item.BarWidth == 0),
            "An unmeasured stage must not draw a bar");
        Check(cleanStage.AccentHex != lossy.AccentHex, "A stage over its threshold must not look like a clean one");
        // Colour must tell unmeasured from measured as well as alarming from clean; index 0 is the
        // Game reading, unmeasured here.
        Check(Stages(Models.ObsPipelineDelta.Empty, Models.StreamGameFrames.NotMeasured)[0].AccentHex != cleanStage.AccentHex,
            "An unmeasured stage must not look measured");
        // Returned for the caller to show; empty when every check held.
        return failures;
    }
}
