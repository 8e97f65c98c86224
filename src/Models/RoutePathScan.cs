/*
 * Holds a completed or failed route trace: its hops, the first problem hop and its zone, and a
 * ready-made title, summary and colour.
 */
using System;
using System.Collections.Generic;
using AlveRex.Core;

namespace AlveRex.Models
{
    /// <summary>Результат трассировки маршрута ICMP (узлы, общий итог, цвета и статус).</summary>
    public sealed class RoutePathScan
    {
        public bool Completed { get; init; }
        public string Target { get; init; } = "";
        public IReadOnlyList<RouteHop> Hops { get; init; } = Array.Empty<RouteHop>();
        public int FirstProblemHop { get; init; }
        public RouteZone ProblemZone { get; init; }
        public string Title { get; init; } = "";
        public string Summary { get; init; } = "";
        public string AccentHex { get; init; } = "#7D809A";
        public string Error { get; init; } = "";

        public bool HasHops => Hops.Count > 0;
        /// <summary>
        /// The trace counts as reaching its target only when the last hop is the destination. An
        /// empty hop list gives false.
        /// </summary>
        public bool DestinationReached => Hops.Count > 0 && Hops[^1].IsDestination;
        /// <summary>
        /// The wording depends on Completed alone, so an incomplete trace shows the not-traced text
        /// even when it holds hops.
        /// </summary>
        public string HopCountText => Completed
            ? Lang.T($"{Hops.Count} узлов до цели", $"{Hops.Count} hops to the target")
            : Lang.T("маршрут не пройден", "the route was not traced");
    }
}
