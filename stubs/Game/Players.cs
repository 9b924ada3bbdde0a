// Stand-in for the host game's players: the avatar with its identity, network view and death state.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal;
    public string steamID = "";
    public string playerName = "";
    public PhotonView photonView;
    public bool deadSet;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;

    /// <summary>The local player dies: the game tells every client through PlayerDeathRPC.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        PlayerDeathRPC(enemyIndex, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, photonView));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo info)
    {
        deadSet = true;
    }

    /// <summary>The player is alive again, with a quarter of its health.</summary>
    public void ReviveAvatar()
    {
        deadSet = false;
        playerHealth.health = playerHealth.maxHealth / 4;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public PlayerAvatar playerAvatar;

    /// <summary>Takes the damage; at zero health the player dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool hurtByHeal)
    {
        if (damage <= 0 || health <= 0) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) playerAvatar.PlayerDeath(-1);
    }

    /// <summary>The local player heals this (other) player, up to the maximum health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HealOther(int healAmount, bool effect)
    {
        health = Mathf.Min(maxHealth, health + healAmount);
    }
}

/// <summary>The player's hands: grabs objects and discovers valuables.</summary>
public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;

    /// <summary>Seeing a valuable for the first time scores scouting points.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DiscoverLogic(ValuableObject _valuableObject)
    {
        if (_valuableObject.discovered) return;
        _valuableObject.discovered = true;
        ProgressionManager.instance.roundPointsScouting += 100f;
    }
}

/// <summary>What is left of a dead player; carried into an extraction point it revives the player.</summary>
public class PlayerDeathHead : MonoBehaviour
{
    public class ExtractionPointTracking : ExtractionTrackingRecord { }

    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public bool triggered;
    public bool inExtractionPoint;
    public List<ExtractionPointTracking> extractionPointTrackings = new List<ExtractionPointTracking>();

    public float GetLocalPlayerHaulScore(GameObject point)
        => extractionPointTrackings.Find(tracking => tracking.extractionPoint == point)?.localPlayerHaulToExtraction ?? 0f;

    private void Update()
    {
        if (SemiFunc.RunIsLevel()) ExtractionTrackingRecord.Track(extractionPointTrackings, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive()
    {
        playerAvatar.ReviveAvatar();
        triggered = inExtractionPoint = false;
        ResetExtractionTracking();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetExtractionTracking()
    {
        extractionPointTrackings.Clear();
    }
}
