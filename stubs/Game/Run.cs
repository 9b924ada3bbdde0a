// Stand-in for the host game's run state: levels, the run manager, saves, the player roster and the
// static helpers. Only the members the plug-ins read or patch, doing the plain work.
using System.Collections.Generic;
using System.Linq;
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
    public Level levelMainMenu;
    public List<Level> levels = new List<Level>();
    public List<Level> levelArena = new List<Level>();
    public bool levelIsShop;
    public int levelsCompleted;

    private void Awake() => instance = this;

    /// <summary>Makes the level current, respawns the dead players, generates the level and loads its scene.</summary>
    public void SetLevel(Level level)
    {
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList) if (avatar.deadSet) avatar.ReviveAvatar();
        levelPrevious = levelCurrent;
        levelCurrent = level;
        levelIsShop = level == levelShop;
        LevelGenerator.Instance?.Generate();
        SceneManager.LoadScene(level.name);
    }

    /// <summary>The master client moves the run to the next level; a lost arena ends the run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, Level _nextLevel)
    {
        if (_levelFailed && SemiFunc.RunIsArena()) ResetProgress();
        else if (_completedLevel) levelsCompleted++;
        SetLevel(_nextLevel);
    }

    /// <summary>A guest follows the master client to the level it changed to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLevel(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        levelsCompleted = _levelsCompleted;
        SetLevel(levels.Concat(levelArena).Concat(new[] { levelLobby, levelShop, levelMainMenu }).First(level => level.name == _levelName));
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
    public static bool RunIsArena() => RunManager.instance.levelArena.Contains(RunManager.instance.levelCurrent);
    public static bool RunIsLevel() => RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;

    /// <summary>Called as a scene is left; leaving the game ends the session.</summary>
    public static void OnSceneSwitch(bool _gameOver, bool _leaveGame)
    {
    }

    /// <summary>On the host: a player hits another player with an object.</summary>
    public static void PlayerShopKeeperPhysObjectHitPlayerHost(PlayerAvatar _attacker, PlayerAvatar _victim, int _damage)
    {
        _victim.playerHealth.Hurt(_damage, false);
    }
}
