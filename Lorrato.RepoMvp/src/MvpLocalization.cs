/*
 * Turns the English award strings of a finished level into Japanese when the game's locale code
 * starts with "ja", and otherwise leaves them as they are. Localize is the entry point: it
 * rebuilds an AwardDisplay by passing each text field through a parser that recognises one fixed
 * English layout (exact status lines, prefixes, triple-space separators, " PTS" dividers). A
 * parser rewrites text only when it can fully parse it, and returns anything else unchanged. Game
 * types are reached by reflection, resolved lazily once into static fields shared by IsJapanese
 * and the level-name lookup. Any reflection failure yields false or null instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
namespace Lorrato.RepoMvp
{
    // Japanese surface is selected strictly by the game's own "language = japanese"
    // setting (SemiFunc.LocaleGetCode).
    internal static class MvpLocalization
    {
        /// <summary>
        /// Set before the lookups run, so resolution is attempted only once per process even if it
        /// throws partway. Fields not reached by then stay null, and every reader checks them for
        /// null.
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

        internal static bool IsJapanese()
        {
            // LocaleGetCode is invoked on every call, so a language change in the game is seen on
            // the next call. A missing method gives null, which counts as not Japanese, and any
            // exception also falls back to English.
            try
            {
                EnsureReflection();
                return IsJapaneseLocaleCode(localeGetCodeMethod?.Invoke(null, null) as string);
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsJapaneseLocaleCode(string code)
        {
            // A case-insensitive prefix test after trimming: "ja", "JA-jp" and " ja " all pass,
            // while null, empty or whitespace codes fail.
            return !string.IsNullOrWhiteSpace(code)
                && code.Trim().StartsWith("ja", StringComparison.OrdinalIgnoreCase);
        }

        internal static string HeaderPrefix(bool japanese)
        {
            return japanese ? "前回レベル  /  " : "LAST LEVEL  /  ";
        }

        internal static AwardDisplay Localize(AwardDisplay source, bool japanese, Func<string, string, string> levelNameResolver = null)
        {
            // For English the same instance comes back untouched. Otherwise a new AwardDisplay is
            // built, so the source is not altered. Text fields and each player's name and category
            // breakdown are translated, while Place, Total, GameOver, RoundToken and Sequence are
            // copied as they are. When a resolver is given, it is used instead of the
            // reflection-based game lookup.
            if (!japanese) return source;
            return new AwardDisplay
            {
                Level = LocalizeLevelName(source.Level, source.RoundToken, levelNameResolver),
                Mvp = LocalizeMvpLine(source.Mvp),
                Reverse = LocalizeReverseLine(source.Reverse),
                ScoreDetails = LocalizeScoreDetails(source.ScoreDetails),
                Rankings = LocalizeRankings(source.Rankings),
                Players = source.Players
                    .Select(player => new AwardPlayerRow(
                        player.Place,
                        LocalizePlayerName(player.Name),
                        player.Total,
                        LocalizeScoreDetails(player.PointsByCategory)))
                    .ToArray(),
                GameOver = source.GameOver,
                RoundToken = source.RoundToken,
                Sequence = source.Sequence
            };
        }

        internal static string LocalizeLevelName(string level, string roundToken, Func<string, string, string> customResolver = null)
        {
            // Resolution order is the resolver or game lookup first. If that gives nothing usable,
            // a blank level or the placeholder "LEVEL" (any case) becomes "レベル", and any other raw
            // name is kept in English.
            var resolved = customResolver != null ? customResolver(level, roundToken) : TryResolveGameLevelName(level, roundToken);
            if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
            if (string.IsNullOrWhiteSpace(level)
                || string.Equals(level, "LEVEL", StringComparison.OrdinalIgnoreCase))
                return "レベル";
            return level;
        }

        internal static string LocalizeMvpLine(string mvp)
        {
            if (string.IsNullOrEmpty(mvp)) return "";
            // Fixed status lines are matched exactly before the points parsers, because they carry
            // no " PTS  " divider.
            if (mvp == "MVP  DATA INCOMPLETE") return "MVP  データ不完全";
            if (mvp == "MVP  NO ACTIVITY") return "MVP  行動記録なし";

            // Example: "MVP  120 PTS  P1" parses to points "120" and name "P1", giving "MVP  120点
            // P1". "CO-MVP  " does not start with "MVP  ", so each prefix can only match its own
            // line.
            if (TryParsePtsAward(mvp, "SOLO  ", out var soloPts, out var soloName))
                return "ソロ  " + soloPts + "点  " + LocalizePlayerName(soloName);
            if (TryParsePtsAward(mvp, "MVP  ", out var mvpPts, out var mvpName))
                return "MVP  " + mvpPts + "点  " + LocalizePlayerName(mvpName);
            if (TryParsePtsAward(mvp, "CO-MVP  ", out var coPts, out var coName))
                return "共同MVP  " + coPts + "点  " + LocalizePlayerName(coName);
            return mvp;
        }

        internal static string LocalizeScoreDetails(string details)
        {
            if (string.IsNullOrEmpty(details)) return "";
            if (details == "Missing round data or host change. Ranking unavailable.")
                return "記録の不足またはホスト交代のため順位を表示できません";
            if (details == "NO ACTIVITY") return "行動記録なし";
            // Entries are separated by three spaces, and each has the shape "CATEGORY value",
            // split at its last space. Example: "HAUL 40   RESCUE 10" becomes "納品 40   救助 10".
            // Entries with no space, or whose category is not in the table, are kept trimmed but
            // untranslated.
            var entries = details.Split(new[] { "   " }, StringSplitOptions.RemoveEmptyEntries);
            // Text made only of spaces splits into no entries and is returned as given.
            if (entries.Length == 0) return details;
            var output = new string[entries.Length];
            for (var i = 0; i < entries.Length; i++)
            {
                var entry = entries[i].Trim();
                var lastSpace = entry.LastIndexOf(' ');
                if (lastSpace > 0)
                {
                    var category = entry.Substring(0, lastSpace);
                    var value = entry.Substring(lastSpace + 1);
                    if (CategoryNamesJa.TryGetValue(category, out var japaneseCategory))
                    {
                        output[i] = japaneseCategory + " " + value;
                        continue;
                    }
                }
                output[i] = entry;
            }
            // Rejoined with the same three-space separator, but any extra spaces around entries
            // are gone because each entry was trimmed.
            return string.Join("   ", output);
        }

        /// <summary>
        /// Ordinal, case-sensitive keys, so only the upper-case category names of the English
        /// detail text are translated.
        /// </summary>
        private static readonly Dictionary<string, string> CategoryNamesJa = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"HAUL", "納品"},
            {"ROOMS", "部屋"},
            {"VALUABLES", "貴重品"},
            {"RESCUE", "救助"},
            {"COMBAT", "戦闘"},
            {"CONTROL", "スタン"},
            {"SURVIVAL", "生存"},
            {"VERSATILE", "役割ボーナス"},
        };

        internal static string LocalizeRankings(string rankings)
        {
            if (string.IsNullOrEmpty(rankings)) return "";
            // The last "   #" is the split point, giving a leading part and a final entry.
            // Example: in "#1 A 50 PTS   #2 B 30 PTS" the split lands before "#2", and separator +
            // 3 skips the three spaces so the second part starts with "#".
            var separator = rankings.LastIndexOf("   #", StringComparison.Ordinal);
            if (separator >= 0)
            {
                var first = LocalizeSingleRanking(rankings.Substring(0, separator));
                var second = LocalizeSingleRanking(rankings.Substring(separator + 3));
                return first + "   " + second;
            }
            return LocalizeSingleRanking(rankings);
        }

        private static string LocalizeSingleRanking(string entry)
        {
            // Expects "#<place> <name> <points> PTS". Example: for "#2 Bo 35 PTS", firstSpace is 2
            // and place is 2. rest drops "#2 " and " PTS" (the 5 is the space after the place plus
            // the four-character suffix), leaving "Bo 35". The result is "2位 Bo 35点".
            if (!entry.StartsWith("#", StringComparison.Ordinal)
                || !entry.EndsWith(" PTS", StringComparison.Ordinal))
                return entry;
            var firstSpace = entry.IndexOf(' ');
            // firstSpace <= 1 means no digits sit between "#" and the space. The length test means
            // nothing is left for name and points.
            if (firstSpace <= 1 || firstSpace + 5 >= entry.Length) return entry;
            if (!int.TryParse(entry.Substring(1, firstSpace - 1), out var place)) return entry;
            var rest = entry.Substring(firstSpace + 1, entry.Length - firstSpace - 5);
            // Splitting at the last space keeps player names that contain spaces whole. Only the
            // final word becomes the points.
            var lastSpace = rest.LastIndexOf(' ');
            if (lastSpace <= 0) return entry;
            var name = LocalizePlayerName(rest.Substring(0, lastSpace));
            var points = rest.Substring(lastSpace + 1);
            return string.Format("{0}位 {1} {2}点", place, name, points);
        }

        internal static string LocalizeReverseLine(string reverse)
        {
            if (string.IsNullOrEmpty(reverse)) return "";
            if (reverse == "OOPS CHAMP  DATA INCOMPLETE") return "やらかし王  データ不完全";
            if (reverse == "OOPS CHAMP  N/A (SOLO)") return "やらかし王  対象外 (ソロ)";
            if (reverse == "OOPS CHAMP  NONE") return "やらかし王  該当なし";
            const string prefix = "OOPS CHAMP  ";
            // Expected layout is "OOPS CHAMP  <points> SETBACK  <name> / <reasons>". Example:
            // "OOPS CHAMP  30 SETBACK  P2 / 2 KOs, ENDED DOWN" yields "やらかし王  30点  P2 / 死亡2回,
            // 終了時ダウン".
            if (!reverse.StartsWith(prefix, StringComparison.Ordinal)) return reverse;
            const string setback = " SETBACK  ";
            var afterOops = prefix.Length;
            var setbackIndex = reverse.IndexOf(setback, afterOops, StringComparison.Ordinal);
            // Rejects a missing " SETBACK  " divider and an empty points field.
            if (setbackIndex <= afterOops) return reverse;
            var points = reverse.Substring(afterOops, setbackIndex - afterOops);
            var afterName = setbackIndex + setback.Length;
            // Searching from the end keeps a name that contains " / " inside the name. A line with
            // no " / " at all gives -1 and is returned in English.
            var reasonsIndex = reverse.LastIndexOf(" / ", StringComparison.Ordinal);
            if (reasonsIndex < afterName) return reverse;
            var playerName = LocalizePlayerName(reverse.Substring(afterName, reasonsIndex - afterName));
            var reasonsRaw = reverse.Substring(reasonsIndex + 3);
            var localizedReasons = LocalizeOopsReasons(reasonsRaw);
            // If the reasons translate to nothing, the slash and reasons are dropped from the
            // output.
            if (!string.IsNullOrEmpty(localizedReasons))
                return "やらかし王  " + points + "点  " + playerName + " / " + localizedReasons;
            return "やらかし王  " + points + "点  " + playerName;
        }

        internal static string LocalizeOopsReasons(string reasonsRaw)
        {
            if (string.IsNullOrWhiteSpace(reasonsRaw)) return "";
            // Splits on ", " and drops empty pieces. Each trimmed reason is translated on its own,
            // and unknown ones pass through unchanged.
            var reasons = reasonsRaw.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries);
            var output = new string[reasons.Length];
            for (var i = 0; i < reasons.Length; i++)
                output[i] = LocalizeSingleOopsReason(reasons[i].Trim());
            return string.Join(", ", output);
        }

        private static string LocalizeSingleOopsReason(string reason)
        {
            // Order: longer/specific suffixes first (" HARD HITS" before " HITS").
            if (reason == "ENDED DOWN") return "終了時ダウン";
            // Examples: "3 KOs" becomes "死亡3回", "45 DMG" becomes "被ダメ45", and "12s DOWN" becomes
            // "ダウン12秒", where the "s" is removed with the suffix.
            if (reason.EndsWith(" KOs", StringComparison.Ordinal))
                return "死亡" + reason.Substring(0, reason.Length - " KOs".Length) + "回";
            if (reason.EndsWith(" DMG", StringComparison.Ordinal))
                return "被ダメ" + reason.Substring(0, reason.Length - " DMG".Length);
            if (reason.EndsWith(" HARD HITS", StringComparison.Ordinal))
                return "大ダメ" + reason.Substring(0, reason.Length - " HARD HITS".Length) + "回";
            if (reason.EndsWith(" HITS", StringComparison.Ordinal))
                return "被弾" + reason.Substring(0, reason.Length - " HITS".Length) + "回";
            if (reason.EndsWith(" LOW-HP", StringComparison.Ordinal))
                return "瀕死" + reason.Substring(0, reason.Length - " LOW-HP".Length) + "回";
            if (reason.EndsWith("s DOWN", StringComparison.Ordinal))
                return "ダウン" + reason.Substring(0, reason.Length - "s DOWN".Length) + "秒";
            return reason;
        }

        /// <summary>
        /// Succeeds only when the line starts with the prefix and a " PTS  " divider follows with
        /// at least one character of points before it. The name is everything after the divider and
        /// may be empty. On failure both outs are empty strings.
        /// </summary>
        private static bool TryParsePtsAward(string line, string prefix, out string points, out string playerName)
        {
            points = "";
            playerName = "";
            if (!line.StartsWith(prefix, StringComparison.Ordinal)) return false;
            var afterPrefix = prefix.Length;
            const string divider = " PTS  ";
            var divIndex = line.IndexOf(divider, afterPrefix, StringComparison.Ordinal);
            if (divIndex <= afterPrefix) return false;
            points = line.Substring(afterPrefix, divIndex - afterPrefix);
            playerName = line.Substring(divIndex + divider.Length);
            return true;
        }

        private static string LocalizePlayerName(string name)
        {
            // Only this exact placeholder is translated. Every real player name passes through as
            // is.
            return name == "UNKNOWN PLAYER" ? "不明なプレイヤー" : name;
        }

        private static void EnsureReflection()
        {
            // Type names are looked up in Assembly-CSharp, and a type that is not found leaves its
            // whole group of fields null. Fields are searched with both Static and Instance flags.
            // runManagerInstanceField is later read with a null target, as a static field.
            if (reflectionResolved) return;
            reflectionResolved = true;
            try
            {
                localeGetCodeMethod = Type.GetType("SemiFunc, Assembly-CSharp")?
                    .GetMethod("LocaleGetCode", BindingFlags.Public | BindingFlags.Static);
                var runManagerType = Type.GetType("RunManager, Assembly-CSharp");
                if (runManagerType != null)
                {
                    runManagerInstanceField = runManagerType.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                    previousRunLevelField = runManagerType.GetField("previousRunLevel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                    levelPreviousField = runManagerType.GetField("levelPrevious", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                    levelCurrentField = runManagerType.GetField("levelCurrent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                    levelsField = runManagerType.GetField("levels", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                    levelArenaField = runManagerType.GetField("levelArena", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                }
                var runLevelType = Type.GetType("Level, Assembly-CSharp");
                if (runLevelType != null)
                {
                    unityObjectNameProperty = runLevelType.GetProperty("name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    levelNarrativeNameField = runLevelType.GetField("NarrativeName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    levelNarrativeLocalizedField = runLevelType.GetField("NarrativeNameLocalized", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                var localizedAssetType = Type.GetType("LocalizedAsset, Assembly-CSharp");
                if (localizedAssetType != null)
                {
                    // Takes the first public instance overload named GetLocalizedString that has
                    // exactly one parameter.
                    getLocalizedStringMethod = localizedAssetType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m => m.Name == "GetLocalizedString" && m.GetParameters().Length == 1);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the game's localized narrative name for the level. It returns null when
        /// reflection is unavailable, when no candidate matches, or when every match yields a blank
        /// string.
        /// </summary>
        private static string TryResolveGameLevelName(string rawLevel, string roundToken)
        {
            try
            {
                EnsureReflection();
                var runManager = runManagerInstanceField?.GetValue(null);
                if (runManager == null || levelNarrativeLocalizedField == null || getLocalizedStringMethod == null)
                    return null;
                string tokenLevel = "";
                if (!string.IsNullOrEmpty(roundToken))
                {
                    // The round token's text after the first colon is the level identifier, so
                    // "7:LevelA" gives "LevelA". A token without a colon, or one ending in a
                    // colon, is used whole.
                    var colon = roundToken.IndexOf(':');
                    tokenLevel = colon >= 0 && colon + 1 < roundToken.Length ? roundToken.Substring(colon + 1) : roundToken;
                }

                foreach (var level in EnumerateCandidateLevels(runManager))
                {
                    if (level == null) continue;
                    var unityName = unityObjectNameProperty?.GetValue(level, null) as string;
                    var narrativeName = levelNarrativeNameField?.GetValue(level) as string;
                    // A level matches if its Unity object name or NarrativeName equals the token
                    // identifier, or if either equals the raw English level text. All comparisons
                    // are ordinal and case-sensitive.
                    bool matches = (!string.IsNullOrEmpty(tokenLevel)
                        && (string.Equals(unityName, tokenLevel, StringComparison.Ordinal)
                            || string.Equals(narrativeName, tokenLevel, StringComparison.Ordinal)))
                        || (!string.IsNullOrEmpty(rawLevel)
                            && (string.Equals(narrativeName, rawLevel, StringComparison.Ordinal)
                                || string.Equals(unityName, rawLevel, StringComparison.Ordinal)));
                    if (!matches) continue;
                    var localizedString = levelNarrativeLocalizedField.GetValue(level);
                    if (localizedString == null) continue;
                    // Invoked with one null argument. A blank result moves on to the next
                    // candidate instead of returning.
                    var resolved = getLocalizedStringMethod.Invoke(localizedString, new object[1]) as string;
                    if (!string.IsNullOrWhiteSpace(resolved))
                        return resolved;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Candidates are yielded in a fixed order: previousRunLevel, levelPrevious, levelCurrent,
        /// then every entry of levels and levelArena. A match in the three single fields therefore
        /// wins over the lists. Enumeration is lazy, so later fields are read only if earlier
        /// candidates fail. A field value that is not enumerable is skipped, and null entries are
        /// filtered by the caller.
        /// </summary>
        private static IEnumerable<object> EnumerateCandidateLevels(object runManager)
        {
            yield return previousRunLevelField?.GetValue(runManager);
            yield return levelPreviousField?.GetValue(runManager);
            yield return levelCurrentField?.GetValue(runManager);
            if (levelsField?.GetValue(runManager) is System.Collections.IEnumerable levels)
                foreach (var level in levels) yield return level;
            if (levelArenaField?.GetValue(runManager) is System.Collections.IEnumerable arenas)
                foreach (var level in arenas) yield return level;
        }
    }
}
