namespace Lorrato.RepoDeathCounter
{
    /// <summary>The screen corner the overlay is anchored to.</summary>
    public enum OverlayCorner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    /// <summary>The order of the overlay's player rows.</summary>
    public enum SortMode
    {
        DeathsAscending,
        DeathsDescending,
        NameAscending,
        NameDescending
    }
}
