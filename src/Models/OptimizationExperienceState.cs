/*
 * Holds the dashboard's before/after comparison block as an observable object. Reset is called
 * before optimization starts: it stores the baseline snapshot and clears the previous result. The
 * result then arrives through After, Completed, Succeeded, Summary and Highlights. Every text and
 * delta property is computed on read from the two snapshots, so NotifyComparison re-raises all of
 * them whenever Before, After or Completed changes.
 */
using System.Collections.ObjectModel;
using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>Состояние блока «До / После» на дашборде: замеры до оптимизации, её итог и сводка отличий.</summary>
public sealed class OptimizationExperienceState : ObservableObject
{
    /// <summary>
    /// A new snapshot has Available false, so HasComparison stays false until real snapshots and
    /// Completed are all in place.
    /// </summary>
    private SystemMetricsSnapshot _before = new();
    private SystemMetricsSnapshot _after = new();
    private bool _completed;
    private bool _succeeded;
    private string? _summary;

    public SystemMetricsSnapshot Before
    {
        get => _before;
        set
        {
            // Derived values are re-raised only when SetProperty reports a change, so assigning
            // the same instance notifies nothing.
            if (SetProperty(ref _before, value))
            {
                NotifyComparison();
            }
        }
    }

    public SystemMetricsSnapshot After
    {
        get => _after;
        set
        {
            if (SetProperty(ref _after, value))
            {
                NotifyComparison();
            }
        }
    }

    public bool Completed
    {
        get => _completed;
        set
        {
            if (SetProperty(ref _completed, value))
            {
                // HasComparison and everything derived from it depend on Completed, so they are
                // raised here too.
                NotifyComparison();
            }
        }
    }
    /// <summary>
    /// Succeeded affects none of the derived properties, so it raises only its own notification.
    /// </summary>
    public bool Succeeded { get => _succeeded; set => SetProperty(ref _succeeded, value); }

    public string Summary
    {
        // Stays null until first assigned, so a placeholder text is shown. Reset always replaces
        // it.
        get => _summary ?? Lang.T("Результат появится после оптимизации", "The result appears after optimization");
        set => SetProperty(ref _summary, value);
    }
    public ObservableCollection<string> Highlights { get; } = new();

    /// <summary>
    /// Gates every delta and OverallGainText: all three conditions must hold before any comparison
    /// is shown.
    /// </summary>
    public bool HasComparison => Completed && Before.Available && After.Available;

    public string CpuBeforeText => Before.CpuText;

    public string CpuAfterText => After.CpuText;

    public string RamBeforeText => Before.RamText;

    public string RamAfterText => After.RamText;

    public string ProcessesBeforeText => Before.BackgroundText;

    public string ProcessesAfterText => After.BackgroundText;

    public string PingBeforeText => Before.PingText;

    public string PingAfterText => After.PingText;

    public MetricDelta CpuDelta => MetricDelta.Lower(Before.CpuUsagePercent, After.CpuUsagePercent, HasComparison, "%");

    public MetricDelta RamDelta => MetricDelta.Lower(Before.UsedRamGb, After.UsedRamGb, HasComparison, Lang.T(" ГБ", " GB"));

    public MetricDelta ProcessesDelta => MetricDelta.Lower(Before.BackgroundProcessCount, After.BackgroundProcessCount, HasComparison);

    /// <summary>
    /// An unmeasured ping falls back to 0 only to fill the argument. The availability flag is false
    /// in that case, so the delta is not treated as real.
    /// </summary>
    public MetricDelta PingDelta => MetricDelta.Lower(
        Before.PingMs ?? 0,
        After.PingMs ?? 0,
        HasComparison && Before.PingMs is not null && After.PingMs is not null,
        Lang.T(" мс", " ms"));

    public MetricDelta JitterDelta => MetricDelta.Lower(
        Before.JitterMs ?? 0,
        After.JitterMs ?? 0,
        HasComparison && Before.JitterMs is not null && After.JitterMs is not null,
        Lang.T(" мс", " ms"));

    /// <summary>Общий итог: среднее изменение по тем показателям, которые доступны и улучшились.</summary>
    public string OverallGainText
    {
        get
        {
            if (!HasComparison)
            {
                return "—";
            }

            // Only available, improved deltas are counted. For example, PercentChange values of 20
            // and 10 average to 15, shown as "−15%".
            var withGain = new[] { CpuDelta, RamDelta, ProcessesDelta, PingDelta, JitterDelta }
                .Where(delta => delta.Available && delta.Improved)
                .Select(delta => delta.PercentChange)
                .ToList();
            // The empty check is needed because Average throws InvalidOperationException on an
            // empty sequence.
            return withGain.Count == 0
                ? Lang.T("без изменений", "no change")
                : Lang.T($"в среднем −{withGain.Average():0.#}%", $"−{withGain.Average():0.#}% on average");
        }
    }

    /// <summary>Вызывается перед стартом оптимизатора: блок показывает «сейчас» (точка отсчёта) до появления итога.</summary>
    public void Reset(SystemMetricsSnapshot before)
    {
        Before = before;
        // Replacing After drops the previous run's result. Setting Completed to false then also
        // triggers NotifyComparison, so the UI clears the old comparison.
        After = new SystemMetricsSnapshot();
        Completed = false;
        Succeeded = false;
        Summary = Lang.T("Применяем выбранные улучшения…", "Applying the selected improvements…");
        Highlights.Clear();
    }

    /// <summary>
    /// Every property that reads Before, After or HasComparison must be listed here. If one is
    /// missing, the UI will not refresh it.
    /// </summary>
    private void NotifyComparison()
    {
        OnPropertyChanged(nameof(HasComparison));
        OnPropertyChanged(nameof(CpuBeforeText));
        OnPropertyChanged(nameof(CpuAfterText));
        OnPropertyChanged(nameof(RamBeforeText));
        OnPropertyChanged(nameof(RamAfterText));
        OnPropertyChanged(nameof(ProcessesBeforeText));
        OnPropertyChanged(nameof(ProcessesAfterText));
        OnPropertyChanged(nameof(PingBeforeText));
        OnPropertyChanged(nameof(PingAfterText));
        OnPropertyChanged(nameof(CpuDelta));
        OnPropertyChanged(nameof(RamDelta));
        OnPropertyChanged(nameof(ProcessesDelta));
        OnPropertyChanged(nameof(PingDelta));
        OnPropertyChanged(nameof(JitterDelta));
        OnPropertyChanged(nameof(OverallGainText));
    }
}
