/*
 * Plain data carriers for one round's results: AwardDisplay holds the board's text fields, flags
 * and ordered player rows, and AwardPlayerRow is one immutable player entry set only through its
 * constructor.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Realtime;
using Photon.Pun;
using UnityEngine;

namespace Lorrato.RepoMvp
{
    internal sealed class AwardDisplay
    {
        internal string Level = "";
        internal string Mvp = "";
        internal string Highlight = "";
        internal string ScoreDetails = "";
        internal string Rankings = "";
        internal string RoundToken = "";
        /// <summary>
        /// Defaults to an empty array rather than null, so Render's length checks and paging work
        /// when no rows were assigned.
        /// </summary>
        internal AwardPlayerRow[] Players = Array.Empty<AwardPlayerRow>();
        internal int Sequence;
        internal bool GameOver;
    }

    internal sealed class AwardPlayerRow
    {
        internal AwardPlayerRow(int place, string name, float total, string pointsByCategory,
            string titleKey = "")
        {
            Place = place;
            Name = name;
            Total = total;
            PointsByCategory = pointsByCategory;
            TitleKey = titleKey;
        }

        internal readonly int Place;
        internal readonly string Name;
        internal readonly float Total;
        internal readonly string PointsByCategory;
        internal readonly string TitleKey;
    }
}
