/*
 * Contract for a verified-profile trial: acquire and release, preflight, select a candidate,
 * capture proof runs, apply and restore a SmartCoreTrial, and compare a baseline run with an after
 * run. The trial returned by ApplyAsync is nullable.
 */
using AlveRex.Services;

namespace AlveRex.Models;

public interface IVerifiedProfileAdapter
{
    Task<bool> AcquireAsync(CancellationToken token);
    Task ReleaseAsync();
    Task<VerifiedProfilePreflight> PreflightAsync(CancellationToken token);
    Task<string> SelectCandidateAsync(CancellationToken token);
    Task<ProofRun> CaptureAsync(string phaseName, string experimentId,
        string actionId, string baselineKey, CancellationToken token);
    Task<SmartCoreTrial?> ApplyAsync(string actionId, string baselineKey, CancellationToken token);
    Task<bool> RestoreAsync(SmartCoreTrial trial);
    ProofComparison Compare(ProofRun baseline, ProofRun after);
}
