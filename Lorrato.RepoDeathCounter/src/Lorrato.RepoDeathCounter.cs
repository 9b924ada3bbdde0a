/*
 * Keeps per-player death tallies in caller-owned dictionaries keyed by a player key, and turns
 * them into tab-separated text or parallel snapshot arrays and back again. Recording a death
 * updates three shared dictionaries together: counts, display names and the time of the last
 * accepted death. The same counts and names dictionaries feed Serialize and BuildSnapshot, while
 * Deserialize and ApplySnapshot replace their contents wholesale. Overlay paging is computed from
 * an item count alone. The localization class picks English or Japanese text from a locale code
 * that it reads by reflection and rechecks at most twice a second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrato.RepoDeathCounter
{
    /// <summary>
    /// Holds no state of its own; every dictionary is passed in and mutated in place, so callers
    /// must keep counts and names under the same keys.
    /// </summary>
    internal static class DeathCounterCore
    {
        internal static bool ShouldCountDeath(bool isShop)
        {
            return !isShop;
        }

        internal static bool ShouldResetForGameOver(bool isArena)
        {
            return isArena;
        }

        /// <summary>
        /// Returns true only when the death is accepted; on rejection newCount still reports the
        /// existing tally, or 0 if none. With a 2-second window and a last accepted death at 10.0,
        /// a death at 11.5 is rejected (gap 1.5) and one at 12.0 is counted. A negative gap, where
        /// now is earlier than the stored time, is also counted.
        /// </summary>
        internal static bool TryRecordDeath(Dictionary<string, int> counts, Dictionary<string, string> names, Dictionary<string, float> lastAcceptedDeathTime, string stableId, string playerName, float now, float duplicateWindowSeconds, out string key, out int newCount)
        {
            key = ResolvePlayerKey(stableId, playerName);
            newCount = 0;
            if (string.IsNullOrEmpty(key)) return false;
            // A negative window becomes zero, which makes the duplicate test below always false.
            if (duplicateWindowSeconds < 0f) duplicateWindowSeconds = 0f;

            if (lastAcceptedDeathTime.TryGetValue(key, out float last)
                && now - last >= 0f && now - last < duplicateWindowSeconds)
            {
                counts.TryGetValue(key, out newCount);
                return false;
            }

            // Only accepted deaths move the timestamp, so the window is measured from the last
            // counted death, not from the last attempt.
            lastAcceptedDeathTime[key] = now;
            counts.TryGetValue(key, out int current);
            // A stored negative tally restarts from zero, and int.MaxValue stays put instead of
            // wrapping to a negative number.
            if (current < 0) current = 0;
            newCount = current == int.MaxValue ? int.MaxValue : current + 1;
            counts[key] = newCount;
            // A blank name leaves any earlier name for this key in place.
            if (!string.IsNullOrWhiteSpace(playerName))
                names[key] = CleanTsvField(playerName).Trim();
            return true;
        }

        /// <summary>
        /// A stable id always wins; the name is used only when the id is blank, with the "name:"
        /// prefix marking name-based keys. An empty result makes TryRecordDeath reject the death.
        /// </summary>
        internal static string ResolvePlayerKey(string stableId, string playerName)
        {
            if (!string.IsNullOrWhiteSpace(stableId)) return CleanTsvField(stableId).Trim();
            if (!string.IsNullOrWhiteSpace(playerName)) return "name:" + CleanTsvField(playerName).Trim();
            return "";
        }

        /// <summary>
        /// Recorded tallies come first, in dictionary enumeration order, followed by a zero row for
        /// each visible key that has no tally yet; no sorting happens here.
        /// </summary>
        internal static List<KeyValuePair<string, int>> BuildDisplayEntries(Dictionary<string, int> counts, Dictionary<string, string> visiblePlayers)
        {
            List<KeyValuePair<string, int>> entries = new List<KeyValuePair<string, int>>(counts.Count + visiblePlayers.Count);
            foreach (var pair in counts)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value < 0) continue;
                entries.Add(pair);
            }

            foreach (var pair in visiblePlayers)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || counts.ContainsKey(pair.Key)) continue;
                entries.Add(new KeyValuePair<string, int>(pair.Key, 0));
            }
            return entries;
        }

        /// <summary>
        /// Each listed character becomes '_', so "a/b" with '/' listed gives "a_b"; a null, empty
        /// or all-space result becomes "_".
        /// </summary>
        internal static string SanitizeFileName(string value, char[] invalidCharacters)
        {
            string safe = value ?? "";
            for (int i = 0; i < invalidCharacters.Length; i++)
                safe = safe.Replace(invalidCharacters[i], '_');
            return string.IsNullOrWhiteSpace(safe) ? "_" : safe;
        }

        /// <summary>
        /// Ordinal sorting gives the three parallel arrays the same order on every machine,
        /// whatever the dictionary order; a key with no stored name gets "".
        /// </summary>
        internal static void BuildSnapshot(Dictionary<string, int> counts, Dictionary<string, string> names,
            out string[] ids, out int[] deathCounts, out string[] playerNames)
        {
            List<string> sortedIds = new List<string>();
            foreach (var pair in counts)
            {
                if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value < 0) continue;
                sortedIds.Add(pair.Key);
            }
            sortedIds.Sort(StringComparer.Ordinal);

            ids = new string[sortedIds.Count];
            deathCounts = new int[sortedIds.Count];
            playerNames = new string[sortedIds.Count];
            for (int i = 0; i < sortedIds.Count; i++)
            {
                string id = sortedIds[i];
                ids[i] = id;
                deathCounts[i] = counts[id];
                playerNames[i] = names.TryGetValue(id, out string name) ? name : "";
            }
        }

        /// <summary>
        /// Existing entries are cleared first, so the snapshot fully replaces local state. Pairs
        /// stop at the shorter of ids and deathCounts, and the names array may be shorter still.
        /// Unlike Deserialize, fields are stored exactly as received.
        /// </summary>
        internal static void ApplySnapshot(string[] ids, int[] deathCounts, string[] playerNames,
            Dictionary<string, int> counts, Dictionary<string, string> names)
        {
            counts.Clear();
            names.Clear();
            int count = Math.Min(ids.Length, deathCounts.Length);
            for (int i = 0; i < count; i++)
            {
                string id = ids[i];
                int value = deathCounts[i];
                if (string.IsNullOrWhiteSpace(id) || value < 0) continue;
                counts[id] = value;
                if (i < playerNames.Length && !string.IsNullOrWhiteSpace(playerNames[i]))
                    names[id] = playerNames[i];
            }
        }

        /// <summary>
        /// Example: 25 items, 10 rows and 2 columns give a page size of 20 and two pages. A
        /// requested page of 3 or -1 wraps to index 1, which starts at 20 and shows 5 items in 1
        /// column. Zero items still yield one page, with 0 visible and 1 column.
        /// </summary>
        internal static void CalculateOverlayPage(int itemCount, int rowsPerColumn, int maxColumns, int requestedPage,
            out int pageIndex, out int pageCount, out int startIndex, out int visibleCount, out int visibleColumns)
        {
            itemCount = Math.Max(0, itemCount);
            rowsPerColumn = Math.Max(1, rowsPerColumn);
            maxColumns = Math.Max(1, maxColumns);

            // The long arithmetic keeps large row and column values from overflowing the page size
            // or the page offset.
            long itemsPerPage = (long)rowsPerColumn * maxColumns;
            int pageSize = itemsPerPage > int.MaxValue ? int.MaxValue : (int)itemsPerPage;
            pageCount = itemCount == 0 ? 1 : (int)(((long)itemCount + pageSize - 1L) / pageSize);

            pageIndex = requestedPage % pageCount;
            if (pageIndex < 0) pageIndex += pageCount;

            long offset = (long)pageIndex * pageSize;
            startIndex = offset > int.MaxValue ? int.MaxValue : (int)offset;
            visibleCount = Math.Min(pageSize, Math.Max(0, itemCount - startIndex));
            visibleColumns = Math.Max(1, (visibleCount + rowsPerColumn - 1) / rowsPerColumn);
        }

        /// <summary>
        /// Writes one "id&lt;TAB&gt;count&lt;TAB&gt;name" row per key in ordinal order. Negative
        /// tallies and keys that are blank after cleaning are skipped.
        /// </summary>
        internal static string Serialize(Dictionary<string, int> counts, Dictionary<string, string> names)
        {
            List<string> ids = new List<string>(counts.Keys);
            ids.Sort(StringComparer.Ordinal);
            StringBuilder builder = new StringBuilder();
            foreach (string id in ids)
            {
                if (!counts.TryGetValue(id, out int deaths) || deaths < 0) continue;
                // Cleaning the id and name keeps embedded tabs or line breaks from splitting a
                // row.
                string cleanId = CleanTsvField(id).Trim();
                if (string.IsNullOrEmpty(cleanId)) continue;
                string name = names.TryGetValue(id, out string n) ? CleanTsvField(n).Trim() : "";
                builder.Append(cleanId).Append('\t')
                    .Append(deaths.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(name).Append('\n');
            }
            return builder.ToString();
        }

        /// <summary>
        /// The dictionaries are cleared even when the text is empty. Rows are skipped when blank,
        /// when they have fewer than two fields, a blank id, or a count that is non-numeric or
        /// negative. A later row with the same id overwrites an earlier one, and fields past the
        /// third are ignored.
        /// </summary>
        internal static void Deserialize(string contents, Dictionary<string, int> counts, Dictionary<string, string> names)
        {
            counts.Clear();
            names.Clear();
            if (string.IsNullOrEmpty(contents)) return;

            using (StringReader reader = new StringReader(contents))
            {
                string row;
                while ((row = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(row)) continue;
                    string[] fields = row.Split(new[] { '\t' });
                    if (fields.Length < 2 || string.IsNullOrWhiteSpace(fields[0])) continue;
                    if (!int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int deaths) || deaths < 0) continue;
                    string id = CleanTsvField(fields[0]).Trim();
                    if (string.IsNullOrEmpty(id)) continue;
                    counts[id] = deaths;
                    if (fields.Length >= 3 && !string.IsNullOrWhiteSpace(fields[2]))
                        names[id] = CleanTsvField(fields[2]).Trim();
                }
            }
        }

        /// <summary>
        /// Null becomes "", and tab, LF and CR each become a space, so a value can never break the
        /// tab-separated row layout.
        /// </summary>
        private static string CleanTsvField(string value)
        {
            return (value ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
    }

    /// <summary>
    /// The language check is cached for 0.5 seconds after a successful read and 1 second after a
    /// failure, so the text helpers below can be called every frame.
    /// </summary>
    internal static class DeathCounterLocalization
    {
        private static bool localeMethodResolved;
        private static MethodInfo localeGetCodeMethod;
        private static Func<string> localeGetCodeDelegate;
        private static bool hasCachedLocale;
        private static float nextLocaleCheckTime;
        private static bool cachedIsJapanese;

        public static bool IsJapanese()
        {
            float now = Time.unscaledTime;
            if (hasCachedLocale && now < nextLocaleCheckTime) return cachedIsJapanese;

            try
            {
                // Lookup happens once even when the type or method is absent; after that the code
                // is null and English is chosen.
                if (!localeMethodResolved)
                {
                    Type semiFunc = AccessTools.TypeByName("SemiFunc");
                    localeGetCodeMethod = semiFunc == null
                        ? null
                        : AccessTools.Method(semiFunc, "LocaleGetCode");
                    // With throwOnBindFailure set to false, a signature mismatch gives null here,
                    // and the slower Invoke path below is used instead.
                    if (localeGetCodeMethod != null)
                        localeGetCodeDelegate = Delegate.CreateDelegate(
                            typeof(Func<string>), localeGetCodeMethod, false) as Func<string>;
                    localeMethodResolved = true;
                }

                string code = localeGetCodeDelegate != null
                    ? localeGetCodeDelegate()
                    : localeGetCodeMethod?.Invoke(null, null) as string;
                // Any code that starts with "ja", ignoring case (for example "ja-JP" or "JA"),
                // counts as Japanese.
                cachedIsJapanese = code != null
                    && code.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
                hasCachedLocale = true;
                nextLocaleCheckTime = now + 0.5f;
                return cachedIsJapanese;
            }
            catch
            {
                // A failure keeps the previous answer, English if none, and waits a full second
                // before trying again.
                hasCachedLocale = true;
                nextLocaleCheckTime = now + 1f;
                return cachedIsJapanese;
            }
        }

        public static string Title() { return IsJapanese() ? "死亡回数" : "PLAYER DEATHS"; }

        public static string SubtitleWithHotkey(int count, string key)
        {
            return IsJapanese()
                ? count + "人参加中  |  " + key + " 非表示"
                : count + " PLAYERS  |  " + key + " HIDE";
        }

        public static string SubtitleRecorded(int count)
        {
            if (IsJapanese()) return count + "人記録済み";
            // Only the English text switches to the singular for a single player.
            return count == 1 ? "1 PLAYER RECORDED" : count + " PLAYERS RECORDED";
        }

        public static string TotalBadge(long totalDeaths)
        {
            return IsJapanese() ? "合計  " + totalDeaths : "TOTAL  " + totalDeaths;
        }

        public static string NoPlayersYet() { return IsJapanese() ? "記録なし" : "NO PLAYERS YET"; }

        /// <summary>
        /// Both empty-state texts share the same Japanese wording and differ only in English.
        /// </summary>
        public static string NoDeathsRecorded() { return IsJapanese() ? "記録なし" : "NO DEATHS RECORDED"; }

        /// <summary>
        /// The page and player numbers are inserted exactly as given, so the caller decides whether
        /// they are one-based.
        /// </summary>
        public static string PageFooter(int page, int pageCount, int firstShown, int lastShown, int totalCount)
        {
            return IsJapanese()
                ? "ページ " + page + "/" + pageCount + "  |  " + firstShown + "-" + lastShown + " / " + totalCount + "人"
                : "PAGE " + page + "/" + pageCount + "  |  PLAYERS " + firstShown + "-" + lastShown + " OF " + totalCount;
        }

        /// <summary>
        /// These prefixes end with their own separator and spaces because the text that follows is
        /// appended to them directly.
        /// </summary>
        public static string LastLevelPrefix() { return IsJapanese() ? "前回レベル / " : "LAST LEVEL / "; }

        public static string TopScoresPrefix() { return IsJapanese() ? "主な貢献  " : "TOP SCORES  "; }

        public static string NextPrefix() { return IsJapanese() ? "次点  " : "NEXT  "; }

        public static string UnknownPlayer() { return IsJapanese() ? "不明なプレイヤー" : "UNKNOWN PLAYER"; }
    }
}
