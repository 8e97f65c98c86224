/*
 * Analyzer with an id that produces a HardwareProfile, where cancellation is optional.
 */
using AlveRex.Models;

namespace AlveRex.Services;

public interface IDeviceAnalyzer
{
    string Id { get; }
    Task<HardwareProfile> AnalyzeAsync(CancellationToken cancellationToken = default);
}
