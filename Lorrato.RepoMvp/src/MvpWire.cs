/*
 * Builds and parses the object-array payloads for four event kinds: player reports, deliveries,
 * friendly-fire hits and final awards. Each Create method writes a fixed positional layout, and
 * the matching TryRead method checks it element by element. Any wrong count, type, protocol string
 * or round token rejects the whole packet. Readers then clamp numbers to bounded ranges and
 * truncate strings. A parsed report fills only the fields a sender supplies; identity, hauling,
 * combat, crowd-control and penalty counters stay at their defaults for the caller to fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Lorrato.RepoMvp
{
    /// <summary>Versioned raw event contract. Events are authenticated by shared room state.</summary>
    internal static class MvpWire
    {
        /// <summary>
        /// Event codes tell the payload kinds apart; Protocol is the first element of every payload
        /// and must match exactly.
        /// </summary>
        internal const byte ReportEventCode = 79;
        internal const byte AwardEventCode = 80;
        internal const byte DeliveryEventCode = 81;
        internal const byte FriendlyFireEventCode = 82;
        internal const string Protocol = "lorrato.repo.mvp/13";
        /// <summary>
        /// Row cap shared by both sides: CreateAward truncates to it and TryReadAward rejects
        /// longer lists.
        /// </summary>
        internal const int MaxAwardPlayers = 255;

        internal static object[] CreateReport(string token, int viewId, PlayerRoundStats stats)
        {
            // At most MaxDeliveryReceipts are sent, the same limit TryReadReport enforces; values
            // are read from the dictionary in the same key order, so ids and values stay paired by
            // index.
            var receipts = stats.DeliveryReceipts?.Keys.Take(MvpMeasurements.MaxDeliveryReceipts).ToArray() ?? Array.Empty<int>();
            var values = receipts.Select(id => stats.DeliveryReceipts[id]).ToArray();
            // Thirteen elements whose positions must match the indices TryReadReport checks.
            return new object[]
            {
                Protocol, token, viewId, stats.RoomScouting, stats.ValuableDiscovery, stats.HealSupport,
                stats.DownedSeconds, stats.Deaths, stats.DamageTaken, stats.ParticipationSeconds,
                stats.AliveAtEnd, receipts, values
            };
        }

        internal static bool TryReadReport(object packet, string roundToken, float roundSeconds,
            out int viewId, out PlayerRoundStats report)
        {
            viewId = 0; report = null;
            // A wrong length, type or token, a non-finite number, negative healing, non-positive
            // participation or unequal receipt arrays reject the packet before anything is stored.
            if (packet is not object[] values || values.Length != 13
                || values[0] as string != Protocol || values[1] is not string token || token != roundToken
                || values[2] is not int declaredView || declaredView <= 0
                || values[3] is not float rooms || values[4] is not float valuable
                || values[5] is not float heal || values[6] is not float downed
                || values[7] is not int deaths || values[8] is not int taken
                || values[9] is not float participation || values[10] is not bool alive
                || values[11] is not int[] deliveredIds || values[12] is not float[] deliveredValues
                || deliveredIds.Length != deliveredValues.Length || deliveredIds.Length > MvpMeasurements.MaxDeliveryReceipts
                || !Finite(rooms) || !Finite(valuable) || !Finite(heal) || heal < 0
                || !Finite(downed) || !Finite(participation) || participation <= 0
                || !Finite(roundSeconds) || roundSeconds < 0) return false;
            var receipts = new Dictionary<int, float>(deliveredIds.Length);
            for (int i = 0; i < deliveredIds.Length; i++)
            {
                int id = deliveredIds[i]; float value = deliveredValues[i];
                // One bad or repeated receipt id discards the entire report, not just that entry;
                // accepted values are capped at 20.
                if (id <= 0 || !MvpMeasurements.ValidUnits(value) || receipts.ContainsKey(id)) return false;
                receipts.Add(id, Math.Min(MvpMeasurements.MaxDeliveryUnits, value));
            }
            // Time fields may exceed the round length by five seconds, so a 300-second round
            // clamps downed and participation time to 305.
            float roundLimit = roundSeconds + 5f;
            viewId = declaredView;
            // Rooms and valuables may arrive negative, so Clamp floors them at zero and caps them
            // at 100000.
            report = new PlayerRoundStats
            {
                RoomScouting = Clamp(rooms, 100000), ValuableDiscovery = Clamp(valuable, 100000),
                HealSupport = Clamp(heal, 4000), DownedSeconds = Clamp(downed, roundLimit),
                Deaths = Math.Max(0, Math.Min(20, deaths)),
                DamageTaken = Math.Max(0, Math.Min(2000, taken)),
                ParticipationSeconds = Clamp(participation, roundLimit), AliveAtEnd = alive,
                DeliveryReceipts = receipts
            };
            return true;
        }

        internal static object[] CreateDelivery(string token, int pointViewId, int itemViewId, bool rescue)
            => new object[] { Protocol, token, pointViewId, itemViewId, rescue };

        internal static bool TryReadDelivery(object packet, string expectedToken,
            out int pointViewId, out int itemViewId, out bool rescue)
        {
            pointViewId = itemViewId = 0; rescue = false;
            // An empty expected token rejects every delivery, so none are accepted before a token
            // exists; item and point ids must also differ.
            if (packet is not object[] values || values.Length != 5 || values[0] as string != Protocol
                || values[1] is not string token || string.IsNullOrEmpty(expectedToken) || token != expectedToken
                || values[2] is not int point || point <= 0
                || values[3] is not int item || item <= 0 || item == point || values[4] is not bool rescueValue)
                return false;
            pointViewId = point; itemViewId = item; rescue = rescueValue;
            return true;
        }

        internal static object[] CreateFriendlyFire(string token, int attackerViewId, int damage)
            => new object[] { Protocol, token, attackerViewId, damage };

        internal static bool TryReadFriendlyFire(object packet, string expectedToken,
            out int attackerViewId, out int damage)
        {
            attackerViewId = damage = 0;
            if (packet is not object[] values || values.Length != 4 || values[0] as string != Protocol
                || values[1] is not string token || string.IsNullOrEmpty(expectedToken) || token != expectedToken
                || values[2] is not int view || view <= 0
                || values[3] is not int hit || hit <= 0) return false;
            // Any hit of 1 or more is accepted, but each event counts at most 200.
            attackerViewId = view; damage = Math.Min(200, hit);
            return true;
        }

        /// <summary>
        /// Ten top-level elements with players nested as five-element arrays, the exact layout
        /// TryReadAward expects.
        /// </summary>
        internal static object[] CreateAward(AwardDisplay display) =>
            new object[]
            {
                Protocol, display.Level, display.Mvp, display.Highlight, display.ScoreDetails,
                display.Rankings, display.GameOver, display.Sequence, display.RoundToken,
                display.Players.Take(MaxAwardPlayers).Select(player => (object)new object[]
                {
                    player.Place, player.Name, player.Total, player.PointsByCategory, player.TitleKey
                }).ToArray()
            };

        internal static bool TryReadAward(object packet, string expectedToken, out AwardDisplay display)
        {
            display = null;
            // Unlike the other readers, an empty expected token accepts any non-empty token up to
            // 160 characters; a non-empty one must match.
            if (packet is not object[] values || values.Length != 10 || values[0] as string != Protocol
                || values[1] is not string level || values[2] is not string mvp || values[3] is not string highlight
                || values[4] is not string details || values[5] is not string rankings
                || values[6] is not bool gameOver || values[7] is not int sequence || sequence <= 0
                || values[8] is not string roundToken || string.IsNullOrEmpty(roundToken) || roundToken.Length > 160
                || (!string.IsNullOrEmpty(expectedToken) && roundToken != expectedToken)
                || values[9] is not object[] packetPlayers || packetPlayers.Length > MaxAwardPlayers) return false;
            var players = new AwardPlayerRow[packetPlayers.Length];
            float previousTotal = 101; // category maximum is a defensive upper bound, not an assumed formula cap
            for (int i = 0; i < packetPlayers.Length; i++)
            {
                // Each row total must be finite and within 0..100.001, just above the highest
                // possible scored Total.
                if (packetPlayers[i] is not object[] fields || fields.Length != 5 || fields[0] is not int place
                    || place < 1 || place > i + 1 || fields[1] is not string name || fields[2] is not float total
                    || !Finite(total) || total < 0 || total > 100.001f
                    || fields[3] is not string by || fields[4] is not string titleKey) return false;
                // Places follow shared ranking: a row tied with the previous total repeats its
                // place, otherwise its place is its position plus one. Totals 50, 50, 40 must
                // carry places 1, 1, 3.
                int expectedPlace = i > 0 && total == previousTotal ? players[i - 1].Place : i + 1;
                // Totals must never increase down the list, so rows must arrive in descending
                // order.
                if (total > previousTotal || place != expectedPlace) return false;
                players[i] = new AwardPlayerRow(place, Shorten(name, 48), total, Shorten(by, 240),
                    Shorten(titleKey, 32));
                previousTotal = total;
            }
            display = new AwardDisplay
            {
                Level = Shorten(level, 80), Mvp = Shorten(mvp, 160), Highlight = Shorten(highlight, 160),
                ScoreDetails = Shorten(details, 160), Rankings = Shorten(rankings, 160),
                GameOver = gameOver, RoundToken = roundToken, Sequence = sequence, Players = players
            };
            return true;
        }

        /// <summary>
        /// Truncates by UTF-16 code units; the input must not be null, which the type checks before
        /// every call ensure.
        /// </summary>
        private static string Shorten(string value, int length) => value.Length <= length ? value : value.Substring(0, length);
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// NaN passes through unchanged, so every caller checks Finite first.
        /// </summary>
        private static float Clamp(float value, float maximum) => Math.Max(0, Math.Min(maximum, value));
    }
}
