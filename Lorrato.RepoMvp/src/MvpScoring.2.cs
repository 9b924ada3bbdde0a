/*
 * Turns raw per-player round stats into award scores, a ranking, MVP winners and a reverse MVP.
 * Evaluate first drops unusable reports and keeps one per SteamId. It then scores six categories
 * against fixed targets, adds a versatility and a survival bonus, and sorts players by total. A
 * separate mishap score, built from deaths, damage and downtime, picks the reverse MVP from the
 * players who did not win MVP. The six budgets sum to 84, versatility tops out at 6 and survival
 * at 10, so a total never exceeds 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrato.RepoMvp
{
    public sealed class PlayerRoundStats
    {
        public string SteamId = "";
        public string Name = "";
        public float Hauling;
        public float RoomScouting;
        public float ValuableDiscovery;
        public float Rescue;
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
        /// <summary>
        /// Filled by MvpWire.TryReadReport with positive, unique ids and values capped at 20;
        /// scoring here does not read it.
        /// </summary>
        internal IReadOnlyDictionary<int, float> DeliveryReceipts;
        internal int ActorNumber;
        internal bool DeliveryDataMissing;
    }

    public sealed class PlayerAwardScore
    {
        public PlayerRoundStats Player;
        public float Total;
        public float Hauling;
        public float Rooms;
        public float Valuables;
        public float Rescue;
        public float Combat;
        public float Control;
        public float Versatility;
        public float Survival;
        public float Mishap;

        internal (string Name, float Score)[] Categories() =>
            new[]
            {
                ("HAUL", Hauling), ("ROOMS", Rooms), ("VALUABLES", Valuables), ("RESCUE", Rescue),
                ("COMBAT", Combat), ("CONTROL", Control), ("SURVIVAL", Survival), ("VERSATILE", Versatility)
            };

        /// <summary>
        /// OrderByDescending is a stable sort, so a tie goes to the earlier entry in Categories; a
        /// player with all zeros leads with HAUL.
        /// </summary>
        public string LeadingCategory =>
            Categories().OrderByDescending(entry => entry.Score).First().Name;
    }

    public sealed class LevelAwards
    {
        public IReadOnlyList<PlayerAwardScore> Ranked = Array.Empty<PlayerAwardScore>();
        public PlayerAwardScore Mvp;
        public PlayerAwardScore ReverseMvp;
        public IReadOnlyList<PlayerAwardScore> MvpWinners = Array.Empty<PlayerAwardScore>();
        public bool HasActivity;
        public bool Incomplete;
    }

    public static class MvpScoring
    {
        /// <summary>
        /// MinimumOopsScore is the mishap floor a player must reach to be eligible for reverse MVP.
        /// </summary>
        private const float HaulingBudget = 30f,
            RoomBudget = 10f,
            DiscoveryBudget = 10f,
            RescueBudget = 14f,
            CombatBudget = 14f,
            ControlBudget = 6f,
            MinimumOopsScore = 15f;

        public static LevelAwards Evaluate(
            IEnumerable<PlayerRoundStats> reports,
            float levelSeconds,
            bool incomplete = false,
            int haulGoal = 0)
        {
            if (reports == null) throw new ArgumentNullException("reports");
            // An invalid level length becomes 0, which switches off the downed-time term of the
            // safety factor below.
            levelSeconds = Valid(levelSeconds, float.MaxValue);
            // A positive goal is raised to at least 8000, so a goal of 5000 gives a target of
            // 8000; without a goal the target is 12000.
            float haulTarget = haulGoal > 0 ? Math.Max(8000, haulGoal) : 12000f;
            // A SteamId can appear in several reports; the one with the longest participation
            // wins, and on a tie the first one seen stays because the sort is stable.
            var users = reports.Where(player => player != null && !string.IsNullOrWhiteSpace(player.SteamId) &&
                player.ParticipationSeconds > 0f && !float.IsInfinity(player.ParticipationSeconds))
                .GroupBy(player => player.SteamId, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(player => player.ParticipationSeconds).First())
                .ToList();
            var result = new LevelAwards { Incomplete = incomplete };
            var scores = new List<PlayerAwardScore>(users.Count);
            foreach (PlayerRoundStats stats in users)
            {
                var score = new PlayerAwardScore
                {
                    Player = stats,
                    Hauling = Category(stats.Hauling, haulTarget, HaulingBudget),
                    Rooms = Category(stats.RoomScouting, 400f, RoomBudget),
                    Valuables = Category(stats.ValuableDiscovery, 1000f, DiscoveryBudget),
                    Rescue = Category(stats.Rescue, 2f, RescueBudget),
                    Combat = Category(stats.CombatDamage, 250f, CombatBudget),
                    Control = Category(stats.CrowdControl, 12f, ControlBudget)
                };
                // Versatility and Survival are still zero here, so contribution is the sum of the
                // six category scores alone.
                float contribution = Contribution(score);
                // A role counts once its category reaches a quarter of its budget; three roles
                // give 1.5 * 2 = 3.0.
                score.Versatility = 1.5f * Math.Max(0, CountRoles(score) - 1);
                int deaths = Math.Max(0, Math.Min(20, stats.Deaths));
                int damage = Math.Max(0, Math.Min(2000, stats.DamageTaken));
                int hits = Math.Max(0, Math.Min(20, stats.DamagingHits));
                int heavy = Math.Max(0, Math.Min(20, stats.HeavyHits));
                int crises = Math.Max(0, Math.Min(10, stats.CriticalEpisodes));
                float down = Valid(stats.DownedSeconds, levelSeconds);
                // Example: one death, 250 damage, no downtime gives 1 - 0.35 - 0.5 = 0.15; three
                // deaths alone already drive it to 0.
                float safety = Math.Max(0f, 1f - deaths * 0.35f - damage / 500f -
                    (levelSeconds > 0f ? down / levelSeconds * 0.2f : 0f));
                if (!stats.AliveAtEnd) safety *= 0.5f;
                // Example: a contribution of 40 caps at 10, and with a safety factor of 0.15 the
                // survival bonus is 1.5.
                score.Survival = RoundPoints(Math.Min(10f, contribution * 0.25f) * safety);
                score.Total = RoundPoints(contribution + score.Survival + score.Versatility);
                result.HasActivity |= score.Total > 0f;
                // The caps hold each term to a fixed maximum, so one repeated mishap cannot
                // dominate; the extra 20 applies only to a player who ended dead after dying or
                // being downed.
                score.Mishap = Math.Min(3, deaths) * 85f + Math.Min(300, damage) * 0.25f +
                    Math.Min(12, hits) * 3f + Math.Min(6, heavy) * 6f + Math.Min(4, crises) * 12f +
                    Math.Min(90f, down) * 0.45f + (!stats.AliveAtEnd && (deaths > 0 || down > 0f) ? 20f : 0f);
                scores.Add(score);
            }
            // Ordinal SteamId order breaks ties in total, so the ranking is deterministic.
            result.Ranked = scores.OrderByDescending(score => score.Total)
                .ThenBy(score => score.Player.SteamId, StringComparer.Ordinal).ToArray();
            // MVP needs at least two players and some positive total; every player tied with the
            // top total shares the win.
            if (users.Count > 1 && result.HasActivity)
            {
                result.Mvp = result.Ranked[0];
                result.MvpWinners = result.Ranked
                    .TakeWhile(score => score.Total == result.Mvp.Total).ToArray();
            }
            // MVP winners are excluded. Ties in mishap fall back to raw deaths, then to SteamId.
            if (users.Count > 1)
                result.ReverseMvp = scores.Where(score => score.Mishap >= MinimumOopsScore &&
                        !result.MvpWinners.Contains(score))
                    .OrderByDescending(score => score.Mishap).ThenByDescending(score => score.Player.Deaths)
                    .ThenBy(score => score.Player.SteamId, StringComparer.Ordinal).FirstOrDefault();
            return result;
        }

        /// <summary>
        /// NaN and infinities become 0; any other value is clamped to the range 0 to maximum.
        /// </summary>
        private static float Valid(float value, float maximum)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f :
                Math.Max(0f, Math.Min(maximum, value));
        }

        private static float Category(float value, float target, float weight)
        {
            // Example: hauling 6000 against a 12000 target with a budget of 30 scores 15.0;
            // anything at or above the target scores the full budget.
            return RoundPoints(weight * (Valid(value, target) / target));
        }

        /// <summary>
        /// Rounds to one decimal, with halves going away from zero: 2.25 becomes 2.3.
        /// </summary>
        private static float RoundPoints(float value) =>
            (float)Math.Round(value * 10d, MidpointRounding.AwayFromZero) / 10f;

        /// <summary>
        /// The scouting role adds rooms and valuables together, so 5 points across both count as
        /// one role.
        /// </summary>
        private static int CountRoles(PlayerAwardScore score)
        {
            int roles = 0;
            if (score.Hauling >= HaulingBudget * .25f) roles++;
            if (score.Rooms + score.Valuables >= (RoomBudget + DiscoveryBudget) * .25f) roles++;
            if (score.Rescue >= RescueBudget * .25f) roles++;
            if (score.Combat >= CombatBudget * .25f) roles++;
            if (score.Control >= ControlBudget * .25f) roles++;
            return roles;
        }

        private static float Contribution(PlayerAwardScore score) =>
            score.Hauling + score.Rooms + score.Valuables + score.Rescue + score.Combat + score.Control;
    }
}
