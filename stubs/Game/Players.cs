// Stand-in for the host game's players: the avatar with its identity, network view and death state.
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

    public void ReviveAvatar()
    {
        deadSet = false;
    }
}
