/*
 * Packages a Smart Core verdict with its title, summary, rolled-back count and detail lines for
 * display in the UI. A shared None instance stands in before any measurements exist, and AccentHex
 * derives a display colour from the verdict alone.
 */
using System.Collections.Generic;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Готовый вердикт совета Smart Core для отображения в UI.
/// </summary>
public sealed record SmartCoreVerdict(
    ProofVerdict Verdict, string Title, string Summary,
    int RolledBack, IReadOnlyList<string> Details)
{
    /// <summary>
    /// Built once by the static initializer and reused; it carries Unknown, zero rolled back and an
    /// empty details list.
    /// </summary>
    public static SmartCoreVerdict None { get; } = new(
        ProofVerdict.Unknown,
        Lang.T("Замеров ещё нет", "No measurements yet"),
        Lang.T("Снимите замер «До», сыграйте и снимите «После» — Smart Core посчитает результат.",
               "Take a Before run, play, then take an After run and Smart Core will do the maths."),
        0, System.Array.Empty<string>());

    /// <summary>
    /// Four verdicts get their own colour; any other value, including Unknown and therefore None,
    /// falls through to the default.
    /// </summary>
    public string AccentHex => Verdict switch
    {
        ProofVerdict.Improved => "#4FE8C4",
        ProofVerdict.Regressed => "#FF6B8A",
        ProofVerdict.Mixed => "#FFB866",
        ProofVerdict.Unchanged => "#8B96B4",
        _ => "#6E6890",
    };
}
