/*
 * Turns per-player round counters into capped category points, penalties, a title and a ranking.
 * Evaluate first drops unusable reports and keeps one per SteamId. It then scores each category
 * against a fixed target and budget through Category, derives versatility and survival from those
 * points, and subtracts capped penalties. AssignTitle runs last because it reads Total and
 * Penalty. Players are ranked by Total then SteamId, and an MVP and highlight are picked from that
 * order only when more than one player scored. The six budgets (84) plus 10 survival and 6
 * versatility cap gross points at 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrato.RepoMvp
{
    /// <summary>Host-adjudicated counters for one connected player.</summary>
    public sealed class PlayerRoundStats
    {
        /// <summary>
        /// Identity key: Evaluate groups reports by it with ordinal comparison and ignores entries
        /// where it is blank.
        /// </summary>
        public string SteamId = "";
        public string Name = "";
        public float Hauling;
        public float RoomScouting;
        public float ValuableDiscovery;
        public float Rescue;
        public float HealSupport;
        public float CombatDamage;
        public int EnemyKills;
        public float CrowdControl;
        /// <summary>
        /// Clamped to 0..20 in Evaluate; each death costs 2.5 points up to 7, so three deaths
        /// already reach the cap (7.5 becomes 7).
        /// </summary>
        public int Deaths;
        /// <summary>
        /// Clamped to 0..2000; every 400 taken removes the whole survival multiplier, so 100 taken
        /// leaves 0.75.
        /// </summary>
        public int DamageTaken;
        public float ValuableDamage;
        public float FriendlyFireDamage;
        public float DownedSeconds;
        /// <summary>
        /// Must be positive and finite for the player to count at all; among duplicate SteamIds the
        /// report with the largest value wins, and a NaN value fails the positive test.
        /// </summary>
        public float ParticipationSeconds;
        /// <summary>
        /// False halves the survival multiplier and rules out the UNTOUCHED title.
        /// </summary>
        public bool AliveAtEnd;
        /// <summary>
        /// Values keyed by a positive integer id; TryReadReport caps each value at 20 and rejects
        /// duplicate ids.
        /// </summary>
        internal IReadOnlyDictionary<int, float> DeliveryReceipts;
        internal int ActorNumber;
    }

    /// <summary>Final capped points and explanation for one participant.</summary>
    public sealed class PlayerAwardScore
    {
        public PlayerRoundStats Player;
        public float Hauling;
        public float Rooms;
        public float Valuables;
        public float Rescue;
        public float Combat;
        public float Control;
        public float Versatility;
        public float Survival;
        /// <summary>
        /// Category points plus Survival and Versatility before penalties, at most 100.
        /// </summary>
        public float GrossTotal;
        public float BreakagePenalty;
        public float FriendlyFirePenalty;
        public float DeathPenalty;
        public float Penalty;
        /// <summary>
        /// GrossTotal minus Penalty, floored at zero; it drives ranking, MVP selection and
        /// HasActivity.
        /// </summary>
        public float Total;
        /// <summary>
        /// Empty when Total is zero or below, and such players can never be the highlight.
        /// </summary>
        public string TitleKey = "";

        /// <summary>
        /// Order matters: LeadingCategory keeps the first of equal maxima, so a HAUL and COMBAT tie
        /// yields HAUL. ROOMS and VALUABLES stay separate here, unlike the combined strategy sum in
        /// AssignTitle.
        /// </summary>
        internal (string Label, float Points)[] Categories() => new[]
        {
            ("HAUL", Hauling), ("ROOMS", Rooms), ("VALUABLES", Valuables), ("RESCUE", Rescue),
            ("COMBAT", Combat), ("CONTROL", Control), ("SURVIVAL", Survival), ("VERSATILE", Versatility)
        };

        internal (string Label, float Points)[] Deductions() => new[]
        {
            ("BREAK", BreakagePenalty), ("FF", FriendlyFirePenalty), ("DEATH", DeathPenalty)
        };
        public string LeadingCategory => Categories().OrderByDescending(entry => entry.Points).First().Label;
    }

    /// <summary>Complete level adjudication. Ties are retained; no tie-break stat is invented.</summary>
    public sealed class LevelAwards
    {
        public IReadOnlyList<PlayerAwardScore> Ranked = Array.Empty<PlayerAwardScore>();
        /// <summary>
        /// Every player sharing the top Total; more than one entry means a tie that is kept rather
        /// than broken.
        /// </summary>
        public IReadOnlyList<PlayerAwardScore> MvpWinners = Array.Empty<PlayerAwardScore>();
        /// <summary>
        /// First of MvpWinners, the tied player with the lowest SteamId in ordinal order; null when
        /// there are fewer than two participants or nobody scored.
        /// </summary>
        public PlayerAwardScore Mvp;
        public PlayerAwardScore Highlight;
        public string HighlightTitleKey = "";
        /// <summary>
        /// True when at least one participant finished with Total above zero.
        /// </summary>
        public bool HasActivity;
        /// <summary>
        /// Copied from the incomplete argument; scoring never reads it.
        /// </summary>
        public bool Incomplete;
    }

    public static class MvpScoring
    {
        /// <summary>
        /// Per-category point budgets; a category reaches its budget once its raw value hits that
        /// category's target in Evaluate.
        /// </summary>
        private const float HaulingBudget = 30;
        private const float RoomBudget = 10;
        private const float DiscoveryBudget = 10;
        private const float RescueBudget = 14;
        private const float CombatBudget = 14;
        private const float ControlBudget = 6;
        private const float BreakageMaxPenalty = 10;
        private const float FriendlyFireMaxPenalty = 8;
        private const float DeathMaxPenalty = 7;
        private const float DeathPenaltyPerDeath = 2.5f;

        public static LevelAwards Evaluate(
            IEnumerable<PlayerRoundStats> reports,
            float levelSeconds,
            bool incomplete = false,
            int haulGoal = 0)
        {
            if (reports == null) throw new ArgumentNullException(nameof(reports));
            // NaN, infinite or negative lengths become 0, which turns off the downed-time term
            // below and forces downed time to 0.
            levelSeconds = Valid(levelSeconds, float.MaxValue);
            // A positive goal is raised to at least 8000, so 5000 becomes 8000 and 15000 stays; no
            // goal uses 12000. Half of this target also scales the breakage penalty.
            float haulTarget = haulGoal > 0 ? Math.Max(8000, haulGoal) : 12000;
            // Reports arrive in arbitrary network order. Keep only the longest contiguous
            // observation so a duplicate or reconnect cannot award two people for one body.
            var participants = reports.Where(player => player != null
                && !string.IsNullOrWhiteSpace(player.SteamId)
                && player.ParticipationSeconds > 0
                && !float.IsInfinity(player.ParticipationSeconds))
                .GroupBy(player => player.SteamId, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(player => player.ParticipationSeconds).First())
                .ToList();
            var awards = new LevelAwards { Incomplete = incomplete };
            var scored = new List<PlayerAwardScore>(participants.Count);
            foreach (var player in participants)
            {
                // Rescue counts directly up to 20 and every 200 healing adds one more; against
                // target 2, Rescue 1 plus 100 healing gives 1.5, which is 14 * 0.75 = 10.5 points.
                float rescue = Valid(player.Rescue, 20) + Valid(player.HealSupport, 4000) / 200f;
                // Kills are clamped to 0..20 and count as 40 damage each; 100 damage and 2 kills
                // give 180 of 250, so 14 * 0.72 = 10.08, rounded to 10.1.
                float combat = Valid(player.CombatDamage, 10000) + Math.Min(20, Math.Max(0, player.EnemyKills)) * 40f;
                var score = new PlayerAwardScore
                {
                    Player = player,
                    Hauling = Category(player.Hauling, haulTarget, HaulingBudget),
                    Rooms = Category(player.RoomScouting, 400f, RoomBudget),
                    Valuables = Category(player.ValuableDiscovery, 1000f, DiscoveryBudget),
                    Rescue = Category(rescue, 2f, RescueBudget),
                    Combat = Category(combat, 250f, CombatBudget),
                    Control = Category(player.CrowdControl, 12f, ControlBudget)
                };
                // Sum of the six category points, at most 84; survival is scaled from it.
                float contributions = Contribution(score);
                // Each qualifying role beyond the first earns 1.5, so five roles give 6 and one
                // role or none give 0.
                score.Versatility = 1.5f * Math.Max(0, CountRoles(score) - 1);
                int deaths = Math.Max(0, Math.Min(20, player.Deaths));
                int taken = Math.Max(0, Math.Min(2000, player.DamageTaken));
                float downed = Valid(player.DownedSeconds, levelSeconds);
                // With 100 damage taken and no downed time the result is 0.75; staying downed for
                // the whole level subtracts another 0.25.
                float vitality = Math.Max(0, 1 - taken / 400f
                    - (levelSeconds > 0 ? downed / levelSeconds * 0.25f : 0));
                if (!player.AliveAtEnd) vitality *= 0.5f;
                // A quarter of contributions capped at 10, times vitality: 40 contribution points
                // and vitality 0.75 give 7.5, or 3.8 if the player was not alive at the end.
                score.Survival = RoundPoints(Math.Min(10, contributions * 0.25f) * vitality);
                score.GrossTotal = RoundPoints(contributions + score.Survival + score.Versatility);
                // Breakage reaches its 10-point cap at half the haul target, e.g. 6000 damage when
                // the target is 12000.
                score.BreakagePenalty = Category(player.ValuableDamage, haulTarget * 0.5f, BreakageMaxPenalty);
                // 100 or more friendly-fire damage costs the full 8 points; 50 costs 4.
                score.FriendlyFirePenalty = Category(player.FriendlyFireDamage, 100f, FriendlyFireMaxPenalty);
                score.DeathPenalty = RoundPoints(Math.Min(DeathMaxPenalty, deaths * DeathPenaltyPerDeath));
                score.Penalty = RoundPoints(score.BreakagePenalty + score.FriendlyFirePenalty + score.DeathPenalty);
                score.Total = RoundPoints(Math.Max(0, score.GrossTotal - score.Penalty));
                // Must run after Total and Penalty are set, since AssignTitle reads both.
                score.TitleKey = AssignTitle(score);
                awards.HasActivity |= score.Total > 0;
                scored.Add(score);
            }
            // The SteamId tie-break only fixes a stable order among equal totals; MvpWinners still
            // keeps all of them.
            awards.Ranked = scored.OrderByDescending(score => score.Total)
                .ThenBy(score => score.Player.SteamId, StringComparer.Ordinal).ToArray();
            // A single participant, or a round where everyone ended at zero, gets no MVP and no
            // highlight.
            if (participants.Count > 1 && awards.HasActivity)
            {
                awards.Mvp = awards.Ranked[0];
                awards.MvpWinners = awards.Ranked.TakeWhile(score => score.Total == awards.Mvp.Total).ToArray();
                // The highlight is the best-ranked non-winner with positive points and a title;
                // Contains compares by reference because PlayerAwardScore does not override
                // equality.
                var next = awards.Ranked.FirstOrDefault(score => !awards.MvpWinners.Contains(score)
                    && score.Total > 0 && !string.IsNullOrEmpty(score.TitleKey));
                if (next != null) { awards.Highlight = next; awards.HighlightTitleKey = next.TitleKey; }
            }
            return awards;
        }

        /// <summary>
        /// Checks run in priority order and the first match wins; the 0.85 factor lets a slightly
        /// weaker category claim the title. With Hauling 15 and Combat 13, strongest is 15 and the
        /// threshold 12.75, so COMBAT_ACE is returned before HAUL_ACE is tried, and two roles are
        /// too few for ALL_ROUNDER.
        /// </summary>
        private static string AssignTitle(PlayerAwardScore score)
        {
            if (score.Total <= 0) return "";
            // Rooms and valuables are summed so scouting competes as one category in strongest.
            float strategy = score.Rooms + score.Valuables;
            float strongest = Math.Max(score.Hauling, Math.Max(strategy, Math.Max(score.Rescue, Math.Max(score.Combat, score.Control))));
            if (CountRoles(score) >= 3) return "ALL_ROUNDER";
            if (score.Rescue >= 7 && score.Rescue >= strongest * 0.85f) return "RESCUE_HERO";
            if ((score.Combat >= 5 || score.Player.EnemyKills >= 2) && score.Combat >= strongest * 0.85f) return "COMBAT_ACE";
            if (score.Hauling >= 8 && score.Hauling >= strongest * 0.85f) return "HAUL_ACE";
            // Unlike the other checks, this needs strategy to be the outright strongest value, not
            // merely within 85 percent.
            if (strategy >= 8 && strategy >= strongest) return "SCOUT_MASTER";
            if (score.Control >= 3 && score.Control >= strongest * 0.85f) return "CROWD_CTRL";
            if (score.Player.Deaths == 0 && score.Player.DamageTaken == 0 && score.Player.AliveAtEnd
                && score.Penalty == 0 && score.Total >= 8) return "UNTOUCHED";
            // Fallback when no threshold matched; SURVIVAL or VERSATILE lead only when they exceed
            // every earlier category.
            return score.LeadingCategory switch
            {
                "HAUL" => "HAUL_ACE",
                "ROOMS" or "VALUABLES" => "SCOUT_MASTER",
                "RESCUE" => "RESCUE_HERO",
                "COMBAT" => "COMBAT_ACE",
                "CONTROL" => "CROWD_CTRL",
                "SURVIVAL" => "SURVIVOR",
                "VERSATILE" => "ALL_ROUNDER",
                _ => ""
            };
        }

        /// <summary>
        /// Maps NaN and infinities to 0 and clamps everything else into 0..maximum.
        /// </summary>
        private static float Valid(float value, float maximum)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0;
            return Math.Max(0, Math.Min(maximum, value));
        }
        /// <summary>
        /// Linear share of weight up to target, e.g. Hauling 6000 of 12000 with budget 30 gives 15.
        /// </summary>
        private static float Category(float value, float target, float weight)
            => RoundPoints(weight * (Valid(value, target) / target));
        /// <summary>
        /// Rounds to one decimal in double precision with halves away from zero, so 3.75 becomes
        /// 3.8.
        /// </summary>
        private static float RoundPoints(float value) => (float)Math.Round(value * 10d, MidpointRounding.AwayFromZero) / 10;
        /// <summary>
        /// A role counts once its points reach a quarter of that category's budget: 7.5 of 30, 5 of
        /// the combined 20 for scouting, 3.5 of 14, 1.5 of 6.
        /// </summary>
        private static int CountRoles(PlayerAwardScore score)
            => (score.Hauling >= 7.5f ? 1 : 0) + (score.Rooms + score.Valuables >= 5 ? 1 : 0)
               + (score.Rescue >= 3.5f ? 1 : 0) + (score.Combat >= 3.5f ? 1 : 0)
               + (score.Control >= 1.5f ? 1 : 0);
        private static float Contribution(PlayerAwardScore score)
            => score.Hauling + score.Rooms + score.Valuables + score.Rescue + score.Combat + score.Control;
    }
}
