/*
 * Tracks delivered items for a round and splits their value among players by the delivery units
 * each player reports. Items are committed once with a capped value, and local receipts are
 * recorded per item. ExpectReceipts notes which actors must confirm each item, and
 * TryVerifyReceipts checks the submitted reports against those expectations. AllocateDeliveries
 * turns the committed values into each player's Hauling and Rescue totals. Reset clears all three
 * collections together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrato.RepoMvp
{
    internal sealed class MvpMeasurements
    {
        /// <summary>
        /// Item id to units, capped at MaxDeliveryUnits, with at most MaxDeliveryReceipts entries.
        /// </summary>
        private readonly Dictionary<int, float> deliveryReceipts = new Dictionary<int, float>();
        /// <summary>
        /// Rescue items are stored with value 1 whatever value was passed, and other items are
        /// capped at MaxItemValue.
        /// </summary>
        private readonly Dictionary<int, (float Value, bool Rescue)> committedDeliveries = new Dictionary<int, (float, bool)>();
        // actor → the items that actor is expected to confirm. The host verifies these actors'
        // receipts against the reports.
        private readonly Dictionary<int, HashSet<int>> expectedByActor = new Dictionary<int, HashSet<int>>();

        internal bool CommitDelivery(int itemId, float value, bool rescue)
        {
            // Rejects id 0, values that are not positive or not finite, and repeat commits, so the
            // first commit of an item wins. Example: CommitDelivery(5, 250000, false) stores
            // 100000, and CommitDelivery(6, 40, true) stores 1.
            if (itemId == 0 || !PositiveFinite(value) || committedDeliveries.ContainsKey(itemId)) return false;
            committedDeliveries.Add(itemId, (rescue ? 1f : Math.Min(MaxItemValue, value), rescue));
            return true;
        }

        internal bool RecordReceipt(int itemId, float units)
        {
            // Zero units pass here, since only negative or non-finite values are refused, but they
            // give a zero claim later. A repeat receipt returns true and keeps the first value.
            // Once 4096 distinct items are held, new items are refused.
            if (itemId == 0 || !ValidUnits(units)) return false;
            if (deliveryReceipts.ContainsKey(itemId)) return true;
            if (deliveryReceipts.Count >= MaxDeliveryReceipts) return false;
            deliveryReceipts.Add(itemId, Math.Min(MaxDeliveryUnits, units));
            return true;
        }

        internal IReadOnlyDictionary<int, float> SnapshotReceipts()
        {
            // Returns a copy, so later receipts do not show up in a snapshot already handed out.
            return new Dictionary<int, float>(deliveryReceipts);
        }

        internal void ExpectReceipts(int itemId, IEnumerable<int> actors)
        {
            foreach (var actor in actors)
            {
                // Per-actor sets absorb repeated calls for the same item.
                if (!expectedByActor.TryGetValue(actor, out var items)) expectedByActor.Add(actor, items = new HashSet<int>());
                items.Add(itemId);
            }
        }

        /// <summary>
        /// Stops at the first problem: a non-positive or repeated actor number, or an expected
        /// actor whose receipt keys differ from the expected item set or hold an invalid unit
        /// value. It also fails when an unexpected actor reports any receipt, or an expected actor
        /// is absent from the reports.
        /// </summary>
        internal bool TryVerifyReceipts(IEnumerable<PlayerRoundStats> reports, out string reason)
        {
            var actors = new HashSet<int>();
            foreach (var player in reports)
            {
                int actor = player.ActorNumber;
                if (actor <= 0 || !actors.Add(actor)) { reason = "the report roster contains a missing or duplicate actor"; return false; }
                var receipts = player.DeliveryReceipts;
                if (expectedByActor.TryGetValue(actor, out var expected))
                {
                    if (receipts == null || !expected.SetEquals(receipts.Keys) || receipts.Values.Any(units => !ValidUnits(units)))
                    {
                        reason = $"actor {actor} did not confirm the expected delivered items";
                        return false;
                    }
                }
                else if (receipts != null && receipts.Count > 0)
                {
                    reason = $"actor {actor} confirmed items from outside their roster";
                    return false;
                }
            }
            foreach (var expected in expectedByActor.Keys)
            {
                if (!actors.Contains(expected))
                {
                    reason = $"actor {expected} did not report after a delivery";
                    return false;
                }
            }
            reason = "";
            return true;
        }

        internal void AllocateDeliveries(IEnumerable<PlayerRoundStats> reports)
        {
            var roster = reports.ToArray();
            // Totals are zeroed first, so allocation replaces earlier totals instead of adding to
            // them.
            foreach (var player in roster) player.Hauling = player.Rescue = 0f;
            foreach (var item in committedDeliveries)
            {
                // Each share is claim / max(1, total claims). Example: a value of 300 with claims
                // 2 and 1 gives 200 and 100. A lone claim of 0.5 gives 150, and items nobody
                // claims are skipped.
                double claims = roster.Sum(player => (double)Claim(player, item.Key));
                if (claims <= 0) continue;
                double denominator = Math.Max(1.0, claims);
                foreach (var player in roster)
                {
                    var amount = (float)(item.Value.Value * (Claim(player, item.Key) / denominator));
                    if (item.Value.Rescue) player.Rescue += amount; else player.Hauling += amount;
                }
            }
        }

        private static float Claim(PlayerRoundStats player, int itemId)
        {
            // The claim is the reported units capped at 20. It is 0 when the receipt is missing,
            // zero or not finite.
            return player.DeliveryReceipts != null && player.DeliveryReceipts.TryGetValue(itemId, out var units) && PositiveFinite(units)
                ? Math.Min(MaxDeliveryUnits, units)
                : 0f;
        }

        internal void Reset()
        {
            deliveryReceipts.Clear();
            committedDeliveries.Clear();
            expectedByActor.Clear();
        }

        private static bool PositiveFinite(float value)
        {
            return value > 0f && ValidUnits(value);
        }

        private const float MaxItemValue = 100000f;
        internal const float MaxDeliveryUnits = 20f;
        internal const int MaxDeliveryReceipts = 4096;

        internal static bool ValidUnits(float units)
        {
            return !float.IsNaN(units) && !float.IsInfinity(units) && units >= 0f;
        }
    }
}
