/*
 * Holds the scored verdict of a latency check. Its defaults describe a check that has not run yet.
 */
namespace AlveRex.Models
{
    /// <summary>Итоговая диагностика задержки с оценкой и рекомендациями.</summary>
    public sealed class LatencyDiagnosis
    {
        public int Score { get; init; }
        /// <summary>
        /// A score of zero or below shows as a dash, and a positive score such as 73 shows as
        /// 73/100.
        /// </summary>
        public string ScoreText => Score <= 0 ? "—" : $"{Score}/100";
        public string Title { get; init; } = "Тест ещё не запускался";
        public string Summary { get; init; } = "Запустите проверку, чтобы отделить локальную задержку от удалённого маршрута.";
        public string Recommendation { get; init; } = "";
        public string AccentHex { get; init; } = "#7D809A";
    }
}
