/*
 * Turns the English award strings of the score screen into Japanese by matching fixed English
 * formats ("MVP  n PTS  name", "HIGHLIGHT  key  name", "HAUL 47   FF -3", "#1 name 371 PTS") and
 * swapping known keys, and asks the game's own localized assets for level names through reflection
 * resolved once. MvpMeasurements keeps three separate tables: receipts recorded locally, delivered
 * items committed with their value, and which actors must confirm each item. During a round,
 * deliveries are committed and expected confirmations registered. Afterwards TryVerifyReceipts
 * checks the players' reports against those expectations before AllocateDeliveries splits each
 * committed value among the reporters. Reset clears everything for the next round.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrato.RepoMvp;

/// <summary>
/// Stateless apart from a lazily filled reflection cache; every public entry point falls back to
/// the input text or to English when a format or lookup does not match.
/// </summary>
internal static class MvpLocalization
{
    /// <summary>
    /// Set before the lookups run, so a failed or partial lookup is never retried; any member left
    /// null is treated as unavailable by its callers.
    /// </summary>
    private static bool reflectionResolved;
    private static MethodInfo localeGetCodeMethod;
    private static FieldInfo runManagerInstanceField;
    private static FieldInfo previousRunLevelField;
    private static FieldInfo levelPreviousField;
    private static FieldInfo levelCurrentField;
    private static FieldInfo levelsField;
    private static FieldInfo levelArenaField;
    private static PropertyInfo unityObjectNameProperty;
    private static FieldInfo levelNarrativeNameField;
    private static FieldInfo levelNarrativeLocalizedField;
    private static MethodInfo getLocalizedStringMethod;

    // ── Translation tables ──────────────────────────────────────────────
    private static readonly Dictionary<string, string> CategoryNamesJa = new(StringComparer.Ordinal)
    {
        ["HAUL"]      = "納品",
        ["ROOMS"]     = "部屋",
        ["VALUABLES"] = "貴重品",
        ["RESCUE"]    = "救助・支援",
        ["COMBAT"]    = "戦闘",
        ["CONTROL"]   = "スタン",
        ["SURVIVAL"]  = "生存",
        ["VERSATILE"] = "役割ボーナス",
        ["BREAK"]     = "破損",
        ["FF"]        = "誤射",
        ["DEATH"]     = "死亡",
    };

    /// <summary>
    /// Holds both languages because highlights are rewritten in English mode too, turning keys such
    /// as HAUL_ACE into readable titles.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Ja)> TitleNames = new(StringComparer.Ordinal)
    {
        ["HAUL_ACE"]    = ("Haul Ace",        "運搬エース"),
        ["SCOUT_MASTER"]= ("Scout Master",    "探索マスター"),
        ["COMBAT_ACE"]  = ("Combat Ace",      "戦闘エース"),
        ["RESCUE_HERO"] = ("Rescue Hero",     "救助ヒーロー"),
        ["CROWD_CTRL"]  = ("Stun Specialist", "スタン職人"),
        ["ALL_ROUNDER"] = ("All-Rounder",     "オールラウンダー"),
        ["UNTOUCHED"]   = ("Untouched",       "無傷生還"),
        ["SURVIVOR"]    = ("Steady Survivor", "堅実生還"),
    };

    // ── Locale detection ────────────────────────────────────────────────

    internal static bool IsJapanese()
    {
        // Any exception from resolving or invoking the locale method yields false, so English is
        // the fallback.
        try
        {
            EnsureReflection();
            return IsJapaneseLocaleCode(localeGetCodeMethod?.Invoke(null, null) as string);
        }
        catch { return false; }
    }

    /// <summary>
    /// Trims, then matches the prefix case-insensitively: " JA-jp" and "ja" give true, while
    /// "en-US", blank and null give false.
    /// </summary>
    internal static bool IsJapaneseLocaleCode(string code)
    {
        return !string.IsNullOrWhiteSpace(code)
            && code.Trim().StartsWith("ja", StringComparison.OrdinalIgnoreCase);
    }

    // ── Header prefix ───────────────────────────────────────────────────

    internal static string HeaderPrefix(bool japanese)
    {
        return japanese ? "前回レベル  /  " : "LAST LEVEL  /  ";
    }

    // ── Title names ─────────────────────────────────────────────────────

    internal static string LocalizeTitle(string titleKey, bool japanese)
    {
        if (string.IsNullOrWhiteSpace(titleKey)) return "";
        // An unknown key is shown raw in both languages rather than dropped.
        if (!TitleNames.TryGetValue(titleKey, out var t)) return titleKey;
        return japanese ? t.Ja : t.En;
    }

    // ── AwardDisplay localization ───────────────────────────────────────

    internal static AwardDisplay Localize(AwardDisplay source, bool japanese, Func<string, string, string> levelNameResolver = null)
    {
        // Builds a fresh AwardDisplay and leaves the source unchanged. Highlight is rewritten in
        // both languages, and Total, Place, TitleKey, GameOver, RoundToken and Sequence pass
        // through. A null Players array would throw in Select.
        return new AwardDisplay
        {
            Level          = japanese ? LocalizeLevelName(source.Level, source.RoundToken, levelNameResolver) : source.Level,
            Mvp            = japanese ? LocalizeMvpLine(source.Mvp)                                           : source.Mvp,
            Highlight      = LocalizeHighlight(source.Highlight, japanese),
            ScoreDetails   = japanese ? LocalizeScoreDetails(source.ScoreDetails)                             : source.ScoreDetails,
            Rankings       = japanese ? LocalizeRankings(source.Rankings)                                     : source.Rankings,
            Players        = source.Players.Select(player => new AwardPlayerRow(
                                player.Place,
                                japanese ? LocalizePlayerName(player.Name)  : player.Name,
                                player.Total,
                                japanese ? LocalizeScoreDetails(player.PointsByCategory) : player.PointsByCategory,
                                player.TitleKey)).ToArray(),
            GameOver       = source.GameOver,
            RoundToken     = source.RoundToken,
            Sequence       = source.Sequence,
        };
    }

    // ── MVP line localization ───────────────────────────────────────────

    internal static string LocalizeLevelName(string level, string roundToken, Func<string, string, string> customResolver = null)
    {
        // A supplied resolver replaces the game lookup entirely; a null or blank result from
        // either path falls back below.
        var resolved = customResolver != null
            ? customResolver(level, roundToken)
            : TryResolveGameLevelName(level, roundToken);

        if (!string.IsNullOrWhiteSpace(resolved))
        {
            return resolved;
        }

        // Only a blank name or the generic "LEVEL" is translated here; any other raw name is kept.
        return string.IsNullOrWhiteSpace(level) || string.Equals(level, "LEVEL", StringComparison.OrdinalIgnoreCase)
            ? "レベル"
            : level;
    }

    internal static string LocalizeMvpLine(string mvp)
    {
        if (string.IsNullOrEmpty(mvp)) return "";

        // Exact sentinels are checked first. They start with "MVP  " but carry no " PTS  ", so the
        // parser would not match them anyway.
        if (mvp == "MVP  DATA INCOMPLETE") return "MVP  データ不完全";
        if (mvp == "MVP  NO ACTIVITY")     return "MVP  行動記録なし";

        // The three prefixes cannot shadow each other, because "CO-MVP  " does not start with "MVP
        // ". For example, "CO-MVP  120 PTS  Name" becomes "共同MVP  120点  Name".
        if (TryParsePtsAward(mvp, "SOLO  ", out var soloPts, out var soloName))
            return "ソロ  " + soloPts + "点  " + LocalizePlayerName(soloName);

        if (TryParsePtsAward(mvp, "MVP  ", out var mvpPts, out var mvpName))
            return "MVP  " + mvpPts + "点  " + LocalizePlayerName(mvpName);

        if (TryParsePtsAward(mvp, "CO-MVP  ", out var coPts, out var coName))
            return "共同MVP  " + coPts + "点  " + LocalizePlayerName(coName);

        return mvp;
    }

    // ── Highlight localization ──────────────────────────────────────────

    internal static string LocalizeHighlight(string highlight, bool japanese)
    {
        if (string.IsNullOrWhiteSpace(highlight)) return "";
        // Text without the exact English prefix is returned untouched in either language.
        if (!highlight.StartsWith("HIGHLIGHT  ", StringComparison.Ordinal)) return highlight;
        var afterPrefix  = "HIGHLIGHT  ".Length;
        // The key runs from index 11 up to the next double space. In "HIGHLIGHT  HAUL_ACE  Name"
        // the key is HAUL_ACE, and everything after that gap, including further double spaces, is
        // the name. A separator at index 11 means an empty key and is rejected.
        var separatorIdx = highlight.IndexOf("  ", afterPrefix, StringComparison.Ordinal);
        if (separatorIdx <= afterPrefix) return highlight;
        var titleKey   = highlight.Substring(afterPrefix, separatorIdx - afterPrefix);
        var playerName = highlight.Substring(separatorIdx + 2);
        var titleLabel  = LocalizeTitle(titleKey, japanese);
        var displayName = japanese ? LocalizePlayerName(playerName) : playerName;
        // The same example gives "注目  運搬エース  Name" in Japanese or "STANDOUT  Haul Ace  Name" in
        // English.
        return japanese
            ? ("注目  " + titleLabel + "  " + displayName)
            : ("STANDOUT  " + titleLabel + "  " + displayName);
    }

    // ── Score details localization ──────────────────────────────────────

    internal static string LocalizeScoreDetails(string details)
    {
        if (string.IsNullOrEmpty(details)) return "";

        // Special sentinel strings
        if (details == "Host changed or no player data recorded. Ranking unavailable."
            || details == "Missing round data or host change. Ranking unavailable.")
            return "ホスト交代または記録不足のため順位を表示できません";
        if (details == "NO ACTIVITY")
            return "行動記録なし";

        // Entries are separated by triple spaces. "HAUL 47   FF -3" becomes "納品 47   誤射 -3".
        var categories = details.Split(new[] { "   " }, StringSplitOptions.RemoveEmptyEntries);
        if (categories.Length == 0) return details;

        var result = new string[categories.Length];
        for (var i = 0; i < categories.Length; i++)
        {
            var cat = categories[i].Trim();
            // Format: "HAUL 47"
            var spaceIdx = cat.LastIndexOf(' ');
            if (spaceIdx > 0)
            {
                var key    = cat.Substring(0, spaceIdx);
                var pts    = cat.Substring(spaceIdx + 1);
                if (CategoryNamesJa.TryGetValue(key, out var ja))
                {
                    result[i] = ja + " " + pts;
                    continue;
                }
            }
            // An entry with no space or an unknown key is kept trimmed but otherwise unchanged.
            // The join uses the same triple-space separator, so layout is preserved.
            result[i] = cat; // keep as-is if not in table
        }
        return string.Join("   ", result);
    }

    // ── Rankings localization ───────────────────────────────────────────

    internal static string LocalizeRankings(string rankings)
    {
        if (string.IsNullOrEmpty(rankings)) return "";
        // Only the last "   #" splits the text, so at most two entries are handled. Adding 3 skips
        // the spaces but keeps the "#" that LocalizeSingleRanking requires.
        var hashIdx = rankings.LastIndexOf("   #", StringComparison.Ordinal);
        if (hashIdx >= 0)
        {
            var first  = rankings.Substring(0, hashIdx);
            var second = rankings.Substring(hashIdx + 3);
            return LocalizeSingleRanking(first) + "   " + LocalizeSingleRanking(second);
        }
        return LocalizeSingleRanking(rankings);
    }

    private static string LocalizeSingleRanking(string entry)
    {
        // "#1 Name 371 PTS"
        if (!entry.StartsWith("#", StringComparison.Ordinal) || !entry.EndsWith(" PTS", StringComparison.Ordinal))
            return entry;
        var firstSpace = entry.IndexOf(' ');
        // Checking firstSpace <= 1 rejects a bare "#". Checking firstSpace + 5 >= Length requires
        // text between that space and " PTS". The position must parse as an int.
        if (firstSpace <= 1 || firstSpace + 5 >= entry.Length || !int.TryParse(entry.Substring(1, firstSpace - 1), out var pos))
            return entry;
        // This takes the text after the first space minus the four-character " PTS". For "#1 Name
        // 371 PTS" the middle is "Name 371", the last space splits it into name and points, and
        // the result is "1位 Name 371点".
        var points   = entry.Substring(firstSpace + 1, entry.Length - firstSpace - 5);
        var secSpace = points.LastIndexOf(' ');
        if (secSpace <= 0) return entry;
        var name     = LocalizePlayerName(points.Substring(0, secSpace));
        var pts = points.Substring(secSpace + 1);
        return $"{pos}位 {name} {pts}点";
    }

    // ── Helpers ─────────────────────────────────────────────────────────

    private static bool TryParsePtsAward(string line, string prefix, out string points, out string playerName)
    {
        // Both outputs are blank whenever false is returned.
        points     = "";
        playerName = "";
        if (!line.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var ptsIdx = line.IndexOf(" PTS  ", prefix.Length, StringComparison.Ordinal);
        // A " PTS  " directly after the prefix means an empty points field, which is treated as no
        // match.
        if (ptsIdx <= prefix.Length) return false;
        points     = line.Substring(prefix.Length, ptsIdx - prefix.Length);
        playerName = line.Substring(ptsIdx + " PTS  ".Length);
        return true;
    }

    private static string LocalizePlayerName(string name)
    {
        // Only this one sentinel name is translated; real player names are never altered.
        return name == "UNKNOWN PLAYER" ? "不明なプレイヤー" : name;
    }

    private static void EnsureReflection()
    {
        if (reflectionResolved) return;
        reflectionResolved = true;

        try
        {
            localeGetCodeMethod = Type.GetType("SemiFunc, Assembly-CSharp")
                ?.GetMethod("LocaleGetCode", BindingFlags.Static | BindingFlags.Public);

            var runManagerType = Type.GetType("RunManager, Assembly-CSharp");
            if (runManagerType != null)
            {
                // Static is included because "instance" is read later with a null target, which
                // only works for a static field.
                const BindingFlags anyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                runManagerInstanceField = runManagerType.GetField("instance", anyInstance);
                previousRunLevelField = runManagerType.GetField("previousRunLevel", anyInstance);
                levelPreviousField = runManagerType.GetField("levelPrevious", anyInstance);
                levelCurrentField = runManagerType.GetField("levelCurrent", anyInstance);
                levelsField = runManagerType.GetField("levels", anyInstance);
                levelArenaField = runManagerType.GetField("levelArena", anyInstance);
            }

            var levelType = Type.GetType("Level, Assembly-CSharp");
            if (levelType != null)
            {
                const BindingFlags anyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // The Unity object name, matched against the round name or raw level name when
                // searching.
                unityObjectNameProperty = levelType.GetProperty("name", anyInstance);
                levelNarrativeNameField = levelType.GetField("NarrativeName", anyInstance);
                levelNarrativeLocalizedField = levelType.GetField("NarrativeNameLocalized", anyInstance);
            }

            var assetType = Type.GetType("LocalizedAsset, Assembly-CSharp");
            if (assetType != null)
            {
                // Takes the first public single-parameter overload; it is invoked later with one
                // null argument.
                getLocalizedStringMethod = assetType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(static m => m.Name == "GetLocalizedString" && m.GetParameters().Length == 1);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns null whenever the run manager, the localized-name field or the lookup method is
    /// missing, no candidate matches, or any reflection call throws.
    /// </summary>
    private static string TryResolveGameLevelName(string rawLevel, string roundToken)
    {
        try
        {
            EnsureReflection();
            var runManager = runManagerInstanceField?.GetValue(null);
            if (runManager == null || levelNarrativeLocalizedField == null || getLocalizedStringMethod == null)
            {
                return null;
            }

            var roundName = "";
            if (!string.IsNullOrEmpty(roundToken))
            {
                // The round name is the part after the first colon, so "3:Name" gives "Name". A
                // missing or trailing colon keeps the whole token.
                var colon = roundToken.IndexOf(':');
                roundName = colon >= 0 && colon + 1 < roundToken.Length
                    ? roundToken.Substring(colon + 1)
                    : roundToken;
            }

            foreach (var candidate in EnumerateCandidateLevels(runManager))
            {
                if (candidate == null)
                {
                    continue;
                }

                var objectName = unityObjectNameProperty?.GetValue(candidate, null) as string;
                var narrativeName = levelNarrativeNameField?.GetValue(candidate) as string;
                // A candidate matches if its object name or narrative name equals either the round
                // name or the raw level name. The first match with a non-blank localized string
                // wins, so the enumeration order sets priority.
                var matches =
                    (!string.IsNullOrEmpty(roundName)
                        && (string.Equals(objectName, roundName, StringComparison.Ordinal)
                            || string.Equals(narrativeName, roundName, StringComparison.Ordinal))) ||
                    (!string.IsNullOrEmpty(rawLevel)
                        && (string.Equals(narrativeName, rawLevel, StringComparison.Ordinal)
                            || string.Equals(objectName, rawLevel, StringComparison.Ordinal)));

                if (!matches)
                {
                    continue;
                }

                var asset = levelNarrativeLocalizedField.GetValue(candidate);
                if (asset == null)
                {
                    continue;
                }

                // The single argument is passed as null.
                var localized = getLocalizedStringMethod.Invoke(asset, new object[1]) as string;
                if (!string.IsNullOrWhiteSpace(localized))
                {
                    return localized;
                }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Yields the previous-run and previous levels first, then the current level, then every entry
    /// of levels and levelArena. Entries may be null or repeated, and the caller skips nulls.
    /// </summary>
    private static IEnumerable<object> EnumerateCandidateLevels(object runManager)
    {
        yield return previousRunLevelField?.GetValue(runManager);
        yield return levelPreviousField?.GetValue(runManager);
        yield return levelCurrentField?.GetValue(runManager);

        if (levelsField?.GetValue(runManager) is IEnumerable levels)
        {
            foreach (var level in levels)
            {
                yield return level;
            }
        }

        if (levelArenaField?.GetValue(runManager) is IEnumerable arenaLevels)
        {
            foreach (var level in arenaLevels)
            {
                yield return level;
            }
        }
    }
}

/// <summary>
/// Delivery bookkeeping that must be filled during a round, verified against reports, allocated,
/// then Reset before the next round.
/// </summary>
internal sealed class MvpMeasurements
{
    /// <summary>
    /// Caps a committed non-rescue item value, so a value of 250000 is stored as 100000.
    /// </summary>
    private const float MaxItemValue = 100000f;
    /// <summary>
    /// Caps a single claim, both when a receipt is recorded and when it is read back in Claim.
    /// </summary>
    internal const float MaxDeliveryUnits = 20f;
    /// <summary>
    /// Bounds the local receipt table; once it is full, RecordReceipt refuses new items.
    /// </summary>
    internal const int MaxDeliveryReceipts = 4096;
    private readonly Dictionary<int, float> deliveryReceipts = new();
    /// <summary>
    /// Maps an item id to its committed value; rescue items always store 1.
    /// </summary>
    private readonly Dictionary<int, (float Value, bool Rescue)> committedDeliveries = new();
    /// <summary>
    /// Maps an actor number to the item ids that actor must confirm.
    /// </summary>
    private readonly Dictionary<int, HashSet<int>> expectedByActor = new();

    internal bool CommitDelivery(int itemId, float value, bool rescue)
    {
        // Rejects id 0, values that are zero, negative or non-finite, and repeat ids, so the first
        // commit of an item wins.
        if (itemId == 0 || !PositiveFinite(value) || committedDeliveries.ContainsKey(itemId)) return false;
        committedDeliveries.Add(itemId, (rescue ? 1f : Math.Min(MaxItemValue, value), rescue));
        return true;
    }

    internal bool RecordReceipt(int itemId, float units)
    {
        // Zero units pass ValidUnits here, but Claim later counts them as nothing.
        if (itemId == 0 || !ValidUnits(units)) return false;
        // A repeat id reports success but keeps the units recorded first.
        if (deliveryReceipts.ContainsKey(itemId)) return true;
        if (deliveryReceipts.Count >= MaxDeliveryReceipts) return false;
        // Units above 20 are stored as 20.
        deliveryReceipts.Add(itemId, Math.Min(MaxDeliveryUnits, units));
        return true;
    }

    internal IReadOnlyDictionary<int, float> SnapshotReceipts()
    {
        // A copy, so later receipts do not change a snapshot already taken and the caller cannot
        // edit the table.
        return new Dictionary<int, float>(deliveryReceipts);
    }

    internal void ExpectReceipts(int itemId, IEnumerable<int> actors)
    {
        foreach (var actor in actors)
        {
            // Sets absorb duplicates, so registering the same actor or item twice has no extra
            // effect.
            if (!expectedByActor.TryGetValue(actor, out var items))
                expectedByActor.Add(actor, items = new HashSet<int>());
            items.Add(itemId);
        }
    }

    internal bool TryVerifyReceipts(IEnumerable<PlayerRoundStats> reports, out string reason)
    {
        var reportedActors = new HashSet<int>();
        foreach (var report in reports)
        {
            var actor = report.ActorNumber;
            // Actor numbers must be positive and unique across the reports.
            if (actor <= 0 || !reportedActors.Add(actor))
            {
                reason = "the report roster contains a missing or duplicate actor";
                return false;
            }

            var receipts = report.DeliveryReceipts;
            if (expectedByActor.TryGetValue(actor, out var expected))
            {
                // SetEquals requires an expected actor to confirm exactly its expected items, no
                // more and no fewer. Zero units are still allowed.
                if (receipts == null || !expected.SetEquals(receipts.Keys)
                    || receipts.Values.Any(units => !ValidUnits(units)))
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

        // The second pass catches actors who were expected to confirm items but sent no report at
        // all.
        foreach (var actor in expectedByActor.Keys)
        {
            if (!reportedActors.Contains(actor))
            {
                reason = $"actor {actor} did not report after a delivery";
                return false;
            }
        }

        reason = "";
        return true;
    }

    internal void AllocateDeliveries(IEnumerable<PlayerRoundStats> reports)
    {
        // Materialized once because the array is walked for every committed item.
        var players = reports.ToArray();
        // Totals are zeroed first, so calling this again recomputes instead of accumulating.
        foreach (var player in players) player.Hauling = player.Rescue = 0f;
        foreach (var item in committedDeliveries)
        {
            // An item nobody claims adds nothing to anyone.
            var claimed = players.Sum(player => Claim(player, item.Key));
            if (claimed <= 0d) continue;
            // Shares are proportional to claims, with a floor of 1 on the divisor. Claims of 2 and
            // 1 on a value of 300 give 200 and 100. Claims of 0.25 and 0.25 give 75 each, leaving
            // 150 unassigned.
            var denominator = Math.Max(1d, claimed);
            foreach (var player in players)
            {
                var share = (float)(item.Value.Value * (Claim(player, item.Key) / denominator));
                // Rescue items carry the value 1, so claimants split a single rescue point into
                // fractions.
                if (item.Value.Rescue) player.Rescue += share; else player.Hauling += share;
            }
        }
    }

    private static float Claim(PlayerRoundStats player, int itemId)
    {
        // Missing dictionaries, missing items, and zero, negative or non-finite units count as 0;
        // larger claims are capped at 20.
        return player.DeliveryReceipts != null
            && player.DeliveryReceipts.TryGetValue(itemId, out var units) && PositiveFinite(units)
                ? Math.Min(MaxDeliveryUnits, units)
                : 0f;
    }

    internal void Reset()
    {
        // Clears all three tables, so commits, receipts and expectations never carry into the next
        // round.
        deliveryReceipts.Clear();
        committedDeliveries.Clear();
        expectedByActor.Clear();
    }

    private static bool PositiveFinite(float value)
    {
        // Stricter than ValidUnits, because it also rejects zero.
        return value > 0f && ValidUnits(value);
    }

    internal static bool ValidUnits(float units)
    {
        return !float.IsNaN(units) && !float.IsInfinity(units) && units >= 0f;
    }
}
