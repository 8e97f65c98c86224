/*
 * Turns one optimization recommendation (focus, title, reason, preset and action list) into
 * display values. The record stores the data, and three computed properties map the focus and
 * preset enums to text and an accent colour. Each label is computed again on every read, and each
 * one passes a Russian and an English string to Lang.T.
 */
using System.Collections.Generic;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

public sealed record OptimizationAdvice(
    OptimizationFocus Focus,
    string Title,
    string Reason,
    ProPreset Preset,
    IReadOnlyList<string> Actions)
{
    public string FocusText => Focus switch
    {
        OptimizationFocus.Cpu => Lang.T("Упор на процессор", "CPU-focused"),
        OptimizationFocus.Gpu => Lang.T("Упор на видеокарту", "GPU-focused"),
        OptimizationFocus.Memory => Lang.T("Упор на память", "Memory-focused"),
        OptimizationFocus.Storage => Lang.T("Упор на накопитель", "Storage-focused"),
        OptimizationFocus.Background => Lang.T("Упор на фоновую нагрузку", "Background-focused"),
        _ => Lang.T("Сбалансированный профиль", "Balanced profile")
    };

    /// <summary>
    /// The default arm catches every preset not listed, so any new enum value shows as "Extreme".
    /// </summary>
    public string PresetText => Preset switch
    {
        ProPreset.Base => Lang.T("Базовый", "Base"),
        ProPreset.Optimal => Lang.T("Оптимальный", "Optimal"),
        ProPreset.Maximum => Lang.T("Максимальный", "Maximum"),
        ProPreset.Network => Lang.T("Сетевой", "Network"),
        _ => Lang.T("Экстрим", "Extreme")
    };

    /// <summary>
    /// Any focus not matched falls back to the last colour string, the same arm that FocusText
    /// labels as balanced.
    /// </summary>
    public string AccentHex => Focus switch
    {
        OptimizationFocus.Cpu => "#A9B7FF",
        OptimizationFocus.Gpu => "#D85CFF",
        OptimizationFocus.Memory => "#55E6C1",
        OptimizationFocus.Storage => "#FFD36B",
        OptimizationFocus.Background => "#FF5F82",
        _ => "#8D73FF"
    };
}
