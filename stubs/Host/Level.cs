// Part of the stand-in host: the commands that play a level of the stand-in game (objects, enemies,
// grabbing, hurting, healing, scouting, breaking and extracting), each calling the game's own methods.
using System;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using UnityEngine;

internal static partial class Program
{
    private static int nextViewId = 101;

    private static bool RunLevelCommand(string command, string[] rest)
    {
        switch (command)
        {
            case "point": // point NAME X Y Z [shop]: an extraction point
            {
                GameObject point = Spawn(rest[0], rest, 1);
                ExtractionPoint extraction = point.AddComponent<ExtractionPoint>();
                extraction.photonView = point.GetComponent<PhotonView>();
                extraction.isShop = rest.Contains("shop");
                if (!extraction.isShop) RoundDirector.instance.extractionPointCurrent = extraction;
                RoundDirector.instance.extractionPointList.Add(point);
                break;
            }
            case "valuable": // valuable NAME VALUE X Y Z
            {
                GameObject item = Spawn(rest[0], rest, 2);
                ValuableObject valuable = item.AddComponent<ValuableObject>();
                valuable.dollarValueCurrent = Number(rest[1]);
                valuable.photonView = item.GetComponent<PhotonView>();
                valuable.physGrabObject = item.GetComponent<PhysGrabObject>();
                valuable.impactDetector = item.AddComponent<PhysGrabObjectImpactDetector>();
                valuable.impactDetector.physGrabObject = valuable.physGrabObject;
                valuable.impactDetector.valuableObject = valuable;
                break;
            }
            case "cart": // cart NAME X Y Z
            {
                GameObject cartObject = Spawn(rest[0], rest, 1);
                PhysGrabCart cart = cartObject.AddComponent<PhysGrabCart>();
                cart.physGrabObject = cartObject.GetComponent<PhysGrabObject>();
                cart.inCart = cartObject.transform;
                cartObject.AddComponent<PhysGrabObjectImpactDetector>().physGrabObject = cart.physGrabObject;
                break;
            }
            case "enemy": // enemy NAME [HEALTH]
            {
                var enemyObject = new GameObject(rest[0]);
                Enemy enemy = enemyObject.AddComponent<Enemy>();
                enemy.Health = enemyObject.AddComponent<EnemyHealth>();
                if (rest.Length > 1) enemy.Health.healthCurrent = (int)Number(rest[1]);
                enemy.StateStunned = enemyObject.AddComponent<EnemyStateStunned>();
                break;
            }
            case "grab": Find<PhysGrabObject>(rest[1]).Grab(Avatar(rest[0]).physGrabber); break; // grab PLAYER OBJECT
            case "drop": Find<PhysGrabObject>(rest[1]).Release(Avatar(rest[0]).physGrabber); break; // drop PLAYER OBJECT
            case "move": // move OBJECT X Y Z: a cart takes what is in it along
            {
                Transform moved = Find<Transform>(rest[0]);
                Vector3 to = Position(rest, 1), by = to - moved.position;
                moved.position = to;
                foreach (PhysGrabObject item in moved.GetComponent<PhysGrabCart>()?.itemsInCart ?? new())
                    item.transform.position = item.transform.position + by;
                break;
            }
            case "incart": // incart ITEM CART: the item lands in the cart (the master client tracks which cart)
            {
                PhysGrabCart cart = Find<PhysGrabCart>(rest[1]);
                PhysGrabObjectImpactDetector detector = Find<PhysGrabObjectImpactDetector>(rest[0]);
                cart.itemsInCart.Add(detector.physGrabObject);
                if (SemiFunc.IsMasterClientOrSingleplayer()) detector.currentCart = cart;
                detector.InCartRPC(true);
                break;
            }
            case "outcart": // outcart ITEM
            {
                PhysGrabObjectImpactDetector detector = Find<PhysGrabObjectImpactDetector>(rest[0]);
                foreach (PhysGrabCart cart in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None)) cart.itemsInCart.Remove(detector.physGrabObject);
                if (SemiFunc.IsMasterClientOrSingleplayer()) detector.currentCart = null;
                detector.InCartRPC(false);
                break;
            }
            case "extract": // extract OBJECT POINT: the object is sold at the point and disappears
            {
                PhysGrabObject item = Find<PhysGrabObject>(rest[0]);
                Find<ExtractionPoint>(rest[1]).SpawnExtractingVisuals(item);
                item.DestroyPhysGrabObjectRPC();
                break;
            }
            case "rescue": // rescue PLAYER POINT: the dead player's head reaches the point and the player revives
            {
                PlayerDeathHead head = Find<PlayerDeathHead>("head:" + rest[0]);
                head.triggered = head.inExtractionPoint = true;
                RoundDirector.instance.extractionPointCurrent = Find<ExtractionPoint>(rest[1]);
                head.Revive();
                break;
            }
            case "hurt": Avatar(rest[0]).playerHealth.Hurt((int)Number(rest[1]), rest.Contains("byheal")); break; // hurt PLAYER DAMAGE [byheal]
            case "heal": Avatar(rest[0]).playerHealth.HealOther((int)Number(rest[1]), true); break; // heal PLAYER AMOUNT: the local player heals PLAYER
            case "room": // room NAME PLAYER: the player enters the room
            {
                GameObject roomObject = GameObject.Find(rest[0]) ?? new GameObject(rest[0], typeof(RoomVolumeCheck));
                RoomVolumeCheck room = roomObject.GetComponent<RoomVolumeCheck>();
                room.player = Avatar(rest[1]);
                room.CheckSet();
                break;
            }
            case "discover": Avatar(rest[0]).physGrabber.DiscoverLogic(Find<ValuableObject>(rest[1])); break; // discover PLAYER ITEM
            case "hit": // hit PLAYER ENEMY DAMAGE [STUN]: the player's weapon hits the enemy
                Collider(Avatar(rest[0]), null, Number(rest[2]), rest.Length > 3 ? Number(rest[3]) : 0f).EnemyHurt(Find<Enemy>(rest[1]));
                break;
            case "bump": // bump OBJECT ENEMY IMPULSE: a thrown or held object strikes the enemy
                Find<PhysGrabObjectImpactDetector>(rest[0]).OnCollisionStay(new Collision { gameObject = GameObject.Find(rest[1]), impulse = new Vector3(Number(rest[2]), 0, 0) });
                break;
            case "smash": Collider(Avatar(rest[0]), null, Number(rest[2]), 0f).PhysObjectHurt(Find<PhysGrabObject>(rest[1])); break; // smash PLAYER OBJECT DAMAGE
            case "bite": Collider(null, Find<Enemy>(rest[0]), Number(rest[2]), 0f).PhysObjectHurt(Find<PhysGrabObject>(rest[1])); break; // bite ENEMY OBJECT DAMAGE
            case "break": Find<PhysGrabObjectImpactDetector>(rest[0]).BreakRPC(Number(rest[1]), true); break; // break OBJECT VALUE: it falls and breaks
            case "ff": SemiFunc.PlayerShopKeeperPhysObjectHitPlayerHost(Avatar(rest[0]), Avatar(rest[1]), (int)Number(rest[2])); break; // ff ATTACKER VICTIM DAMAGE
            case "hitplayer": Collider(Avatar(rest[0]), null, Number(rest[2]), 0f).PlayerHurt(Avatar(rest[1])); break; // hitplayer ATTACKER VICTIM DAMAGE
            case "quota": RoundDirector.instance.haulGoal = (int)Number(rest[0]); break;
            case "reset": run.ResetProgress(); break;
            case "leave": // the local player leaves the game for the main menu
                SemiFunc.OnSceneSwitch(false, true);
                PhotonNetwork.LeaveRoom();
                run.SetLevel(run.levelMainMenu);
                break;
            case "translate": run.levelCurrent.NarrativeNameLocalized.Texts[rest[0]] = string.Join(" ", rest.Skip(1)); break; // translate CODE TEXT: the current level's name in that language
            default: return false;
        }
        return true;
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    private static Vector3 Position(string[] words, int at) => words.Length > at + 2 ? new Vector3(Number(words[at]), Number(words[at + 1]), Number(words[at + 2])) : Vector3.zero;

    private static T Find<T>(string name) where T : Component
        => GameObject.Find(name)?.GetComponent<T>() ?? throw new ArgumentException("no " + typeof(T).Name + " " + name);

    /// <summary>A networked object that can be grabbed, at a position.</summary>
    private static GameObject Spawn(string name, string[] words, int positionAt)
    {
        var gameObject = new GameObject(name);
        gameObject.transform.position = Position(words, positionAt);
        PhotonView view = gameObject.AddComponent<PhotonView>();
        view.ViewID = nextViewId++;
        view.Owner = PhotonNetwork.MasterClient;
        gameObject.AddComponent<PhysGrabObject>();
        return gameObject;
    }

    private static HurtCollider Collider(PlayerAvatar player, Enemy enemy, float damage, float stun)
    {
        HurtCollider collider = new GameObject("Hurt collider").AddComponent<HurtCollider>();
        collider.playerCausingHurt = player;
        collider.enemyHost = enemy;
        collider.damage = (int)damage;
        collider.stunTime = stun;
        return collider;
    }

    private static void CreateDeathHead(PlayerAvatar avatar)
    {
        var headObject = new GameObject("head:" + avatar.playerName);
        PhotonView view = headObject.AddComponent<PhotonView>();
        view.ViewID = avatar.photonView.ViewID + 1;
        view.Owner = avatar.photonView.Owner;
        headObject.AddComponent<PhysGrabObject>();
        PlayerDeathHead head = headObject.AddComponent<PlayerDeathHead>();
        head.playerAvatar = avatar;
        head.photonView = view;
    }
}
