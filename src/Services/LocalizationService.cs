/*
 * Translates interface text between Russian and English in both directions. It uses one
 * hand-written Russian-to-English table and a reverse table built from it when the service is
 * constructed. SetLanguage normalizes the requested language, stores it, copies the English flag
 * into two static switches elsewhere in the app, and raises LanguageChanged. Translate looks a
 * string up in whichever table matches the current language and returns it unchanged when there is
 * no entry. Apply walks a WPF visual tree from a given root and passes the visible string
 * properties of each element through Translate. The constructor registers Translate as the
 * app-wide translator, so translation requested through Core.Lang uses the same tables and the
 * same current language.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using AlveRex.Controls;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Each instance owns its current language and both lookup tables, so Translate and Apply follow
/// the language of the instance the caller holds. The translator delegate and the two English flags
/// it writes are shared, app-wide values. Keep the language, the tables and those shared values
/// changing only through the constructor and SetLanguage, so they stay in step with each other.
/// </summary>
public sealed class LocalizationService
{
    /// <summary>
    /// Starts as "ru" and changes only through SetLanguage, which stores exactly "ru" or "en". No
    /// other value is ever held, so code that compares against these two strings covers every case.
    /// The Russian default matters because the table is keyed by Russian text. In the default state
    /// Translate uses the reverse table, so Russian text passes through unchanged and English text
    /// is turned back into Russian.
    /// </summary>
    public string Language { get; private set; } = "ru";
    /// <summary>
    /// An exact, case-sensitive comparison is enough because SetLanguage already normalizes the
    /// accepted value. For example, a request for "EN" is stored as "en", so this returns true. A
    /// request for "english" is stored as "ru", so this returns false.
    /// </summary>
    public bool IsEnglish => Language == "en";
    /// <summary>
    /// Raised synchronously as the last step of SetLanguage, and only when the stored language
    /// really changed. The sender is this service and the arguments are EventArgs.Empty. By the
    /// time handlers run, Language, ProTweakItem.UseEnglish and Core.Lang.IsEnglish already hold
    /// the new value, so a handler that calls Translate or Apply gets text in the new language. It
    /// is nullable because there may be no subscribers; the null-conditional invoke then does
    /// nothing.
    /// </summary>
    public event EventHandler? LanguageChanged;

    /// <summary>
    /// Reverse of the table below: it maps English text to Russian text. Translate uses it while
    /// the language is Russian, so text already switched to English can be switched back. It is
    /// readonly but assigned in the constructor rather than inline, because it is filled from
    /// _ruToEn. That table is ready by then, since field initializers run before the constructor
    /// body. When several Russian keys share one English value, only one of them can be stored for
    /// that value.
    /// </summary>
    private readonly Dictionary<string, string> _enToRu;
    /// <summary>
    /// Master Russian-to-English table, matched with the ordinal comparer. A lookup must reproduce
    /// the Russian text exactly, including case, guillemets, dashes, ellipsis characters and
    /// trailing spaces. For example, "ОБНОВИТЬ" and "Обновить" are separate entries, and the two
    /// update-failure sentences that differ only by a trailing space are two keys. Entries use
    /// indexer assignment, so a repeated key replaces the earlier value instead of throwing.
    /// "Базовый" is first given "Base" and later "Basic", leaving "Basic"; "ВИДЕОКАРТА" ends as
    /// "GPU", not "GRAPHICS". Some keys map to themselves, such as "Smart Core Live" and "Discord".
    /// </summary>
    private readonly Dictionary<string, string> _ruToEn = new(StringComparer.Ordinal)
    {
        ["Локальные инструменты"] = "Local tools", ["Тренировка, звуки и запись запускаются вручную. Автозагрузка меняется только по вашему выбору, с сохранением исходных записей."] = "Practice, sounds and capture start manually. Startup entries change only by your choice, with their original values saved.", ["Буфер повторов"] = "Replay buffer", ["Автозагрузка"] = "Startup", ["Запись рабочего стола требует ffmpeg и расходует ресурсы. Звуки воспроизводятся на текущем устройстве Windows."] = "Desktop capture requires ffmpeg and uses system resources. Sounds play on the current Windows output device.", ["Микро-макрос"] = "Micro macro", ["Повторяет нажатие и удержание другой кнопки. Клавиатура, мышь и задержки."] = "Mirror another button’s press and hold. Keyboard, mouse and adjustable delays.",
        ["КАРДИОГРАММА ПК"] = "PC CARDIOGRAM", ["Кардиограмма ПК"] = "PC cardiogram", ["Разобрать"] = "Break it down", ["Открыть в PRO"] = "Open in PRO",
        ["Растяжение экрана"] = "Stretched resolution",
        ["Игра рисует кадр уже монитора, а на экран он раскрывается во всю ширину. Модели становятся шире, а кадров — больше, потому что пикселей меньше."] = "The game renders a frame narrower than the monitor and it opens up to the full width. Models look wider, and the frame rate rises because there are fewer pixels.",
        ["СЕЙЧАС В ФАЙЛЕ ИГРЫ"] = "CURRENTLY IN THE GAME FILE", ["ВЫБЕРИТЕ РАЗРЕШЕНИЕ"] = "PICK A RESOLUTION",
        ["Чем уже кадр, тем сильнее растяжение и тем выше запас по кадрам."] = "The narrower the frame, the stronger the stretch and the larger the frame-rate headroom.",
        ["ЧТО ЭТО ДАЁТ"] = "WHAT IT GIVES YOU",
        ["Кадр считается в меньшем числе пикселей — видеокарте легче, кадров становится больше. Картинка при этом растягивается по горизонтали: фигуры выглядят шире, чем на самом деле."] = "The frame is computed over fewer pixels, so the GPU has less to do and the frame rate goes up. The image is stretched horizontally: shapes look wider than they really are.",
        ["ЧЕГО ЭТО НЕ ДЕЛАЕТ"] = "WHAT IT DOES NOT DO",
        ["Обзор не расширяется. Поле зрения в Fortnite задано игрой и от разрешения не зависит — по бокам не появится ничего нового, изображение просто раскроется шире."] = "It does not widen your view. The field of view in Fortnite is set by the game and does not depend on resolution — nothing new appears at the sides, the image is simply opened up wider.",
        ["ЕСЛИ ОСТАЛИСЬ ЧЁРНЫЕ ПОЛОСЫ"] = "IF BLACK BARS REMAIN",
        ["Значит картинку растягивает не видеокарта, а монитор — или не растягивает никто. Панель управления NVIDIA → «Регулировка размера и положения» → масштабирование «Во весь экран», выполнять на «GPU», и отметить «Заменять режим масштабирования, заданный играми»."] = "Then the stretching is left to the monitor, or nobody is doing it. NVIDIA Control Panel → \"Adjust desktop size and position\" → scaling \"Full-screen\", perform scaling on \"GPU\", and tick \"Override the scaling mode set by games and programs\".",
        ["Программа этот параметр драйвера не трогает: он живёт вне игры и общий для всей системы."] = "The app does not touch that driver setting: it lives outside the game and applies to the whole system.",
        ["ЧЕСТНО О ЗАПРЕТАХ"] = "HONESTLY ABOUT THE RULES",
        ["Меняется только разрешение в файле настроек самой игры — то же самое, что выбрать его в меню Fortnite. Это не вмешательство в игру и не обход анти-чита. Файл сохраняется целиком до правки и возвращается кнопкой выше."] = "Only the resolution in the game's own settings file changes — the same thing as picking it in the Fortnite menu. This is not tampering with the game and not an anti-cheat bypass. The whole file is saved before the edit and is restored by the button above.",
        ["Игра рисует кадр уже монитора и раскрывается во всю ширину: фигуры шире, кадров больше."] = "The game renders narrower than the monitor and opens up to full width: wider shapes, more frames.",
        ["Smart Core Live"] = "Smart Core Live", ["ЧТО ЭТО"] = "WHAT THIS IS",
        ["Официальная сборка MTProto-прокси, запущенная на этом компьютере. Telegram Desktop соединяется с ней, а она — с серверами Telegram."] = "The official MTProto proxy build, running on this PC. Telegram Desktop connects to it, and it connects to Telegram servers.",
        ["КАК ВКЛЮЧИТЬ"] = "HOW TO START",
        ["1. Нажмите «Запустить» — компонент скачается сам, если его ещё нет."] = "1. Press \"Start\" — the component downloads itself if it is not there yet.",
        ["2. Настройки прокси открываются из его значка в трее Windows."] = "2. Proxy settings open from its icon in the Windows tray.",
        ["3. «Проверить доступ» скажет, открывается ли Telegram прямо сейчас."] = "3. \"Check access\" tells you whether Telegram opens right now.",
        ["КОГДА ВЫКЛЮЧАТЬ"] = "WHEN TO STOP IT",
        ["Прокси нужен, только пока обычное соединение не работает. Остановка закрывает его процесс — в системе ничего не остаётся."] = "The proxy is only needed while the normal connection does not work. Stopping it closes its process — nothing is left behind in the system.",
        ["БЫЛО"] = "BEFORE", ["СТАЛО"] = "NOW", ["Хроника"] = "Chronicle",
        ["Почему стало медленнее, чем было раньше. Сравнивает сегодняшние замеры с лучшими за прошлое и показывает, что изменилось в системе между ними."] = "Why it got slower than it used to be. Compares today's runs with the best past ones and shows what changed in the system in between.",
        ["ОБНОВИТЬ"] = "REFRESH", ["Пока не с чем сравнивать"] = "Nothing to compare yet",
        ["1.  Снимите замер в Proof Engine — он станет точкой отсчёта."] = "1.  Take a Proof Engine run — it becomes the reference point.",
        ["2.  Играйте как обычно: программа сама запоминает изменения в системе."] = "2.  Play as usual: the app records system changes on its own.",
        ["3.  Вернитесь сюда через несколько дней — страница скажет, держит ли компьютер прежний уровень."] = "3.  Come back in a few days — this page will say whether the PC still holds that level.",
        ["Нашли на вашем компьютере"] = "Found on your PC", ["ПРОВЕРИТЬ МЫШЬ"] = "CHECK THE MOUSE",
        // Очистка диска
        ["Что занимает место на системном диске и давно не открывалось. Программа только показывает находки — выбираете и удаляете вы."] = "What takes up space on the system drive and has not been opened for a long time. The app only shows the findings — you pick and delete.",
        ["СИСТЕМНЫЙ ДИСК"] = "SYSTEM DRIVE", ["занято"] = "used", ["Не открывались дольше"] = "Untouched for longer than",
        ["3 мес."] = "3 mo.", ["полугода"] = "6 mo.", ["года"] = "1 year", ["Файлы крупнее"] = "Files larger than",
        ["5 МБ"] = "5 MB", ["20 МБ"] = "20 MB", ["100 МБ"] = "100 MB", ["Файлы"] = "Files",
        ["Остатки программ"] = "Program leftovers", ["Программы"] = "Programs", ["Отметить всё"] = "Select all", ["Снять отметки"] = "Clear selection",
        ["Открыть"] = "Open", ["Удалить программу"] = "Uninstall",
        ["Удалённое отправляется в корзину — его можно вернуть, пока корзина не очищена."] = "Deleted items go to the Recycle Bin — you can bring them back until it is emptied.", ["УДАЛИТЬ В КОРЗИНУ"] = "MOVE TO RECYCLE BIN",
        ["Игра не выбрана — запустите её и нажмите «Найти игру»"] = "No game selected — start it and press \"Find the game\"",
        ["Игра не выбрана — запустите её и обновите список"] = "No game selected — start it and refresh the list",
        ["OBS не выбран — запустите его и нажмите «Найти OBS и игру»"] = "No OBS selected — start it and press \"Find OBS and the game\"",
        ["Найдите игру по названию"] = "Find a game by name",
        ["Своё имя для этой точки"] = "Your own name for this point",
        ["Задержка ввода"] = "Input latency", ["Для Fortnite. Сначала миллисекунды, потом настройки: инструмент измеряет путь кадра внутри компьютера и частоту опроса мыши, а не перечисляет советы."] = "For Fortnite. Milliseconds first, settings second: the tool measures the frame's path inside the PC and the mouse polling rate instead of listing advice.",
        ["ЗАМЕР В МАТЧЕ"] = "IN-MATCH RUN", ["Опрос мыши"] = "Mouse polling", ["ЧАСТОТА ОПРОСА"] = "POLLING RATE", ["ИЗМЕРИТЬ"] = "MEASURE",
        ["Из чего складывается задержка"] = "What the latency is made of", ["Сумма известных звеньев"] = "Sum of the known links",
        ["Что с этим делать"] = "What to do about it", ["Применить в файле настроек игры"] = "Apply in the game settings file",
        ["ПРИМЕНИТЬ И ЗАМЕРИТЬ СНОВА"] = "APPLY AND MEASURE AGAIN", ["ВЕРНУТЬ КАК БЫЛО"] = "PUT IT BACK",
        ["подбираем сервер…"] = "picking a server…", ["График пинга появится во время теста"] = "The ping graph appears during the test",
        ["Три фазы: покой, приём, отдача. Разница между ними и есть bufferbloat."] = "Three phases: idle, download, upload. The difference between them is bufferbloat.",
        ["ЧТО PRO СДЕЛАЕТ НА ЭТОМ КОМПЬЮТЕРЕ"] = "WHAT PRO WOULD DO ON THIS PC", ["ХОД ЗАМЕРА"] = "RUN PROGRESS", ["Сравниваются только замеры одной длительности и одной сцены."] = "Only runs of the same length and the same scene are compared.",
        ["Пока ни одной"] = "None yet", ["Точек возврата пока нет"] = "No restore points yet",
        ["Копия создаётся сама перед каждым изменением системы. Примените оптимизацию — и первая точка появится здесь."] = "A copy is made automatically before every system change. Apply the optimization and the first point appears here.",
        ["Точка не выбрана"] = "No point selected",
        ["Выберите копию слева — здесь появится, что именно она вернёт."] = "Pick a copy on the left — what exactly it restores will appear here.",
        ["СЕТЕВОЙ СТОРОЖ · PRO"] = "NETWORK WATCH · PRO",
        ["Главная открывается с готовыми цифрами, а не с пустыми полями."] = "The home screen opens with real numbers instead of empty fields.",
        ["Окно открывается там же и такого же размера, как вы его оставили."] = "The window opens where and at the size you left it.",
        ["Раскрывает разделы «Подробнее» и технические сводки на экранах."] = "Expands the \"More\" sections and the technical summaries on the screens.",
        ["ДАННЫЕ ПРОГРАММЫ"] = "APP DATA",
        ["Настройки, журналы, снимки для отката и замеры Proof Engine лежат в одной папке на этом компьютере."] = "Settings, logs, restore snapshots and Proof Engine runs all live in one folder on this PC.",
        ["ОТКРЫТЬ ПАПКУ"] = "OPEN THE FOLDER",
        ["Программа спрашивает сервер о новой версии; установка — только с вашего согласия."] = "The app asks the server about a new version; installing it still needs your consent.",
        ["Добавляет в план тестовую настройку отклика Windows. Исходное значение сохраняется."] = "Adds an experimental Windows responsiveness tweak to the plan. The original value is kept.",
        ["Замеры и игра"] = "Measurement and games",
        ["Цифры до и после, разбор задержки и режимы для конкретной игры."] = "Before-and-after numbers, a latency breakdown and per-game modes.",
        ["Для Fortnite. Путь кадра внутри компьютера и частота опроса мыши — в миллисекундах."] = "For Fortnite. The frame's path inside the PC and the mouse polling rate, in milliseconds.",
        ["Почему стало медленнее: сравнивает замеры за месяцы и называет, что изменилось."] = "Why it got slower: compares runs across months and names what changed.",
        ["Сам проводит цикл «До → план → После» в подтверждённом матче и откатывает регрессию."] = "Runs the \"Before → plan → After\" cycle in a confirmed match and rolls back a regression.",
        ["Сеть и доступ"] = "Network and access",
        ["Честный замер канала и обходные пути, когда сервис не открывается."] = "An honest measurement of the link, and ways around a service that will not open.",
        ["Система"] = "System",
        ["Место на диске, фоновые службы и разведение игры со стримом."] = "Disk space, background services and keeping the game apart from the stream.",
        ["Крупные файлы и папки программ, к которым давно не обращались. Удаляете вы, в корзину."] = "Large files and program folders untouched for a long time. You delete them, to the Recycle Bin.",
        ["Если не удаётся обновить, сделайте это на нашем сайте —"] = "If the update does not go through, do it on our website —",
        ["ИЛИ ВЫБЕРИТЕ РЕЖИМ САМИ"] = "OR PICK A MODE YOURSELF",
        ["ОТМЕНИТЬ ЦИКЛ"] = "CANCEL CYCLE",
        ["PRO · настройки сессии для каждой игры"] = "PRO · per-game session settings",
        ["Профиль накладывается только на копию настроек во время игры. Общие настройки Windows и других игр не изменяются."] = "The profile is applied to a copy of the settings during the game only. Windows settings and other games are left unchanged.",
        ["СБРОСИТЬ"] = "RESET",
        ["Динамически сопровождает подтверждённые адреса матча и показывает состояние туннеля в реальном времени."] = "Follows confirmed match addresses dynamically and shows the tunnel state in real time.",
        ["ПОДДЕРЖКА"] = "SUPPORT",
        ["ТЕКУЩАЯ ИГРА"] = "CURRENT GAME", ["ИГРОВЫЕ МАРШРУТЫ"] = "GAME ROUTES", ["ТРАФИК RELAY"] = "RELAY TRAFFIC",
        ["ПОДТВЕРЖДЁННЫЕ ENDPOINTS"] = "CONFIRMED ENDPOINTS",
        ["ЗАЩИТА СЕССИИ"] = "SESSION PROTECTION", ["Точный split tunnel"] = "Precise split tunnel",
        ["Только IPv4 /32 текущей игры, без default route."] = "Only the current game's IPv4 /32, no default route.",
        ["Новый сервер матча добавляется без перезапуска Route."] = "A new match server is added without restarting Route.",
        ["Потеря handshake, выход или сбой возвращают DIRECT."] = "A lost handshake, exit or failure returns to DIRECT.",
        ["Показатели берутся из WireGuard и локальной телеметрии игры."] = "Readings come from WireGuard and the game's local telemetry.",
        ["ВКЛЮЧИТЬ RELAY"] = "ENABLE RELAY", ["ВЕРНУТЬ DIRECT"] = "BACK TO DIRECT",
        ["Полная автоматизация"] = "Full automation", ["ПОЛУЧИТЬ PRO"] = "GET PRO",
        ["МАРШРУТ MELBEVEL BETA"] = "MELBEVEL ROUTE BETA",
        ["Сравнивает DIRECT с relay только для игры. Браузер, Discord, загрузки Steam и основной маршрут Windows не идут через туннель."] = "Compares DIRECT with a relay for the game only. The browser, Discord, Steam downloads and the main Windows route stay outside the tunnel.",
        ["ОТКРЫТЬ ROUTE BETA"] = "OPEN ROUTE BETA",
        ["ЗАМЕР «ПОСЛЕ»"] = "AFTER RUN", ["ПОЛНЫЙ ВОЗВРАТ MELBEVEL"] = "FULL MELBEVEL RESTORE",
        ["Вернуть все известные изменения"] = "Restore every known change",
        ["Соберёт обычные точки, PRO, Экстрим и точку ноль в правильном порядке. Не угадывает и не перезаписывает неизвестные ручные настройки. Игры должны быть закрыты."] = "Collects ordinary restore points, PRO, Extreme and the zero point in the correct order. It never guesses and never overwrites unknown manual settings. Games must be closed.",
        ["Использовать только точку ноль"] = "Use the zero point only",
        ["ВЕРНУТЬ ВСЁ НАЙДЕННОЕ"] = "RESTORE EVERYTHING FOUND",
        ["НАЗВАНИЕ ТОЧКИ"] = "RESTORE POINT NAME",
        ["Оставьте пустым, чтобы вернуть стандартное имя."] = "Leave empty to keep the default name.",
        ["СОХРАНИТЬ"] = "SAVE",
        ["Запускать с Windows"] = "Start with Windows",
        ["Отдельный выбор: программа стартует свёрнутой в трей при входе в Windows."] = "Separate option: start the app minimised to the tray when you sign in to Windows.",
        ["Проверять улучшения автоматически"] = "Check improvements automatically",
        ["На старте SmartCore анализирует ПК. Во время игры проверяет одну обратимую меру поверх рабочей настройки и возвращает её, если пользы нет."] = "SmartCore analyses your PC at startup. During play, it tests one reversible change on top of your working settings and restores it if there is no benefit.",
        ["Программа стартует свёрнутой в трей, чтобы успеть подхватить игру."] = "The app starts minimised to the tray so it can pick up a game in time.",
        ["Применять план сам"] = "Apply the plan automatically",
        ["При запуске программы, раз в сутки. Только обратимые действия — очистка и рискованное остаются за вами."] = "At startup, once a day. Reversible actions only — cleanup and anything risky stay with you.",
        ["Сам проводит цикл «До → план → После» только в подтверждённом матче и откатывает регрессию."] = "Runs the Before → plan → After cycle by itself, only in a confirmed match, and rolls back a regression.",
        ["Сохранённые настройки сессии для каждой игры — без изменения общих настроек ПК."] = "Saved session settings per game — without changing the PC's general settings.",
        ["Перенаправляет через relay только подтверждённые IP Fortnite, CS2, Dota 2 и Roblox."] = "Routes only confirmed Fortnite, CS2, Dota 2 and Roblox IPs through the relay.",
        ["«Найти автоматически» подхватит уже запущенную игру одним кликом. Можно добавить несколько — GameFocus будет ждать любую из них. Список не нужен вовсе, если включить автономный режим справа."] = "Find automatically picks up a game that is already running in one click. You can add several games — GameFocus will wait for any of them. No list is needed when Autonomous mode is enabled on the right.",
        ["1. Выберите игру из каталога"] = "1. Choose a game from the catalogue",
        ["1. Запустите игру и зайдите в матч"] = "1. Launch the game and enter a match",
        ["1% Low и 0.1% Low считаются как средний FPS по худшим кадрам замера — так их считают CapFrameX и обзорщики. Фризом считается кадр длиннее удвоенной медианы замера. Рост среднего FPS не засчитывается как улучшение, если просели нижние процентили или разъехался фреймтайм."] = "1% Low and 0.1% Low are the average FPS of the worst measured frames, as used by CapFrameX and hardware reviewers. A frame longer than twice the measured median counts as a freeze. A higher average FPS does not count as an improvement when low percentiles fall or frametime becomes less stable.",
        ["2. Настройте профиль оптимизации"] = "2. Configure the optimization profile",
        ["2. Снимите замер «До»"] = "2. Record a Before run",
        ["3. Нажмите «Применить»"] = "3. Click Apply",
        ["3. Примените оптимизацию"] = "3. Apply the optimization",
        ["4. Снимите замер «После»"] = "4. Record an After run",
        ["Автономный режим"] = "Autonomous mode",
        ["АВТОПИЛОТ"] = "AUTOPILOT",
        ["PRO · доказательная оптимизация без догадок"] = "PRO · evidence-based optimization without guesswork",
        ["Включить AutoPilot для поддерживаемых игр"] = "Enable AutoPilot for supported games",
        ["ПРОГРЕСС ЦИКЛА"] = "CYCLE PROGRESS", ["Как это работает"] = "How it works",
        ["Только после подтверждённой игровой фазы AutoPilot снимает «До», применяет безопасный план Smart Core, проверяет «После» и откатывает доказанное ухудшение. Для CS2, Dota 2 и Fortnite он не запускается в лобби или меню."] = "Only after gameplay is confirmed, AutoPilot records Before, applies the safe Smart Core plan, verifies After, and rolls back a proven regression. In CS2, Dota 2, and Fortnite it never starts in a lobby or menu.",
        ["Полный цикл проводится не чаще одного раза в 72 часа для одной игры и версии. Ручной Proof Engine остаётся доступен всем."] = "The full cycle runs at most once every 72 hours per game and version. Manual Proof Engine remains available to everyone.",
        ["ОТКРЫТЬ PROOF ENGINE"] = "OPEN PROOF ENGINE", ["АНОНИМНЫЕ РЕЗУЛЬТАТЫ"] = "ANONYMOUS RESULTS",
        ["Больше не показывать"] = "Do not show again",
        ["ВЕРДИКТ"] = "VERDICT",
        ["Вернитесь в Smart Core и примените изменения. Они применятся сразу, игру перезапускать не нужно."] = "Return to Smart Core and apply the changes. They take effect immediately; the game does not need to restart.",
        ["Включать автоматически"] = "Enable automatically",
        ["Вопросы по стрим-режиму — в Telegram @melbevel_support, отвечаем в течение дня."] = "For Stream Mode questions, contact @melbevel_support on Telegram. We reply within a day.",
        ["ВОССТАНОВИТЬ НАСТРОЙКИ"] = "RESTORE SETTINGS", ["ВОССТАНОВЛЕНИЕ MELBEVEL"] = "MELBEVEL RESTORE",
        ["Вручную"] = "Manual", ["Выберите разрешение и уровень качества. Smart Core подстроит план под узкое место — на упоре в GPU процессорные твики просто не применятся."] = "Choose a resolution and quality level. Smart Core adapts the plan to the bottleneck — CPU tweaks are not applied when the GPU is the limit.",
        ["ДЛИТЕЛЬНОСТЬ ЗАМЕРА, СЕКУНД"] = "MEASUREMENT DURATION, SECONDS",
        ["Если не удаётся обновить, сделайте это на нашем сайте — "] = "If the update fails, download it from our website — ",
        ["ЗАМЕР «ДО»"] = "BEFORE RUN", ["Замер «До»"] = "Before run", ["Замер «После»"] = "After run",
        ["Замер до и после: средний FPS, 1% и 0.1% Low, фреймтайм и фризы вместо ощущений."] = "A before-and-after measurement: average FPS, 1% and 0.1% Low, frametime and freezes instead of guesswork.",
        ["ИГРА · ПАМЯТЬ"] = "GAME · MEMORY", ["ИГРА · CPU"] = "GAME · CPU",
        ["Игра вне проверки Defender"] = "Game excluded from Defender scanning",
        ["Игра должна быть запущена и рисовать кадры. Меню и экран загрузки не подходят — нужна реальная нагрузка."] = "The game must be running and rendering frames. Menus and loading screens are not suitable — use real gameplay load.",
        ["Измерить шум"] = "Measure noise", ["Измерить нагрузку"] = "Measure load",
        ["Как пользоваться оптимизацией"] = "How to use optimization",
        ["КАРТА ФРИЗОВ ПОСЛЕДНЕЙ СЕССИИ"] = "LAST SESSION FREEZE MAP",
        ["Кодировщику отдаются отдельные ядра, игре — остальные."] = "The encoder gets separate CPU cores and the game gets the rest.",
        ["Краткое руководство по Smart Core и Proof Engine"] = "A quick guide to Smart Core and Proof Engine",
        ["МАКСИМУМ"] = "MAXIMUM", ["МЕТРИКА"] = "METRIC", ["РЕЖИМ"] = "MODE",
        ["Найдено за пределами Windows. Программа этого не меняет: частоты, напряжения и лимиты питания задаются в BIOS. По влиянию на 1% Low пункты ниже перекрывают любую настройку системы."] = "Detected outside Windows. The app does not change this: clocks, voltages and power limits are set in BIOS. For 1% Low, the items below outweigh any Windows setting.",
        ["Найти автоматически"] = "Find automatically", ["Найти OBS и игру"] = "Find OBS and game",
        ["Настройка общая для обоих замеров: «До» и «После» обязаны идти одинаково, иначе разница покажет длительность теста, а не оптимизацию."] = "This setting is shared by both runs: Before and After must use the same value, otherwise the difference reflects test duration rather than optimization.",
        ["Не отправляются: имя ПК и пользователя, лицензия, device ID, IP в наборе результата, PID, названия и пути процессов. Сервер сохраняет только показанный JSON."] = "Never sent: PC or user name, licence, device ID, IP in the result payload, PID, process names or paths. The server stores only the JSON shown here.",
        ["Ничего не удаляется и не закрывается. Все значения снимаются при остановке."] = "Nothing is deleted or closed. Every value is reverted when stopped.",
        ["Облачные диски и обновлялки уходят в энергосберегающий режим. Голосовые чаты, лаунчеры и античиты не трогаются."] = "Cloud sync clients and updaters switch to an energy-saving mode. Voice chats, launchers and anti-cheats are not touched.",
        ["Объективный замер до и после. Кадры снимаются через ETW тем же способом, что и у обзорщиков железа, — цифры не берутся из ощущений."] = "An objective before-and-after measurement. Frames are collected through ETW using the same approach as hardware reviewers — never from subjective impressions.",
        ["Объективный замер кадров через ETW, как у обзорщиков железа. Сравнивает «до» и «после» по Average FPS, 1% Low, 0.1% Low и фреймтайму."] = "Objective ETW frame measurement, like hardware reviewers use. It compares Before and After by Average FPS, 1% Low, 0.1% Low and frametime.",
        ["ОСТАНОВИТЬ ЭКСТРИМ"] = "STOP EXTREME", ["Очистить журнал"] = "Clear log", ["Отменить замер"] = "Cancel measurement",
        ["Отправлять подтверждённые пары «До / После»"] = "Send verified Before / After pairs",
        ["ОХОТА ЗА ФРИЗАМИ"] = "STUTTER HUNTER",
        ["Папка игры и её процесс в исключениях Defender. Сам Defender продолжает работать; исключения снимаются при выходе."] = "The game folder and process are excluded from Defender scans. Defender remains active; the exclusions are removed on exit.",
        ["Пауза обновлений Windows"] = "Pause Windows updates", ["Пауза тяжёлых служб"] = "Pause heavy services",
        ["Повторите замер с теми же настройками. Программа покажет разницу: если нижние процентили или фреймтайм ухудшились, прирост среднего FPS не засчитывается."] = "Repeat the run with identical settings. The app shows the difference: an average FPS increase does not count when low percentiles or frametime get worse.",
        ["Подбирает настройки под тип игры: соревновательная, упор в процессор или в видеокарту."] = "Matches settings to the game type: competitive, CPU-bound or GPU-bound.",
        ["Подробнее"] = "Details",
        ["Поиск, загрузка и раздача обновлений не идут во время игры. Пауза снимается при выходе."] = "Update discovery, downloads and delivery do not run while you play. The pause ends when you exit.",
        ["Полный цикл запускается при обнаружении игры не чаще одного раза в 72 часа для этой версии. Остальные запуски сразу используют уже обученный план."] = "The full cycle runs at most once every 72 hours per version when a game is detected. Other launches immediately use the plan already learned.",
        ["Понятно"] = "Got it", ["ПОДТВЕРДИТЬ"] = "CONFIRM",
        ["Придержать фон на время эфира"] = "Hold back background tasks while streaming",
        ["Приоритет реального времени не используется намеренно: он вытесняет драйверы ввода и звука, и компьютер перестаёт отвечать прямо в эфире."] = "Realtime priority is deliberately not used: it starves input and audio drivers and can make the PC unresponsive during a stream.",
        ["Приоритет, ядра, энергорежим"] = "Priority, CPU cores, power mode",
        ["Программа автоматически настроит конфиг игры и определит, что ограничивает производительность: процессор, видеокарту, память или фон."] = "The app automatically configures the game and identifies what limits performance: CPU, GPU, memory or background load.",
        ["Программа соберёт кадры в течение заданного времени (30/60/90 секунд). Игровой режим при этом НЕ включается — это базовое состояние системы."] = "The app collects frames for the selected duration (30/60/90 seconds). Game Mode is NOT enabled — this is the system baseline.",
        ["Программа создаст снимок системы, применит изменения и проверит, что всё прошло успешно. В «Подробнее» видно, какие утилиты применились и почему."] = "The app creates a system snapshot, applies changes and verifies that everything completed successfully. Details shows which tools ran and why.",
        ["Профиль под игру"] = "Game profile", ["повторная проверка"] = "second look",
        ["Прочитайте список до конца. Всё в нём обратимо, но включать это вслепую не нужно."] = "Read the complete list. Everything is reversible, but it should not be enabled blindly.",
        ["Рабочий набор"] = "Working set",
        ["Разводит игру и OBS Studio по разным ядрам, чтобы кодировщик не отбирал ресурсы у игры. Всё возвращается при остановке."] = "Separates the game and OBS Studio onto different CPU cores so the encoder does not take resources from the game. Everything is restored when stopped.",
        ["Разводит игру и OBS Studio по разным ядрам, чтобы стрим не отбирал ресурсы у игры."] = "Separates the game and OBS Studio onto different CPU cores so the stream does not take resources from the game.",
        ["РАЗГОН И ЗАПАС"] = "OVERCLOCKING AND HEADROOM", ["РАЗНИЦА"] = "DIFFERENCE",
        ["РАСПРЕДЕЛЕНИЕ РЕСУРСОВ"] = "RESOURCE ALLOCATION",
        ["Режим стартует сам, когда открыт этот раздел, а OBS и игра уже запущены."] = "The mode starts automatically when this page is open and both OBS and the game are already running.",
        ["Сессия стартует сама при запуске игры и закрывается после выхода."] = "The session starts with the game and ends when you exit.",
        ["Запустите программу и игру: сессия начнётся сама и закроется после выхода."] = "Open the app and your game: the session starts automatically and ends when you exit.",
        ["Журнал замеров"] = "Measurement log",
        ["СОБСТВЕННАЯ НАГРУЗКА MELBEVEL"] = "MELBEVEL OVERHEAD",
        ["Список не нужен: GameFocus сам узнаёт любую игру из каталога MelbeVel."] = "No list is needed: GameFocus recognises any game in the MelbeVel catalogue.",
        ["Страницы не обрезаются"] = "Pages are not trimmed",
        ["Стрим"] = "Stream", ["ТОЛЬКО В ЭКСТРИМЕ · НА ВРЕМЯ СЕССИИ"] = "EXTREME ONLY · FOR THE SESSION",
        ["Умная оптимизация"] = "Smart optimization",
        ["Умная оптимизация, которая анализирует ваш ПК и подбирает изменения под реальное узкое место."] = "Smart optimization that analyses your PC and selects changes for the real bottleneck.",
        ["Посмотреть точный JSON"] = "View exact JSON", ["Применяет все подходящие безопасные действия. Игровые настройки включатся при запуске игры."] = "Applies every suitable safe action. Game actions start with the game session.",
        ["Фризов пока не поймано. Список появится, как только провал случится."] = "No freezes have been captured yet. The list appears as soon as one occurs.",
        ["Что именно делает Экстрим"] = "What Extreme does", ["ЧТО МЕНЯЕТСЯ"] = "WHAT CHANGES", ["ШУМ ЗАМЕРА"] = "MEASUREMENT NOISE",
        ["Я прочитал список и принимаю эти изменения на своём ПК"] = "I have read the list and accept these changes on my PC",
        ["OBS · ПАМЯТЬ"] = "OBS · MEMORY", ["Proof Engine + Smart Core автоматически"] = "Proof Engine + Smart Core automatically",
        ["SysMain, Windows Search и DiagTrack останавливаются на время игры. Тип запуска не меняется — службы стартуют обратно при выходе."] = "SysMain, Windows Search and DiagTrack stop for the game session. Their startup type is unchanged — the services start again when you exit.",
        ["Если не удается активировать ключ, включите VPN"] = "If the key will not activate, turn on a VPN",
        ["PRO Оптимизация"] = "PRO Optimization",
        ["Большой набор системных твиков в стиле профессиональных Windows-оптимизаторов — с собственным снимком для отката."] = "A large set of system tweaks in the style of professional Windows optimizers — with its own snapshot for rollback.",
        ["Обновить"] = "Refresh", ["БЫСТРЫЕ МЕТОДЫ"] = "QUICK PRESETS", ["Базовый"] = "Base", ["Оптимальный"] = "Optimal", ["Максимум"] = "Maximum", ["Экстрим PRO"] = "Extreme PRO", ["Снять всё"] = "Clear all", ["ПРИМЕНИТЬ"] = "APPLY", ["ВОССТАНОВИТЬ PRO"] = "RESTORE PRO",
        ["Выбранные изменения применяются с локальным снимком для отката."] = "The selected changes are applied with a local snapshot for rollback.", ["Экспериментальная PRO-зона"] = "Experimental PRO zone",
        ["Не применено"] = "Not applied", ["Применено"] = "Applied", ["Ошибка"] = "Failed",
        ["melbevel's optimizer — активация PRO"] = "melbevel's optimizer — PRO activation", ["melbevel's optimizer — обновление"] = "melbevel's optimizer — update",
        ["Локальный MTProto-прокси"] = "Local MTProto proxy",
        ["Локальный MTProto-прокси для Telegram Desktop, когда обычное соединение недоступно."] = "A local MTProto proxy for Telegram Desktop when the normal connection is unavailable.",
        ["Сеть и задержка"] = "Network and latency",
        ["Telegram Proxy"] = "Telegram Proxy",
        ["Помогает Telegram Desktop подключиться, если обычное соединение недоступно."] = "Helps Telegram Desktop connect when the normal connection is unavailable.",
        ["Работает только на этом компьютере. Случайные публичные серверы не используются."] = "Runs only on this computer. No random public servers are used.",

        // Page: Dashboard
        ["Привет!"] = "Hello!", ["Пересканировать"] = "Rescan", ["готовность"] = "readiness",
        ["Ожидает проверки"] = "Awaiting scan", ["ПРОЦЕССОР"] = "PROCESSOR", ["ВИДЕОКАРТА"] = "GRAPHICS",
        ["ПАМЯТЬ"] = "MEMORY", ["НАКОПИТЕЛЬ"] = "STORAGE", ["ДИСПЛЕЙ"] = "DISPLAY", ["СИСТЕМА"] = "SYSTEM",
        ["Быстрая оптимизация"] = "Quick optimization", ["Базовый безопасный проход с сохранением отката."] = "A safe base pass with rollback kept.",
        ["Профиль под этот ПК"] = "Profile for this PC", ["MelbeVel покажет рекомендацию после анализа системы."] = "MelbeVel will show a recommendation once the system is analysed.",
        ["Открыть Deep Tuning"] = "Open Deep Tuning",
        ["PRO не активно"] = "PRO not active", ["MelbeVel применяет изменения по шагам и сохраняет возможность отката."] = "MelbeVel applies changes step by step and keeps a rollback.",

        // Page: Tools
        ["Отдельные модули MelbeVel для игр, сети, очистки и глубокой настройки."] = "Standalone MelbeVel modules for games, network, cleanup and deep tuning.",
        ["Отдельная микро-программа для автоматического игрового фокуса."] = "A standalone micro-program for automatic game focus.",
        ["Реальный UDP-тест интернета: пинг под нагрузкой, джиттер, потери и bufferbloat."] = "A real UDP internet test: latency under load, jitter, loss and bufferbloat.",
        ["Тест интернета для игр"] = "Internet test for games",
        ["Безопасная очистка временных файлов через основной оптимизатор."] = "Safe temporary-file cleanup through the main optimizer.",
        ["Расширенная настройка задач, служб, компонентов, приватности и Windows."] = "Advanced tuning of tasks, services, components, privacy and Windows.",
        ["Мониторинг активной игры, ресурсов и сетевой задержки."] = "Monitoring of the running game, resources and network latency.",
        ["154 настройки PRO"] = "154 PRO tweaks",

        ["Обход блокировок"] = "Unblock access",
        ["Discord и YouTube без VPN"] = "Discord and YouTube without a VPN",
        ["Восстанавливает доступ к Discord и YouTube без VPN, локально на этом ПК."] = "Restores access to Discord and YouTube without a VPN, locally on this PC.",
        ["Компонент доступа работает отдельно от игр и не меняет защиту Windows."] = "The access component runs separately from games and does not change Windows security.",
        ["Функция меняет только способ сетевого подключения к выбранным сервисам."] = "The feature only changes how selected services are reached over the network.",
        ["Подбор сам перебирает режимы и после каждого проверяет, открылись ли Discord и YouTube. Режим можно выбрать и вручную — ниже."] = "Auto-select goes through the modes and checks after each one whether Discord and YouTube opened. A mode can also be picked by hand below.",
        ["Подобрать автоматически"] = "Select automatically",
        ["ПРОВЕРИТЬ ДОСТУП"] = "CHECK ACCESS",
        ["Во время подбора будут ненадолго появляться окна консоли: программа не запускает режимы обхода скрытно."] = "Console windows will appear briefly during the search: the program never starts a bypass mode silently.",
        ["1. Нажмите «Проверить доступ»"] = "1. Press Check access",
        ["2. Если что-то закрыто — «Подобрать автоматически»"] = "2. If something is closed, press Select automatically",
        ["3. Программа сама оставит рабочий режим"] = "3. The program keeps the mode that works", ["Размер снимка"] = "Snapshot size",
        ["ЧТО ЭТА ТОЧКА МЕНЯЛА"] = "WHAT THIS POINT CHANGED",
        ["ГДЕ ТЕРЯЕТСЯ ВРЕМЯ"] = "WHERE THE TIME GOES",
        ["ГДЕ РВЁТСЯ ЭФИР"] = "WHERE THE BROADCAST BREAKS UP",
        ["Программа только читает счётчики OBS — сколько кадров он потерял на сборке сцены, на кодировании и в канале. Ничего в нём не меняется."] = "The app only reads the OBS counters — how many frames it lost composing the scene, encoding and in the channel. Nothing there is changed.",
        ["ПРОЙТИ МАРШРУТ"] = "TRACE THE ROUTE",
        ["Потери"] = "Loss",
        ["Проходит маршрут до сервера узел за узлом и показывает, с какого именно начинается потеря или лишняя задержка: домашняя сеть, провайдер или уже внешний маршрут. Потеря засчитывается, только если она держится до самой цели — маршрутизаторы экономят ответы на пробы, и это не потеря трафика."] = "Walks the route to the server hop by hop and shows where loss or extra latency starts: the home network, the provider, or the external route beyond it. Loss counts only when it holds all the way to the target — routers ration their replies to probes, and that is not lost traffic.",
        ["Запустить тест"] = "Start test", ["Остановить"] = "Stop", ["сервер не выбран"] = "no server selected", ["Готов к запуску"] = "Ready to start",
        ["Как измеряется"] = "How it is measured", ["UDP, А НЕ ICMP"] = "UDP, NOT ICMP", ["ТРИ ФАЗЫ"] = "THREE PHASES", ["ЧЕСТНЫЕ ПОТЕРИ"] = "HONEST LOSS",
        ["Пробы идут тем же транспортом, что и игровой трафик. Обычный ping использует ICMP, который маршрутизаторы часто обрабатывают в последнюю очередь, поэтому он показывает картину лучше реальной."] = "Probes travel the same transport a game does. A normal ping uses ICMP, which routers often handle last, so it paints a better picture than reality.",
        ["Пинг замеряется в покое, затем при полной загрузке приёма и отдачи. Разница между ними — bufferbloat: именно он даёт рывки, когда что-то качается в фоне."] = "Latency is measured idle, then with the downlink and uplink fully loaded. The gap between them is bufferbloat — what causes stutter while something downloads in the background.",
        ["У каждой пробы свой идентификатор, поэтому потери и приход не по порядку считаются точно. Отказы тестового сервера распознаются отдельно и не выдаются за потери вашего канала."] = "Every probe carries its own id, so loss and out-of-order arrivals are counted exactly. Probe-server refusals are detected separately and never reported as loss on your connection.",
        ["ОБЩАЯ ОЦЕНКА"] = "OVERALL GRADE", ["РОСТ ПИНГА ПОД НАГРУЗКОЙ"] = "LATENCY ADDED UNDER LOAD",
        ["ПРИЁМ"] = "DOWNLOAD", ["ОТДАЧА"] = "UPLOAD",
        ["Мбит/с"] = "Mbps", ["Сред."] = "Avg", ["Медиана"] = "Median", ["Мин."] = "Min", ["Макс."] = "Max", ["Джиттер"] = "Jitter", ["Рассинхрон"] = "Out of order",
        ["Потеряно"] = "Lost", ["пакетов"] = "packets",

        // Page: Game
        ["Закрывает фон, когда стартует выбранная игра"] = "Closes background apps when the chosen game starts",
        ["ОЖИДАНИЕ"] = "WAITING", ["Режим"] = "Mode", ["Наблюдение запускается один раз и работает в фоне до остановки."] = "Watching starts once and runs in the background until stopped.",
        ["Закрывать фоновые программы"] = "Close background applications",
        ["Вернуть их после выхода из игры"] = "Bring them back after the game exits",
        ["Включить наблюдение"] = "Start watching", ["Остановить и вернуть всё"] = "Stop and restore everything",
        ["Добавьте игру и нажмите «Включить наблюдение»."] = "Add a game and press “Start watching”.",
        ["Выберите одну игру. GameFocus будет ждать её запуска и освободит ресурсы автоматически."] = "Pick one game. GameFocus waits for it to start and frees resources automatically.",
        ["Всё остальное в вашем сеансе закрывается на время игры и возвращается после выхода. Системные компоненты, оболочка, звук, ввод, драйверы GPU и антивирус не трогаются никогда."] = "Everything else in your session is closed for the duration of the game and restored afterwards. System components, the shell, audio, input, GPU drivers and security software are never touched.",
        ["Не трогать"] = "Keep open", ["Системные компоненты и защита остаются нетронутыми"] = "System components and security stay untouched",
        ["Установить GameFocus"] = "Install GameFocus", ["После установки появится отдельный ярлык GameFocus."] = "A separate GameFocus shortcut appears after installation.", ["Папка профиля и лаунчера"] = "Profile and launcher folder",

        ["Играй на полной мощности"] = "Play at full power",
        ["GameFocus — самостоятельная микро-программа MelbeVel. Она работает в фоне и следит за выбранной вами игрой. Как только игра запускается, GameFocus закрывает фоновые программы и освобождает ресурсы процессора и памяти для неё, а после выхода из игры возвращает всё обратно. Системные компоненты, оболочка Windows, звук, ввод, драйверы видеокарты и антивирус не затрагиваются."] = "GameFocus is a standalone MelbeVel micro-program. It runs in the background and watches the game you picked. The moment that game starts, GameFocus closes background applications and hands their CPU and memory to it, then restores everything once the game exits. System components, the Windows shell, audio, input, graphics drivers and security software are not affected.",
        ["Что открыто в PRO"] = "What PRO unlocks", ["Все платные возможности активны на этом компьютере."] = "Every paid capability is active on this PC.",
        ["Открыть PRO оптимизацию"] = "Open PRO optimization",
        ["PRO-ключ открывает расширенные возможности MelbeVel."] = "A PRO key unlocks the advanced MelbeVel capabilities.",
        ["Проверить статус"] = "Check status", ["Присоединиться"] = "Join",
        ["Ссылка на официальный канал настраивается на сервере и обновляется без новой версии программы."] = "The official channel link is configured on the server and updates without a new app version.",
        ["Введите PRO-ключ — приложение сразу разблокирует платные функции без переустановки."] = "Enter a PRO key — the app unlocks paid features immediately, without reinstalling.",
        ["Расширенные Windows-твики, профили и ручной контроль."] = "Advanced Windows tweaks, profiles and manual control.",
        ["Максимальный игровой профиль и расширенный контроль фона."] = "The maximum game profile and advanced background control.",
        ["Новые лаборатории и автоматизация будут добавляться в PRO."] = "New labs and automation will keep landing in PRO.",
        ["Выберите профиль или отдельные настройки и нажмите «Применить»."] = "Pick a profile or individual tweaks and press “Apply”.",
        ["Часть функций меняет системные политики, задачи, службы и компоненты Windows. Использование — на свой страх и риск; перед первым изменением создаётся локальный снимок."] = "Some features change Windows policies, tasks, services and components. Use at your own risk; a local snapshot is taken before the first change.",
        ["0 выбрано"] = "0 selected", ["0 настроек"] = "0 tweaks",
        ["Состояние"] = "Status", ["ИНТЕРФЕЙС"] = "INTERFACE", ["Из списка процессов"] = "From running apps", ["Выбрать…"] = "Browse…",
        ["Что не закрывать"] = "What to keep open", ["Здесь то, что GameFocus закроет на время игры. Отметьте, что должно остаться работать."] = "This is what GameFocus would close while you play. Tick what must stay running.",
        ["Отмена"] = "Cancel", ["Добавить"] = "Add",

        // Page: Settings
        ["Eternal Violet, поведение приложения, игра и обновления."] = "Eternal Violet, application behaviour, game and updates.",
        ["В 3.0 используется одна цельная фиолетовая тема: единые поверхности, подсветка, карточки и анимации без смешивания палитр."] = "3.0 uses one cohesive violet theme: consistent surfaces, glow, cards and animation without mixing palettes.",
        ["Оформление, поведение приложения, игра и обновления."] = "Appearance, application behaviour, game and updates.",
        ["Тема меняет только оттенок: поверхности, подсветка и каркас Smart Core переходят в выбранный цвет, а зелёное «готово» и красное «ошибка» остаются прежними во всех темах."] = "A theme only shifts the hue: surfaces, glow and the Smart Core orb move to the colour you pick, while green \"done\" and red \"error\" stay the same in every theme.",
        ["Спокойный фон"] = "Calm background",
        ["Останавливает движение пятен за окном и приглушает их. Снимает постоянную перерисовку окна — заметно на слабой встроенной графике."] = "Stops the drifting blobs behind the window and dims them. Removes the constant window repaint — noticeable on weak integrated graphics.",
        ["Фиолетовая основа MelbeVel."] = "The MelbeVel violet base.", ["Холодный голубой."] = "Cold cyan.", ["Кислотный зелёный."] = "Acid green.", ["Тёплая пурпурная."] = "Warm magenta.",

        ["Больше измерений дают более устойчивый результат."] = "More samples give a steadier result.",
        ["Будет использовано исходное состояние, сохранённое при первом запуске. Игры должны быть закрыты."] = "The original state captured on first run will be used. Games must be closed.",
        ["Аудит оптимизации: убраны твики, которые отбирали FPS."] = "Optimization audit: the tweaks that were costing FPS are gone.",
        ["Главная"] = "Home", ["PRO Оптимизация"] = "PRO Optimization", ["Игра"] = "Game", ["Экстрим"] = "Extreme", ["Сеть"] = "Network", ["Доступ"] = "Access", ["Откат"] = "Restore",
        ["Настройки"] = "Settings", ["Свернуть"] = "Minimize", ["Развернуть"] = "Maximize", ["Закрыть"] = "Close",
        ["Параметры PRO"] = "PRO Settings", ["Оформление, игра и обновления."] = "Appearance, game session and updates.",
        ["ОФОРМЛЕНИЕ"] = "APPEARANCE", ["Тема интерфейса"] = "Interface theme", ["ЗАПУСК"] = "STARTUP", ["Проверять компьютер при запуске"] = "Scan computer on startup",
        ["Запоминать размер окна"] = "Remember window size", ["ПОВЕДЕНИЕ PRO"] = "PRO BEHAVIOR", ["Показывать технические детали"] = "Show technical details",
        ["ОБНОВЛЕНИЯ PRO"] = "PRO UPDATES", ["Проверять обновления автоматически"] = "Check for updates automatically", ["ПРОВЕРИТЬ"] = "CHECK",
        ["ИГРОВАЯ СЕССИЯ"] = "GAME SESSION", ["Фокус на игре"] = "Game focus", ["Показывать пинг в игре"] = "Show ping in game", ["Экспериментальный отклик"] = "Experimental response",
        ["ТОЧНОСТЬ СЕТЕВОГО ТЕСТА"] = "NETWORK TEST ACCURACY", ["Найти игру"] = "Find game", ["Максимальный профиль"] = "Maximum profile", ["ЗАПУЩЕННАЯ ИГРА"] = "RUNNING GAME",
        ["СОСТОЯНИЕ"] = "STATUS", ["Проверяем…"] = "Checking…", ["СЕССИЯ"] = "SESSION", ["Максимальная отзывчивость"] = "Maximum responsiveness",
        ["Высокая точность таймера для игры."] = "High precision timer for the game.", ["Предпочитать быстрые ядра"] = "Prefer fast CPU cores", ["Для подходящих гибридных CPU."] = "For supported hybrid CPUs.",
        ["Ограничить безопасный фон"] = "Limit safe background load", ["Снижает приоритет и фоновый трафик без закрытия программ."] = "Reduces priority and background traffic without closing apps.",
        ["СИСТЕМНЫЕ ОПЦИИ"] = "SYSTEM OPTIONS", ["Снижает защиту Windows · потребуется перезапуск."] = "Reduces Windows security · restart required.",
        ["Может отключить WSL 2, Docker и VM · потребуется перезапуск."] = "May disable WSL 2, Docker and VMs · restart required.", ["ВОССТАНОВИТЬ"] = "RESTORE", ["ВКЛЮЧИТЬ ЭКСТРИМ"] = "ENABLE EXTREME",
        ["Игровой режим временно отдаёт приоритет игре и возвращает всё после выхода."] = "Game mode temporarily prioritizes the game and restores everything after exit.", ["ФОКУС НА ИГРЕ"] = "GAME FOCUS",
        ["Сервер / сеть"] = "Server / network", ["Загрузка системы"] = "System load", ["Используется / всего"] = "Used / total", ["Игра не передала данные"] = "Game did not report data",
        ["ФОНОВАЯ НАГРУЗКА"] = "BACKGROUND LOAD", ["Приложения не закрываются без разрешения."] = "Applications are not closed without permission.", ["Адаптация во время игры"] = "Adapt during gameplay", ["НАКОПИТЕЛЬ"] = "STORAGE",
        ["Дополнительные настройки"] = "Advanced settings", ["Приоритет игре"] = "Prioritize game", ["Временно ставит игру выше обычного фона."] = "Temporarily puts the game above normal background work.",
        ["Приоритет сети"] = "Network priority", ["Выделяет игровой трафик по пути программы."] = "Prioritizes game traffic by executable path.",
        ["Уменьшить влияние фона"] = "Reduce background impact", ["Только известные безопасные пользовательские процессы."] = "Only known safe user processes.",
        ["Показывать пинг"] = "Show ping", ["Небольшое окно поверх игры без внедрения в процесс."] = "Small overlay without injecting into the game process.",
        ["Проверяем задержку, скачки, потери, VPN и состояние адаптера по реальным измерениям."] = "Measure latency, jitter, loss, VPN and adapter health using real data.",
        ["ПРОВЕРИТЬ СЕТЬ"] = "CHECK NETWORK", ["КАЧЕСТВО СОЕДИНЕНИЯ"] = "CONNECTION QUALITY", ["Сейчас"] = "Current", ["СКАЧКИ"] = "JITTER", ["ПОТЕРИ"] = "LOSS", ["Пакеты"] = "Packets",
        ["ПОДКЛЮЧЕНИЕ"] = "CONNECTION", ["АДАПТЕР"] = "ADAPTER", ["Счётчики ошибок Windows"] = "Windows error counters",
        ["РЕКОМЕНДАЦИЯ"] = "RECOMMENDATION", ["MelbeVel не применяет случайные TCP-твики. Изменяются только поддерживаемые параметры с резервной копией."] = "MelbeVel does not apply random TCP tweaks. Only supported settings with rollback are changed.",
        ["БЕЗОПАСНЫЕ УЛУЧШЕНИЯ"] = "SAFE IMPROVEMENTS", ["Быстрее обрабатывать игровой трафик"] = "Process game traffic faster", ["Включается только при поддержке адаптером."] = "Enabled only when supported by the adapter.",
        ["Не усыплять сеть во время игры"] = "Keep network awake while gaming", ["Исходное состояние сохраняется для отката."] = "Original state is saved for rollback.",
        ["Подобрать безопасный размер пакетов VPN"] = "Find a safe VPN packet size", ["Применяется только после надёжного теста маршрута."] = "Applied only after a reliable route test.",
        ["Показывать пинг поверх игры"] = "Show ping over the game", ["Отдельное лёгкое окно без внедрения в игру."] = "Separate lightweight overlay without game injection.", ["Техническая информация"] = "Technical information",
        ["Маршрут и измерение"] = "Route and measurement", ["Адаптер и VPN"] = "Adapter and VPN",

        ["Большой набор системных твиков в стиле профессиональных Windows-оптимизаторов — с собственным снимком для отката."] = "Large set of advanced Windows tuning controls with a dedicated rollback snapshot.",
        ["Обновить"] = "Refresh", ["Экспериментальная PRO-зона"] = "Experimental PRO zone", ["БЫСТРЫЕ МЕТОДЫ"] = "QUICK PRESETS", ["Базовый"] = "Basic", ["Оптимальный"] = "Optimal", ["Максимум"] = "Maximum", ["Экстрим PRO"] = "Extreme PRO",
        ["Базовое"] = "Base", ["Ключевые игровые настройки"] = "Core gaming settings", ["Снять всё"] = "Clear all", ["ВОССТАНОВИТЬ PRO"] = "RESTORE PRO", ["ПРИМЕНИТЬ"] = "APPLY",
        ["Показываем состояние компьютера простыми словами и только по реальным измерениям."] = "A clear view of your PC based only on real measurements.", ["Проверить снова"] = "Check again",
        ["ОПТИМИЗИРОВАТЬ"] = "OPTIMIZE", ["ПРОИЗВОДИТЕЛЬНОСТЬ"] = "PERFORMANCE", ["СТАБИЛЬНОСТЬ"] = "STABILITY", ["ЗАДЕРЖКА"] = "LATENCY",
        ["CPU СЕЙЧАС"] = "CPU NOW", ["Реальная загрузка"] = "Real load", ["ПАМЯТЬ"] = "MEMORY", ["ПРОЦЕССЫ"] = "PROCESSES", ["Активно в Windows"] = "Active in Windows", ["Текущее измерение"] = "Current measurement",
        ["КОМПЛЕКТУЮЩИЕ"] = "HARDWARE", ["ПРОЦЕССОР"] = "PROCESSOR", ["ВИДЕОКАРТА"] = "GPU", ["ОПЕРАТИВНАЯ ПАМЯТЬ"] = "RAM", ["МОНИТОР 1"] = "MONITOR 1", ["МОНИТОР 2"] = "MONITOR 2",
        ["ГОТОВО"] = "READY", ["ИЗМЕРЕНИЕ"] = "MEASUREMENT", ["ДО"] = "BEFORE", ["ПОСЛЕ"] = "AFTER", ["Процессы"] = "Processes", ["НАКОПИТЕЛЬ ИГРЫ"] = "GAME STORAGE",
        ["ИЗМЕНЕНИЯ ОБРАТИМЫ"] = "REVERSIBLE CHANGES", ["Перед применением создаётся резервная копия"] = "A backup is created before changes",
        ["Вернуть настройки можно в разделе «Откат»."] = "You can restore settings from the Restore page.", ["Открыть откат"] = "Open restore",
        ["Помогает Telegram Desktop подключиться, если обычное соединение недоступно."] = "Helps Telegram Desktop connect when the normal route is unavailable.",
        ["Работает только на этом компьютере. Случайные публичные серверы не используются."] = "Runs only on this PC. Random public servers are not used.",
        ["Помогает открыть Discord и YouTube, если обычное подключение не работает."] = "Helps Discord and YouTube connect when the normal route does not work.", ["Выберите режим и запустите его. Если соединение не появилось — остановите и попробуйте следующий."] = "Choose a mode and start it. If it does not work, stop and try the next one.",
        ["Без влияния на FPS"] = "No FPS impact", ["КАК НАЧАТЬ"] = "HOW TO START", ["1. Выберите General"] = "1. Choose General", ["2. Нажмите «Запустить»"] = "2. Click Start", ["3. Проверьте Discord или YouTube"] = "3. Check Discord or YouTube",
        ["Windows может запросить разрешение для сетевого компонента."] = "Windows may ask permission for the network component.", ["Вернуть настройки, изменённые MelbeVel."] = "Restore settings changed by MelbeVel.", ["ВОССТАНОВЛЕНИЕ WINDOWS"] = "WINDOWS RESTORE",
        ["Вернуть настройки MelbeVel"] = "Restore MelbeVel settings", ["ВОССТАНОВИТЬ WINDOWS"] = "RESTORE WINDOWS", ["РЕЗЕРВНЫЕ КОПИИ"] = "BACKUPS", ["Выберите точку возврата"] = "Choose restore point",
        ["Очистить обычные копии"] = "Clear regular backups", ["ВЫБРАННАЯ КОПИЯ"] = "SELECTED BACKUP", ["Изменений к возврату"] = "Changes to restore", ["Статус"] = "Status", ["ВЕРНУТЬ ВЫБРАННОЕ"] = "RESTORE SELECTED",
        ["Ускорение"] = "Boost",
        ["Выберите игру и понятный профиль. Технические параметры MelbeVel подберёт сам."] = "Choose a game and profile. MelbeVel will select the technical settings.", ["ПРОФИЛЬ"] = "PROFILE", ["ИГРА"] = "GAME",
        ["Введите название игры"] = "Enter game name", ["ВЫБРАНО"] = "SELECTED", ["ЧТО ИЗМЕНИТСЯ"] = "WHAT WILL CHANGE", ["Только поддерживаемые и обратимые настройки"] = "Only supported and reversible settings",
        ["С РЕЗЕРВНОЙ КОПИЕЙ"] = "WITH BACKUP", ["Позже"] = "Later", ["Доступно обновление"] = "Update available", ["Новое обновление MelbeVel"] = "New MelbeVel update", ["УСТАНОВЛЕНА"] = "INSTALLED", ["НОВАЯ ВЕРСИЯ"] = "NEW VERSION",
        ["Что нового"] = "What's new", ["Скачивание обновления"] = "Downloading update", ["Подготовка…"] = "Preparing…", ["Больше не напоминать для этой версии"] = "Don't remind me for this version",
        ["ОБНОВИТЬ СЕЙЧАС"] = "UPDATE NOW", ["Активация"] = "Activation", ["Активация PRO"] = "PRO activation", ["Введите PRO-ключ для платных функций"] = "Enter a PRO key for paid features",
        ["PRO-КЛЮЧ"] = "PRO KEY", ["Параметры"] = "Preferences", ["ПОВЕДЕНИЕ"] = "BEHAVIOR", ["ОБНОВЛЕНИЯ"] = "UPDATES", ["FREE + PRO"] = "FREE + PRO",
        ["Введите ключ доступа"] = "Enter access key", ["КЛЮЧ ДОСТУПА"] = "ACCESS KEY", ["АКТИВИРОВАТЬ"] = "ACTIVATE", ["Ключ привязывается к этому компьютеру."] = "The key is bound to this computer.",
        ["Нажмите Enter, чтобы продолжить"] = "Press Enter to continue",
        ["Пользователей"] = "Users", ["Оптимизация"] = "Optimization", ["Новости"] = "News", ["Инструменты"] = "Tools", ["посмотреть все"] = "view all", ["Советы"] = "Tips", ["О программе"] = "About",
        ["Русский"] = "Russian", ["Английский"] = "English", ["Бесплатно"] = "Free", ["Не активно"] = "Not active", ["Активно"] = "Active", ["Активировать"] = "Activate",
        ["Начать оптимизацию"] = "Start optimization", ["Базовая оптимизация"] = "Basic optimization", ["PRO-функции"] = "PRO features", ["Скоро"] = "Soon", ["Перейти"] = "Open",
        ["Получить PRO"] = "Get PRO", ["Уже есть ключ?"] = "Already have a key?", ["Активировать PRO"] = "Activate PRO",
        ["PRO открывает расширенную оптимизацию, Экстрим и будущие инструменты."] = "PRO unlocks advanced optimization, Extreme and future tools.",
        ["Введите ключ активации PRO"] = "Enter PRO activation key", ["Преимущества"] = "Benefits", ["Управление ключом"] = "Manage key", ["Роль PRO"] = "PRO role", ["Discord"] = "Discord",
        ["все инструменты"] = "all tools", ["Автоматический игровой фокус"] = "Automatic game focus", ["Лёгкий запуск Steam"] = "Lightweight Steam launch", ["Пинг, jitter и маршрут"] = "Ping, jitter and route",
        ["Базовая оптимизация бесплатна. PRO открывает глубокие настройки."] = "Basic optimization is free. PRO unlocks deep tuning.",
        ["Запустить GameFocus"] = "Start GameFocus", ["Остановить и восстановить"] = "Stop and restore", ["Игры для автозапуска"] = "Games for auto-start", ["Фоновые процессы"] = "Background processes", ["Добавить"] = "Add",
        ["Общий профиль"] = "Global profile", ["Повысить приоритет игры"] = "Increase game priority", ["Снизить влияние фоновых процессов"] = "Reduce background process impact",
        ["Игровой сетевой приоритет"] = "Game network priority", ["Игровой профиль питания"] = "Gaming power profile", ["Режим для одного аккаунта"] = "Single-account mode", ["Режим для нескольких аккаунтов"] = "Multi-account mode",
        ["Создать ярлык"] = "Create shortcut", ["Лёгкий игровой запуск"] = "Lightweight game launch", ["Глубокая оптимизация"] = "Deep optimization", ["Будущие инструменты"] = "Future tools",
        ["Единая тема Eternal Violet"] = "Eternal Violet unified theme", ["Выбранные изменения применяются с локальным снимком для отката."] = "Selected changes are applied with a local rollback snapshot.",
        ["Запустить сессию"] = "Start session", ["Звуки воспроизводятся на текущем устройстве Windows."] = "Sounds play on the current Windows output device.", ["Gamecore X ждёт запуска игры и сам начинает защищённую сессию: приоритет игре, режим фокуса, поиск фризов и адаптация во время игры. После выхода всё возвращается."] = "Gamecore X waits for a game to launch and starts a protected session by itself: game priority, focus mode, stutter hunting and live adaptation. Everything is restored after you exit.", ["Gamecore X активен · ожидание игры"] = "Gamecore X armed · waiting for a game", ["Gamecore X выключен"] = "Gamecore X is off", ["Запустить Gamecore X"] = "Start Gamecore X", ["Остановить Gamecore X"] = "Stop Gamecore X",
        ["Игровая сессия"] = "Game session", ["Глубокая настройка"] = "Deep Tuning", ["Глубокая очистка"] = "Deep Clean", ["Я прочитал и принимаю"] = "I have read and accept", ["Включить Экстрим"] = "Enable Extreme", ["Расширенный контроль фона"] = "Advanced background control",
        ["Отключить Memory Integrity и VBS"] = "Turn off Memory Integrity and VBS", ["Отключить Virtual Machine Platform"] = "Turn off Virtual Machine Platform",
        ["Показатель"] = "Metric", ["До"] = "Before", ["После"] = "After", ["Изменение"] = "Change", ["Сетевой сторож"] = "Network Guard", ["Придержать источник скачков пинга"] = "Hold back the source of ping spikes", ["Полная проверка сети"] = "Full network scan", ["Своими словами"] = "In your own words", ["Профили игр"] = "Game profiles", ["Восстановить"] = "Restore",
    };

    /// <summary>
    /// The field initializer builds _ruToEn first; this body then registers the translator and
    /// builds _enToRu. The language starts as "ru" without going through SetLanguage. As a result,
    /// LanguageChanged is not raised and the two static English flags are not written here. They
    /// are first written on the first call to SetLanguage that actually changes the language.
    /// </summary>
    public LocalizationService()
    {
        // Stores a delegate bound to this instance's Translate in the shared translator slot. Text
        // translated through Core.Lang then uses these tables and this instance's current
        // language, including later changes made by SetLanguage. In the Russian state Translate
        // reads _enToRu, which the next two lines create and fill before the constructor returns.
        AlveRex.Core.Lang.Translator = Translate;
        // Uses the same ordinal comparer as the forward table, so English lookups are just as
        // exact. "Refresh" and "REFRESH" are separate keys, each pointing back to its own Russian
        // capitalization: "Обновить" and "ОБНОВИТЬ". Text that differs only in case or spacing
        // from a stored English value is left untranslated.
        _enToRu = new(StringComparer.Ordinal);
        // Inverts every pair. TryAdd keeps the first Russian key met for a given English value and
        // skips later ones instead of throwing on a duplicate key. For example, "Restore" is the
        // value of both "Откат" and "Восстановить", so whichever is enumerated first becomes the
        // Russian text for "Restore". Duplicates in the initializer were already collapsed, so
        // only the final value of each Russian key takes part. The earlier "Base" of "Базовый" is
        // gone, which is why "Base" maps back to "Базовое".
        foreach (var entry in _ruToEn) _enToRu.TryAdd(entry.Value, entry.Key);
    }

    /// <summary>
    /// Accepts any string, including null. A case-insensitive "en" selects English; anything else,
    /// such as null, "" or "de", selects Russian. On a real change it updates Language, then the
    /// two static flags, then raises LanguageChanged, in that order, so flags and handlers see a
    /// consistent state. It translates no UI itself; visible text changes only when something calls
    /// Translate or Apply afterwards.
    /// </summary>
    public void SetLanguage(string? language)
    {
        // Worked cases: "en" or "En" becomes "en". "english" becomes "ru", because only the full
        // two-letter code matches. null becomes "ru", because string.Equals with one null argument
        // returns false. Every input is folded into one of the two codes that Language may hold.
        var normalized = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "ru";
        // Calling again with the current language does nothing: no flag writes and no event, so
        // subscribers are not notified of a change that did not happen. At startup, SetLanguage
        // with "ru" or null returns here immediately. The static flags then keep whatever initial
        // values they have on their own types.
        if (Language == normalized) return;
        // Set before the flags and the event, because IsEnglish is derived from Language and the
        // next two lines read IsEnglish. Writing it later would copy the old language into the
        // static flags.
        Language = normalized;
        // Copies the English flag into a static member of ProTweakItem. Because it is static, one
        // assignment affects that type as a whole, not a single item.
        ProTweakItem.UseEnglish = IsEnglish;
        // Same copy for Core.Lang, the type that also holds the translator registered in the
        // constructor. It is written before the event fires, so listeners that consult Core.Lang
        // see the new state.
        Core.Lang.IsEnglish = IsEnglish;
        // Notification comes last, so handlers run only after every piece of language state has
        // been updated. An exception thrown by a handler propagates out of SetLanguage, but the
        // language has already been stored by then.
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Direction-aware lookup. In English mode it maps Russian text to English; in Russian mode it
    /// maps English text back to Russian. Text found in neither table is returned unchanged.
    /// Because of this, the same string can be passed through repeatedly or after a language switch
    /// without harm. It never returns null.
    /// </summary>
    public string Translate(string? value)
    {
        // Null becomes an empty string, so the result can be assigned to text properties without a
        // null check. Empty or whitespace-only input is returned unchanged without a lookup; for
        // example, "  " stays "  ". This check also keeps null away from the dictionary lookups
        // below, since Dictionary rejects a null key.
        if (string.IsNullOrWhiteSpace(value)) return value ?? string.Empty;
        // English mode: Russian text that has an entry becomes its English value; anything else is
        // returned as given. That includes English text translated earlier and dynamic text such
        // as numbers. Translating twice is stable: "Настройки" becomes "Settings", and "Settings"
        // is not a Russian key, so it stays. Keys that map to themselves, like "Discord", also
        // stay as they are.
        if (IsEnglish) return _ruToEn.TryGetValue(value, out var en) ? en : value;
        // Russian mode: English text switches back through the reverse table, and Russian text
        // passes through because it is not an English key. A round trip can land on a different
        // Russian string where English values are shared. "Откат" becomes "Restore", which comes
        // back as whichever Russian key won in the constructor. Unshared values return exactly:
        // "ВИДЕОКАРТА" becomes "GPU", and "GPU" comes back as "ВИДЕОКАРТА".
        return _enToRu.TryGetValue(value, out var ru) ? ru : value;
    }

    /// <summary>
    /// Depth-first walk: it handles the element's own text properties first, then each visual child
    /// in index order. It translates in the current direction, so call it after SetLanguage has
    /// stored the target language. It can start from any element, such as a window, a page or a
    /// single control, and then affects only that subtree.
    /// </summary>
    public void Apply(DependencyObject? root)
    {
        // Ends the walk for a null root, so callers can pass an element that may not exist yet
        // without checking first.
        if (root is null) return;
        // Translates the window title only when it is not data-bound. Assigning a local value to a
        // property that carries a one-way binding replaces that binding, and the title would stop
        // following its source. A null title is written back as an empty string, because that is
        // what Translate returns for null.
        if (root is Window w && !System.Windows.Data.BindingOperations.IsDataBound(w, Window.TitleProperty)) w.Title = Translate(w.Title);
        // Applies the same binding rule to TextBlock.Text. An unbound "Отмена" becomes "Cancel" in
        // English mode. Text found in neither table is written back unchanged, so the assignment
        // is harmless.
        if (root is TextBlock t && !System.Windows.Data.BindingOperations.IsDataBound(t, TextBlock.TextProperty)) t.Text = Translate(t.Text);
        // Translates the content only when it is a plain string. Non-string content, such as an
        // element or a data object, is skipped here. Any nested elements are still reached by the
        // visual-tree recursion at the end. The binding check protects content that comes from a
        // data context.
        if (root is ContentControl c && c.Content is string cs && !System.Windows.Data.BindingOperations.IsDataBound(c, ContentControl.ContentProperty)) c.Content = Translate(cs);
        // HeaderedContentControl derives from ContentControl, so such a control passes both this
        // check and the previous one. Its content and its header are each translated on their own.
        // The separate if statements, rather than else-if, are what allow that. A header that is
        // not a string is left alone.
        if (root is HeaderedContentControl h && h.Header is string hs && !System.Windows.Data.BindingOperations.IsDataBound(h, HeaderedContentControl.HeaderProperty)) h.Header = Translate(hs);
        // Window and TextBlock are FrameworkElements too, so their tooltip and hint are handled
        // here in addition to the checks above.
        if (root is FrameworkElement fe)
        {
            // Only string tooltips are translated, and this property has no binding check, unlike
            // the ones above. A ToolTip object with its own content is not part of the owner's
            // visual tree, so this walk does not reach it.
            if (fe.ToolTip is string tooltip) fe.ToolTip = Translate(tooltip);
            // Reads text through Hint.GetText, from AlveRex.Controls. A null or empty value is
            // skipped, so nothing is written onto elements that never had a hint set.
            var hint = Hint.GetText(fe);
            // The translated hint is written back through the matching setter, so the element
            // keeps its hint in the new language.
            if (!string.IsNullOrEmpty(hint)) Hint.SetText(fe, Translate(hint));
        }
        // Follows visual children only. Parts created by a control's template are reached once
        // that template has been applied. Content not currently in the visual tree is not reached,
        // so it keeps its old language until Apply is called on it after it appears.
        var childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        // Each child gets the full treatment, including its own children, so the recursion is as
        // deep as the visual tree beneath the root.
        for (var i = 0; i < childCount; i++) Apply(System.Windows.Media.VisualTreeHelper.GetChild(root, i));
    }
}
