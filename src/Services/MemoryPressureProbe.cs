using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AlveRex.Services
{
    /// <summary>
    /// Проверяет подкачку памяти через счётчик PDH «Memory\Pages Input/sec» — число страниц,
    /// прочитанных с диска в память, в секунду.
    /// </summary>
    public sealed class MemoryPressureProbe : IDisposable
    {
        private const uint PdhFmtDouble = 0x200;
        private const string PagesInputPath = @"\Memory\Pages Input/sec";

        /// <summary>
        /// Порог подкачки, страниц в секунду.
        /// </summary>
        public const double HarmfulPagesPerSecond = 300;

        /// <summary>
        /// Порог нехватки свободной физической памяти, ГБ.
        /// </summary>
        public const double LowRamGb = 1.5;

        private bool _primed;

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhOpenQueryW(string? dataSource, nint userData, out nint query);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern uint PdhAddEnglishCounterW(nint query, string counterPath,
            nint userData, out nint counter);

        [DllImport("pdh.dll")]
        private static extern uint PdhCollectQueryData(nint query);

        [DllImport("pdh.dll")]
        private static extern uint PdhGetFormattedCounterValue(nint counter, uint format,
            out uint type, out PdhFmtCounterValue value);

        [DllImport("pdh.dll")]
        private static extern uint PdhCloseQuery(nint query);

        /// <summary>
        /// Layout must match PDH_FMT_COUNTERVALUE: status, then four bytes of padding, then the
        /// 8-byte double at offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PdhFmtCounterValue
        {
            public uint CStatus;
            public uint Padding;
            public double DoubleValue;
        }

        private nint _query = nint.Zero;
        private nint _pagesInput = nint.Zero;
        /// <summary>Счётчик открыт.</summary>
        public bool Available { get; private set; }

        public MemoryPressureProbe()
        {
            try
            {
                // On failure _query may stay zero, Available stays false, and Dispose later
                // returns early.
                if (PdhOpenQueryW(null, nint.Zero, out _query) != 0) return;
                // The English counter path is used so the lookup works regardless of the system
                // display language.
                Available = PdhAddEnglishCounterW(_query, PagesInputPath, nint.Zero, out _pagesInput) == 0;
                // Closes the opened query when the counter could not be added, so a failed probe
                // holds no PDH handle.
                if (!Available) Dispose();
            }
            catch { Available = false; }
        }

        /// <summary>
        /// Страниц в секунду, прочитанных с диска с предыдущего снимка. Первый снимок —
        /// только база (null).
        /// </summary>
        public double? Sample()
        {
            if (!Available) return null;
            try
            {
                if (PdhCollectQueryData(_query) != 0) return null;
                // Pages Input/sec is a rate, so PDH needs two collections to compute it; the first
                // collect only sets the baseline and its value would be invalid.
                if (!_primed) { _primed = true; return null; }
                if (PdhGetFormattedCounterValue(_pagesInput, PdhFmtDouble, out _, out var value) != 0) return null;
                // A negative or non-finite rate is treated as no reading, which Thrashing then
                // handles like a missing counter.
                if (!double.IsFinite(value.DoubleValue) || value.DoubleValue < 0) return null;
                return value.DoubleValue;
            }
            catch { return null; }
        }

        /// <summary>
        /// Нехватка памяти: свободной памяти меньше порога, а подкачка на пороге или выше.
        /// Нет значения подкачки или оно нечисловое — нехватки памяти достаточно.
        /// Нет данных о свободной памяти или они нечисловые — нехватки нет.
        /// </summary>
        public static bool Thrashing(double? availableRamGb, double? pagesInPerSecond)
            => availableRamGb is < LowRamGb and var gb && double.IsFinite(gb)
               && (pagesInPerSecond is not { } pages || !double.IsFinite(pages) || pages >= HarmfulPagesPerSecond);

        /// <summary>
        /// Проверяет правила Thrashing и возвращает список нарушений.
        /// </summary>
        public static IReadOnlyList<string> SelfCheck()
        {
            var issues = new List<string>();
            if (Thrashing(8, 5000)) issues.Add("подкачка объявлена бедой при восьми свободных гигабайтах");
            // 1.6 GB is just above the 1.5 GB limit, so it must not count as low memory.
            if (Thrashing(1.6, 5000)) issues.Add("порог свободной памяти сместился выше 1,5 ГБ");
            if (Thrashing(0.9, 0)) issues.Add("полная память без подкачки принята за нехватку");
            if (Thrashing(0.9, 299)) issues.Add("подкачка ниже порога принята за вредную");
            // Exactly 300 pages per second counts as harmful, since the comparison is >=.
            if (!Thrashing(0.9, HarmfulPagesPerSecond)) issues.Add("подкачка на пороге не распознана");
            if (!Thrashing(1, 4525)) issues.Add("настоящая подкачка не распознана");
            if (!Thrashing(0.9, null)) issues.Add("без счётчика нехватка памяти перестала блокировать вмешательство");
            if (Thrashing(null, 5000)) issues.Add("без данных о памяти объявлена нехватка");
            if (Thrashing(double.NaN, 5000)) issues.Add("нечисловая память принята за нехватку");
            if (!Thrashing(0.9, double.NaN)) issues.Add("нечисловая подкачка перестала блокировать вмешательство");
            return issues;
        }

        public void Dispose()
        {
            // Repeated calls are harmless, because the handle is zeroed after the first close.
            if (_query == nint.Zero) return;
            // Close errors are swallowed so that disposal never throws.
            try { PdhCloseQuery(_query); } catch { }
            _query = nint.Zero;
            _pagesInput = nint.Zero;
            Available = false;
        }
    }
}
