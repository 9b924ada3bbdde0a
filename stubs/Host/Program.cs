// Stand-in for the host game and its plug-in loader. Like the loader it loads every plug-in assembly
// from plugins/, creates each plug-in, fills the list of loaded plug-ins and raises the first scene;
// then it ticks frames and plays the stand-in game from commands (a file named on the command line, or
// standard input). Usage: Host [--data DIR] [--plugins DIR] [COMMAND-FILE]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

internal static partial class Program
{
    private const float FrameSeconds = 1f / 60f;
    private static readonly Dictionary<string, PlayerAvatar> Avatars = new Dictionary<string, PlayerAvatar>(StringComparer.OrdinalIgnoreCase);
    private static RunManager run;

    private static int Main(string[] args)
    {
        string dataDirectory = "host-data", commandFile = null, pluginFolder = Path.Combine(AppContext.BaseDirectory, "plugins");
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data") dataDirectory = args[++i];
            else if (args[i] == "--plugins") pluginFolder = args[++i];
            else commandFile = args[i];
        }
        // Unity chooses Application.persistentDataPath itself and offers no setter; here it comes
        // from --data (default host-data), and BepInEx's config folder is placed beneath it as
        // BepInEx/config.
        Application.persistentDataPath = Path.GetFullPath(dataDirectory);
        Paths.ConfigPath = Path.Combine(Application.persistentDataPath, "BepInEx", "config");

        CreateGame();
        LoadPlugins(pluginFolder);
        run.SetLevel(run.levelMainMenu);
        PlayerLoop.RunFrame(FrameSeconds);

        TextReader input = commandFile == null ? Console.In : new StreamReader(commandFile);
        string line;
        int lineNumber = 0, failures = 0;
        while ((line = input.ReadLine()) != null)
        {
            lineNumber++;
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try { Run(line); }
            catch (Exception exception)
            {
                failures++;
                Console.WriteLine($"[Host] line {lineNumber}: {exception.Message}");
            }
        }
        return failures == 0 ? 0 : 1;
    }

    private static void CreateGame()
    {
        run = new GameObject("Run Manager").AddComponent<RunManager>();
        new GameObject("Stats Manager").AddComponent<StatsManager>();
        new GameObject("Game Director").AddComponent<GameDirector>();
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        new GameObject("Progression Manager").AddComponent<ProgressionManager>();
        new GameObject("Round Director").AddComponent<RoundDirector>();
        run.levelMainMenu = Level("Level - Main Menu", "Main Menu");
        run.levelLobby = Level("Level - Lobby", "Truck");
        run.levelShop = Level("Level - Shop", "Service Station");
        run.levelArena.Add(Level("Level - Arena", "Arena"));
    }

    private static readonly Dictionary<string, Level> Levels = new Dictionary<string, Level>();

    private static Level Level(string name, string narrativeName = null)
    {
        if (Levels.TryGetValue(name, out Level level)) return level;
        level = new Level { name = name, NarrativeName = narrativeName ?? name };
        level.NarrativeNameLocalized.Texts["en"] = level.NarrativeName;
        Levels[name] = level;
        return level;
    }

    /// <summary>Loads each plug-in assembly, lists every plug-in, then creates them on one manager object.</summary>
    private static void LoadPlugins(string folder)
    {
        var plugins = new List<(Type Type, PluginInfo Info)>();
        // Plug-ins are gathered and created in ordinal file-name order here; the BepInEx
        // chainloader instead sorts them by their BepInDependency attributes and skips plug-ins
        // whose dependencies or process filters are not met.
        foreach (string path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
        {
            foreach (Type type in Assembly.LoadFrom(path).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                // Only Metadata is filled here; BepInEx's PluginInfo also carries the plug-in
                // instance, its location and its dependency lists.
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
                // A second type with the same GUID overwrites this entry, and both plug-ins are
                // still created; BepInEx keeps one plug-in per GUID.
                Chainloader.PluginInfos[info.Metadata.GUID] = info;
                plugins.Add((type, info));
            }
        }
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (var (type, info) in plugins)
        {
            Console.WriteLine($"[Info   :BepInEx] Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            manager.AddComponent(type);
        }
    }

    private static void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] rest = words.Skip(1).ToArray();
        switch (words[0].ToLowerInvariant())
        {
            case "offline": // offline NAME: a single-player session
                PhotonNetwork.StartOffline(rest[0]);
                SyncAvatars();
                break;
            case "host": // host NAME OTHER...: a room where you are the master client
                PhotonNetwork.JoinRoom(rest, 1);
                SyncAvatars();
                break;
            case "guest": // guest NAME PLAYER...: a room of these players (the first is master) that you are in
                PhotonNetwork.JoinRoom(rest.Skip(1).ToList(), Array.IndexOf(rest.Skip(1).ToArray(), rest[0]) + 1);
                SyncAvatars();
                break;
            case "join": // join NAME: a player joins the room late
                PhotonNetwork.AddPlayer(PhotonNetwork.CurrentRoom.Players.Keys.Max() + 1, rest[0]);
                SyncAvatars();
                break;
            case "quit": // quit NAME: a player leaves the room, and the game drops the avatar
                PhotonNetwork.RemovePlayer(Avatar(rest[0]).photonView.Owner);
                SyncAvatars();
                break;
            case "master": PhotonNetwork.SetMasterClient(Avatar(rest[0]).photonView.Owner); break; // master NAME: the master client changes
            case "save": // save NAME: the host loads this save file
                StatsManager.instance.saveFileCurrent = rest.Length > 0 ? rest[0] : "";
                break;
            case "menu": ChangeLevel(run.levelMainMenu); break;
            case "lobby": ChangeLevel(run.levelLobby); break;
            case "shop": ChangeLevel(run.levelShop); break;
            case "arena": ChangeLevel(run.levelArena[0]); break;
            case "level": // level NAME: a gameplay level
            {
                Level level = Level("Level - " + string.Join(" ", rest), string.Join(" ", rest));
                if (!run.levels.Contains(level)) run.levels.Add(level);
                ChangeLevel(level);
                break;
            }
            case "complete": ChangeLevel(run.levelShop, completed: true); break; // the level is won: on to the shop
            case "kill": Avatar(rest[0]).PlayerDeath(0); break;
            case "rpcdeath": // rpcdeath PLAYER [SENDER]: a PlayerDeathRPC for PLAYER arrives from SENDER (default: PLAYER)
            {
                PlayerAvatar avatar = Avatar(rest[0]);
                Player sender = rest.Length > 1 ? Avatar(rest[1]).photonView.Owner : avatar.photonView.Owner;
                avatar.PlayerDeathRPC(0, new PhotonMessageInfo(sender, 0, avatar.photonView));
                break;
            }
            case "revive": Avatar(rest[0]).ReviveAvatar(); break;
            case "steamid": Avatar(rest[0]).steamID = rest.Length > 1 ? rest[1] : ""; break;
            case "gameover": // a lost level goes to the arena; a lost arena ends the run
                ChangeLevel(SemiFunc.RunIsArena() ? run.levelMainMenu : run.levelArena[0], failed: true);
                break;
            case "lang": SemiFunc.Language = rest[0]; break;
            case "key": Input.Press(Enum.Parse<KeyCode>(rest[0], true)); break;
            case "screen": Screen.width = int.Parse(rest[0]); Screen.height = int.Parse(rest[1]); break;
            case "recv": // recv CODE SENDER TO PAYLOAD: an event another run printed
                PhotonNetwork.Receive(new EventData
                {
                    Code = byte.Parse(rest[0]),
                    Sender = int.Parse(rest[1]),
                    CustomData = PhotonWire.Parse(string.Join(" ", line.Split(' ', 5).Skip(4)))
                });
                break;
            case "wait": // wait SECONDS: run the frames of that much time
                for (int frames = (int)Math.Round(float.Parse(rest[0], CultureInfo.InvariantCulture) / FrameSeconds); frames > 0; frames--)
                    PlayerLoop.RunFrame(FrameSeconds);
                return;
            case "show": Show(); return;
            default:
                if (!RunLevelCommand(words[0].ToLowerInvariant(), rest)) throw new ArgumentException("unknown command " + words[0]);
                break;
        }
        PlayerLoop.RunFrame(FrameSeconds);
    }

    /// <summary>The master client changes the level; a guest follows it.</summary>
    private static void ChangeLevel(Level level, bool completed = false, bool failed = false)
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) run.ChangeLevel(completed, failed, level);
        else run.UpdateLevel(level.name, run.levelsCompleted + (completed ? 1 : 0), failed && SemiFunc.RunIsArena());
    }

    private static PlayerAvatar Avatar(string name)
        => Avatars.TryGetValue(name, out PlayerAvatar avatar) ? avatar : throw new ArgumentException("no player " + name);

    /// <summary>Drops the avatars (and death heads) of players not in the room, then creates one for each new player.</summary>
    private static void SyncAvatars()
    {
        foreach (PlayerAvatar gone in Avatars.Values.Where(a => !PhotonNetwork.CurrentRoom.Players.ContainsValue(a.photonView.Owner)).ToList())
        {
            GameDirector.instance.PlayerList.Remove(gone);
            Avatars.Remove(gone.playerName);
            UnityEngine.Object.Destroy(GameObject.Find("head:" + gone.playerName));
            UnityEngine.Object.Destroy(gone.gameObject);
        }
        foreach (Player player in PhotonNetwork.CurrentRoom.Players.Values.Where(p => !Avatars.ContainsKey(p.NickName)))
        {
            var gameObject = new GameObject("Player " + player.NickName);
            PhotonView view = gameObject.AddComponent<PhotonView>();
            view.ViewID = player.ActorNumber * 1000 + 1;
            view.Owner = player;
            PlayerAvatar avatar = gameObject.AddComponent<PlayerAvatar>();
            avatar.playerHealth = gameObject.AddComponent<PlayerHealth>();
            avatar.playerHealth.playerAvatar = avatar;
            avatar.physGrabber = gameObject.AddComponent<PhysGrabber>();
            avatar.physGrabber.playerAvatar = avatar;
            avatar.isLocal = player == PhotonNetwork.LocalPlayer;
            avatar.steamID = "steam-" + player.NickName.ToLowerInvariant();
            avatar.playerName = player.NickName;
            avatar.photonView = view;
            if (avatar.isLocal) PlayerAvatar.instance = avatar;
            GameDirector.instance.PlayerList.Add(avatar);
            Avatars[player.NickName] = avatar;
            CreateDeathHead(avatar);
        }
    }

    /// <summary>Prints what the screen shows: every visible canvas with its panels and texts.</summary>
    private static void Show()
    {
        Console.WriteLine("== screen ==");
        foreach (Canvas canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.enabled).OrderBy(c => c.sortingOrder))
        {
            Console.WriteLine("[" + canvas.name + "]");
            Print(canvas.transform, 1);
        }
        Console.WriteLine("== end ==");
    }

    private static void Print(Transform parent, int depth)
    {
        foreach (Transform child in Enumerable.Range(0, parent.childCount).Select(parent.GetChild).Where(c => c.gameObject.activeSelf))
        {
            string indent = new string(' ', depth * 2);
            if (child.GetComponent<Image>() is Image image && image.enabled && depth == 1)
            {
                RectTransform rect = image.rectTransform;
                Console.WriteLine($"{indent}{child.name} (#{ColorUtility.ToHtmlStringRGB(image.color)}, opacity {image.color.a.ToString("0.00", CultureInfo.InvariantCulture)}, " +
                    $"{(rect.anchorMin.x == 0 ? "left" : "right")} {rect.anchoredPosition.x.ToString(CultureInfo.InvariantCulture)},{rect.anchoredPosition.y.ToString(CultureInfo.InvariantCulture)})");
            }
            if (child.GetComponent<Text>() is Text text && text.enabled && !string.IsNullOrEmpty(text.text))
            {
                string style = $"#{ColorUtility.ToHtmlStringRGB(text.color)}, size {text.fontSize}";
                foreach (string textLine in text.text.Split('\n'))
                {
                    Match colour = Regex.Match(textLine, "<color=#([0-9A-Fa-f]{6})");
                    string plain = Regex.Replace(textLine, "<[^>]*>", "");
                    Console.WriteLine($"{indent}{child.name} ({style}): {plain}{(colour.Success ? "  [#" + colour.Groups[1].Value.ToUpperInvariant() + "]" : "")}");
                }
            }
            Print(child, depth + 1);
        }
    }
}
