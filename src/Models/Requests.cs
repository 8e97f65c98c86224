/*
 * Records and one mutable class that carry mouse and animation setting snapshots, cleanup results
 * and verified-profile preflight data; they hold values and derived flags only.
 */
using System;
using System.Collections.Generic;

namespace AlveRex.Models;

public sealed record MouseAccelerationSnapshot(int Threshold1, int Threshold2, int Acceleration)
{
    /// <summary>
    /// Only a zero Acceleration marks it disabled, and thresholds are ignored, so (6, 10, 0) reads
    /// as off.
    /// </summary>
    public bool Enabled => Acceleration != 0;
}
public sealed record WindowsAnimationSnapshot(bool ClientAreaAnimation, bool MenuAnimation, bool ComboBoxAnimation, bool ToolTipAnimation)
{
    /// <summary>
    /// True when at least one of the four animation flags is set.
    /// </summary>
    public bool AnyEnabled => ClientAreaAnimation || MenuAnimation || ComboBoxAnimation || ToolTipAnimation;
}
public sealed record CleanupDeletedEntry(string Path, long Length, DateTimeOffset LastWriteUtc, string Category);
public sealed class CleanupOperationManifest
{
    /// <summary>
    /// Defaults give a new manifest schema 1, the construction time and an empty list rather than
    /// null.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public List<CleanupDeletedEntry> Files { get; set; } = new();
    /// <summary>
    /// These totals are set independently of Files, and nothing here keeps them in step with its
    /// count or summed lengths.
    /// </summary>
    public long DeletedBytes { get; set; }
    public int DeletedFileCount { get; set; }
    public int SkippedFileCount { get; set; }
}
public sealed record VerifiedProfilePreflight(
    bool PremiumAuthorized,
    bool Ready,
    string Reason,
    string GameKey,
    string GameName,
    string StateKey,
    string SceneKey,
    string DriverKey,
    int RendererPid,
    int CaptureGeneration);
public sealed record VerifiedProfileRequest(string SceneRecipe, bool RepeatableSceneConfirmed);
