using AlveRex.Core;

namespace AlveRex.Models;

/// <summary>
/// Discord's streaming compatibility as the screens show it: whether a saved copy of its changed
/// files is still waiting to be put back, and the active Windows audio devices it can use.
/// </summary>
public sealed class DiscordOptimizationState : ObservableObject
{
    public bool Optimized { get => field; set => SetProperty(ref field, value); }
    public IReadOnlyList<string> AudioDevices { get => field; set => SetProperty(ref field, value); } = [];
}
