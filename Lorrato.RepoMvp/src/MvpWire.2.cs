/*
 * Builds and parses the object-array packets for three message kinds: a player's round report, a
 * single delivery event and the award display. Every packet starts with the Protocol string, and
 * report and delivery packets also carry a round token. Each Create method lays out fields in the
 * exact order and count its TryRead counterpart checks by index, so the two must change together.
 * The readers reject any packet whose length, element types, protocol or token do not match. After
 * that they clamp counts and durations into the ranges MvpScoring also applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrato.RepoMvp
{
    internal static class MvpWire
    {
        internal const byte ReportEventCode = 79;
        internal const byte AwardEventCode = 80;
        internal const byte DeliveryEventCode = 81;
        /// <summary>
        /// Readers compare this string exactly, so any peer that sends a different value has all
        /// its packets rejected.
        /// </summary>
        internal const string Protocol = "lorrato.repo.mvp/11";
        /// <summary>
        /// Award packets keep at most this many rows; the writer drops any extra rows and the
        /// reader rejects a packet with more.
        /// </summary>
        internal const int MaxAwardPlayers = 255;

        /// <summary>
        /// Only the fields the reader expects are sent: Hauling, Rescue, CombatDamage,
        /// CrowdControl, SteamId and Name are not sent.
        /// </summary>
        internal static object[] CreateReport(
            string token, int viewId, PlayerRoundStats stats)
        {
            // The 4096 limit matches the reader's check. Values are looked up by the same ids, so
            // the two arrays stay parallel.
            int[] ids = stats.DeliveryReceipts?.Keys.Take(4096).ToArray() ?? Array.Empty<int>();
            float[] values = ids.Select(id => stats.DeliveryReceipts[id]).ToArray();
            return new object[]
            {
                Protocol, token, viewId, stats.RoomScouting, stats.ValuableDiscovery,
                stats.DownedSeconds, stats.Deaths, stats.DamageTaken, stats.DamagingHits,
                stats.HeavyHits, stats.CriticalEpisodes, stats.ParticipationSeconds,
                stats.AliveAtEnd, ids, values, stats.DeliveryDataMissing
            };
        }

        /// <summary>
        /// On any failure it returns false with viewId 0 and report null.
        /// </summary>
        internal static bool TryReadReport(
            object packet, string roundToken, float roundSeconds,
            out int viewId, out PlayerRoundStats report)
        {
            viewId = 0; report = null;
            var data = packet as object[];
            // The is checks need the exact boxed type, so a double where a float belongs, or a
            // long where an int belongs, fails the whole packet.
            if (data == null || data.Length != 16 || !(data[0] is string protocol) ||
                protocol != Protocol || !(data[1] is string token) || token != roundToken ||
                !(data[2] is int actorViewId) ||
                actorViewId <= 0 ||
                !(data[3] is float rooms) ||
                !(data[4] is float valuables) || !(data[5] is float downed) ||
                !(data[6] is int deaths) || !(data[7] is int damage) ||
                !(data[8] is int hits) || !(data[9] is int heavy) ||
                !(data[10] is int crises) || !(data[11] is float participation) ||
                !(data[12] is bool alive) ||
                !(data[13] is int[] ids) || !(data[14] is float[] values) ||
                !(data[15] is bool missing) ||
                ids.Length != values.Length || ids.Length > 4096 ||
                !Finite(rooms) || !Finite(valuables) || !Finite(downed) || !Finite(participation) ||
                participation <= 0f || !Finite(roundSeconds) || roundSeconds < 0f)
            {
                return false;
            }

            // One bad receipt rejects the whole report: an id that is not positive, a repeated id,
            // or units that fail MvpMeasurements.ValidUnits.
            var receipts = new Dictionary<int, float>(ids.Length);
            for (int index = 0; index < ids.Length; index++)
            {
                int delivered = ids[index];
                float units = values[index];
                if (delivered <= 0 || !MvpMeasurements.ValidUnits(units) ||
                    receipts.ContainsKey(delivered)) return false;
                receipts.Add(delivered, Math.Min(20f, units));
            }

            // Durations may exceed the round length by 5 seconds before clamping.
            float maximumSeconds = roundSeconds + 5f;
            viewId = actorViewId;
            // SteamId and Name stay empty. Evaluate ignores a report with a blank SteamId, so it
            // must be set before scoring.
            report = new PlayerRoundStats
            {
                RoomScouting = Clamp(rooms, 100000f),
                ValuableDiscovery = Clamp(valuables, 100000f),
                DownedSeconds = Clamp(downed, maximumSeconds),
                Deaths = Math.Max(0, Math.Min(20, deaths)),
                DamageTaken = Math.Max(0, Math.Min(2000, damage)),
                DamagingHits = Math.Max(0, Math.Min(20, hits)),
                HeavyHits = Math.Max(0, Math.Min(20, heavy)),
                CriticalEpisodes = Math.Max(0, Math.Min(10, crises)),
                ParticipationSeconds = Clamp(participation, maximumSeconds),
                AliveAtEnd = alive,
                DeliveryReceipts = receipts,
                DeliveryDataMissing = missing
            };
            return true;
        }

        internal static object[] CreateDelivery(
            string token, int pointViewId, int itemViewId, bool rescue)
        {
            return new object[] { Protocol, token, pointViewId, itemViewId, rescue };
        }

        /// <summary>
        /// An empty expected token rejects every delivery, and an item id equal to the point id is
        /// refused.
        /// </summary>
        internal static bool TryReadDelivery(
            object packet, string expectedToken,
            out int pointViewId, out int itemViewId, out bool rescue)
        {
            pointViewId = itemViewId = 0; rescue = false;
            var data = packet as object[];
            if (data == null || data.Length != 5 ||
                !(data[0] is string protocol) || protocol != Protocol ||
                !(data[1] is string token) || string.IsNullOrEmpty(expectedToken) ||
                token != expectedToken || !(data[2] is int point) || point <= 0 ||
                !(data[3] is int item) || item <= 0 || item == point ||
                !(data[4] is bool saved))
            {
                return false;
            }
            pointViewId = point; itemViewId = item; rescue = saved;
            return true;
        }

        /// <summary>
        /// Each row is a four-element array in the order TryReadAward checks: place, name, total,
        /// category text.
        /// </summary>
        internal static object[] CreateAward(AwardDisplay display)
        {
            int count = Math.Min(MaxAwardPlayers, display.Players.Length);
            var rows = new object[count];
            for (int index = 0; index < count; index++)
            {
                AwardPlayerRow row = display.Players[index];
                rows[index] = new object[] { row.Place, row.Name, row.Total, row.PointsByCategory };
            }
            return new object[]
            {
                Protocol, display.Level, display.Mvp, display.Reverse, display.ScoreDetails,
                display.Rankings, display.GameOver, display.Sequence, display.RoundToken, rows
            };
        }

        /// <summary>
        /// Unlike the other readers, an empty expectedToken accepts any non-empty token of up to
        /// 160 characters.
        /// </summary>
        internal static bool TryReadAward(object packet, string expectedToken, out AwardDisplay display)
        {
            display = null;
            var data = packet as object[];
            if (data == null || data.Length != 10 || !(data[0] is string protocol) ||
                protocol != Protocol || !(data[1] is string level) ||
                !(data[2] is string mvp) ||
                !(data[3] is string reverse) || !(data[4] is string details) ||
                !(data[5] is string rankings) || !(data[6] is bool gameOver) ||
                !(data[7] is int sequence) || sequence <= 0 ||
                !(data[8] is string token) ||
                string.IsNullOrEmpty(token) || token.Length > 160 ||
                (!string.IsNullOrEmpty(expectedToken) && token != expectedToken) ||
                !(data[9] is object[] rawRows) ||
                rawRows.Length > MaxAwardPlayers)
            {
                return false;
            }
            var rows = new AwardPlayerRow[rawRows.Length];
            // Starting above the largest accepted score of 100.001 lets the first row pass the
            // descending-order check.
            float previousScore = 101f;
            for (int index = 0; index < rawRows.Length; index++)
            {
                var row = rawRows[index] as object[];
                if (row == null || row.Length != 4 || !(row[0] is int place) ||
                    place < 1 || place > index + 1 ||
                    !(row[1] is string name) ||
                    !(row[2] is float score) || !Finite(score) || score < 0f ||
                    score > 100.001f || !(row[3] is string categories))
                    return false;
                // A row tied with the previous score must repeat its place; otherwise the place is
                // its position. Scores 50, 50, 40 must carry places 1, 1, 3.
                int expectedPlace = index > 0 && score == previousScore ?
                    rows[index - 1].Place : index + 1;
                if (score > previousScore || place != expectedPlace) return false;
                rows[index] = new AwardPlayerRow(place, Shorten(name, 48), score,
                    Shorten(categories, 240));
                previousScore = score;
            }
            display = new AwardDisplay
            {
                Level = Shorten(level, 80), Mvp = Shorten(mvp, 160), Reverse = Shorten(reverse, 160),
                ScoreDetails = Shorten(details, 160), Rankings = Shorten(rankings, 160),
                GameOver = gameOver, RoundToken = token, Sequence = sequence, Players = rows
            };
            return true;
        }

        /// <summary>
        /// Only called with strings that passed the type checks, so value is never null; longer
        /// strings are cut to the given length.
        /// </summary>
        private static string Shorten(string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length);
        }

        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// NaN is not handled here; callers test Finite before clamping.
        /// </summary>
        private static float Clamp(float value, float maximum) =>
            Math.Max(0f, Math.Min(maximum, value));
    }
}
