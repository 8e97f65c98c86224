namespace AlveRex.Models
{
    /// <summary>
    /// Процесс, выбранный как возможный источник загрузки канала.
    /// </summary>
    public sealed record NetworkShapeTarget(
        string ProcessName,
        int ProcessId,
        int Occurrences,
        double Confidence,
        string Evidence);
}
