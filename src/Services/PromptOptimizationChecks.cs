/*
 * Runs executable checks of the request card and returns the description of every check that
 * failed, so an empty list means all passed. Run switches the shared localization to Russian and
 * restores the previous language in a finally block, even if a check throws. Sample requests go
 * through PromptOptimizationPlanner against the given catalogue, a PromptOptimizationState is
 * stepped through its gating flags, and cards and an off-screen PromptOptimizationWindow are
 * measured and animated. When MELBEVEL_PROMPT_PREVIEW_DIR is set, PNG captures are written there;
 * RenderWindow borrows the shared App.Services.PromptOptimization state and puts back its query,
 * plan and Allowed flag.
 */
using System.Windows;
using AlveRex.Controls;
using AlveRex.Models;

namespace AlveRex.Services;

/// Executable checks for the request card: parsing, safety limits, localized
/// layout, measured height, rendering of every state, and animation budget.
/// The caller supplies the catalogue.
internal static class PromptOptimizationChecks
{
    public static IReadOnlyList<string> Run(IReadOnlyList<GameCatalogEntry> catalog)
    {
        // Saved so the finally block can put the user's language back; without it the app would
        // stay in Russian after a check run.
        var previous = App.Services.Localization.Language;
        // Later checks look for Russian phrases such as "не трогать" in the recognised-parse
        // lines, so they only hold with Russian active.
        App.Services.Localization.SetLanguage("ru");
        try { return RunInRussian(catalog); }
        finally { App.Services.Localization.SetLanguage(previous); }
    }

    private static IReadOnlyList<string> RunInRussian(IReadOnlyList<GameCatalogEntry> catalog)
    {
        // Failures are collected instead of thrown, so one run reports every broken rule at once.
        var failures = new List<string>();
        void Check(bool condition, string description)
        {
            if (!condition) failures.Add(description);
        }

        // Shorthand for parsing against the supplied catalogue; the pro flag defaults to true, and
        // only the FREE checks pass false.
        PromptOptimizationPlan Plan(string text, bool pro = true) =>
            PromptOptimizationPlanner.Parse(text, catalog, pro);

        // The reference stream request; its plan is reused for the English comparison, the state
        // checks and the control validation below.
        var plan = Plan("Сделай так, чтобы у меня стрим в OBS не лагал, когда я играю в Cyberpunk, но при этом Discord оставался приоритетом", true);
        Check(plan.Scenario == PromptScenario.Stream, "Screenshot request should build a stream card");
        Check(plan.RequestedGameId == "cyberpunk2077", "Screenshot game should resolve from the catalog");
        Check(plan.Choice(PromptControlId.StreamBalance) == "StreamFirst", "Streaming stability should prioritize the stream");
        Check(plan.Toggle(PromptControlId.VoicePriority), "Screenshot request should include Discord priority");
        Check(plan.Toggle(PromptControlId.HoldBackground), "Stream card should include safe background control");
        Check(!plan.Controls.Any(control => control.Id == PromptControlId.LiveAdaptive), "Stream must not start a competing game adaptation loop");

        var english = Plan("Keep my OBS stream smooth while I play Cyberpunk, and keep Discord a priority", true);
        // The English phrasing must match the Russian plan on scenario, resolved game and
        // StreamBalance choice, not merely parse to something.
        Check(english.Scenario == plan.Scenario && english.RequestedGameId == plan.RequestedGameId
            && english.Choice(PromptControlId.StreamBalance) == plan.Choice(PromptControlId.StreamBalance),
            "English intent should compose the same scenario");

        // Both refusals come from negations in the text, so a toggle that the stream scenario
        // would otherwise turn on must stay off.
        var negated = Plan("OBS и Cyberpunk. Не трогай Discord и не ограничивай фон", true);
        Check(!negated.Toggle(PromptControlId.VoicePriority) && !negated.Toggle(PromptControlId.HoldBackground),
            "Explicit negative constraints must be preserved");

        var free = Plan("Fortnite без стрима, убери фризы", false);
        Check(free.Scenario == PromptScenario.Game && !free.NeedsObs, "No-stream request must not require OBS");
        // The second clause allows a LiveAdaptive control to be present on the FREE card, as long
        // as it is not enabled.
        Check(!free.Toggle(PromptControlId.LiveAdaptive) && free.Controls.All(control => control.Id != PromptControlId.LiveAdaptive || !control.Enabled),
            "FREE card must not enable PRO adaptation");
        Check(Plan("OBS, Cyberpunk, приоритет игре", true).Choice(PromptControlId.StreamBalance) == "GameFirst",
            "Explicit game priority must override stream default");
        Check(Plan("Пинг в CS2", true).Scenario == PromptScenario.Network, "Ping request should open diagnosis");

        // Measurement requests map to Proof even when they name a game or OBS, so they do not open
        // the Game or Stream scenario.
        Check(Plan("Сравни FPS до и после в Fortnite", true).Scenario == PromptScenario.Proof, "Measurement request must not apply optimizations");
        Check(Plan("Замерь FPS со стримом OBS в Fortnite", true).Scenario == PromptScenario.Proof, "Stream measurement must not start a stream session");
        Check(Plan("Очисти временные файлы", true).Scenario == PromptScenario.Cleanup, "Cleanup should be a review route");
        Check(Plan("Верни как было", true).Scenario == PromptScenario.Restore, "Restore must let the user choose a snapshot");

        // Each input must end as Unknown: empty text, a greeting, two games at once, a
        // 1001-character string, and requests that mention Defender, a PowerShell command or
        // Realtime.
        foreach (var request in new[] { "", "привет", "Fortnite Cyberpunk", new string('x', 1001), "Fortnite отключи Defender", "OBS powershell Remove-Item", "Cyberpunk Realtime" })
            Check(Plan(request, true).Scenario == PromptScenario.Unknown,
                $"Unsupported/ambiguous request must not acquire actions: {request[..Math.Min(request.Length, 45)]}");
        Check(Plan("Убери фризы в неизвестной игре", true).RequestedGameId is null, "Unknown game must require explicit selection");

        // The steps below build on each other: each assignment adds one requirement and the next
        // check expects the state left by the previous one.
        var state = new PromptOptimizationState { Query = plan.Request, Plan = plan };
        Check(!state.CanAct, "A stream card without processes must not start");
        state.SelectedGame = new GameProcessCandidate();
        Check(!state.CanAct, "A stream card without OBS must not start");
        state.SelectedObs = new StreamProcessCandidate();
        Check(state.CanAct, "An idle card with required selections should be actionable");
        // Appending "!" makes Query differ from the plan's Request, which alone must block acting;
        // the next line restores the exact text before Active is set.
        state.Query += "!";
        Check(!state.CanAct, "An edited request must invalidate its card");
        state.Query = plan.Request;
        state.Active = true;
        Check(!state.CanEdit && !state.CanAct && state.CanRestore, "Active card must expose restore and lock edits");

        // A catalogue lookup with 120 or fewer entries is reported as a failure, with its actual
        // count.
        var lookup = PromptOptimizationPlanner.BuildLookup(catalog);
        Check(lookup.Count > 120, $"Catalogue lookup is suspiciously small: {lookup.Count}");
        // Each phrase uses a Cyrillic spelling, a short alias or a spaced name such as "кс 2", and
        // must resolve to the listed catalogue id.
        foreach (var (phrase, expected) in new[]
                 {
                     ("Убери фризы в апексе", "apex"), ("высокий пинг в тарков", "tarkov"),
                     ("фризы в роблокс", "roblox"), ("стрим в OBS и Valorant", "valorant"),
                     ("плавность в Starfield", "starfield"), ("убери фризы в кс 2", "cs2"),
                     ("фризы в гта 5", "gta5"), ("плавность в Elden Ring", "eldenring"),
                 })
            Check(Plan(phrase, true).RequestedGameId == expected,
                $"Game not recognised in {phrase}: got {Plan(phrase, true).RequestedGameId ?? "null"}");
        // A name matching more than one catalogue edition must stay unresolved rather than pick
        // one.
        Check(Plan("убери фризы в minecraft", true).RequestedGameId is null,
            "An ambiguous name must not resolve to one edition");

        var echoed = Plan("Сделай так, чтобы у меня стрим в OBS не лагал, когда я играю в Cyberpunk, но при этом Discord оставался приоритетом", true);
        // At least three recognised lines must be echoed for the reference request, and one must
        // name the game as typed.
        Check(echoed.Recognized.Count >= 3, "The parse must be shown to the user");
        Check(echoed.Recognized.Any(line => line.Contains("Cyberpunk", StringComparison.Ordinal)), "The recognised game must be named back");
        Check(Plan("OBS и Cyberpunk. Не трогай Discord и не ограничивай фон", true).Recognized
              .Count(line => line.Contains("не трогать", StringComparison.Ordinal)
                             || line.Contains("не ограничивать", StringComparison.Ordinal)) == 2,
              "Both refusals must be reported back to the user");
        // Text with nothing recognised must produce no echo lines at all.
        Check(Plan("привет", true).Recognized.Count == 0, "An unparsed request must claim nothing");

        Check(!AppServices.PromptOptimizationAllowed(false), "FREE must not open the request card");
        Check(AppServices.PromptOptimizationAllowed(true), "PRO must open the request card");
        // Both selections are filled so that Allowed = false is the only thing that can block
        // editing and acting.
        var locked = new PromptOptimizationState { Allowed = false, Query = plan.Request, Plan = plan };
        locked.SelectedGame = new GameProcessCandidate();
        locked.SelectedObs = new StreamProcessCandidate();
        Check(!locked.CanEdit, "A locked card must not accept edits");
        Check(!locked.CanAct, "A locked card must not start a scenario");
        locked.Active = true;
        Check(locked.CanRestore, "Restore must stay available without a key");
        locked.Allowed = true;
        // Unlocking does not reopen an active card for edits; CanEdit stays false while Active is
        // true.
        Check(locked.CanRestore && !locked.CanEdit, "An active card stays locked for edits after unlocking");
        Check(PromptOptimizationPlanner.ValidControls(plan), "Generated controls should validate");
        // This mutates the shared plan in place, after its last use above, to prove that
        // validation rejects a choice value outside the generated options.
        plan.Controls.First(control => control.Id == PromptControlId.StreamBalance).Value = "Extreme";
        Check(!PromptOptimizationPlanner.ValidControls(plan), "Arbitrary choice values must be rejected at execution");

        // Optional output directory; when unset or blank, cards are still measured but nothing is
        // written to disk.
        var render = Environment.GetEnvironmentVariable("MELBEVEL_PROMPT_PREVIEW_DIR");
        foreach (var (name, planned, isAllowed) in new[]
                 {
                     ("stream", Plan("Сделай так, чтобы у меня стрим в OBS не лагал, когда я играю в Cyberpunk, но при этом Discord оставался приоритетом", true), true),
                     ("game", Plan("Убери фризы в Fortnite", false), true),
                     ("network", Plan("Пинг в CS2", true), true),
                     ("locked", Plan("Сделай так, чтобы у меня стрим в OBS не лагал, когда я играю в Cyberpunk, но при этом Discord оставался приоритетом", true), false)
                 })
        {
            // The locked case gets no plan and Allowed = false, matching a card shown without a
            // key.
            var visual = new PromptOptimizationState { Query = planned.Request, Plan = isAllowed ? planned : null, Allowed = isAllowed };
            var card = new PromptOptimizationCard { DataContext = visual };
            // Raised by hand so Loaded handlers run even though the card is never placed in a
            // window.
            card.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.FrameworkElement.LoadedEvent));
            // Infinite height lets DesiredSize report the card's natural height at the fixed 850
            // width.
            card.Measure(new Size(850, double.PositiveInfinity));
            if (!isAllowed)
            {
                Check(card.Visibility == Visibility.Collapsed, "A card without a key must be hidden, not merely disabled");
                Check(card.DesiredSize.Height == 0, "A hidden card must not reserve space on the dashboard");
                continue;
            }
            var height = card.DesiredSize.Height;
            // Both bounds are exclusive, so a card must measure between 100 and 1200 units tall.
            Check(height > 100 && height < 1_200, $"Generated card has unreasonable layout height: {name}");
            // Arranging at the measured height sets ActualHeight, which sizes the bitmap below.
            card.Arrange(new Rect(0, 0, 850, card.DesiredSize.Height));
            card.UpdateLayout();
            if (string.IsNullOrWhiteSpace(render)) continue;
            Directory.CreateDirectory(render);
            // At 96 DPI one pixel equals one device-independent unit; the height is rounded up, so
            // 412.3 becomes 413 pixels.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(850, (int)Math.Ceiling(card.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(card);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            // Files are named after the case, for example prompt-stream.png and
            // prompt-network.png.
            using var stream = File.Create(Path.Combine(render, $"prompt-{name}.png"));
            encoder.Save(stream);
        }

        // The full window: ambient layers animate while shown and stop when hidden.
        // Available on every build, not only behind the render variable.
        var window = new PromptOptimizationWindow { ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = -32000, Top = -32000 };
        // Showing the window far off-screen at -32000 gives it a live visual tree without it
        // appearing to the user.
        window.Show();
        window.SetAmbientForCheck(true);
        // The count is checked first because All over an empty list would pass without anything
        // animating.
        Check(window.AmbientParts.Count > 0 && window.AmbientParts.All(part => part.HasAnimatedProperties),
            "Every ambient layer must animate while the window is open");
        window.SetAmbientForCheck(false);
        Check(window.AmbientParts.All(part => !part.HasAnimatedProperties),
            "A hidden window must leave nothing animating");
        window.Close();

        // The full-window captures only run when a preview directory is given.
        if (!string.IsNullOrWhiteSpace(render))
            RenderWindow(render, Plan(
                "Сделай так, чтобы у меня стрим в OBS не лагал, когда я играю в Cyberpunk, но при этом Discord оставался приоритетом", true));

        return failures;
    }

    /// <summary>Renderer-level proof of the window itself, including mid-glitch states.</summary>
    private static void RenderWindow(string directory, PromptOptimizationPlan plan)
    {
        // This is the app-wide state, so its current values are saved and restored in the finally
        // block.
        var state = App.Services.PromptOptimization;
        var savedQuery = state.Query;
        var savedPlan = state.Plan;
        var savedKey = state.Allowed;
        try
        {
            // Three captures: an empty window, one showing the reference plan, and an empty window
            // frozen mid-glitch.
            foreach (var (name, visual, glitch) in new[]
                     {
                         ("window-empty", (PromptOptimizationPlan?)null, false),
                         ("window-plan", plan, false),
                         ("window-glitch", null, true),
                     })
            {
                state.Allowed = true;
                // The query is emptied whenever no plan is shown, so the empty and glitch captures
                // show no leftover text.
                state.Query = visual is null ? "" : plan.Request;
                state.Plan = visual;
                var window = new PromptOptimizationWindow { ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = -32000, Top = -32000 };
                window.Show();
                // The header core is frozen at fixed values so each capture is repeatable; only
                // the glitch case uses CoreOrb.LoudestGlitchClock(64) instead of 0.
                window.HeaderCore.FreezeAt(137, glitch ? CoreOrb.LoudestGlitchClock(64) : 0);
                if (glitch)
                {
                    // The exact wide tear, held for the capture.
                    window.ScanShift.Y = 215;
                    // Nearly opaque so the held band shows clearly in the capture.
                    window.ScanBand.Opacity = 0.9;
                }
                // Layout is forced so ActualWidth and ActualHeight are set before the bitmap is
                // sized from them.
                window.UpdateLayout();
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)Math.Ceiling(window.ActualWidth), (int)Math.Ceiling(window.ActualHeight), 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(window);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using var stream = File.Create(Path.Combine(directory, name + ".png"));
                encoder.Save(stream);
                // Each window is closed before the next case opens a fresh one.
                window.Close();
            }
        }
        finally
        {
            // Restored even if a capture throws, so the dashboard keeps the user's query, plan and
            // key state.
            state.Query = savedQuery;
            state.Plan = savedPlan;
            state.Allowed = savedKey;
        }
    }
}
