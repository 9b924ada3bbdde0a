/*
 * Supplies the overlay's text in Japanese or English, deciding on every call by asking the game
 * for its locale code. IsJapanese looks up SemiFunc.LocaleGetCode through Harmony's AccessTools
 * once, caches the MethodInfo in static fields, and invokes it on each call, so a language change
 * shows up on the next call. The text methods all go through IsJapanese and return their English
 * text when the lookup fails, throws, or yields no string.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace Lorrato.RepoDeathCounter
{
    internal static class DeathCounterLocalization
    {
        /// <summary>
        /// The flag is set after the first lookup even when nothing was found, so a missing method
        /// is not searched for again. If the lookup throws before the flag is set, the search is
        /// retried on the next call.
        /// </summary>
        private static bool localeMethodResolved;
        private static MethodInfo localeGetCodeMethod;

        public static bool IsJapanese()
        {
            try
            {
                // R.E.P.O. exposes gameplay locale through SemiFunc.LocaleGetCode()
                // ("ja" for Japanese). The reflection is cached and guarded so a game
                // update cannot make this plugin fail.
                if (!localeMethodResolved)
                {
                    Type handler = AccessTools.TypeByName("SemiFunc");
                    localeGetCodeMethod = handler == null
                        ? null
                        : AccessTools.Method(handler, "LocaleGetCode");
                    localeMethodResolved = true;
                }

                if (localeGetCodeMethod != null)
                {
                    // The method is invoked as a static method with no arguments. Any code
                    // starting with "ja", in any letter case, counts as Japanese.
                    string code = localeGetCodeMethod.Invoke(null, null) as string;
                    if (code != null)
                        return code.StartsWith("ja", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // Keep the English fallback if the game's private localization helper
                // changes or is unavailable during early Unity startup.
            }

            // English is the default whenever no Japanese locale code was obtained.
            return false;
        }

        public static string Title()
        {
            return IsJapanese() ? "死亡回数" : "PLAYER DEATHS";
        }

        public static string SubtitleWithHotkey(int count, string key)
        {
            // The count and the hotkey text are inserted as given, without formatting.
            return IsJapanese()
                ? string.Format("{0}人参加中  |  {1} 非表示", count, key)
                : string.Format("{0} PLAYERS  |  {1} HIDE", count, key);
        }

        public static string SubtitleRecorded(int count)
        {
            if (IsJapanese())
                return string.Format("{0}人記録済み", count);
            // English switches to the singular only for exactly 1; the Japanese form is the same
            // for every count.
            return count == 1
                ? "1 PLAYER RECORDED"
                : string.Format("{0} PLAYERS RECORDED", count);
        }

        public static string TotalBadge(long totalDeaths)
        {
            return IsJapanese()
                ? string.Format("合計  {0}", totalDeaths)
                : string.Format("TOTAL  {0}", totalDeaths);
        }

        public static string NoPlayersYet()
        {
            return IsJapanese() ? "記録なし" : "NO PLAYERS YET";
        }

        public static string NoDeathsRecorded()
        {
            // The Japanese text is the same as in NoPlayersYet, so the two empty states look alike
            // in Japanese.
            return IsJapanese() ? "記録なし" : "NO DEATHS RECORDED";
        }

        public static string PageFooter(int page, int pageCount, int firstShown,
            int lastShown, int totalCount)
        {
            // The caller supplies every number already in display form; this method only formats
            // them.
            return IsJapanese()
                ? string.Format("ページ {0}/{1}  |  {2}-{3} / {4}人",
                    page, pageCount, firstShown, lastShown, totalCount)
                : string.Format("PAGE {0}/{1}  |  PLAYERS {2}-{3} OF {4}",
                    page, pageCount, firstShown, lastShown, totalCount);
        }

        public static string LastLevelPrefix()
        {
            return IsJapanese() ? "前回レベル / " : "LAST LEVEL / ";
        }

        public static string TopScoresPrefix()
        {
            return IsJapanese() ? "主な貢献  " : "TOP SCORES  ";
        }

        public static string NextPrefix()
        {
            return IsJapanese() ? "次点  " : "NEXT  ";
        }

        public static string UnknownPlayer()
        {
            return IsJapanese() ? "不明なプレイヤー" : "UNKNOWN PLAYER";
        }
    }
}
