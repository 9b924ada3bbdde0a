/*
 * Builds one level's hauling and rescue scores from single events, counting each object id at most
 * once per category. Each event's contribution is capped at PerItemLimit, and each running total
 * at PerLevelLimit. ApplyTo copies the totals into a PlayerRoundStats and derives scouting from
 * that report's own fields. Reset clears the totals and the seen ids for the next level.
 */
using System;
using System.Collections.Generic;

namespace Lorrato.RepoMvp
{
    internal sealed class MvpMeasurements
    {
        internal const float PerItemLimit = 10000f;
        internal const float PerLevelLimit = 100000f;
        internal float Hauling { get; private set; }
        internal float Rescue { get; private set; }
        /// <summary>
        /// Example: a 500-dollar item with 2 haul units adds 500*2*0.1 = 100.
        /// </summary>
        internal bool RecordValuable(int objectId, float dollarValue, float haulUnits) { return Add(valuables, objectId, dollarValue, haulUnits, 0.1, false); }
        /// <summary>
        /// Each haul unit is worth 100, so 1.5 units adds 150.
        /// </summary>
        internal bool RecordRescue(int objectId, float haulUnits) { return Add(heads, objectId, 100f, haulUnits, 1.0, true); }
        private bool Add(HashSet<int> seen, int objectId, float value, float units, double multiplier, bool isRescue)
        {
            if (!PositiveFinite(value) || !PositiveFinite(units))
            {
                return false;
            }
            // The product is computed as a double before capping. For example, 200000*1*0.1 =
            // 20000 becomes 10000.
            float contribution = (float)Math.Min(PerItemLimit, (double)value * units * multiplier);
            // The id is only recorded after the value checks pass. A rejected event therefore does
            // not block a later valid one for the same id, while a repeated valid id returns
            // false.
            if (contribution <= 0f || !seen.Add(objectId))
            {
                return false;
            }
            if (isRescue)
            {
                Rescue = (float)Math.Min(PerLevelLimit, Rescue + contribution);
            }
            else
            {
                Hauling = (float)Math.Min(PerLevelLimit, Hauling + contribution);
            }
            return true;
        }
        internal void ApplyTo(PlayerRoundStats report)
        {
            if (report == null)
            {
                throw new ArgumentNullException("report");
            }
            report.Hauling = Hauling;
            report.Rescue = Rescue;
            // Support is always written as zero here.
            report.Support = 0f;
            report.Scouting = ExplorationTotal(report.RoomScouting, report.ValuableDiscovery);
        }
        /// <summary>
        /// Each input counts as 0 unless it is positive and finite, and is first capped at the
        /// level limit. Example: 80000 + 50000 gives 100000.
        /// </summary>
        internal static float ExplorationTotal(float rooms, float valuables) { return (float)Math.Min(PerLevelLimit, Bounded(rooms) + Bounded(valuables)); }
        private static float Bounded(float value) { return PositiveFinite(value) ? (float)Math.Min(PerLevelLimit, value) : 0f; }
        internal void Reset() { Hauling = Rescue = 0f; valuables.Clear(); heads.Clear(); }
        private static bool PositiveFinite(float value) { return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value); }
        private readonly HashSet<int> valuables = new HashSet<int>();
        private readonly HashSet<int> heads = new HashSet<int>();
    }
}
