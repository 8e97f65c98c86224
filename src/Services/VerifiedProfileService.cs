using System.Text.Json;
using System.Text.Json.Serialization;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Verified Profile: one Smart Core setting measured A/B/B/A in a scene the player repeats — A
/// without it, B with it, B again, A again after restoring it. The setting is verified only when
/// both A/B pairs show the same improvement and the two A captures agree (the scene really
/// repeated); only then is the evidence saved (to evidenceFile, AppPaths.VerifiedProfileFile by
/// default). The setting is always restored before the series ends.
/// </summary>
public sealed class VerifiedProfileService(IVerifiedProfileAdapter adapter, string? evidenceFile)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly string _evidenceFile = evidenceFile ?? AppPaths.VerifiedProfileFile;

    public event EventHandler? Changed;

    public bool IsRunning { get; private set; }

    public string Status { get; private set; } = Lang.T("Готово к проверке одной настройки.", "Ready to verify one setting.");

    public VerifiedProfileEvidence? LastEvidence { get; private set; }

    public async Task<VerifiedProfileEvidence> RunAsync(VerifiedProfileRequest request, CancellationToken token)
    {
        var recipe = request.SceneRecipe.Trim();
        // Input is checked before IsRunning is set, so a rejected request leaves the service idle.
        if (recipe.Length < 10 || !request.RepeatableSceneConfirmed)
            throw new InvalidOperationException(Lang.T("Опишите повторяемую сцену (не короче 10 символов) и подтвердите, что она одинакова во всех замерах.",
                "Describe the repeatable scene (at least 10 characters) and confirm it is the same in every capture."));
        if (IsRunning) throw new InvalidOperationException(Lang.T("Проверка уже идёт.", "A verification is already running."));
        IsRunning = true;
        var runs = new List<ProofRun>();
        var experiment = Guid.NewGuid().ToString("N");
        // restored starts true because nothing has been applied yet. It stays true if the series
        // stops before B1.
        var (actionId, summary, restored) = ("", "", true);
        VerifiedProfilePreflight? identity = null;
        SmartCoreTrial? trial = null;
        // Until the adapter is acquired, errors other than cancellation reach the caller and
        // finally clears IsRunning. After that, every error becomes the summary, and evidence is
        // still returned.
        var acquired = false;
        try
        {
            Set(Lang.T("Готовим систему к серии замеров…", "Preparing the system for the series…"));
            acquired = await adapter.AcquireAsync(token);
            if (!acquired)
                throw new InvalidOperationException(Lang.T("Проверка сейчас недоступна: нужен Premium, и не должно идти другого замера или операции.",
                    "Verification is not available now: it needs Premium and no other run or operation in progress."));
            identity = await adapter.PreflightAsync(token);
            if (!identity.Ready) throw new InvalidOperationException(identity.Reason);
            actionId = await adapter.SelectCandidateAsync(token);
            if (string.IsNullOrEmpty(actionId)) throw new InvalidOperationException(Lang.T("В текущем плане нет новой безопасной настройки для проверки.", "The current plan has no new safe setting to verify."));
            // The setting is applied before B1 and restored before A2, so the two B captures sit
            // together between the two A captures.
            foreach (var (phase, step) in new[] { ("A1", 1), ("B1", 2), ("B2", 3), ("A2", 4) })
            {
                if (phase == "B1")
                {
                    Set(Lang.T("Включаем проверяемую настройку…", "Applying the setting under test…"));
                    // A null trial stops the series with nothing to restore, since trial stays
                    // null.
                    trial = await adapter.ApplyAsync(actionId, identity.StateKey, token)
                            ?? throw new InvalidOperationException(Lang.T("Состояние системы сдвинулось — настройка не применена.", "The system state moved — the setting was not applied."));
                    // trial is already set here, so finally still calls RestoreAsync for it.
                    if (!trial.Changed) throw new InvalidOperationException(Lang.T("Настройка уже действует — сравнивать не с чем.", "The setting is already in effect — there is nothing to compare."));
                }
                if (phase == "A2")
                {
                    Set(Lang.T("Возвращаем настройку…", "Restoring the setting…"));
                    // trial is set here: B1 either assigned it or threw.
                    restored = await adapter.RestoreAsync(trial!);
                    if (!restored) throw new InvalidOperationException(Lang.T("Настройку не удалось вернуть — серия остановлена.", "The setting could not be restored — the series stopped."));
                    // Clearing trial keeps finally from restoring the setting a second time.
                    trial = null;
                }
                Set(Lang.T($"Замер {phase} ({step}/4): повторяйте сцену.", $"Capture {phase} ({step}/4): repeat the scene."));
                var run = await adapter.CaptureAsync(phase, experiment, actionId, identity.StateKey, token);
                runs.Add(run);
                if (!run.Usable) throw new InvalidOperationException(run.Message.Length > 0 ? run.Message : Lang.T($"Замер {phase} не состоялся.", $"Capture {phase} did not complete."));
            }
        }
        catch (OperationCanceledException)
        {
            summary = Lang.T("Проверка отменена.", "Verification cancelled.");
        }
        catch (Exception ex) when (acquired)
        {
            summary = ex.Message;
        }
        finally
        {
            // This runs after a failure or cancellation between apply and the A2 restore. It takes
            // no token, so cancellation cannot skip the restore.
            if (trial is not null) restored = await adapter.RestoreAsync(trial);
            if (acquired) await adapter.ReleaseAsync();
            else IsRunning = false;
        }

        // A series that stopped before all four captures gives Unknown.
        var verdict = runs.Count == 4 ? Judge(runs) : ProofVerdict.Unknown;
        // An error or cancellation message already in summary takes precedence over the verdict
        // text.
        if (summary.Length == 0) summary = verdict switch
        {
            ProofVerdict.Improved => Lang.T("Подтверждено: оба сравнения A/B показали прирост, а сцена повторилась.", "Verified: both A/B comparisons showed a gain and the scene repeated."),
            ProofVerdict.Regressed => Lang.T("С настройкой стало хуже в обоих сравнениях — она не нужна.", "The setting made things worse in both comparisons — it is not needed."),
            ProofVerdict.Unchanged => Lang.T("Разницы нет в пределах погрешности — отметку проверки настройка не получает.", "No difference beyond the margin of error — the setting is not verified."),
            _ => Lang.T("Результат не подтвердился: сравнения разошлись или замеры A не совпали между собой.", "The result did not hold: the comparisons disagreed or the A captures did not match each other.")
        };
        if (!restored) summary += Lang.T(" Настройка не возвращена — восстановление ждёт повторной попытки.", " The setting was not restored — recovery will retry.");
        // Save is called only for Improved with the setting restored and preflight done; otherwise
        // the && chain skips it.
        var saved = verdict == ProofVerdict.Improved && restored && identity is not null && Save(identity, recipe, experiment, actionId, runs, summary);
        var evidence = new VerifiedProfileEvidence(experiment, actionId, recipe, DateTimeOffset.UtcNow,
            identity ?? new VerifiedProfilePreflight(false, false, summary, "", "", "", "", "", 0, 0), runs, verdict, summary, restored, saved);
        LastEvidence = evidence;
        IsRunning = false;
        Set(summary);
        return evidence;
    }

    /// <summary>
    /// Both pairs (A1/B1, A2/B2) must give the same verdict and A1/A2 must be unchanged; anything
    /// else is Unknown.
    /// </summary>
    private ProofVerdict Judge(IReadOnlyList<ProofRun> runs)
    {
        // Both pairs compare an A run with the next B run in the same order, so equal verdicts
        // mean the same direction. drift compares A1 with A2. For example, Improved, Improved and
        // Unchanged give Improved, while a drift of Improved gives Unknown.
        var (first, second, drift) = (adapter.Compare(runs[0], runs[1]), adapter.Compare(runs[3], runs[2]), adapter.Compare(runs[0], runs[3]));
        return first.Inconclusive || second.Inconclusive || drift.Inconclusive || drift.Verdict != ProofVerdict.Unchanged || first.Verdict != second.Verdict
            ? ProofVerdict.Unknown : first.Verdict;
    }

    private bool Save(VerifiedProfilePreflight identity, string recipe, string experiment, string actionId, List<ProofRun> runs, string summary)
    {
        try
        {
            // The whole file is read and rewritten. A file holding JSON null starts an empty list,
            // and malformed JSON returns false without touching the file.
            var saved = File.Exists(_evidenceFile) ? JsonSerializer.Deserialize<List<VerifiedProfileEvidence>>(File.ReadAllText(_evidenceFile), Options) ?? [] : [];
            saved.Add(new VerifiedProfileEvidence(experiment, actionId, recipe, DateTimeOffset.UtcNow, identity, runs, ProofVerdict.Improved, summary, true, true));
            Directory.CreateDirectory(Path.GetDirectoryName(_evidenceFile)!);
            File.WriteAllText(_evidenceFile, JsonSerializer.Serialize(saved, Options));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // RunAsync sets Status to the summary right afterwards, so this message is seen only
            // through the Changed event raised here.
            Set(Lang.T("Доказательства не удалось сохранить: ", "The evidence could not be saved: ") + ex.Message);
            return false;
        }
    }

    private void Set(string status)
    {
        Status = status;
        // The event is raised on whichever thread is running RunAsync at that point.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
