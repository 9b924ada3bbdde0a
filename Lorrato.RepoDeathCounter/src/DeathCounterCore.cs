/*
 * Keeps per-player death tallies in dictionaries the caller owns, keyed by a resolved player key,
 * with a display name and the time of the last accepted death kept alongside. TryRecordDeath
 * resolves the key, ignores repeats that fall inside a time window, and otherwise increments the
 * count. BuildSnapshot/ApplySnapshot and Serialize/Deserialize turn counts and names into
 * index-aligned arrays or tab-separated lines, both in ordinal key order, and back again.
 * BuildDisplayEntries merges counts with currently visible players, and CalculateOverlayPage
 * splits such a list into pages of columns and rows. Only counts and names move through these
 * conversions; the last-death-time dictionary is neither cleared nor persisted here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Lorrato.RepoDeathCounter
{
    internal static class DeathCounterCore
    {
        /// <summary>
        /// Deaths count everywhere except when the caller reports a shop.
        /// </summary>
        internal static bool ShouldCountDeath(bool isShop)
        {
            return !isShop;
        }

        /// <summary>
        /// Counts are reset on game over only in the arena case.
        /// </summary>
        internal static bool ShouldResetForGameOver(bool isArena)
        {
            return isArena;
        }

        internal static bool TryRecordDeath(
            Dictionary<string, int> counts,
            Dictionary<string, string> names,
            Dictionary<string, float> lastAcceptedDeathTime,
            string stableId,
            string playerName,
            float now,
            float duplicateWindowSeconds,
            out string key,
            out int newCount)
        {
            // When both the stable ID and the name are blank, the key is empty and the method
            // returns false with newCount 0.
            key = ResolvePlayerKey(stableId, playerName);
            newCount = 0;
            if (string.IsNullOrEmpty(key))
                return false;

            // A negative window is clamped to zero, which turns off duplicate suppression, because
            // no elapsed value can be both >= 0 and < 0.
            if (duplicateWindowSeconds < 0f)
                duplicateWindowSeconds = 0f;

            float previous;
            if (lastAcceptedDeathTime.TryGetValue(key, out previous))
            {
                float elapsed = now - previous;
                // Example with a 2 s window and a previous death at 10.0: now 11.5 gives elapsed
                // 1.5, so the death is rejected and the existing count is reported. A now earlier
                // than the previous time makes elapsed negative, and that death is accepted.
                if (elapsed >= 0f && elapsed < duplicateWindowSeconds)
                {
                    counts.TryGetValue(key, out newCount);
                    return false;
                }
            }

            // The timestamp moves only for accepted deaths, so the window is measured from the
            // last counted death. With a 2 s window, reports at 10, 11 and 12 count at 10 and 12,
            // because 12 - 10 is not < 2.
            lastAcceptedDeathTime[key] = now;
            int current;
            counts.TryGetValue(key, out current);
            // A stored negative count is treated as 0, and the increment stops at int.MaxValue
            // instead of wrapping.
            if (current < 0)
                current = 0;
            newCount = current == int.MaxValue ? int.MaxValue : current + 1;
            counts[key] = newCount;
            // A blank name leaves any earlier stored name in place.
            if (!string.IsNullOrWhiteSpace(playerName))
                names[key] = CleanTsvField(playerName).Trim();
            return true;
        }

        /// <summary>
        /// A stable ID wins over the name. The "name:" prefix keeps name-based keys apart from
        /// stable IDs that lack that prefix. Tabs and line breaks become spaces so the key fits in
        /// one TSV field.
        /// </summary>
        internal static string ResolvePlayerKey(string stableId, string playerName)
        {
            if (!string.IsNullOrWhiteSpace(stableId))
                return CleanTsvField(stableId).Trim();

            // Photon player IDs are session-local. The display name is the best
            // process-restart-safe identity available across sessions and in the
            // Logic panel, so the plugin does not invent a per-session synthetic ID.
            if (!string.IsNullOrWhiteSpace(playerName))
                return "name:" + CleanTsvField(playerName).Trim();
            // An empty key tells callers that no usable identity was given.
            return "";
        }

        internal static List<KeyValuePair<string, int>> BuildDisplayEntries(
            Dictionary<string, int> counts,
            Dictionary<string, string> visiblePlayers)
        {
            // Recorded counts come first, in dictionary enumeration order, followed by visible
            // players that have no count, each shown as 0; nothing is sorted here.
            List<KeyValuePair<string, int>> entries =
                new List<KeyValuePair<string, int>>(counts.Count + visiblePlayers.Count);
            foreach (KeyValuePair<string, int> pair in counts)
            {
                if (!string.IsNullOrWhiteSpace(pair.Key) && pair.Value >= 0)
                    entries.Add(pair);
            }

            foreach (KeyValuePair<string, string> visible in visiblePlayers)
            {
                if (!string.IsNullOrWhiteSpace(visible.Key) &&
                    !counts.ContainsKey(visible.Key))
                {
                    entries.Add(new KeyValuePair<string, int>(visible.Key, 0));
                }
            }
            return entries;
        }

        /// <summary>
        /// Every listed character becomes '_'. A null or whitespace-only result becomes "_", so the
        /// file name is never empty.
        /// </summary>
        internal static string SanitizeFileName(string value, char[] invalidCharacters)
        {
            string result = value ?? "";
            foreach (char character in invalidCharacters)
                result = result.Replace(character, '_');

            return string.IsNullOrWhiteSpace(result) ? "_" : result;
        }

        internal static void BuildSnapshot(
            Dictionary<string, int> counts,
            Dictionary<string, string> names,
            out string[] ids,
            out int[] deathCounts,
            out string[] playerNames)
        {
            // IDs are sorted ordinally so the three output arrays come out in a fixed order and
            // line up by index; a missing name becomes "".
            List<string> orderedIds = new List<string>();
            foreach (KeyValuePair<string, int> pair in counts)
            {
                if (!string.IsNullOrWhiteSpace(pair.Key) && pair.Value >= 0)
                    orderedIds.Add(pair.Key);
            }
            orderedIds.Sort(StringComparer.Ordinal);

            ids = new string[orderedIds.Count];
            deathCounts = new int[orderedIds.Count];
            playerNames = new string[orderedIds.Count];
            for (int i = 0; i < orderedIds.Count; i++)
            {
                string id = orderedIds[i];
                ids[i] = id;
                deathCounts[i] = counts[id];
                string name;
                playerNames[i] = names.TryGetValue(id, out name) ? name : "";
            }
        }

        internal static void ApplySnapshot(
            string[] ids,
            int[] deathCounts,
            string[] playerNames,
            Dictionary<string, int> counts,
            Dictionary<string, string> names)
        {
            // Both dictionaries are cleared first so the snapshot fully replaces the state. Pairs
            // are limited to the shorter of ids and deathCounts, and a name is taken only where
            // its index exists. For a repeated ID, the later entry wins.
            counts.Clear();
            names.Clear();
            int count = Math.Min(ids.Length, deathCounts.Length);
            for (int i = 0; i < count; i++)
            {
                string id = ids[i];
                int total = deathCounts[i];
                if (string.IsNullOrWhiteSpace(id) || total < 0)
                    continue;

                counts[id] = total;
                if (i < playerNames.Length && !string.IsNullOrWhiteSpace(playerNames[i]))
                    names[id] = playerNames[i];
            }
        }

        internal static void CalculateOverlayPage(
            int itemCount,
            int rowsPerColumn,
            int maxColumns,
            int requestedPage,
            out int pageIndex,
            out int pageCount,
            out int startIndex,
            out int visibleCount,
            out int visibleColumns)
        {
            // Inputs are clamped so that a page holds at least one row in one column and the
            // division below never sees zero.
            itemCount = Math.Max(0, itemCount);
            rowsPerColumn = Math.Max(1, rowsPerColumn);
            maxColumns = Math.Max(1, maxColumns);

            // The product is computed in long and capped at int.MaxValue. pageCount is a ceiling
            // division and is 1 for an empty list.
            long perPageLong = (long)rowsPerColumn * maxColumns;
            int perPage = perPageLong > int.MaxValue ? int.MaxValue : (int)perPageLong;
            pageCount = itemCount == 0
                ? 1
                : (int)(((long)itemCount + perPage - 1L) / perPage);

            // The requested page wraps around, and negative values count back from the end.
            // Example: 23 items, 5 rows and 2 columns give perPage 10 and pageCount 3; page -1
            // becomes pageIndex 2, startIndex 20, visibleCount 3 and visibleColumns 1.
            pageIndex = requestedPage % pageCount;
            if (pageIndex < 0)
                pageIndex += pageCount;

            long startLong = (long)pageIndex * perPage;
            startIndex = startLong > int.MaxValue ? int.MaxValue : (int)startLong;
            visibleCount = Math.Min(perPage, Math.Max(0, itemCount - startIndex));

            // Give a partial final page exactly the columns it needs.
            visibleColumns = Math.Max(1, (visibleCount + rowsPerColumn - 1) / rowsPerColumn);
        }

        internal static string Serialize(
            Dictionary<string, int> counts,
            Dictionary<string, string> names)
        {
            // Writes one "id<TAB>count<TAB>name" line per entry, ending in '\n', sorted ordinally,
            // with counts formatted in the invariant culture. Entries with a negative count, or an
            // ID that is empty after cleaning, are left out.
            List<string> ids = new List<string>(counts.Keys);
            ids.Sort(StringComparer.Ordinal);

            StringBuilder builder = new StringBuilder();
            foreach (string id in ids)
            {
                int total;
                if (!counts.TryGetValue(id, out total) || total < 0)
                    continue;
                string safeId = CleanTsvField(id).Trim();
                if (string.IsNullOrEmpty(safeId))
                    continue;
                string safeName = "";
                string name;
                if (names.TryGetValue(id, out name))
                    safeName = CleanTsvField(name).Trim();

                builder.Append(safeId).Append('\t')
                    .Append(total.ToString(CultureInfo.InvariantCulture)).Append('\t')
                    .Append(safeName).Append('\n');
            }
            return builder.ToString();
        }

        internal static void Deserialize(
            string contents,
            Dictionary<string, int> counts,
            Dictionary<string, string> names)
        {
            // The dictionaries are cleared even when contents is empty, so loading empty text
            // leaves no counts.
            counts.Clear();
            names.Clear();
            if (string.IsNullOrEmpty(contents))
                return;

            using (StringReader reader = new StringReader(contents))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    string[] fields = line.Split('\t');
                    // Lines are skipped if they have fewer than two fields, a blank ID, or a count
                    // that is not a non-negative invariant-culture integer. Fields after the third
                    // are ignored.
                    if (fields.Length < 2 || string.IsNullOrWhiteSpace(fields[0]))
                        continue;
                    int total;
                    if (!int.TryParse(fields[1], NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out total) || total < 0)
                    {
                        continue;
                    }
                    // The ID is cleaned and trimmed the same way Serialize cleans it, so keys stay
                    // the same through a save and load; a repeated ID takes its last line's
                    // values.
                    string id = CleanTsvField(fields[0]).Trim();
                    if (string.IsNullOrEmpty(id))
                        continue;
                    counts[id] = total;
                    if (fields.Length >= 3 && !string.IsNullOrWhiteSpace(fields[2]))
                        names[id] = CleanTsvField(fields[2]).Trim();
                }
            }
        }

        /// <summary>
        /// Null becomes "", and tab, CR and LF become spaces, so a value cannot break the
        /// tab-separated line layout.
        /// </summary>
        private static string CleanTsvField(string value)
        {
            return (value ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}
