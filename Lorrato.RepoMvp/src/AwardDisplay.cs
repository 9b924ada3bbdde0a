/*
 * Plain data holders for one level's award results: AwardDisplay carries the display strings, a
 * game-over flag and a sequence number, and AwardPlayerRow holds one player entry whose fields are
 * fixed at construction.
 */
using System;

namespace Lorrato.RepoMvp
{
    internal sealed class AwardDisplay
    {
        internal string Level = "";
        internal string Mvp = "";
        internal string Reverse = "";
        internal string ScoreDetails = "";
        internal string Rankings = "";
        internal bool GameOver;
        internal int Sequence;
        internal string RoundToken = "";
        /// <summary>
        /// Starts as an empty array rather than null, so readers can take Length without a null
        /// check.
        /// </summary>
        internal AwardPlayerRow[] Players = Array.Empty<AwardPlayerRow>();
    }

    internal sealed class AwardPlayerRow
    {
        internal readonly int Place;
        internal readonly string Name;
        internal readonly float Total;
        internal readonly string PointsByCategory;

        internal AwardPlayerRow(int place, string name, float total, string pointsByCategory)
        {
            Place = place;
            Name = name;
            Total = total;
            PointsByCategory = pointsByCategory;
        }
    }
}
