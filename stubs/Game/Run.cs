// Stand-in for the host game's run state: levels, the run manager, saves, the player roster and the
// static helpers. Only the members the plug-ins read or patch, doing the plain work.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LocalizedAsset
{
    public readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

    /// <summary>The text for the game's language, or English; a null locale means the current one.</summary>
    public string GetLocalizedString(string locale)
    {
        string code = locale ?? SemiFunc.LocaleGetCode();
        return Texts.TryGetValue(code, out string text) || Texts.TryGetValue("en", out text) ? text : null;
    }
}

public class Level : Object
{
    public string NarrativeName;
    public LocalizedAsset NarrativeNameLocalized = new LocalizedAsset();
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public Level levelPrevious;
    public Level previousRunLevel;
    public Level levelLobby;
    public Level levelShop;
    public List<Level> levels = new List<Level>();
    public List<Level> levelArena = new List<Level>();
    public bool levelIsShop;
    public int levelsCompleted;

    private void Awake() => instance = this;

    /// <summary>Makes the level current and loads its scene.</summary>
    public void SetLevel(Level level)
    {
        levelPrevious = levelCurrent;
        levelCurrent = level;
        levelIsShop = level == levelShop;
        SceneManager.LoadScene(level.name);
    }

    /// <summary>Clears the run's progress, as the game does when a run ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetProgress()
    {
        levelsCompleted = 0;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public string saveFileCurrent = "";

    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake() => instance = this;
}

public static class SemiFunc
{
    public static string Language = "en";

    public static string LocaleGetCode() => Language;
    public static bool RunIsShop() => RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == RunManager.instance.levelShop;
    public static bool RunIsLobby() => RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == RunManager.instance.levelLobby;
    public static bool RunIsArena() => RunManager.instance.levelArena.Contains(RunManager.instance.levelCurrent);
    public static bool RunIsLevel() => RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;
}
