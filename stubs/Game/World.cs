// Stand-in for the host game's level objects: enemies and what hurts them, rooms, valuables, carts,
// extraction points and the level generator. Only the members the plug-ins read or patch, doing the
// plain work; positions are set by the host, nothing is simulated.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Enemy : MonoBehaviour
{
    public EnemyHealth Health;
    public EnemyStateStunned StateStunned;
}

public class EnemyHealth : MonoBehaviour
{
    public int healthCurrent = 100;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        healthCurrent -= damage;
    }
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(float time)
    {
        stunTimer = Mathf.Max(stunTimer, time);
    }

    private void Update() => stunTimer = Mathf.Max(0f, stunTimer - Time.deltaTime);
}

/// <summary>A hurting volume: a player's weapon (playerCausingHurt) or an enemy's attack (enemyHost).</summary>
public class HurtCollider : MonoBehaviour
{
    public PlayerAvatar playerCausingHurt;
    public PlayerAvatar playerCausingHurtOverride;
    public Enemy enemyHost;
    public int damage = 10;
    public float stunTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy)
    {
        if (_enemy.Health.healthCurrent <= 0) return false;
        if (damage > 0) _enemy.Health.Hurt(damage, Vector3.zero);
        if (stunTime > 0f) _enemy.StateStunned.Set(stunTime);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar _player)
    {
        _player.playerHealth.Hurt(damage, false);
    }

    /// <summary>A hit on an object breaks off part of its value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysObjectHurt(PhysGrabObject physGrabObject)
    {
        physGrabObject.GetComponent<PhysGrabObjectImpactDetector>()?.BreakRPC(damage, true);
    }
}

public class RoomVolumeCheck : MonoBehaviour
{
    public PlayerAvatar player;
    public bool explored;

    /// <summary>The player stands in this room; the first visit scores scouting points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckSet()
    {
        if (explored) return;
        explored = true;
        ProgressionManager.instance.roundPointsScouting += 50f;
    }
}

public class ProgressionManager : MonoBehaviour
{
    public static ProgressionManager instance;
    public float roundPointsScouting;

    private void Awake() => instance = this;
}

/// <summary>How near an item came to one extraction point, in rings of 5 units, and the haul the local player earned.</summary>
public class ExtractionTrackingRecord
{
    private const float RingWidth = 5f;
    public GameObject extractionPoint;
    public int closestRingReached = int.MaxValue;
    public float localPlayerHaulToExtraction;

    /// <summary>Each ring an item comes nearer while the local player holds it adds one to that player's haul.</summary>
    internal static void Track<T>(List<T> records, Component item) where T : ExtractionTrackingRecord, new()
    {
        if (RoundDirector.instance == null) return;
        bool heldLocally = item.TryGetComponent(out PhysGrabObject phys) && phys.grabbedLocal;
        foreach (GameObject point in RoundDirector.instance.extractionPointList)
        {
            T record = records.Find(r => r.extractionPoint == point);
            if (record == null) records.Add(record = new T { extractionPoint = point });
            int ring = Mathf.FloorToInt((point.transform.position - item.transform.position).magnitude / RingWidth);
            if (ring >= record.closestRingReached) continue;
            if (heldLocally && record.closestRingReached != int.MaxValue) record.localPlayerHaulToExtraction += record.closestRingReached - ring;
            record.closestRingReached = ring;
        }
    }
}

public class ValuableObject : MonoBehaviour
{
    public class ExtractionPointTracking : ExtractionTrackingRecord { }

    public float dollarValueCurrent = 100f;
    public bool discovered;
    public PhotonView photonView;
    public PhysGrabObjectImpactDetector impactDetector;
    public PhysGrabObject physGrabObject;
    public Dictionary<PhysGrabber, float> playerGrabbedTime = new Dictionary<PhysGrabber, float>();
    public Dictionary<PhysGrabCart, Dictionary<PhysGrabber, float>> cartSnapshots = new Dictionary<PhysGrabCart, Dictionary<PhysGrabber, float>>();
    public List<ExtractionPointTracking> extractionPointTrackings = new List<ExtractionPointTracking>();

    public float GetLocalPlayerHaulScore(GameObject point)
        => extractionPointTrackings.Find(tracking => tracking.extractionPoint == point)?.localPlayerHaulToExtraction ?? 0f;

    private void Update()
    {
        if (!SemiFunc.RunIsLevel()) return;
        foreach (PhysGrabber grabber in physGrabObject.playerGrabbing)
        {
            playerGrabbedTime.TryGetValue(grabber, out float seconds);
            playerGrabbedTime[grabber] = seconds + Time.deltaTime;
        }
        UpdateCartSnapshots();
        UpdateExtractionTracking();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExtractionTracking() => ExtractionTrackingRecord.Track(extractionPointTrackings, this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PhysGrabCart GetCurrentCart() => impactDetector.inCart ? impactDetector.currentCart : null;

    /// <summary>Remembers who had held the valuable when it entered each cart.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCartSnapshots()
    {
        PhysGrabCart cart = GetCurrentCart();
        if (cart != null && !cartSnapshots.ContainsKey(cart)) cartSnapshots[cart] = new Dictionary<PhysGrabber, float>(playerGrabbedTime);
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public PhotonView photonView;
    public bool isShop;

    /// <summary>The effect shown when an object is sold here; the sale itself destroys the object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnExtractingVisuals(PhysGrabObject physGrabObject)
    {
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int haulGoal;
    public ExtractionPoint extractionPointCurrent;
    public List<GameObject> extractionPointList = new List<GameObject>();

    private void Awake() => instance = this;
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbedLocal;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool dead;
    public float enemyInteractTimer;
    public PlayerAvatar lastPlayerGrabbing;
    public float grabbedTimer;

    public void Grab(PhysGrabber grabber)
    {
        if (!playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        lastPlayerGrabbing = grabber.playerAvatar;
        grabbedLocal |= grabber.playerAvatar.isLocal;
    }

    public void Release(PhysGrabber grabber)
    {
        playerGrabbing.Remove(grabber);
        grabbedLocal = playerGrabbing.Exists(g => g.playerAvatar.isLocal);
    }

    /// <summary>The grab timer runs while the object is held and a moment after it is let go.</summary>
    private void Update()
    {
        grabbedTimer = playerGrabbing.Count > 0 ? 0.5f : Mathf.Max(0f, grabbedTimer - Time.deltaTime);
        enemyInteractTimer = Mathf.Max(0f, enemyInteractTimer - Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObjectRPC()
    {
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart;
    public PhysGrabCart currentCart;
    public PhysGrabCart currentCartPrev;
    public PhysGrabObject physGrabObject;
    public ValuableObject valuableObject;
    public float enemyInteractionTimer;

    /// <summary>The object presses on an enemy: a hard hit hurts and stuns it, a soft one only stuns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision collision)
    {
        Enemy enemy = collision.gameObject.GetComponent<Enemy>();
        if (enemy == null) return;
        float impact = collision.impulse.magnitude;
        if (impact >= 10f)
        {
            enemy.Health.Hurt(Mathf.RoundToInt(impact), collision.impulse);
            enemy.StateStunned.Set(2f);
        }
        else if (impact > 0f)
        {
            enemy.StateStunned.Set(1f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InCartRPC(bool _inCart)
    {
        inCart = _inCart;
    }

    /// <summary>The object breaks: it loses that much value, and at none left it is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, bool _loseValue)
    {
        if (!_loseValue || valuableObject == null) return;
        valuableObject.dollarValueCurrent = Mathf.Max(0f, valuableObject.dollarValueCurrent - valueLost);
        if (valuableObject.dollarValueCurrent <= 0f) physGrabObject.dead = true;
    }
}

public class PhysGrabCart : MonoBehaviour
{
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public Transform inCart;
    public PhysGrabObject physGrabObject;
}

public class LevelGenerator : MonoBehaviour
{
    /// <summary>The generation steps run up to 11; Done follows them.</summary>
    public enum LevelState { Start = 0, Generate = 1, Done = 12 }

    public static LevelGenerator Instance;
    public bool Generated;
    public LevelState State;

    private void Awake() => Instance = this;

    /// <summary>Builds a new level; only the master client's generator records that it is done.</summary>
    public void Generate()
    {
        Generated = false;
        State = LevelState.Generate;
        GenerateDoneApply();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDoneApply()
    {
        Generated = true;
        if (SemiFunc.IsMasterClientOrSingleplayer()) State = LevelState.Done;
    }
}
