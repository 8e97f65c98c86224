/*
 * Turns a free-text request in Russian or English into a PromptOptimizationPlan. Parse normalizes
 * the text, rejects empty, over-long or blocked requests, and finds at most one game through a
 * lookup built from the catalog and a fixed alias table. It then reads keyword flags to pick one
 * scenario and builds that scenario's controls, safeguards and recognized notes. BuildLookup and
 * Mentions do the matching, with keys normalized the same way as the request; every early exit
 * returns an Unknown plan with no controls, and ValidControls checks a finished plan's controls
 * against its scenario and flags.
 */
using System.Text.RegularExpressions;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Converts one natural-language task into an auditable product plan. It parses only
/// explicitly written intent.
/// </summary>
public static class PromptOptimizationPlanner
{
    /// <summary>
    /// Compared against the request after trimming, so leading and trailing whitespace does not
    /// count toward the limit.
    /// </summary>
    public const int MaximumRequestLength = 1000;

    // Limited, reviewed nicknames. A token is a match only when it names exactly one catalog game.
    private static readonly (string Term, string GameId)[] Aliases =
    [
        ("киберпанк", "cyberpunk2077"), ("фортнайт", "fortnite"), ("дота", "dota2"),
        ("кс2", "cs2"), ("кс 2", "cs2"), ("контра", "cs2"), ("контр страйк", "cs2"), ("валорант", "valorant"),
        ("вало", "valorant"), ("лига легенд", "league"), ("лол", "league"), ("апекс", "apex"),
        ("варзон", "warzone"), ("варзона", "warzone"), ("калда", "warzone"), ("овервотч", "overwatch2"),
        ("радуга", "rainbow6"), ("осада", "rainbow6"), ("пабг", "pubg"), ("пубг", "pubg"),
        ("гта", "gta5"), ("гта 5", "gta5"), ("рдр", "rdr2"), ("рдр 2", "rdr2"),
        ("ракетная лига", "rocketleague"), ("финалс", "thefinals"), ("марвел райвалс", "marvelrivals"),
        ("дельта форс", "deltaforce"), ("дестини", "destiny2"), ("хеллдайверс", "helldivers2"),
        ("дбд", "deadbydaylight"), ("раст", "rust"), ("тарков", "tarkov"), ("вар тандер", "warthunder"),
        ("варгандер", "warthunder"), ("танки", "worldoftanks"), ("корабли", "worldofwarships"),
        ("геншин", "genshin"), ("хонкай", "honkai-star-rail"), ("роблокс", "roblox"), ("диабло", "diablo4"),
        ("элден", "eldenring"), ("форза", "forza5"), ("палворлд", "palworld"), ("батлфилд", "battlefield2042"),
        ("батла", "battlefield2042"), ("фифа", "fc26"), ("хогвартс", "hogwarts-legacy"), ("вуконг", "black-myth-wukong"),
        ("балдурс", "baldurs-gate-3"), ("старфилд", "starfield"), ("скайрим", "skyrim-se")
    ];

    /// <summary>
    /// Words BuildLookup never accepts as keys, whether they come from names, ids or aliases; they
    /// are checked after normalization. For example, "Call of Duty" offers neither "call" nor
    /// "duty".
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "the", "of", "and", "for", "edition", "legends", "sports", "call", "duty", "world", "windows",
        "java", "online", "game", "games", "pc", "special", "remastered", "hunter", "six", "two", "iii", "iv",
        "red", "dead", "black", "myth", "star", "rail", "new"
    };

    // Case endings that may follow a whole key, such as "апекса" or "тарковом".
    private static readonly HashSet<string> CaseEndings = new(StringComparer.Ordinal)
    {
        "а", "я", "у", "ю", "е", "и", "ы", "ой", "ей", "ом", "ам", "ям", "ах", "ях", "ов", "ев", "ами", "ями", "ою", "s", "es"
    };

    /// <summary>
    /// Lowercases invariantly, folds ё to е, turns each run of characters that are neither letters
    /// nor digits into one space, then trims. For example, "Counter-Strike 2!" becomes "counter
    /// strike 2" and "cmd.exe" becomes "cmd exe". The request and every lookup key both pass
    /// through this.
    /// </summary>
    private static string Normalize(string text)
        => Regex.Replace(text.ToLowerInvariant().Replace('ё', 'е'), "[^\\p{L}\\p{N}]+", " ").Trim();

    /// <summary>
    /// Ordinal substring test that is true when any phrase occurs anywhere, even inside a longer
    /// word. Stems such as "игр" or "потер" rely on this to cover all their endings.
    /// </summary>
    private static bool Contains(string text, params string[] values)
        => values.Any(value => text.Contains(value, StringComparison.Ordinal));

    /// <summary>
    /// The pro flag only decides whether live adaptation is enabled. The catalog is used both to
    /// build the lookup and to resolve the matched id back to an entry.
    /// </summary>
    public static PromptOptimizationPlan Parse(string request, IReadOnlyList<GameCatalogEntry> catalog, bool pro)
    {
        // The length limit and all matching apply to the trimmed text, and this trimmed string is
        // what every returned plan echoes back, Unknown plans included.
        request = request.Trim();
        if (request.Length == 0)
            return Unknown(Lang.T("Например: «Стрим в OBS и Cyberpunk, Discord в приоритете».", "For example: “OBS stream and Cyberpunk, keep Discord a priority”."));
        if (request.Length > MaximumRequestLength)
            return Unknown(Lang.T("Сократите запрос до 1000 символов.", "Shorten the request to 1,000 characters."));

        string normalized = Normalize(request);
        // Runs on normalized text, so phrases are written with spaces in place of punctuation. The
        // regex allows up to 25 characters between verb and target, so "disable windows defender"
        // also matches here.
        if (Contains(normalized, "powershell", "cmd exe", "reg add", "bcdedit", "realtime", "реалтайм", "hpet", "overclock", "разгон")
            || Regex.IsMatch(normalized, "(?:отключи|выключи|disable|turn off).{0,25}(?:defender|защитник|антивирус|обновлен|windows update)"))
            return Unknown(Lang.T("Для этой задачи нет безопасного действия в Smart Core. Опишите желаемый результат для игры, стрима или сети.", "Smart Core has no safe action for this request. Describe the desired game, stream, or network outcome."));

        var lookup = BuildLookup(catalog);
        var matches = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys are tried longest first, and TryAdd keeps the first key per game id. If both "гта
        // 5" and "гта" survive in the lookup, the note names "гта 5". Because matches is keyed by
        // id, several keys for one game still count as one game.
        foreach (string key in lookup.Keys.OrderByDescending(key => key.Length))
            if (Mentions(normalized, key)) matches.TryAdd(lookup[key], key);
        // Two different ids mean two games; listing the matched words shows the user which words
        // triggered each.
        if (matches.Count > 1)
            return Unknown(Lang.T("В запросе несколько игр (" + string.Join(", ", matches.Values) + "). Соберите отдельную карточку для одной игры.", "The request names several games (" + string.Join(", ", matches.Values) + "). Build a separate card for one game."));

        string? matchedId = matches.Keys.FirstOrDefault();
        string? matchedToken = matches.Values.FirstOrDefault();
        // An alias can point to an id with no catalog entry. Then game stays null, and the rest of
        // Parse acts as if no title was named.
        GameCatalogEntry? game = matchedId is null ? null : catalog.FirstOrDefault(entry => entry.Id.Equals(matchedId, StringComparison.OrdinalIgnoreCase));
        // The stream word must directly follow "без", "no" or a similar word. When this fires,
        // hasStream is false even if "obs" appears elsewhere in the request.
        bool negatedStream = Regex.IsMatch(normalized, "(?:без|не использую|не нужен|without|no)\\s+(?:стрим\\w*|obs|обс|stream\\w*)");
        bool hasStream = !negatedStream && Contains(normalized, "стрим", "трансляц", "obs", "обс", "stream", "запись игры", "record gameplay");
        bool hasNetwork = Contains(normalized, "пинг", "ping", "джиттер", "jitter", "потер", "packet loss", "сеть", "сети", "network");
        bool hasDiscord = Contains(normalized, "discord", "дискорд");
        // The Discord opt-out is read in both word orders: up to 35 characters after the verb, or
        // 20 after the name. For example, "не трогай мой discord" and "discord не трогай" both
        // match.
        bool leaveDiscord = Regex.IsMatch(normalized, "(?:не трогай|не меняй|не повышай|без изменения|leave|do not change).{0,35}(?:discord|дискорд)")
            || Regex.IsMatch(normalized, "(?:discord|дискорд).{0,20}(?:не трогай|не меняй|не повышай|unchanged)");
        bool leaveBackground = Regex.IsMatch(normalized, "(?:не трогай|не ограничивай|без ограничения|не менять|leave).{0,20}(?:фон|background)");
        bool wantsProof = Contains(normalized, "замер", "сравни", "proof", "benchmark", "measure");
        bool wantsRestore = Contains(normalized, "откат", "верни как было", "вернуть как было", "restore", "undo");
        bool wantsCleanup = Contains(normalized, "очист", "мусор", "временные файлы", "cleanup", "clean up");
        // Generic words such as "fps" or "фриз" give game focus even when no title was recognized.
        bool hasGameFocus = game is not null || Contains(normalized, "игр", "fps", "фпс", "фриз", "frametime", "stutter", "gaming", "game");

        // The order sets precedence, so "верни как было после стрима" is Restore. Network applies
        // only without frame-rate words: "высокий пинг в cs2" is Network, but "пинг и фризы в cs2"
        // is Game.
        var scenario = wantsRestore ? PromptScenario.Restore
            : wantsCleanup ? PromptScenario.Cleanup
            : wantsProof ? PromptScenario.Proof
            : hasStream ? PromptScenario.Stream
            : hasNetwork && !Contains(normalized, "fps", "фпс", "фриз", "stutter") ? PromptScenario.Network
            : hasGameFocus ? PromptScenario.Game : PromptScenario.Unknown;
        if (scenario == PromptScenario.Unknown)
            return Unknown(Lang.T("Не понял задачу. Так работает: «убери фризы в Fortnite», «стрим в OBS и Apex, Discord в приоритете», «высокий пинг в CS2», «сравни FPS до и после», «очисти временные файлы», «верни как было».", "The task was not understood. These work: “reduce stutters in Fortnite”, “OBS stream and Apex, keep Discord a priority”, “high ping in CS2”, “compare FPS before and after”, “clean temporary files”, “restore my settings”."));

        var controls = new List<PromptControl>();
        var safeguards = new List<string>();
        if (scenario == PromptScenario.Stream)
        {
            // GameFirst phrases are checked before StreamFirst ones, and with neither the mode is
            // Balanced. The value is stored as the enum name, which the recognized note parses
            // back and ValidControls checks.
            var balance = Contains(normalized, "приоритет игре", "game first", "больше fps") ? StreamBalanceMode.GameFirst
                : Contains(normalized, "приоритет стрим", "stream first", "stream smooth", "стрим не лаг", "стрим в obs не лаг", "трансляция не тормоз") ? StreamBalanceMode.StreamFirst : StreamBalanceMode.Balanced;
            controls.Add(new PromptControl { Id = PromptControlId.StreamBalance, Title = Lang.T("Баланс игры и стрима", "Game / stream balance"), Description = Lang.T("Использует существующий Stream Mode с учётом типа кодировщика.", "Uses the existing Stream Mode and its encoder detection."), Choices = StreamBalanceOption.Defaults.Select(option => new PromptChoice(option.Mode.ToString(), option.Name)).ToList(), Value = balance.ToString() });
            // On unless the request asked to leave background work alone.
            controls.Add(new PromptControl { Id = PromptControlId.HoldBackground, Title = Lang.T("Придержать безопасный фон", "Hold back safe background work"), Description = Lang.T("Голосовой чат, игра и античит остаются защищены.", "Voice chat, the game, and anti-cheat remain protected."), IsOn = !leaveBackground });
        }
        // Discord gets a control or a safeguard only in Game and Stream plans. In other scenarios,
        // a Discord mention only shows up in the recognized notes.
        if (hasDiscord && scenario is PromptScenario.Game or PromptScenario.Stream)
        {
            if (leaveDiscord) safeguards.Add(Lang.T("Discord останется с текущими настройками и в защищённом списке.", "Discord keeps its current settings and remains protected."));
            else controls.Add(new PromptControl { Id = PromptControlId.VoicePriority, Title = Lang.T("Discord в приоритете", "Prioritize Discord"), Description = Lang.T("AboveNormal на время сессии. Исходный приоритет сохраняется для отката.", "AboveNormal for this session. The original priority is saved for restore."), IsOn = true });
        }
        // Every Game plan gets this control, but it is disabled without pro. Even with pro, it
        // starts off when the request opts out of adaptation.
        if (scenario == PromptScenario.Game)
            controls.Add(new PromptControl { Id = PromptControlId.LiveAdaptive, Title = Lang.T("Адаптация во время игры · PRO", "Live adaptation · PRO"), Description = pro ? Lang.T("Smart Core Live проверяет адресные вмешательства по кадрам.", "Smart Core Live checks targeted interventions against frame timings.") : Lang.T("Обычная игровая сессия доступна; адаптация требует PRO.", "A normal game session is available; live adaptation requires PRO."), Enabled = pro, IsOn = pro && !Contains(normalized, "без автоматики", "не адаптируй", "without adaptation") });

        // With no recognized title, the user has to pick the game in the card.
        if (game is null && scenario is PromptScenario.Stream or PromptScenario.Game)
            safeguards.Add(Lang.T("Игра не распознана по названию — выберите её в карточке.", "The game name was not recognized — choose it in the card."));
        if (scenario is PromptScenario.Stream or PromptScenario.Game)
            safeguards.Add(Lang.T("Настройки действуют в этой сессии. Рост FPS подтверждается отдельным замером Proof Engine.", "Settings apply to this session. FPS gains require a separate Proof Engine measurement."));

        string title = scenario switch { PromptScenario.Stream => Lang.T("Игра и стрим", "Game and stream"), PromptScenario.Game => Lang.T("Плавная игровая сессия", "Smoother gameplay"), PromptScenario.Network => Lang.T("Разобраться с пингом", "Investigate ping"), PromptScenario.Cleanup => Lang.T("Освободить место", "Free up storage"), PromptScenario.Proof => Lang.T("Проверить результат", "Verify performance"), _ => Lang.T("Вернуть настройки", "Restore settings") };
        string explanation = scenario is PromptScenario.Game or PromptScenario.Stream ? Lang.T("Проверьте распознанную задачу и переключатели, затем включите сценарий.", "Review the recognized task and controls, then start the scenario.") : Lang.T("Откроется подходящий инструмент. Изменения и удаления здесь не выполняются.", "The matching tool will open. This card makes no changes or deletions.");
        var recognized = new List<string>();
        if (game is not null) recognized.Add(Lang.T($"игра: {game.Name} — по слову «{matchedToken}»", $"game: {game.Name} — from “{matchedToken}”"));
        recognized.Add(scenario switch { PromptScenario.Stream => Lang.T("задача: игра вместе со стримом", "task: gameplay together with streaming"), PromptScenario.Game => Lang.T("задача: плавность в игре", "task: smoother gameplay"), PromptScenario.Network => Lang.T("задача: разобраться с сетью", "task: investigate the network"), PromptScenario.Proof => Lang.T("задача: замерить результат", "task: measure the result"), PromptScenario.Cleanup => Lang.T("задача: освободить место", "task: free up storage"), _ => Lang.T("задача: вернуть настройки", "task: restore settings") });
        // Reads the balance back from the control's stored Value, so the note always matches what
        // the control shows.
        if (scenario == PromptScenario.Stream) recognized.Add(Lang.T("баланс: " + StreamBalanceOption.Resolve(Enum.Parse<StreamBalanceMode>(controls.First(item => item.Id == PromptControlId.StreamBalance).Value!)).Name, "balance: " + StreamBalanceOption.Resolve(Enum.Parse<StreamBalanceMode>(controls.First(item => item.Id == PromptControlId.StreamBalance).Value!)).Name));
        if (hasDiscord) recognized.Add(leaveDiscord ? Lang.T("Discord: не трогать — так и оставлено", "Discord: leave alone — respected") : Lang.T("Discord: поднять приоритет", "Discord: raise priority"));
        if (leaveBackground && scenario == PromptScenario.Stream) recognized.Add(Lang.T("фон: не ограничивать — так и оставлено", "background: leave alone — respected"));
        if (negatedStream) recognized.Add(Lang.T("стрим: не нужен — так и оставлено", "streaming: not needed — respected"));
        // The last argument is hasNetwork in every scenario, not only Network. The game name is
        // appended to the title only when a catalog entry was found.
        return new PromptOptimizationPlan(request, scenario, title + (game is null ? "" : " · " + game.Name), explanation, game?.Id, game?.Name, controls, safeguards, hasNetwork) { Recognized = recognized };

        // Captures the trimmed request and builds a plan with no game, empty control and safeguard
        // lists, and a false network flag.
        PromptOptimizationPlan Unknown(string message) => new(request, PromptScenario.Unknown, Lang.T("Уточните задачу", "Describe the task"), message, null, null, [], [], false);
    }

    /// <summary>
    /// Maps each normalized key to the single game id that claims it. Each candidate key collects
    /// the set of ids that offered it, and the final filter drops any key that more than one game
    /// claims.
    /// </summary>
    internal static Dictionary<string, string> BuildLookup(IReadOnlyList<GameCatalogEntry> catalog)
    {
        var counts = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        void Offer(string word, string id)
        {
            word = Normalize(word);
            // Keys shorter than three characters after normalization are dropped along with stop
            // words. Re-offering a word for the same id does nothing, because ids is a set.
            if (word.Length < 3 || StopWords.Contains(word)) return;
            if (!counts.TryGetValue(word, out var ids)) counts[word] = ids = [];
            ids.Add(id);
        }
        foreach (var entry in catalog.Where(entry => !string.IsNullOrWhiteSpace(entry.Id)))
        {
            // The id is normalized too, so "honkai-star-rail" becomes the key "honkai star rail".
            // That key contains spaces, so Mentions matches it as a phrase.
            Offer(entry.Name, entry.Id); Offer(entry.Id, entry.Id);
            // Single name words need at least four characters, stricter than Offer's
            // three-character floor, which still lets short aliases such as "кс2" through.
            foreach (string word in Normalize(entry.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (word.Length >= 4) Offer(word, entry.Id);
        }
        // Aliases go through the same counting. An alias that collides with a key from a different
        // game is therefore dropped like any other ambiguous key.
        foreach (var (term, id) in Aliases) Offer(term, id);
        // For example, if two catalog names both contain "battlefield", that word maps to two ids
        // and is removed, so only fuller keys can identify either game.
        return counts.Where(pair => pair.Value.Count == 1).ToDictionary(pair => pair.Key, pair => pair.Value.First(), StringComparer.Ordinal);
    }

    internal static bool Mentions(string normalizedText, string word)
    {
        // Keys with spaces must appear as whole consecutive tokens. Padding both sides with spaces
        // stops partial words from matching, and case endings are not accepted here.
        if (word.Contains(' ', StringComparison.Ordinal))
            return (" " + normalizedText + " ").Contains(" " + word + " ", StringComparison.Ordinal);
        foreach (string token in normalizedText.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(token, word, StringComparison.Ordinal)) return true;
            // A suffix of up to three letters counts only after a stem of at least four letters and
            // only when it is a known case ending, so `апекса` is accepted while short words such as
            // `кс2` must match exactly.
            if (word.Length >= 4 && token.Length > word.Length && token.Length - word.Length <= 3 && token.StartsWith(word, StringComparison.Ordinal) && CaseEndings.Contains(token[word.Length..])) return true;
        }
        return false;
    }

    /// <summary>
    /// A plan is valid only if no control id repeats and each control fits the plan. StreamBalance
    /// needs NeedsObs and a value that is both one of its choices and one of the three mode names.
    /// HoldBackground needs NeedsObs, VoicePriority needs NeedsGame, LiveAdaptive needs the Game
    /// scenario, and any other id fails.
    /// </summary>
    public static bool ValidControls(PromptOptimizationPlan plan)
        => plan.Controls.Select(control => control.Id).Distinct().Count() == plan.Controls.Count && plan.Controls.All(control => control.Id switch
        {
            PromptControlId.StreamBalance => plan.NeedsObs && control.Choices.Any(choice => choice.Value == control.Value) && new[] { nameof(StreamBalanceMode.GameFirst), nameof(StreamBalanceMode.Balanced), nameof(StreamBalanceMode.StreamFirst) }.Contains(control.Value, StringComparer.Ordinal),
            PromptControlId.HoldBackground => plan.NeedsObs,
            PromptControlId.VoicePriority => plan.NeedsGame,
            PromptControlId.LiveAdaptive => plan.Scenario == PromptScenario.Game,
            _ => false
        });
}
