/*
 * Reads processor topology from the Windows GetLogicalProcessorInformationEx API: physical cores
 * with their logical-processor masks and efficiency classes, and level-3 cache records.
 * ReadLevel3Caches is the shared reader behind ReadLayout, which gives the domain count and
 * largest and smallest size, and ReadCacheSizeByDomain, which gives cache bytes per
 * caller-supplied key. SelectDomain then picks a preferred domain from cache totals and core
 * counts passed in by the caller. Each reader calls the API twice: first with a null buffer to
 * learn the byte size, then with an unmanaged buffer that it walks record by record and frees in
 * finally. Failures yield empty or partial results instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace AlveRex.Core;

/// <summary>
/// Распределение L3-кэша процессора по доменам: число доменов, самый большой и самый
/// маленький из них в мегабайтах.
/// </summary>
public sealed record CpuCacheLayout(int DomainCount, double LargestMb, double SmallestMb)
{
    /// <summary>
    /// A DomainCount of 0 makes Text report that the topology was not read.
    /// </summary>
    public static CpuCacheLayout Unknown { get; } = new(0, 0, 0);

    /// <summary>
    /// Asymmetric means the largest domain is at least a quarter bigger than the smallest. For
    /// example, 96 against 32 passes because 96 &gt;= 40, while 33 against 32 fails. The SmallestMb
    /// &gt; 0 check keeps a zero-sized domain from counting as asymmetric.
    /// </summary>
    public bool Asymmetric => DomainCount >= 2 && SmallestMb > 0 && LargestMb >= SmallestMb * 1.25;
    public bool MultiDomain => DomainCount >= 2;

    /// <summary>
    /// With two or more domains that fall short of the 25% gap, the text calls the domains equal
    /// and prints only the largest size.
    /// </summary>
    public string Text => DomainCount switch
    {
        0 => Lang.T("Топология кэша не прочитана", "Cache topology was not read"),

        1 => Lang.T(
            $"Один кэш-домен, {LargestMb:0} МБ",
            $"A single cache domain, {LargestMb:0} MB"),

        _ when Asymmetric => Lang.T(
            $"{DomainCount} кэш-домена: {LargestMb:0} МБ против {SmallestMb:0} МБ",
            $"{DomainCount} cache domains: {LargestMb:0} MB versus {SmallestMb:0} MB"),

        _ => Lang.T(
            $"{DomainCount} равных кэш-домена по {LargestMb:0} МБ",
            $"{DomainCount} equal cache domains of {LargestMb:0} MB"),
    };
}

/// <summary>
/// Физическое ядро в терминах Windows: битовая маска его логических процессоров и класс
/// производительности.
/// </summary>
public sealed record PhysicalCore(ulong Mask, byte EfficiencyClass)
{
    /// <summary>
    /// ThreadCount is the number of set bits in the mask, and FirstLogical is the index of the
    /// lowest set bit. For example, mask 0b1100 gives 2 threads and first logical processor 2.
    /// </summary>
    public int ThreadCount => System.Numerics.BitOperations.PopCount(Mask);
    public int FirstLogical => System.Numerics.BitOperations.TrailingZeroCount(Mask);
}

/// <summary>
/// Топология процессора и распределение кэша по доменам.
/// </summary>
public static class CpuTopologyProbe
{
    /// <summary>
    /// These are the relationship values passed to the API, plus the cache level that
    /// ReadLevel3Caches keeps.
    /// </summary>
    private const int RelationProcessorCore = 0;
    private const int RelationCache = 2;
    private const byte LastLevelCache = 3;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(
        int relationshipType, nint buffer, ref uint returnedLength);

    /// <summary>
    /// Физические ядра первой группы процессоров из платформенного API, упорядоченные
    /// по первому логическому процессору.
    /// </summary>
    public static IReadOnlyList<PhysicalCore> ReadPhysicalCores()
    {
        var result = new List<PhysicalCore>();
        uint length = 0;
        // This size probe passes no buffer. Its return value is ignored, and only the required
        // byte count written into length is used.
        GetLogicalProcessorInformationEx(RelationProcessorCore, IntPtr.Zero, ref length);
        if (length == 0)
        {
            return result;
        }

        var buffer = Marshal.AllocHGlobal(checked((int)length));
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length))
            {
                return result;
            }

            uint offset = 0;
            // 42 bytes covers the last field read from a core record: the two-byte group number at
            // offset 40, after the group mask at offset 32.
            while (offset + 42 <= length)
            {
                var current = IntPtr.Add(buffer, checked((int)offset));
                var size = (uint)Marshal.ReadInt32(current, 4);
                // A record whose size is too small or runs past the filled length ends the walk.
                // This prevents reading outside the buffer.
                if (size < 42 || offset + size > length)
                {
                    break;
                }

                var efficiency = Marshal.ReadByte(current, 9);
                var groupCount = (ushort)Marshal.ReadInt16(current, 30);
                // Only cores with exactly one group-affinity entry, located in group 0, are kept.
                // Cores outside the first group are skipped.
                if (groupCount == 1)
                {
                    // Casting from Int64 to ulong keeps the bit pattern, so logical processor 63
                    // survives as the top bit.
                    var mask = (ulong)Marshal.ReadIntPtr(current, 32).ToInt64();
                    var group = (ushort)Marshal.ReadInt16(current, 40);
                    if (mask != 0 && group == 0)
                    {
                        result.Add(new PhysicalCore(mask, efficiency));
                    }
                }

                offset += size;
            }
        }
        catch
        {
            // Any exception discards the cores collected so far and returns an empty list.
            return Array.Empty<PhysicalCore>();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        // Sorting by lowest logical processor puts a core with mask 0b0011 ahead of one with mask
        // 0b1100, whatever order the API reported them in.
        return result.OrderBy(item => item.FirstLogical).ToArray();
    }

    /// <summary>
    /// Returns one tuple per level-3 cache record: its size in bytes, its processor group, and its
    /// processor mask within that group.
    /// </summary>
    private static List<(ulong Bytes, ushort Group, ulong Mask)> ReadLevel3Caches()
    {
        var result = new List<(ulong, ushort, ulong)>();
        uint length = 0;
        GetLogicalProcessorInformationEx(RelationCache, IntPtr.Zero, ref length);
        if (length == 0)
        {
            return result;
        }

        var buffer = Marshal.AllocHGlobal(checked((int)length));
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationCache, buffer, ref length))
            {
                return result;
            }

            uint offset = 0;
            while (offset + 48 <= length)
            {
                var current = IntPtr.Add(buffer, checked((int)offset));
                var size = (uint)Marshal.ReadInt32(current, 4);
                if (size < 48 || offset + size > length)
                {
                    break;
                }

                // Cache records are read at fixed offsets: level at 8, size at 12, group count at
                // 38, mask at 40, and group number at 48.
                var level = Marshal.ReadByte(current, 8);
                var bytes = (uint)Marshal.ReadInt32(current, 12);
                var groupCount = (ushort)Marshal.ReadInt16(current, 38);
                // Records with zero or one group entry are accepted, and only level-3 caches with
                // a nonzero size.
                if (level == LastLevelCache && bytes > 0 && groupCount <= 1)
                {
                    var mask = (ulong)Marshal.ReadIntPtr(current, 40).ToInt64();
                    var group = (ushort)Marshal.ReadInt16(current, 48);
                    if (mask != 0)
                    {
                        // The group is stored alongside the mask so that ReadCacheSizeByDomain
                        // matches processors only within the same group.
                        result.Add((bytes, group, mask));
                    }
                }

                offset += size;
            }
        }
        catch
        {
            // Топология не прочитана, и программа должна продолжить работу.
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }

        return result;
    }

    public static CpuCacheLayout ReadLayout()
    {
        var caches = ReadLevel3Caches();
        if (caches.Count == 0)
        {
            return CpuCacheLayout.Unknown;
        }

        // Each L3 record counts as one domain. For example, 100663296 bytes becomes 96 MB.
        var mb = caches.Select(item => item.Bytes / 1024.0 / 1024.0).ToArray();
        return new CpuCacheLayout(mb.Length, mb.Max(), mb.Min());
    }

    /// <summary>
    /// Размер L3-кэша домена, в который входит логический процессор. Запись кэша подходит,
    /// если она относится к той же группе и её маска содержит индекс процессора в группе.
    /// </summary>
    public static IReadOnlyDictionary<int, ulong> ReadCacheSizeByDomain(
        IReadOnlyList<(int Core, ushort Group, byte Index)> processors)
    {
        // The key is the caller's Core value, and the first cache whose group and mask contain one
        // of that key's processors decides its size. Later processors with the same key are
        // skipped.
        var result = new Dictionary<int, ulong>();
        var caches = ReadLevel3Caches();
        if (caches.Count == 0)
        {
            return result;
        }

        foreach (var processor in processors)
        {
            if (result.ContainsKey(processor.Core))
            {
                continue;
            }

            foreach (var cache in caches)
            {
                // Indexes of 64 and above are skipped because a C# shift uses only the low 6 bits
                // of the count. Without this check, 1ul << 64 would test bit 0.
                if (cache.Group != processor.Group || processor.Index >= 64)
                {
                    continue;
                }

                // For example, Index 5 with mask 0x3F tests bit 5, which is set, so the cache
                // matches.
                if ((cache.Mask & (1ul << processor.Index)) == 0)
                {
                    continue;
                }

                result[processor.Core] = cache.Bytes;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Выбор домена по суммарному L3. Лидер выбирается, если его кэш не меньше чем на
    /// четверть больше, чем у второго домена. Иначе выигрывает домен с большим числом ядер,
    /// а при равенстве — с меньшим номером, так что выбор не зависит от порядка перечисления.
    /// </summary>
    public static int? SelectDomain(
        IReadOnlyDictionary<int, ulong> cacheByDomain,
        IReadOnlyDictionary<int, int> coresByDomain)
    {
        // With fewer than two cache domains there is nothing to choose between, so the result is
        // null.
        if (cacheByDomain.Count < 2)
        {
            return null;
        }

        // Domains are ranked by cache size, largest first. Equal sizes keep their enumeration
        // order because OrderByDescending is stable.
        var ranked = cacheByDomain.OrderByDescending(item => item.Value).ToArray();
        var leader = ranked[0];
        var runnerUp = ranked[1];

        // The threshold uses integer arithmetic. A runner-up of 32 MB gives a threshold of 40 MB,
        // so 96 MB wins outright while 33 MB falls through to core counts.
        if (runnerUp.Value > 0 && leader.Value >= runnerUp.Value * 5 / 4)
        {
            return leader.Key;
        }

        if (coresByDomain.Count >= 2)
        {
            // The domain with the most cores wins, and ties go to the lowest key. For example, 8
            // cores against 16 selects key 1.
            return coresByDomain
                .OrderByDescending(item => item.Value)
                .ThenBy(item => item.Key)
                .First().Key;
        }

        // Without core counts for at least two domains, no domain is chosen.
        return null;
    }

    /// <summary>
    /// Встроенная проверка выбора домена на заданных наборах данных.
    /// </summary>
    public static IReadOnlyList<string> SelfCheck()
    {
        var failures = new List<string>();

        // Expect collects a message for each failed case, so all cases run even after one fails.
        void Expect(bool condition, string what)
        {
            if (!condition)
            {
                failures.Add(what);
            }
        }

        var asymmetric = SelectDomain(
            new Dictionary<int, ulong> { [0] = 96UL * 1024 * 1024, [1] = 32UL * 1024 * 1024 },
            new Dictionary<int, int> { [0] = 16, [1] = 16 });
        Expect(asymmetric == 0, "Чиплет с 3D V-Cache не выбран");

        var reversed = SelectDomain(
            new Dictionary<int, ulong> { [0] = 32UL * 1024 * 1024, [1] = 96UL * 1024 * 1024 },
            new Dictionary<int, int> { [0] = 16, [1] = 16 });
        Expect(reversed == 1, "Выбор домена зависит от порядка, а не от размера кэша");

        var symmetric = SelectDomain(
            new Dictionary<int, ulong> { [0] = 32UL * 1024 * 1024, [1] = 32UL * 1024 * 1024 },
            new Dictionary<int, int> { [0] = 16, [1] = 16 });
        // 32 against 32 MB falls through to core counts. The 16-to-16 tie goes to key 0, and the
        // check accepts either key.
        Expect(symmetric is 0 or 1, "Симметричные чиплеты не дали ни одного домена");

        var sameSign = SelectDomain(
            new Dictionary<int, ulong> { [0] = 33UL * 1024 * 1024, [1] = 32UL * 1024 * 1024 },
            new Dictionary<int, int> { [0] = 8, [1] = 16 });
        // 33 MB is below the 40 MB threshold, so the domain with 16 cores, key 1, must win over
        // the one with 8.
        Expect(sameSign == 1, "Незначимая разница в кэше принята за V-Cache");

        var single = SelectDomain(
            new Dictionary<int, ulong> { [0] = 32UL * 1024 * 1024 },
            new Dictionary<int, int> { [0] = 16 });
        Expect(single is null, "Одночиплетный процессор всё равно получил ограничение по ядрам");

        var unread = SelectDomain(
            new Dictionary<int, ulong>(),
            new Dictionary<int, int> { [0] = 8, [1] = 8 });
        // Core counts alone are not enough, because the cache count check returns null first.
        Expect(unread is null, "Домен выбран без данных о кэше");

        return failures;
    }
}
