/*
 * Defines the outcome records for applying and restoring the Extreme tweaks, a status record for
 * those tweaks, and the versioned risk notice the user must accept. Every notice text is passed to
 * Lang.T as a Russian and an English variant. The notice version and Accepted work as a pair:
 * raising Version makes any earlier acceptance fail the check.
 */
using AlveRex.Core;
using System.Collections.Generic;

namespace AlveRex.Models;

/// <summary>
/// The outcome of an apply call. ChangedSecurityFeatures is kept apart from RequiresRestart, and
/// Applied carries the names of the items that were applied.
/// </summary>
public sealed record ExtremeApplyResult(
    bool Success,
    bool RequiresRestart,
    bool ChangedSecurityFeatures,
    string Message,
    IReadOnlyList<string> Applied);

/// <summary>
/// The outcome of a restore call. It reports how many items were restored and how many failed, so a
/// partial restore can have a nonzero count in both.
/// </summary>
public sealed record ExtremeRestoreResult(
    bool Success,
    bool RequiresRestart,
    string Message,
    int RestoredItems,
    int FailedItems);

/// <summary>
/// VirtualMachinePlatformState is held as text rather than as a flag, and Summary is a ready-made
/// line for display.
/// </summary>
public sealed record ExtremeStatus(
    bool SnapshotExists,
    bool MemoryIntegrityEnabled,
    bool VbsEnabled,
    string VirtualMachinePlatformState,
    string Summary);

public static class ExtremeRiskNotice
{
    /// <summary>
    /// Raising this number makes every stored acceptance of an older notice fail Accepted, so the
    /// user has to accept the notice again.
    /// </summary>
    public const int Version = 2;
    /// <summary>
    /// Passes when the stored version is this one or newer. For example, a stored 1 gives false
    /// against 2, while a stored 2 or 3 gives true.
    /// </summary>
    public static bool Accepted(int acceptedVersion) => acceptedVersion >= Version;

    public static string Title => Lang.T("Что именно делает Экстрим", "What Extreme actually does");
    /// <summary>
    /// The property is expression-bodied, so each read builds a new list and calls Lang.T again for
    /// every point.
    /// </summary>
    public static IReadOnlyList<string> Points =>
    [
        Lang.T("В каталоге можно вручную остановить дополнительные службы до конца сессии: печать, Fax, Xbox, отчёты об ошибках и совместимость. Их функции временно недоступны. Тип запуска не меняется; исходное состояние возвращается при выходе и после сбоя.",
               "The catalog can manually pause additional services until the session ends: printing, Fax, Xbox, error reporting and compatibility. Their features are temporarily unavailable. Start types stay unchanged; the original state is restored on exit and after a crash."),
        Lang.T("Папка игры и её процесс добавляются в исключения Microsoft Defender на время сессии. Сам Defender продолжает работать и защищать остальную систему; исключения снимаются при выходе из игры.",
               "The game folder and its process are added to Microsoft Defender exclusions for the session. Defender itself keeps running and protecting the rest of the system; the exclusions are removed when the game exits."),
        Lang.T("Поиск, загрузка и раздача обновлений Windows встают на паузу до конца сессии. Обновления не удаляются и не отключаются навсегда — пауза снимается при выходе.",
               "Windows Update search, download and peer sharing are paused until the session ends. Updates are neither removed nor disabled permanently — the pause is lifted on exit."),
        Lang.T("На время игры останавливаются четыре службы: SysMain, Windows Search, DiagTrack и Delivery Optimization. Тип запуска не меняется — службы стартуют обратно при выходе.",
               "Four services are stopped while the game runs: SysMain, Windows Search, DiagTrack and Delivery Optimization. Their start type is not changed — they start again on exit."),
        Lang.T("По желанию отключаются Memory Integrity, VBS и Virtual Machine Platform. Это снижает защиту Windows и может выключить WSL 2, Docker и виртуальные машины; изменение постоянное и требует перезагрузки, но откатывается кнопкой «Восстановить».",
               "Optionally, Memory Integrity, VBS and Virtual Machine Platform are turned off. That lowers Windows protection and can disable WSL 2, Docker and virtual machines; the change is persistent and needs a restart, but Restore reverts it."),
        Lang.T("Частоты, напряжения и лимиты питания процессора, видеокарты и памяти не меняются. Программа не разгоняет железо и не трогает BIOS.",
               "Processor, graphics and memory clocks, voltages and power limits are not changed. The program does not overclock hardware and does not touch the BIOS."),
        Lang.T("Всё, что применено, записывается в журнал до изменения и снимается при выходе из игры, кнопкой «Восстановить» и при следующем запуске, если программа была закрыта аварийно.",
               "Everything applied is written to a journal before the change and is reverted when the game exits, by the Restore button, and at the next start if the program was closed abnormally.")
    ];
    /// <summary>
    /// Shown under the points. It is also resolved through Lang.T on each read.
    /// </summary>
    public static string Footer => Lang.T("Экстрим предназначен для игровой сессии на личном ПК. Не включайте его на рабочей машине, где политику безопасности задаёт работодатель.",
        "Extreme is meant for a gaming session on a personal PC. Do not enable it on a work machine where the security policy is set by your employer.");
}
