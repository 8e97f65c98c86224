using AlveRex.Models;

namespace AlveRex.Services;

/// <summary>
/// Описывает цель вмешательства Stutter Rescue: процесс, причину рывков, доказательства и уверенность.
/// </summary>
public sealed record StutterRescueTarget(
    string ProcessName,
    int ProcessId,
    StutterCause Cause,
    int EvidenceCount,
    double Confidence,
    string Reason,
    int CaptureGeneration = 0,
    int RenderingProcessId = 0);
