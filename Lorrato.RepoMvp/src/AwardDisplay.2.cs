/*
 * Plain holder for one award result: level, MVP, reverse, score-detail and ranking text, a
 * game-over flag and counters.
 */
namespace Lorrato.RepoMvp
{
    internal sealed class AwardDisplay
    {
        internal bool GameOver;
        internal int Sequence;
        internal string Level = "";
        internal string Mvp = "";
        internal string Reverse = "";
        internal string ScoreDetails = "";
        internal string Rankings = "";
        internal string RoundToken = "";
    }
}
