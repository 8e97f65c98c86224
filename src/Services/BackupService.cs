/*
 * Keeps backup snapshots on disk: each snapshot is a folder under the backups directory whose
 * manifest.json records the machine, profile, label and the actions applied and restored. Create
 * makes the folder and first manifest, Save rewrites a manifest atomically, and Load rejects
 * manifests with an unknown schema or missing ids. List reads every folder into newest-first
 * items, skipping folders whose manifest fails to load and attaching sizes from a static cache
 * shared by all instances. SelectExpired picks retention victims from those items alone, and Trim
 * deletes them only after re-reading each manifest and checking that the folder lies inside the
 * backups root. SelfCheck runs SelectExpired on generated items.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using AlveRex.Core;
using AlveRex.Models;
namespace AlveRex.Services;
public sealed class BackupService
{
    private readonly LogService _log;
    /// <summary>
    /// Shared by Save and Load; case-insensitive reading lets manifests whose property names differ
    /// only in case still load.
    /// </summary>
    private static readonly JsonSerializerOptions Options=new(){WriteIndented=true,PropertyNameCaseInsensitive=true};
    // Размер копии измеряется обходом всех файлов папки. Папка меняется только от добавления
    // или удаления снимка, поэтому её последнее изменение служит признаком того, что прошлый замер устарел.
    private static readonly ConcurrentDictionary<string,(DateTime Modified,long Size)> SizeCache=new(StringComparer.OrdinalIgnoreCase);
    // Чистка оставляет запас последних снимков любого возраста: он нужен, когда пользователь
    // уже пережил ухудшение и хочет вернуть предыдущую настройку.
    internal const int KeepLatest=20;
    // Сверх этого числа копии удаляются и без учёта возраста, чтобы папка не росла без предела.
    internal const int HardLimit=60;
    /// <summary>
    /// Past the KeepLatest window, a snapshot older than this many days is removable; one exactly
    /// 30 days old is still kept because the comparison uses &lt;=.
    /// </summary>
    internal const int MaxAgeDays=30;
    public BackupService(LogService log){_log=log;}
    public (string folder,BackupManifest manifest) Create(string gamePluginId,string profileId,HardwareProfile hardware)
    {
        AppPaths.EnsureCreated();
        // RAM is formatted with at most one decimal, so 15.94 shows as 15.9 and 16 as 16.
        var manifest=new BackupManifest{GamePluginId=gamePluginId,ProfileId=profileId,MachineSummary=$"{hardware.CpuName} | {hardware.GpuName} | {hardware.RamGb:0.#} ГБ",CreatedUtc=DateTimeOffset.UtcNow};
        // The folder name uses local time plus the first eight characters of the manifest Id, so
        // Id must have at least eight characters or the slice throws; ordering elsewhere uses
        // CreatedUtc, not the name.
        var folder=Path.Combine(AppPaths.Backups,$"{DateTime.Now:yyyyMMdd-HHmmss}-{manifest.Id[..8]}");
        Directory.CreateDirectory(folder);
        // The manifest is written at once, so List can already read the new folder.
        Save(folder,manifest);
        _log.Info("Создана резервная копия",folder);
        return (folder,manifest);
    }
    public void Save(string folder,BackupManifest manifest)
    {
        Directory.CreateDirectory(folder);
        var path=Path.Combine(folder,"manifest.json");
        var temp=path+".tmp";
        // The temp file is written first and then moved over manifest.json with overwrite, so an
        // interrupted write leaves the previous manifest intact; finally removes a leftover temp
        // file and ignores cleanup errors, while the original exception still propagates.
        try{File.WriteAllText(temp,JsonSerializer.Serialize(manifest,Options));File.Move(temp,path,true);}
        finally{try{if(File.Exists(temp))File.Delete(temp);}catch{}}
    }
    public BackupManifest Load(string folder)
    {
        // A JSON literal null becomes InvalidDataException; a missing file or malformed JSON
        // throws its own exception.
        var manifest=JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(Path.Combine(folder,"manifest.json")),Options)??throw new InvalidDataException("Резервная копия повреждена.");
        // Only schema versions 1 through 3 are accepted.
        if(manifest.SchemaVersion<1||manifest.SchemaVersion>3)throw new InvalidDataException($"Версия резервной копии {manifest.SchemaVersion} не поддерживается.");
        if(string.IsNullOrWhiteSpace(manifest.Id)||string.IsNullOrWhiteSpace(manifest.GamePluginId))throw new InvalidDataException("В резервной копии отсутствуют обязательные идентификаторы.");
        return manifest;
    }
    public Task<IReadOnlyList<BackupListItem>> ListAsync()=>Task.Run(List);
    public IReadOnlyList<BackupListItem> List()
    {
        AppPaths.EnsureCreated();
        var items=new List<BackupListItem>();
        // Every subfolder is treated as a snapshot; folders that fail to load are logged and
        // skipped, never deleted here.
        foreach(var folder in Directory.EnumerateDirectories(AppPaths.Backups))
        {
            try
            {
                var manifest=Load(folder);
                // Pending means applied and not restored: 12 applied actions with 6 restored give
                // 12 applied and 6 pending. ChangedActions holds distinct non-blank names of
                // applied actions.
                items.Add(new BackupListItem(manifest.Id,folder,manifest.CreatedUtc,manifest.GamePluginId,manifest.ProfileId,manifest.MachineSummary,manifest.Label,manifest.Actions.Count(item=>item.Applied),manifest.Actions.Count(item=>item.Applied&&!item.Restored),manifest.Completed,manifest.RestoredUtc)
                {
                    ChangedActions=manifest.Actions.Where(item=>item.Applied).Select(item=>item.ActionName).Where(name=>!string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                    SizeBytes=MeasureFolder(folder)
                });
            }
            catch(Exception ex){_log.Warning("Пропущена повреждённая резервная копия",folder+": "+ex.Message);}
        }
        // Newest first by CreatedUtc.
        return items.OrderByDescending(item=>item.CreatedUtc).ToList();
    }
    // Сбрасывает кэш размеров: после правки копии её папка меняется в пределах той же секунды,
    // и новый замер иначе не отличается от старого – списки показывали бы размер прежнего содержимого.
    internal static void ForgetSizes()=>SizeCache.Clear();
    /// <summary>
    /// Reuses the cached size while the folder's own last write time is unchanged; any error yields
    /// 0 and is not cached.
    /// </summary>
    private static long MeasureFolder(string folder)
    {
        try
        {
            var modified=Directory.GetLastWriteTimeUtc(folder);
            if(SizeCache.TryGetValue(folder,out var cached)&&cached.Modified==modified)return cached.Size;
            // Sums every file in the folder and its subfolders.
            var size=new DirectoryInfo(folder).EnumerateFiles("*",SearchOption.AllDirectories).Sum(item=>item.Length);
            SizeCache[folder]=(modified,size);
            return size;
        }
        catch{return 0;}
    }
    // Отбор вынесен в статический метод без обращений к файлам: правило можно прогнать
    // со смоделированными датами без риска удалить настоящую копию.
    public static IReadOnlyList<BackupListItem> SelectExpired(IEnumerable<BackupListItem> items,DateTimeOffset nowUtc)
    {
        // Ties on CreatedUtc are broken by Id, so equal timestamps still give a stable order and a
        // repeat run picks the same items.
        var ordered=items.OrderByDescending(item=>item.CreatedUtc).ThenBy(item=>item.Id,StringComparer.OrdinalIgnoreCase).ToList();
        var removable=new List<BackupListItem>();
        for(var index=0;index<ordered.Count;index++)
        {
            var item=ordered[index];
            // The newest KeepLatest positions are kept whatever their age, pending state or label.
            if(index<KeepLatest)continue;
            // Неоткаченные изменения оставляют снимок единственной опорой для отката; подписанную
            // копию пользователь завёл явно – обе такие копии здесь не удаляются.
            if(item.PendingActionCount>0||!string.IsNullOrWhiteSpace(item.Label))continue;
            // Index counts protected items too, so pending or labelled snapshots take up slots
            // toward HardLimit. Example: index 25 and 10 days old is kept; index 25 and 40 days
            // old is removed; index 60 and one minute old is removed.
            if(nowUtc-item.CreatedUtc<=TimeSpan.FromDays(MaxAgeDays)&&index<HardLimit)continue;
            removable.Add(item);
        }
        return removable;
    }
    public Task<IReadOnlyList<BackupListItem>> ListAndTrimAsync()=>Task.Run(()=>Trim(List()));
    public IReadOnlyList<BackupListItem> Trim(IReadOnlyList<BackupListItem> items)
    {
        // When nothing expires, the same list instance is returned.
        var expired=SelectExpired(items,DateTimeOffset.UtcNow);
        if(expired.Count==0)return items;
        // Путь проверяется прямо перед удалением: удалять разрешено только папки внутри каталога резервных копий.
        var backupRoot=Path.GetFullPath(AppPaths.Backups).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        var removed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var freed=0L;
        foreach(var item in expired)
        {
            try
            {
                var candidate=Path.GetFullPath(item.FolderPath).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
                if(!candidate.StartsWith(backupRoot,StringComparison.OrdinalIgnoreCase)){_log.Warning("Удаление точки отката отклонено","Папка находится вне каталога резервных копий.");continue;}
                // Манифест перечитывается: после чтения списка копию могли подписать, изменить или заменить.
                var current=Load(item.FolderPath);
                // Skipped when the Id changed, a label appeared, or an action is now applied but
                // not restored.
                if(!current.Id.Equals(item.Id,StringComparison.OrdinalIgnoreCase)||!string.IsNullOrWhiteSpace(current.Label)||current.Actions.Any(action=>action.Applied&&!action.Restored)){_log.Warning("Точка отката оставлена",item.FolderPath+": содержимое изменилось после чтения списка.");continue;}
                Directory.Delete(item.FolderPath,true);
                // Drops the cache entry so a later folder at the same path is measured afresh.
                SizeCache.TryRemove(item.FolderPath,out _);
                removed.Add(item.Id);
                // Freed space uses the size measured at list time.
                freed+=item.SizeBytes;
            }
            catch(Exception ex){_log.Warning("Не удалось удалить устаревшую точку отката",item.FolderPath+": "+ex.Message);}
        }
        if(removed.Count==0)return items;
        // Возвращается исходный список без удалённых копий, без повторного чтения папки.
        var kept=items.Where(item=>!removed.Contains(item.Id)).ToList();
        _log.Info("Удалены устаревшие точки отката",$"Удалено: {removed.Count}; осталось: {kept.Count}; освобождено: {CleanupAnalysis.FormatBytes(freed)}");
        return kept;
    }
    // Проверяет правило отбора на смоделированных копиях: настоящие копии на диске не трогает.
    public static IReadOnlyList<string> SelfCheck()
    {
        // Each entry describes one failed expectation; an empty list means every case passed.
        var problems=new List<string>();
        var now=DateTimeOffset.UtcNow;
        // Запас последних копий сохраняется при любом их возрасте.
        if(SelectExpired(Enumerable.Range(0,KeepLatest).Select(i=>Probe(now.AddYears(-5).AddDays(-i))).ToList(),now).Count!=0)
            problems.Add("запас последних точек удалён по возрасту");
        if(SelectExpired(Enumerable.Range(0,KeepLatest).Select(i=>Probe(now.AddDays(-i))).ToList(),now).Count!=0)
            problems.Add("удалена точка из числа последних");
        // Forty snapshots aged 40 to 79 days: the newest 20 stay by position and the other 20 are
        // all past MaxAgeDays, so exactly KeepLatest are expected to go.
        var aged=Enumerable.Range(0,40).Select(i=>Probe(now.AddDays(-40-i))).ToList();
        var agedExpired=SelectExpired(aged,now);
        if(agedExpired.Count!=KeepLatest)problems.Add($"по возрасту удалено {agedExpired.Count} точек вместо {KeepLatest}");
        var agedLeft=aged.Where(item=>!agedExpired.Contains(item)).ToList();
        if(agedLeft.Count>0&&agedExpired.Any(item=>item.CreatedUtc>agedLeft.Min(kept=>kept.CreatedUtc)))
            problems.Add("удалена точка новее оставленной");
        // The 20 left sit inside the KeepLatest window, so a second pass must select nothing.
        if(SelectExpired(agedLeft,now).Count!=0)problems.Add("повторная чистка откусывает от уже проверенного остатка");
        // Свежие копии сверх потолка удаляются, но запас последних при этом остаётся.
        var sameDay=Enumerable.Range(0,100).Select(i=>Probe(now.AddMinutes(-i))).ToList();
        var sameDayExpired=SelectExpired(sameDay,now);
        if(sameDayExpired.Count!=100-HardLimit)problems.Add($"по потолку удалено {sameDayExpired.Count} точек вместо {100-HardLimit}");
        if(sameDay.Count-sameDayExpired.Count<KeepLatest)problems.Add("после чистки по потолку осталось меньше запаса");
        if(SelectExpired(Enumerable.Range(0,100).Select(i=>Probe(now.AddDays(-200-i),applied:12,pending:12)).ToList(),now).Count!=0)
            problems.Add("удалена точка с неоткаченными изменениями");
        // Six of twelve actions restored still leaves six pending, which protects the snapshot.
        if(SelectExpired(Enumerable.Range(0,100).Select(i=>Probe(now.AddDays(-200-i),applied:12,pending:6)).ToList(),now).Count!=0)
            problems.Add("удалена точка, откаченная наполовину");
        if(SelectExpired(Enumerable.Range(0,100).Select(i=>Probe(now.AddDays(-200-i),applied:9,label:"Перед переустановкой драйвера")).ToList(),now).Count!=0)
            problems.Add("удалена точка с пользовательской подписью");
        // Выборка по списку с разными признаками у старых копий: проверяет, что условия возраста,
        // потолка, неоткаченности и подписи совместно отбирают только лишнее.
        var mixed=new List<BackupListItem>();
        // Snapshots one day apart; index 30 is pending, 50 is labelled, 70 has no actions. Indices
        // 0 to 19 stay by position and 20 to 30 by age, while 31 to 102 except 50 are removed: 71
        // removed, 32 left.
        for(var index=0;index<103;index++)mixed.Add(index switch
        {
            30=>Probe(now.AddDays(-index),applied:9,pending:9),
            50=>Probe(now.AddDays(-index),applied:9,label:"Перед разгоном памяти"),
            70=>Probe(now.AddDays(-index)),
            _=>Probe(now.AddDays(-index),applied:9)
        });
        var mixedExpired=SelectExpired(mixed,now);
        if(mixedExpired.Count==0)problems.Add("на 103 точках правило не удалило ни одной");
        if(mixedExpired.Any(item=>item.PendingActionCount>0))problems.Add("в список на удаление попала неоткаченная точка");
        if(mixedExpired.Any(item=>!string.IsNullOrWhiteSpace(item.Label)))problems.Add("в список на удаление попала подписанная точка");
        if(mixedExpired.Select(item=>item.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=mixedExpired.Count)problems.Add("одна точка попала в список на удаление дважды");
        var mixedLeft=mixed.Where(item=>!mixedExpired.Contains(item)).ToList();
        if(mixedLeft.Count<KeepLatest)problems.Add($"после чистки осталось {mixedLeft.Count} точек вместо запаса {KeepLatest}");
        if(mixed.OrderByDescending(item=>item.CreatedUtc).Take(KeepLatest).Any(item=>mixedExpired.Contains(item)))
            problems.Add("в остатке нет последних точек");
        if(SelectExpired(mixedLeft,now).Count!=0)problems.Add("повторная чистка удаляет уже проверенный остаток");
        if(!mixedLeft.Any(item=>item.PendingActionCount>0))problems.Add("неоткаченная точка пропала из остатка");
        if(!mixedLeft.Any(item=>!string.IsNullOrWhiteSpace(item.Label)))problems.Add("подписанная точка пропала из остатка");
        if(SelectExpired(Array.Empty<BackupListItem>(),now).Count!=0)problems.Add("на пустом списке правило что-то удалило");
        return problems;
    }
    /// <summary>
    /// The folder path is random and never created; arguments follow the same order List uses:
    /// label, applied count, pending count, completed flag, restore time.
    /// </summary>
    private static BackupListItem Probe(DateTimeOffset createdUtc,int applied=0,int pending=0,string? label=null)=>new(Guid.NewGuid().ToString("N"),Path.Combine(AppPaths.Backups,$"проба-{Guid.NewGuid():N}"),createdUtc,"fortnite","competitive","проба",label,applied,pending,true,null);
    // Задаёт подпись снимка; пустая подпись её снимает.
    public bool Rename(BackupListItem item,string? label)
    {
        // The same root-containment test as Trim, applied before the manifest is touched.
        var root=Path.GetFullPath(AppPaths.Backups).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        var folder=Path.GetFullPath(item.FolderPath).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if(!folder.StartsWith(root,StringComparison.OrdinalIgnoreCase)){_log.Warning("Переименование копии отклонено","Папка находится вне каталога резервных копий.");return false;}
        // Splitting on whitespace and joining with single spaces collapses runs, so "  a   b "
        // becomes "a b"; a blank label becomes null and removes it.
        var normalized=string.IsNullOrWhiteSpace(label)?null:string.Join(' ',label.Trim().Split((char[])null!,StringSplitOptions.RemoveEmptyEntries));
        // Labels are capped at 80 characters.
        if(normalized?.Length>80)normalized=normalized[..80];
        try
        {
            var manifest=Load(item.FolderPath);
            // Refuses to write when the folder now holds a different snapshot than the item.
            if(!manifest.Id.Equals(item.Id,StringComparison.OrdinalIgnoreCase)){_log.Warning("Переименование копии отклонено","Идентификатор снимка не совпал.");return false;}
            manifest.Label=normalized;
            Save(item.FolderPath,manifest);
            _log.Info("Переименована резервная копия",manifest.Id);
            return true;
        }
        catch(Exception ex){_log.Warning("Не удалось переименовать резервную копию",ex.Message);return false;}
    }
    /// <summary>
    /// Deletes every subfolder regardless of label or pending actions; the directory listing is
    /// copied first so deleting does not disturb enumeration, and failures are logged but not
    /// counted in the returned number.
    /// </summary>
    public int DeleteAll()
    {
        AppPaths.EnsureCreated();
        var removed=0;
        foreach(var folder in Directory.EnumerateDirectories(AppPaths.Backups).ToList())
        {
            try
            {
                Directory.Delete(folder,true);
                removed++;
            }
            catch(Exception ex)
            {
                _log.Warning("Не удалось удалить резервную копию",folder+": "+ex.Message);
            }
        }
        return removed;
    }
}
