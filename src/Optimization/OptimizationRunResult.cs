/*
 * Summary records for a whole apply or restore run, with success and failure counts.
 */
namespace AlveRex.Optimization;

public sealed record OptimizationRunResult(bool Success, string Message, string BackupFolder, int AppliedCount, int FailedCount);

public sealed record RestoreRunResult(bool Success, string Message, int RestoredCount, int FailedCount);
