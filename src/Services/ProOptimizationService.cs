using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using AlveRex.Core;
using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Deep Tuning: the Premium catalogue of Windows tweaks (ProCatalog), presets, apply and restore.
/// Every original value is written to AppPaths.ProStateFile before it is changed; the first
/// original of a value is kept across later applies, so Restore returns to the state before the
/// first apply. Catalogue services are only held (stopped) for an Extreme game session and started
/// again by RestoreHeldServicesAsync; file cleanups cannot be undone.
/// </summary>
public sealed class ProOptimizationService
{
    private const string InterfacesPath = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly LogService _log;
    private readonly RegistryService _registry;
    private readonly PowerPlanService _powerPlan;
    private readonly NetworkTuningService _network;
    private readonly ExtremeOptimizationService _extreme;
    private readonly AdminService _admin;
    private readonly Func<GameProcessCandidate?> _activeGame;
    private readonly Func<bool> _premiumAuthorized;
    private readonly Func<bool> _extremeArmed;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProOptimizationService(LogService log, RegistryService registry, PowerPlanService powerPlan, NetworkTuningService network,
        ExtremeOptimizationService extreme, AdminService admin, Func<GameProcessCandidate?> activeGame, Func<bool> premiumAuthorized, Func<bool> extremeArmed)
    {
        (_log, _registry, _powerPlan, _network, _extreme, _admin) = (log, registry, powerPlan, network, extreme, admin);
        (_activeGame, _premiumAuthorized, _extremeArmed) = (activeGame, premiumAuthorized, extremeArmed);
    }

    public IReadOnlyList<ProCategory> Categories { get; } =
    [
        new("all", "Все настройки", "Весь каталог", "\uE71D") { NameEn = "All tweaks", SubtitleEn = "The whole catalog" },
        .. ProCatalog.Categories.Select(category => new ProCategory(category.Id, category.Name, category.Subtitle, category.Icon)
        {
            NameEn = ProCatalogEnglish.Categories.TryGetValue(category.Id, out var en) ? en.Name : null,
            SubtitleEn = ProCatalogEnglish.Categories.TryGetValue(category.Id, out var text) ? text.Text : null
        })
    ];

    public DateTimeOffset? SnapshotCreatedUtc
    {
        get
        {
            // A missing or unreadable snapshot reports no date.
            try { return File.Exists(AppPaths.ProStateFile) ? Load().CreatedUtc : null; }
            catch { return null; }
        }
    }

    public IEnumerable<ProTweakItem> CreateCatalog(HardwareProfile hardware)
    {
        // A static flag, so it affects every item, not just this catalogue.
        ProTweakItem.UseEnglish = Lang.IsEnglish;
        var items = ProCatalog.Items.Select(definition =>
        {
            // Falls back to the definition's own English text when there is no override entry.
            var english = ProCatalogEnglish.Entries.TryGetValue(definition.Id, out var entry) ? entry : (definition.TitleEn, definition.DescriptionEn);
            return new ProTweakItem
            {
                Id = definition.Id, CategoryId = definition.Category, Title = definition.Title, Description = definition.Description,
                Route = definition.Route, TitleEn = english.Item1, DescriptionEn = english.Item2, Risk = definition.Risk,
                RequiresRestart = definition.Restart, BasePreset = definition.Tier == 1, OptimalPreset = definition.Tier is 1 or 2,
                MaximumPreset = definition.Tier is >= 1 and <= 3, ExtremePreset = definition.Tier >= 1, NetworkPreset = definition.Network,
                HardwareGate = definition.Gate
            };
        }).ToList();
        ApplyHardwareGates(items, hardware);
        return items;
    }

    public static void ApplyHardwareGates(List<ProTweakItem> items, HardwareProfile hardware)
    {
        // A null gate leaves BlockedReason null.
        foreach (var item in items) item.BlockedReason = item.HardwareGate?.Invoke(hardware);
    }

    /// <summary>Ticks exactly the available items of the preset; everything else is cleared.</summary>
    public void ApplyPreset(List<ProTweakItem> items, ProPreset preset)
    {
        // The default arm covers Extreme and any other preset value.
        foreach (var item in items)
            item.IsSelected = preset switch
            {
                ProPreset.Base => item.BasePreset,
                ProPreset.Optimal => item.OptimalPreset,
                ProPreset.Maximum => item.MaximumPreset,
                ProPreset.Network => item.NetworkPreset,
                _ => item.ExtremePreset
            };
    }

    /// <summary>
    /// Registry tweaks are marked applied when Windows already holds their values; the others when
    /// this program applied them and has not restored them.
    /// </summary>
    public void MarkAlreadyApplied(List<ProTweakItem> items)
    {
        HashSet<string> applied;
        try { applied = File.Exists(AppPaths.ProStateFile) ? Load().AppliedTweakIds : []; }
        catch { applied = []; }
        foreach (var item in items)
        {
            var ops = Definition(item.Id)?.Ops ?? [];
            // Only tweaks made purely of registry ops are checked live. The Length check keeps an
            // empty op list from passing All.
            var registry = ops.Length > 0 && ops.All(op => op is RegOp) && ops.Cast<RegOp>().All(op => Holds(Capture(op), op.Value));
            item.IsApplied = registry || applied.Contains(item.Id);
            item.StateText = registry ? Lang.T("Уже применено · можно изменить", "Already applied · can be changed")
                : item.IsApplied ? Lang.T("Применено программой", "Applied by the program") : "";
        }
    }

    public async Task<ProApplyResult> ApplyAsync(List<ProTweakItem> items, CancellationToken cancellationToken = default)
    {
        // Only items that are both selected and available are applied or counted.
        var selected = items.Where(item => item.IsSelected && item.IsAvailable).ToList();
        // Without Premium or admin rights nothing runs, and every selected item is reported as
        // skipped.
        if (!_premiumAuthorized() || !_admin.IsAdministrator)
        {
            var reason = !_premiumAuthorized() ? Lang.T("нужен Premium", "Premium is required") : Lang.T("нужны права администратора", "administrator rights are required");
            return new ProApplyResult(selected.Count, 0, 0, selected.Count, false, selected.Select(item => new ProApplyItemResult(item.Id, false, item.DisplayTitle + ": " + reason)).ToList());
        }

        // The gate serialises apply, restore and held-service restarts over the one state file.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var snapshot = File.Exists(AppPaths.ProStateFile) ? Load() : new ProStateSnapshot();
            var results = new List<ProApplyItemResult>();
            int applied = 0, failed = 0, skipped = 0;
            var restart = false;
            foreach (var item in selected)
            {
                // Cancellation ends the loop. Earlier items were already saved, and the catch
                // below does not count a cancel as a failure.
                cancellationToken.ThrowIfCancellationRequested();
                string? skip = null;
                try
                {
                    foreach (var op in Definition(item.Id)!.Ops)
                    {
                        skip = await ApplyOpAsync(op, snapshot, cancellationToken);
                        // The first skip reason stops the remaining ops of the item. Ops already
                        // run stay applied and journaled, but the item is counted as skipped, not
                        // applied.
                        if (skip is not null) break;
                    }
                    if (skip is not null)
                    {
                        skipped++;
                        results.Add(new ProApplyItemResult(item.Id, false, item.DisplayTitle + ": " + skip));
                        continue;
                    }
                    snapshot.AppliedTweakIds.Add(item.Id);
                    applied++;
                    restart |= item.RequiresRestart;
                    // Deselected so a repeated apply does not run it again.
                    item.IsSelected = false;
                    item.IsApplied = true;
                    item.StateText = Lang.T("Применено программой", "Applied by the program");
                    results.Add(new ProApplyItemResult(item.Id, true, item.DisplayTitle));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed++;
                    results.Add(new ProApplyItemResult(item.Id, false, item.DisplayTitle + ": " + ex.Message));
                    _log.Warning("Premium: настройка не применена " + item.Id, ex.Message);
                }
                finally
                {
                    // Saved in finally because ops journal originals part-way through an item. A
                    // failed or skipped item still keeps the records of what it already changed,
                    // even though its id is not added to AppliedTweakIds.
                    Save(snapshot);
                }
            }
            _log.Info("Premium: применение завершено", $"применено {applied}, ошибок {failed}, пропущено {skipped}");
            return new ProApplyResult(selected.Count, applied, failed, skipped, restart, results);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ProRestoreResult> RestoreAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(AppPaths.ProStateFile))
            return new ProRestoreResult(true, 0, 0, false, Lang.T("Premium-снимка нет — возвращать нечего.", "There is no Premium snapshot — nothing to restore."));
        if (!_admin.IsAdministrator)
            return new ProRestoreResult(false, 0, 0, false, Lang.T("Для возврата нужны права администратора.", "Restoring needs administrator rights."));

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var snapshot = Load();
            int restored = 0, failed = 0;
            var restart = false;
            async Task Step(string name, Func<Task> action)
            {
                try { await action(); restored++; }
                catch (Exception ex) when (ex is not OperationCanceledException) { failed++; _log.Warning("Premium: не восстановлено " + name, ex.Message); }
            }

            // Each record is restored independently. One failure does not stop the rest, only the
            // count.
            foreach (var (key, value) in snapshot.RegistryValues)
                await Step(key, () =>
                {
                    // Any root other than HKLM is restored to the current user.
                    if (value["root"]?.GetValue<string>() == "HKLM") _registry.RestoreLocalMachineValue(value);
                    else _registry.RestoreCurrentUserValue(value);
                    return Task.CompletedTask;
                });
            foreach (var (task, enabled) in snapshot.ScheduledTaskEnabled.Where(pair => pair.Value))
                await Step(task, () => PowerShellAsync($"Enable-ScheduledTask -TaskPath '{Quote(Folder(task))}' -TaskName '{Quote(Leaf(task))}' -ErrorAction Stop | Out-Null", cancellationToken));
            foreach (var (service, startType) in snapshot.ServiceStates)
                await Step(service, () => PowerShellAsync($"Set-Service -Name '{Quote(service)}' -StartupType '{Quote(startType)}' -ErrorAction Stop", cancellationToken));
            // Held services are started again. Their start type is not changed.
            foreach (var (service, _) in snapshot.HeldServiceStates)
                await Step(service, () => PowerShellAsync($"Start-Service -Name '{Quote(service)}' -ErrorAction Stop", cancellationToken));
            foreach (var (feature, state) in snapshot.OptionalFeatureStates.Where(pair => pair.Value.Equals("Enabled", StringComparison.OrdinalIgnoreCase)))
            {
                // Set before the attempt, so restart is requested even when enabling fails.
                restart = true;
                await Step(feature, () => PowerShellAsync($"Enable-WindowsOptionalFeature -Online -FeatureName '{Quote(feature)}' -All -NoRestart -ErrorAction Stop | Out-Null", cancellationToken, TimeSpan.FromMinutes(10)));
            }
            if (snapshot.PowerPlan is { } plan)
                await Step("power plan", async () => { var result = await _powerPlan.RestoreAsync(plan, cancellationToken); if (!result.Success) throw new InvalidOperationException(result.Message); });
            // When the adapter is no longer known, these steps are skipped and not counted as
            // failures.
            if (snapshot.NetworkTuning is { Captured: true } tuning && NetworkTuningService.IsKnownAdapter(tuning.AdapterName))
            {
                if (tuning.RssSupported) await Step("RSS", () => Check(_network.SetRssAsync(tuning.AdapterName, tuning.RssEnabled, cancellationToken)));
                // null leaves a setting the adapter did not support untouched.
                await Step("adapter power", () => Check(_network.SetPowerManagementAsync(tuning.AdapterName,
                    tuning.SelectiveSuspendSupported ? tuning.SelectiveSuspend : null, tuning.D0PacketCoalescingSupported ? tuning.D0PacketCoalescing : null, cancellationToken)));
            }
            if (snapshot.NetworkChecksumOffload is { Captured: true } offload && NetworkTuningService.IsKnownAdapter(offload.AdapterName))
                await Step("checksum offload", () => Check(_network.SetChecksumOffloadAsync(offload, false, cancellationToken)));
            if (snapshot.NetworkInterruptModeration is { Captured: true, Supported: true } moderation && NetworkTuningService.IsKnownAdapter(moderation.AdapterName))
                await Step("interrupt moderation", () => Check(_network.SetInterruptModerationAsync(moderation.AdapterName, moderation.RegistryValue, cancellationToken)));
            // The Extreme restore runs only for a recorded VBS or VMP tweak and only when that
            // service has its own snapshot. Its counts are merged into this result.
            if (snapshot.AppliedTweakIds.Any(id => id is "component_vbs" or "component_vmp") && _extreme.HasSnapshot)
            {
                var extreme = await _extreme.RestoreAsync(cancellationToken);
                restored += extreme.RestoredItems;
                failed += extreme.FailedItems;
                restart |= extreme.RequiresRestart;
            }
            // A restart is also requested when any recorded tweak is flagged as needing one.
            restart |= snapshot.AppliedTweakIds.Any(id => Definition(id)?.Restart == true);

            // A partial restore keeps the snapshot, so another attempt starts from the same originals.
            if (failed == 0) File.Delete(AppPaths.ProStateFile);
            var message = failed == 0
                ? Lang.T($"Premium-настройки возвращены: {restored}. Очистки файлов не восстанавливаются.", $"Premium settings restored: {restored}. File cleanups are not undone.")
                : Lang.T($"Возвращено {restored}, ошибок {failed}. Снимок сохранён для повторной попытки.", $"Restored {restored}, failed {failed}. The snapshot is kept for another attempt.");
            _log.Info("Premium: возврат", message);
            return new ProRestoreResult(failed == 0, restored, failed, restart, message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Starts every catalogue service held for the session; true when none is left held.</summary>
    public async Task<bool> RestoreHeldServicesAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(AppPaths.ProStateFile)) return true;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var snapshot = Load();
            // Nothing is held, so the file is left as it is.
            if (snapshot.HeldServiceStates.Count == 0) return true;
            foreach (var service in snapshot.HeldServiceStates.Keys.ToList())
            {
                try
                {
                    await PowerShellAsync($"Start-Service -Name '{Quote(service)}' -ErrorAction Stop", cancellationToken);
                    // Only a service that started is removed. Its tweak ids are removed too, so
                    // MarkAlreadyApplied stops showing them as applied.
                    snapshot.HeldServiceStates.Remove(service);
                    foreach (var id in ProCatalog.Items.Where(item => item.Ops.Any(op => op is ServiceOp held && held.Name == service)).Select(item => item.Id))
                        snapshot.AppliedTweakIds.Remove(id);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.Warning("Premium: служба не запущена обратно " + service, ex.Message);
                }
            }
            // The state file is deleted only when no record of any kind is left. Otherwise the
            // rest is kept for Restore.
            if (snapshot.HeldServiceStates.Count == 0 && snapshot.AppliedTweakIds.Count == 0 && snapshot.RegistryValues.Count == 0
                && snapshot.ScheduledTaskEnabled.Count == 0 && snapshot.ServiceStates.Count == 0 && snapshot.OptionalFeatureStates.Count == 0
                && snapshot.PowerPlan is null && snapshot.NetworkTuning is null && snapshot.NetworkChecksumOffload is null && snapshot.NetworkInterruptModeration is null)
                File.Delete(AppPaths.ProStateFile);
            else Save(snapshot);
            // True only when every held service was started.
            return snapshot.HeldServiceStates.Count == 0;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Records the original, then changes it. A non-null result is why the item was skipped.</summary>
    private async Task<string?> ApplyOpAsync(ProOp op, ProStateSnapshot snapshot, CancellationToken cancellationToken)
    {
        switch (op)
        {
            case RegOp reg:
                var original = Capture(reg);
                // A value whose original cannot be read is never changed, since Restore would have
                // nothing to return it to. The item then counts as failed.
                if (original["captured"]?.GetValue<bool>() != true) throw new InvalidOperationException(Lang.T("исходное значение не прочитано", "the original value could not be read"));
                // TryAdd keeps the first original ever recorded for this key, so later applies
                // never overwrite it. Saving before the write means a crash right after the change
                // still leaves the original in the journal.
                snapshot.RegistryValues.TryAdd(Key(reg), original);
                Save(snapshot);
                if (reg.Value is int number)
                {
                    if (reg.Machine) _registry.SetLocalMachineDword(reg.Path, reg.Name, number); else _registry.SetCurrentUserDword(reg.Path, reg.Name, number);
                }
                else if (reg.Machine) _registry.SetLocalMachineString(reg.Path, reg.Name, (string)reg.Value);
                else _registry.SetCurrentUserString(reg.Path, reg.Name, (string)reg.Value);
                return null;
            case TaskOp task:
                var state = (await PowerShellAsync($"(Get-ScheduledTask -TaskPath '{Quote(Folder(task.Path))}' -TaskName '{Quote(Leaf(task.Path))}' -ErrorAction Stop).State", cancellationToken)).Trim();
                // Any state other than Disabled (Ready, Running, …) is stored as true. Restore
                // only re-enables tasks stored as true.
                snapshot.ScheduledTaskEnabled.TryAdd(task.Path, !state.Equals("Disabled", StringComparison.OrdinalIgnoreCase));
                Save(snapshot);
                await PowerShellAsync($"Disable-ScheduledTask -TaskPath '{Quote(Folder(task.Path))}' -TaskName '{Quote(Leaf(task.Path))}' -ErrorAction Stop | Out-Null", cancellationToken);
                return null;
            case ServiceOp service:
                // Services are stopped only while Extreme is armed and a game is active.
                if (!_extremeArmed() || _activeGame() is not { } game)
                    return Lang.T("службы останавливаются только на время игровой сессии Экстрима", "services are only held during an Extreme game session");
                // Services starting with Xb are kept running for games installed under WindowsApps
                // or XboxGames.
                if (service.Name.StartsWith("Xb", StringComparison.OrdinalIgnoreCase)
                    && (game.ExecutablePath.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) || game.ExecutablePath.Contains(@"\XboxGames\", StringComparison.OrdinalIgnoreCase)))
                    return Lang.T("игре Xbox нужна эта служба", "the Xbox game needs this service");
                var status = (await PowerShellAsync($"[string](Get-Service -Name '{Quote(service.Name)}' -ErrorAction Stop).Status", cancellationToken)).Trim();
                // A service that is not running is neither recorded nor stopped, and the op still
                // counts as done.
                if (!status.Equals("Running", StringComparison.OrdinalIgnoreCase)) return null;
                snapshot.HeldServiceStates.TryAdd(service.Name, status);
                Save(snapshot);
                await PowerShellAsync($"Stop-Service -Name '{Quote(service.Name)}' -Force -ErrorAction Stop", cancellationToken);
                return null;
            case FeatureOp feature:
                // SilentlyContinue overrides the prepended Stop preference, so a feature that is
                // not present yields empty output and becomes a skip, not an error.
                var featureState = (await PowerShellAsync($"[string](Get-WindowsOptionalFeature -Online -FeatureName '{Quote(feature.Name)}' -ErrorAction SilentlyContinue).State", cancellationToken)).Trim();
                if (featureState.Length == 0) return Lang.T("компонент не установлен", "the component is not installed");
                // Only an Enabled feature is recorded and disabled. Restore re-enables only
                // entries stored as Enabled.
                if (!featureState.Equals("Enabled", StringComparison.OrdinalIgnoreCase)) return null;
                snapshot.OptionalFeatureStates.TryAdd(feature.Name, featureState);
                Save(snapshot);
                await PowerShellAsync($"Disable-WindowsOptionalFeature -Online -FeatureName '{Quote(feature.Name)}' -NoRestart -ErrorAction Stop | Out-Null", cancellationToken, TimeSpan.FromMinutes(10));
                return null;
            case CleanOp clean:
                Clean(Environment.ExpandEnvironmentVariables(clean.Folder), clean.Pattern);
                return null;
            case ScriptOp script:
                await PowerShellAsync(script.Script, cancellationToken, TimeSpan.FromMinutes(5));
                return null;
            case PowerOp power:
                // The plan is captured only once across applies, so a second power tweak never
                // replaces the first original.
                if (snapshot.PowerPlan is not null) return null;
                // The plan in use is journaled before the switch, so a crash during it still goes back.
                if (await _powerPlan.GetActiveGuidAsync(cancellationToken) is { } previous)
                {
                    snapshot.PowerPlan = new PowerPlanSnapshot(previous, previous, false);
                    Save(snapshot);
                }
                var plan = await _powerPlan.ApplyGamingPlanAsync(ProfilePolicyService.Resolve("maximum-fps"), power.Ultimate, cancellationToken);
                // Set before the success check so the finally in ApplyAsync saves the right state.
                // When the system was not changed, the journaled entry is dropped, even if the
                // call failed.
                snapshot.PowerPlan = plan.ChangedSystem ? plan.Snapshot : null;
                if (!plan.Success) throw new InvalidOperationException(plan.Message);
                return null;
            case NetOp net:
                return await ApplyNetworkAsync(net.Kind, snapshot, cancellationToken);
            case ExtremeOp extreme:
                // Exactly one of the two flags is true.
                var result = await _extreme.ApplyAsync(extreme.Vbs, !extreme.Vbs, cancellationToken);
                if (!result.Success) throw new InvalidOperationException(result.Message);
                return null;
            default:
                throw new NotSupportedException(op.GetType().Name);
        }
    }

    private async Task<string?> ApplyNetworkAsync(string kind, ProStateSnapshot snapshot, CancellationToken cancellationToken)
    {
        if (kind == "latency")
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Select(adapter => adapter.Id).ToList();
            if (interfaces.Count == 0) return Lang.T("нет активного сетевого адаптера", "there is no active network adapter");
            foreach (var id in interfaces)
                foreach (var name in new[] { "TcpAckFrequency", "TCPNoDelay" })
                    await ApplyOpAsync(new RegOp(true, InterfacesPath + id, name, 1), snapshot, cancellationToken);
            return null;
        }
        if (NetworkTuningService.FindActiveAdapterName() is not { } adapter) return Lang.T("нет активного сетевого адаптера", "there is no active network adapter");
        switch (kind)
        {
            case "rss" or "power":
                var tuning = await _network.CaptureAsync(adapter, cancellationToken);
                if (!tuning.Captured) throw new InvalidOperationException(tuning.Error);
                // The adapter is captured on every apply and a failed capture fails the item, but
                // ??= keeps the first capture as the original.
                snapshot.NetworkTuning ??= tuning;
                Save(snapshot);
                if (kind == "rss")
                {
                    if (!tuning.RssSupported) return Lang.T("адаптер не поддерживает RSS", "the adapter does not support RSS");
                    await Check(_network.SetRssAsync(adapter, true, cancellationToken));
                }
                else await Check(_network.SetPowerManagementAsync(adapter, tuning.SelectiveSuspendSupported ? "Disabled" : null, tuning.D0PacketCoalescingSupported ? "Disabled" : null, cancellationToken));
                return null;
            case "offload":
                var offload = await _network.CaptureChecksumOffloadAsync(adapter, cancellationToken);
                if (!offload.Captured) throw new InvalidOperationException(offload.Error);
                // Support is checked before recording, so an unsupported adapter is never stored
                // for restore.
                if (!offload.Supported) return Lang.T("адаптер не поддерживает checksum offload", "the adapter does not support checksum offload");
                snapshot.NetworkChecksumOffload ??= offload;
                Save(snapshot);
                await Check(_network.SetChecksumOffloadAsync(offload, true, cancellationToken));
                return null;
            default:
                var moderation = await _network.CaptureInterruptModerationAsync(adapter, cancellationToken);
                if (!moderation.Captured) throw new InvalidOperationException(moderation.Error);
                if (!moderation.Supported) return Lang.T("адаптер не поддерживает Interrupt Moderation", "the adapter does not support Interrupt Moderation");
                snapshot.NetworkInterruptModeration ??= moderation;
                Save(snapshot);
                await Check(_network.SetInterruptModerationAsync(adapter, "0", cancellationToken));
                return null;
        }
    }

    /// <summary>Deletes what it can; files in use are left where they are.</summary>
    private void Clean(string folder, string pattern)
    {
        if (!Directory.Exists(folder)) return;
        long freed = 0;
        // Only the "*" pattern recurses and also removes subdirectories. Any other pattern touches
        // top-level files only.
        var all = pattern == "*";
        // Reparse points are skipped so links and junctions are not followed out of the folder.
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles(pattern, new EnumerationOptions { RecurseSubdirectories = all, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
        {
            // The length is read before deleting, so freed counts only files that were actually
            // removed.
            try { var length = file.Length; file.Delete(); freed += length; }
            catch { }
        }
        if (all)
            foreach (var directory in new DirectoryInfo(folder).EnumerateDirectories("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
            {
                try { directory.Delete(true); }
                catch { }
            }
        _log.Info("Premium: очищено " + folder, CleanupAnalysis.FormatBytes(freed));
    }

    private JsonObject Capture(RegOp op) => op.Machine ? _registry.CaptureLocalMachineValue(op.Path, op.Name) : _registry.CaptureCurrentUserValue(op.Path, op.Name);

    /// <summary>
    /// Compares by text, so a DWORD 1 matches a requested value of 1, and "1" matches too. A
    /// missing value never holds.
    /// </summary>
    private static bool Holds(JsonObject captured, object value)
        => captured["exists"]?.GetValue<bool>() == true && captured["value"]?.ToString() == value.ToString();

    private static string Key(RegOp op) => (op.Machine ? "HKLM\\" : "HKCU\\") + op.Path + "\\" + op.Name;

    private static ProTweakDefinition? Definition(string id) => ProCatalog.Items.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// Keeps the trailing backslash: "\A\B\Task" gives "\A\B\". A path with no backslash gives "".
    /// </summary>
    private static string Folder(string taskPath) => taskPath[..(taskPath.LastIndexOf('\\') + 1)];

    /// <summary>
    /// "\A\B\Task" gives "Task". A path with no backslash is returned whole.
    /// </summary>
    private static string Leaf(string taskPath) => taskPath[(taskPath.LastIndexOf('\\') + 1)..];

    /// <summary>
    /// Doubles single quotes for a PowerShell single-quoted literal: it's becomes it''s.
    /// </summary>
    internal static string Quote(string value) => value.Replace("'", "''");

    private static async Task Check(Task<(bool Success, string Message)> call)
    {
        var (success, message) = await call;
        if (!success) throw new InvalidOperationException(message);
    }

    internal static async Task<string> PowerShellAsync(string script, CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        // The Stop preference makes non-terminating errors fail the run. The script travels
        // encoded, so its quotes and newlines need no command-line escaping. The default timeout
        // is 60 seconds.
        var result = await ProcessRunner.RunAsync("powershell.exe", "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + ProcessRunner.EncodePowerShell("$ErrorActionPreference = 'Stop'\r\n" + script),
            timeout ?? TimeSpan.FromSeconds(60), cancellationToken);
        // Standard error is preferred as the message, with a generic text when it is empty.
        if (!result.Success) throw new InvalidOperationException(result.StandardError.Trim() is { Length: > 0 } error ? error : Lang.T("PowerShell завершился с ошибкой", "PowerShell failed"));
        return result.StandardOutput;
    }

    private static ProStateSnapshot Load()
        => JsonSerializer.Deserialize<ProStateSnapshot>(File.ReadAllText(AppPaths.ProStateFile), Options) ?? throw new InvalidDataException("Premium-снимок не читается.");

    private static void Save(ProStateSnapshot snapshot)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.ProStateFile)!);
        var temp = AppPaths.ProStateFile + ".tmp";
        // The file is written to a temp file and moved over the original, so an interrupted write
        // never leaves a truncated state file.
        File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, Options));
        File.Move(temp, AppPaths.ProStateFile, true);
    }
}
