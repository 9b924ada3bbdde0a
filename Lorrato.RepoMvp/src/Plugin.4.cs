/*
 * Scores each player's round from raw stats, picks an MVP and a reverse MVP, and defines the
 * packet that carries a player's stats. CreateReport on the sender builds a 17-element object
 * array. TryReadReport checks its shape, round token and numbers, then rebuilds a PlayerRoundStats
 * that Evaluate can score. Evaluate rates each activity against the round's best player and
 * rescales the weights of the categories anyone actually did so they add up to 100. It then adds
 * survival and versatility and ranks the players. Mishap points, plus a penalty for trailing the
 * MVP, choose the reverse MVP.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Lorrato.RepoMvp
{
    /// <summary>
    /// Raw per-player counters for one round; Evaluate clamps every value to a fixed range before
    /// using it.
    /// </summary>
    public sealed class PlayerRoundStats
    {
        public string SteamId = "";
        public string Name = "";
        public float Hauling;
        /// <summary>
        /// Evaluate treats Scouting as a total that includes RoomScouting and ValuableDiscovery,
        /// and scores only the remainder above their sum as plain scouting.
        /// </summary>
        public float Scouting;
        /// <summary>
        /// Likewise a total that includes Rescue and Healing; only the remainder above their sum is
        /// scored as support.
        /// </summary>
        public float Support;
        public float RoomScouting;
        public float ValuableDiscovery;
        public float Rescue;
        public float Healing;
        public float CombatDamage;
        public float CrowdControl;
        public int Deaths;
        public int DamageTaken;
        public int DamagingHits;
        public int HeavyHits;
        public int CriticalEpisodes;
        public float DownedSeconds;
        public float ParticipationSeconds;
        public bool AliveAtEnd;
    }

    /// <summary>
    /// Category fields hold points already multiplied by Evaluate's renormalization scale; Total is
    /// the nine activity categories plus Survival and Versatility, while Mishap and LowScorePenalty
    /// feed only the reverse MVP.
    /// </summary>
    public sealed class PlayerAwardScore
    {
        public PlayerRoundStats Player = null!;
        public float Total;
        public float Hauling;
        public float Scouting;
        public float Support;
        public float Rooms;
        public float Valuables;
        public float Rescue;
        public float Healing;
        public float Combat;
        public float Control;
        public float Versatility;
        public float Survival;
        public float Mishap;
        public float LowScorePenalty;

        public string LeadingCategory
        {
            get
            {
                // OrderByDescending is stable, so on a tie the entry listed first wins; a player
                // with every category at zero reports "HAUL".
                return new[]
                {
                    ("HAUL", Hauling), ("ROOMS", Rooms), ("VALUABLES", Valuables), ("RESCUE", Rescue),
                    ("HEAL", Healing), ("SCOUT", Scouting), ("SUPPORT", Support), ("COMBAT", Combat),
                    ("CONTROL", Control), ("VERSATILE", Versatility), ("SURVIVAL", Survival)
                }.OrderByDescending(entry => entry.Item2).First().Item1;
            }
        }
    }

    /// <summary>
    /// Mvp and ReverseMvp stay null when no player qualifies; Ranked holds the same score instances
    /// that Evaluate later adds penalties to.
    /// </summary>
    public sealed class LevelAwards
    {
        public PlayerAwardScore? Mvp;
        public PlayerAwardScore? ReverseMvp;
        public IReadOnlyList<PlayerAwardScore> Ranked = Array.Empty<PlayerAwardScore>();
        public bool HasActivity;
        public bool Incomplete;
    }

    public static class MvpScoring
    {
        /// <summary>
        /// Mishap points a player needs before they can be named reverse MVP.
        /// </summary>
        private const float MinimumOopsScore = 15f;

        public static LevelAwards Evaluate(IEnumerable<PlayerRoundStats> reports, float levelSeconds, bool incomplete = false)
        {
            if (reports == null) throw new ArgumentNullException(nameof(reports));
            // A NaN or infinite level length becomes 0, which later clamps DownedSeconds to 0 and
            // removes downed time from both survival and mishap.
            levelSeconds = Valid(levelSeconds, float.MaxValue);
            // Drops null reports, blank ids and non-positive or infinite participation; for a
            // duplicated SteamId only the report with the longest participation is kept.
            var players = reports.Where(player => player != null && !string.IsNullOrWhiteSpace(player.SteamId)
                    && player.ParticipationSeconds > 0f && !float.IsInfinity(player.ParticipationSeconds))
                .GroupBy(player => player.SteamId, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(player => player.ParticipationSeconds).First())
                .ToList();
            var result = new LevelAwards { Incomplete = incomplete };
            if (players.Count == 0) return result;

            // Columns: 0 haul, 1 rooms, 2 valuables, 3 scouting remainder, 4 rescue, 5 healing, 6
            // support remainder, 7 combat, 8 control.
            var values = players.Select(player => new[]
            {
                Valid(player.Hauling, 100000f), Valid(player.RoomScouting, 100000f), Valid(player.ValuableDiscovery, 100000f),
                Math.Max(0f, Valid(player.Scouting, 100000f) - Valid(player.RoomScouting, 100000f) - Valid(player.ValuableDiscovery, 100000f)),
                Valid(player.Rescue, 100000f), Valid(player.Healing, 100000f), Math.Max(0f, Valid(player.Support, 100000f) - Valid(player.Rescue, 100000f) - Valid(player.Healing, 100000f)),
                Valid(player.CombatDamage, 10_000f), Valid(player.CrowdControl, 1_000f)
            }).ToArray();
            // Best value per column; every category score is relative to these.
            var maxima = Enumerable.Range(0, 9).Select(index => values.Max(row => row[index])).ToArray();
            bool explorationActive = maxima[1] + maxima[2] + maxima[3] > 0f;
            bool recoveryActive = maxima[4] + maxima[5] + maxima[6] > 0f;
            result.HasActivity = maxima.Any(value => value > 0f);
            int maxRoles = values.Max(row => CountRoles(row, maxima));
            // Survival's 10 always counts; each other weight counts only if someone earned it.
            // With only hauling active, activeWeight is 34 and the scale is about 2.94, so the top
            // hauler gets about 70.6 and full survival about 29.4.
            float activeWeight = 10f + (maxima[0] > 0f ? 24f : 0f) + (explorationActive ? 20f : 0f) +
                (recoveryActive ? 20f : 0f) + (maxima[7] > 0f ? 14f : 0f) + (maxima[8] > 0f ? 6f : 0f) + (maxRoles >= 2 ? 6f : 0f);
            float renormalizationScale = 100f / activeWeight;
            var scored = new List<PlayerAwardScore>(players.Count);
            for (int index = 0; index < players.Count; index++)
            {
                var player = players[index];
                var playerValues = values[index];
                var score = new PlayerAwardScore { Player = player };
                score.Hauling = Category(playerValues[0], maxima[0], 24f) * renormalizationScale;
                // Active subcategories share the group's 20 points. If only rooms is active, rooms
                // gets all 20; with rooms and valuables both active, each gets 10.
                float exploringWeight = ActiveSubWeight(maxima, 1, 3, 10f, 10f, 10f);
                score.Rooms = SubCategory(playerValues[1], maxima[1], 10f, exploringWeight, 20f) * renormalizationScale;
                score.Valuables = SubCategory(playerValues[2], maxima[2], 10f, exploringWeight, 20f) * renormalizationScale;
                score.Scouting = SubCategory(playerValues[3], maxima[3], 10f, exploringWeight, 20f) * renormalizationScale;
                float recoveryWeight = ActiveSubWeight(maxima, 4, 6, 12f, 8f, 10f);
                score.Rescue = SubCategory(playerValues[4], maxima[4], 12f, recoveryWeight, 20f) * renormalizationScale;
                score.Healing = SubCategory(playerValues[5], maxima[5], 8f, recoveryWeight, 20f) * renormalizationScale;
                score.Support = SubCategory(playerValues[6], maxima[6], 10f, recoveryWeight, 20f) * renormalizationScale;
                score.Combat = Category(playerValues[7], maxima[7], 14f) * renormalizationScale;
                score.Control = Category(playerValues[8], maxima[8], 6f) * renormalizationScale;
                // Full 6 points at five or more roles; three roles gives 6 × 0.5 = 3 before
                // scaling.
                if (maxRoles >= 2) score.Versatility = 6f * Math.Min(1f, Math.Max(0f, (CountRoles(playerValues, maxima) - 1f) / 4f)) * renormalizationScale;

                int deaths = Math.Max(0, Math.Min(20, player.Deaths));
                int damageTaken = Math.Max(0, Math.Min(2000, player.DamageTaken));
                int heavyHits = Math.Max(0, Math.Min(20, player.HeavyHits));
                int damagingHits = Math.Max(0, Math.Min(20, player.DamagingHits));
                int criticalEpisodes = Math.Max(0, Math.Min(10, player.CriticalEpisodes));
                float downed = Valid(player.DownedSeconds, Math.Max(0f, levelSeconds));
                // One death, 100 damage and no downed time give 1 − .35 − .2 = .45, worth 4.5
                // points before scaling, or half that if the player is dead at the end.
                float survival = Math.Max(0f, 1f - deaths * .35f - damageTaken / 500f - (levelSeconds > 0f ? downed / levelSeconds * .2f : 0f));
                if (!player.AliveAtEnd) survival *= .5f;
                score.Survival = 10f * survival * renormalizationScale;
                float contribution = Contribution(score);
                score.Total = contribution + score.Survival + score.Versatility;
                // Each term is capped. One death and 40 damage give 85 + 10 = 95 points; dying
                // with a death or downed time adds 20 more.
                score.Mishap = Math.Min(3, deaths) * 85f + Math.Min(300, damageTaken) * .25f + Math.Min(12, damagingHits) * 3f
                    + Math.Min(6, heavyHits) * 6f + Math.Min(4, criticalEpisodes) * 12f + Math.Min(90f, downed) * .45f
                    + ((!player.AliveAtEnd && (deaths > 0 || downed > 0f)) ? 20f : 0f);
                scored.Add(score);
            }
            // Ties fall back to the activity-only contribution and then to ordinal SteamId, so the
            // order is deterministic.
            result.Ranked = scored.OrderByDescending(score => score.Total).ThenByDescending(Contribution).ThenBy(score => score.Player.SteamId, StringComparer.Ordinal).ToArray();
            // A lone player never gets MVP, and a player with zero contribution is skipped even if
            // survival put them first.
            if (players.Count > 1 && result.HasActivity)
                result.Mvp = result.Ranked.FirstOrDefault(score => Contribution(score) > 0f);

            // Players within 25% of the MVP's total get no penalty. With an MVP at 80 and a player
            // at 20, relative is .75, giving a penalty of 25 × .5 / .75 ≈ 16.7; a zero total gets
            // the full 25.
            if (result.Mvp?.Total > 0f) foreach (var score in scored)
            {
                if (score.Player.SteamId == result.Mvp.Player.SteamId) continue;
                float relative = Math.Max(0f, Math.Min(1f, (result.Mvp.Total - score.Total) / result.Mvp.Total));
                score.LowScorePenalty = 25f * Math.Max(0f, (relative - .25f) / .75f);
                score.Mishap += score.LowScorePenalty;
            }
            // The MVP is excluded. Ties go to more raw deaths, then ordinal SteamId.
            if (players.Count > 1) result.ReverseMvp = scored.Where(score => score.Mishap >= MinimumOopsScore && (result.Mvp is null || score.Player.SteamId != result.Mvp.Player.SteamId))
                .OrderByDescending(score => score.Mishap).ThenByDescending(score => score.Player.Deaths).ThenBy(score => score.Player.SteamId, StringComparer.Ordinal).FirstOrDefault();
            return result;
        }

        /// <summary>
        /// Maps NaN and infinities to 0 and clamps everything else into 0…maximum.
        /// </summary>
        private static float Valid(float value, float maximum)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, Math.Min(maximum, value));
        }

        private static float Category(float value, float maximum, float weight)
        {
            // The square root favours smaller contributors: half the best value earns about 71% of
            // the weight, and a quarter earns 50%.
            return maximum <= 0f ? 0f : weight * (float)Math.Sqrt(value / maximum);
        }

        /// <summary>
        /// Adds the local weight of each active column from start to end inclusive; weights are
        /// indexed from start.
        /// </summary>
        private static float ActiveSubWeight(float[] maxima, int start, int end, params float[] weights)
        {
            float active = 0f;
            for (int index = start; index <= end; index++) if (maxima[index] > 0f) active += weights[index - start];
            return active;
        }

        private static float SubCategory(float value, float maximum, float localWeight, float activeWeight, float groupWeight)
        {
            // Rescales a local weight so the active siblings split groupWeight in proportion to
            // their local weights.
            return activeWeight <= 0f ? 0f : Category(value, maximum, groupWeight * localWeight / activeWeight);
        }

        /// <summary>
        /// A role counts when the player reaches 10% of that column's best. A scouting or support
        /// remainder counts only for a player with none of that group's specific parts, so a player
        /// with rooms or valuables cannot also gain a role from generic scouting, and the same
        /// holds for support.
        /// </summary>
        private static int CountRoles(float[] row, float[] maxima)
        {
            int count = 0;
            foreach (int index in new[] { 0, 1, 2, 4, 5, 7, 8 }) if (maxima[index] > 0f && row[index] >= maxima[index] * .10f) count++;
            if (maxima[3] > 0f && row[3] >= maxima[3] * .10f && row[1] == 0f && row[2] == 0f) count++;
            if (maxima[6] > 0f && row[6] >= maxima[6] * .10f && row[4] == 0f && row[5] == 0f) count++;
            return count;
        }

        private static float Contribution(PlayerAwardScore score)
        {
            // Survival and Versatility are excluded, so this measures only activity; it breaks
            // ties and gates the MVP.
            return score.Hauling + score.Rooms + score.Valuables + score.Scouting + score.Rescue +
                   score.Healing + score.Support + score.Combat + score.Control;
        }
    }

    internal static class MvpWire
    {
        internal const byte ReportEventCode = 79;
        internal const byte AwardEventCode = 80;
        internal const string Protocol = "lorrato.repo.mvp/8";

        /// <summary>
        /// Field order here must match the index checks in TryReadReport.
        /// </summary>
        internal static object[] CreateReport(string token, int viewId, PlayerRoundStats stats)
        {
            return new object[]
            {
                Protocol, token, viewId,
                stats.Hauling, stats.Scouting, stats.Support, stats.RoomScouting, stats.ValuableDiscovery,
                stats.Rescue, stats.DownedSeconds, stats.Deaths, stats.DamageTaken, stats.DamagingHits,
                stats.HeavyHits, stats.CriticalEpisodes, stats.ParticipationSeconds, stats.AliveAtEnd
            };
        }

        internal static bool TryReadReport(object packet, string roundToken, float roundSeconds, out int viewId, out PlayerRoundStats report)
        {
            viewId = 0;
            report = null!;
            // Rejects anything that is not exactly 17 parts with the expected types, the current
            // protocol and round token, a positive view id, finite floats, positive participation,
            // and a finite non-negative round length.
            if (packet is not object[] parts || parts.Length != 17 || parts[0] as string != Protocol ||
                parts[1] as string != roundToken || parts[2] is not int candidateView || candidateView <= 0 ||
                parts[3] is not float hauling || parts[4] is not float scouting || parts[5] is not float support ||
                parts[6] is not float rooms || parts[7] is not float valuables || parts[8] is not float rescue ||
                parts[9] is not float downed || parts[10] is not int deaths || parts[11] is not int damageTaken ||
                parts[12] is not int damagingHits || parts[13] is not int heavyHits || parts[14] is not int critical ||
                parts[15] is not float participation || parts[16] is not bool alive ||
                !Finite(hauling) || !Finite(scouting) || !Finite(support) || !Finite(rooms) ||
                !Finite(valuables) || !Finite(rescue) || !Finite(downed) || !Finite(participation) ||
                participation <= 0f || !Finite(roundSeconds) || roundSeconds < 0f)
                return false;
            // Time values may exceed the round by up to 5 seconds; a 300-second round allows 305.
            float maximum = roundSeconds + 5f;
            viewId = candidateView;
            // SteamId and Name are left at their defaults, so the caller must fill them in;
            // otherwise Evaluate discards the report as blank.
            report = new PlayerRoundStats
            {
                Hauling = Clamp(hauling, 100000f), Scouting = MvpMeasurements.ExplorationTotal(rooms, valuables),
                Support = 0f,
                RoomScouting = Clamp(rooms, 100000f), ValuableDiscovery = Clamp(valuables, 100000f),
                Rescue = Clamp(rescue, 100000f), DownedSeconds = Clamp(downed, maximum),
                Deaths = Math.Max(0, Math.Min(20, deaths)), DamageTaken = Math.Max(0, Math.Min(2000, damageTaken)),
                DamagingHits = Math.Max(0, Math.Min(20, damagingHits)), HeavyHits = Math.Max(0, Math.Min(20, heavyHits)),
                CriticalEpisodes = Math.Max(0, Math.Min(10, critical)), ParticipationSeconds = Clamp(participation, maximum),
                AliveAtEnd = alive
            };
            return true;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static float Clamp(float value, float maximum) { return Math.Max(0f, Math.Min(maximum, value)); }
    }
}
