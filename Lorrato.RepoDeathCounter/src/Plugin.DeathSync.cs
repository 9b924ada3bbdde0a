/*
 * Counts player deaths per room, with the host as the single owner of the tally. Clients send
 * their own avatar's PhotonView id to the master client. The host resolves that id to a player
 * identity, records the death, writes the tally to a per-save file and broadcasts a full snapshot,
 * which clients apply in place of their own. A polling Update keeps the Photon callback
 * registration in step with being in an online room and, on the host, reloads the tally whenever
 * the game's current save file changes. Tallies live in shared static dictionaries on Plugin, and
 * the paths that change them then mark the UI dirty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Lorrato.RepoDeathCounter
{
    /// <summary>
    /// Owns Photon callbacks, host-authoritative persistence, and client-to-host network reporting.
    /// </summary>
    internal sealed class DeathSyncBehaviour : MonoBehaviour, IInRoomCallbacks, IOnEventCallback
    {
        /// <summary>
        /// Two event codes split the traffic: 77 carries host snapshots to the other clients, and
        /// 78 carries a client's death report to the master client. OnEvent dispatches on these
        /// values alone.
        /// </summary>
        internal const byte DeathSyncEventCode = 77;
        internal const byte DeathReportEventCode = 78;
        /// <summary>
        /// Passed with Time.unscaledTime to TryRecordDeath, so the same player's death arriving
        /// twice within this span, for example via event 78 and then the RPC fallback, can be
        /// judged a duplicate.
        /// </summary>
        private const float DuplicateWindowSeconds = 2f;

        /// <summary>
        /// Per-Steam-id time of the last accepted death, which is the dedupe state for OnHostDeath.
        /// It is cleared together with the tallies whenever they are reset, so stale times cannot
        /// suppress a death in a new save or run.
        /// </summary>
        private static readonly Dictionary<string, float> LastAcceptedDeathTime = new Dictionary<string, float>();

        private static MethodInfo isMasterOrSpMethod;
        /// <summary>
        /// Resolved once by IsHost. The flag keeps a failed lookup from being retried on every
        /// call, leaving the method null and the Photon fallback in use.
        /// </summary>
        private static bool isMasterResolved;

        private static FieldInfo statsInstanceField;
        private static FieldInfo saveFileCurrentField;
        private static bool statsResolved;

        /// <summary>
        /// Save file the host tally was last loaded for. It starts as null, so the first host poll
        /// always differs, even from an empty name, and triggers one reset.
        /// </summary>
        private string loadedSaveFile;
        private float pollTimer;

        private bool callbacksRegistered;

        private void OnDestroy()
        {
            // Only named callback registration is removed because its target is being destroyed.
            if (!callbacksRegistered) return;
            try { PhotonNetwork.RemoveCallbackTarget(this); }
            catch { }
            callbacksRegistered = false;
        }

        private void Update()
        {
            try
            {
                bool shouldRegister = false;
                try { shouldRegister = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode; }
                catch { }

                // Registration follows room state each frame: it is added once on entering an
                // online room and removed on leaving or going offline. OnEvent and the room
                // callbacks therefore only fire while there is a room to sync.
                if (shouldRegister && !callbacksRegistered)
                {
                    try
                    {
                        PhotonNetwork.AddCallbackTarget(this);
                        callbacksRegistered = true;
                    }
                    catch (Exception ex)
                    {
                        Plugin.TrackerErr("[DeathCounter] AddCallbackTarget failed: " + ex.Message);
                    }
                }
                else if (!shouldRegister && callbacksRegistered)
                {
                    try { PhotonNetwork.RemoveCallbackTarget(this); }
                    catch { }
                    callbacksRegistered = false;
                }

                // Everything below runs about once per second. At 60 fps, with deltaTime near
                // 0.0167, the timer crosses 1.0 after 60 frames and restarts at zero, dropping the
                // remainder.
                pollTimer += Time.deltaTime;
                if (pollTimer < 1.0f) return;
                pollTimer = 0f;

                Plugin.RefreshVisiblePlayers();

                // Clients never load from disk; their tally comes only from host snapshots.
                if (!IsHost()) return;

                string current = GetSaveFileCurrent();
                // Example: the host switches save, so current changes from one name to another.
                // The old tally, names and dedupe times are cleared, the new save's file is loaded
                // and the result is sent to clients. An empty name, meaning no active save, just
                // leaves the tally empty.
                if (current == loadedSaveFile) return;

                loadedSaveFile = current;
                Plugin.DeathCountsBySteamId.Clear();
                Plugin.PlayerNamesBySteamId.Clear();
                LastAcceptedDeathTime.Clear();
                if (!string.IsNullOrEmpty(current))
                {
                    LoadFromDisk(current);
                    BroadcastDeaths();
                }
                Plugin.MarkUiDirty();
            }
            catch (Exception ex)
            {
                Plugin.TrackerErr("[DeathCounter] Update error: " + ex.Message);
            }
        }

        /// <summary>Host-side death report receiver and client-side snapshot receiver.</summary>
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code == DeathReportEventCode)
            {
                // Only the host owns and persists the room total.
                if (IsHost()) HandleDeathReport(photonEvent);
                return;
            }
            // Snapshots are ignored on the host because it already holds the authoritative tally,
            // and ReceiverGroup.Others keeps its own broadcast from reaching it.
            if (photonEvent.Code != DeathSyncEventCode || IsHost()) return;
            try
            {
                // The payload layout must match Pack: ids, counts and names as three arrays in
                // that order. Anything shorter or of other types is dropped without a log line.
                if (!(photonEvent.CustomData is object[] parts) || parts.Length < 3) return;
                if (!(parts[0] is string[] ids) || !(parts[1] is int[] counts) || !(parts[2] is string[] names)) return;
                DeathCounterCore.ApplySnapshot(ids, counts, names,
                    Plugin.DeathCountsBySteamId, Plugin.PlayerNamesBySteamId);
                Plugin.MarkUiDirty();
            }
            catch (Exception ex) { Plugin.TrackerErr("[DeathCounter] Snapshot apply failed: " + ex.Message); }
        }

        // Event 78 is the intended path: it sends a stable PhotonView id to MasterClient.
        private static void HandleDeathReport(EventData photonEvent)
        {
            try
            {
                // The payload is just the reporter's avatar view id. Zero or negative values are
                // dropped before any lookup.
                if (!(photonEvent.CustomData is int viewId) || viewId <= 0) return;
                PhotonView view = PhotonView.Find(viewId);
                if (view == null || view.Owner == null || view.Owner.ActorNumber != photonEvent.Sender)
                {
                    // A health GUID/name is not an authorisation token, so the sender-bound view
                    // owner must match the event sender before any avatar identity is trusted.
                    Plugin.TrackerErr("[DeathCounter] Rejected a death report whose sender did not own its avatar ViewID.");
                    return;
                }

                // The Steam id and name that get counted are read from the host's own copy of the
                // avatar, not from anything the client sent.
                Component avatar = view.GetComponent("PlayerAvatar");
                if (avatar == null || !Plugin.TryGetPlayerIdentity(avatar, out string remoteSteam, out string remoteName, out int _))
                {
                    Plugin.TrackerErr("[DeathCounter] Rejected a death report without a resolvable PlayerAvatar identity.");
                    return;
                }
                OnHostDeath(remoteSteam, remoteName, "player report");
            }
            catch (Exception ex) { Plugin.TrackerErr("[DeathCounter] Death report failed: " + ex.Message); }
        }

        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            // A joining player gets the full current tally at once instead of waiting for the next
            // death.
            if (IsHost()) BroadcastDeaths();
        }

        public void OnPlayerLeftRoom(Player otherPlayer) { }
        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public void OnMasterClientSwitched(Player newMasterClient) { }

        /// <summary>
        /// Called after the local player's avatar health already reached zero. The host never
        /// sends to itself: it registers the death immediately and then merges/persists once.
        /// </summary>
        internal static void ReportLocalDeath(string steamId, string playerName, int photonViewId)
        {
            // Shop deaths are filtered out before any network send, and again in OnHostDeath for
            // reports that arrive from clients.
            if (!DeathCounterCore.ShouldCountDeath(Plugin.IsInShop())) return;
            if (IsHost())
            {
                OnHostDeath(steamId, playerName, "local host");
                return;
            }

            try
            {
                // Without a room or a positive view id, the host could not check ownership, so
                // nothing is sent.
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || photonViewId <= 0)
                {
                    Plugin.TrackerErr("[DeathCounter] Could not report a client death: no joined room or avatar ViewID. The host RPC fallback may still record it.");
                    return;
                }
                // Sent reliably and only to the master client, which resolves the view id in
                // HandleDeathReport. The client's own tally changes only when the resulting
                // snapshot comes back.
                PhotonNetwork.RaiseEvent(DeathReportEventCode, photonViewId,
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                    SendOptions.SendReliable);
            }
            catch (Exception ex) { Plugin.TrackerErr("[DeathCounter] Client death report failed: " + ex.Message); }
        }

        /// <summary>Fallback path. It is never the primary event-78 transport.</summary>
        internal static void RecordRpcFallback(string steamId, string playerName, int photonViewId)
        {
            // Goes through the same host check, shop filter and dedupe as event reports.
            // photonViewId is not used here.
            OnHostDeath(steamId, playerName, "RPC fallback");
        }

        /// <summary>Clears the already-displayed room tally immediately after host game over.</summary>
        internal static void ResetTallyForGameOver()
        {
            Plugin.DeathCountsBySteamId.Clear();
            Plugin.PlayerNamesBySteamId.Clear();
            LastAcceptedDeathTime.Clear();
            Plugin.MarkUiDirty();
            // Safe on the host; clients receive the empty host snapshot instead of mutating
            // their separate singleplayer/main-menu save slot.
            if (!IsHost()) return;
            // Writing the empty tally makes the cleared state persist across a reload of the same
            // save.
            SaveToDisk();
            BroadcastDeaths();
        }

        private static void OnHostDeath(string steamId, string playerName, string source)
        {
            // Both checks repeat here because callers include network and RPC paths that may run
            // on a non-host or while in the shop.
            if (!IsHost() || !DeathCounterCore.ShouldCountDeath(Plugin.IsInShop())) return;
            if (!DeathCounterCore.TryRecordDeath(
                    Plugin.DeathCountsBySteamId,
                    Plugin.PlayerNamesBySteamId,
                    LastAcceptedDeathTime,
                    steamId,
                    playerName,
                    Time.unscaledTime,
                    DuplicateWindowSeconds,
                    out string recordedSteam,
                    out int total))
            {
                // A false result with an empty recordedSteam is dropped without any log line.
                if (!string.IsNullOrEmpty(recordedSteam)) Plugin.TrackerLog("[DeathCounter] Ignored duplicate death for " + recordedSteam + " (" + source + ").");
                return;
            }

            Plugin.TrackerLog($"[DeathCounter] {(string.IsNullOrWhiteSpace(playerName) ? recordedSteam : playerName)} died ({source}). Total: {total}");
            Plugin.MarkUiDirty();
            // Each accepted death is saved and then broadcast as a whole snapshot, not as a single
            // increment.
            SaveToDisk();
            BroadcastDeaths();
        }

        // ReceiverGroup.Others guarantees the host does not receive its own already-persisted snapshot.
        private static void BroadcastDeaths()
        {
            try
            {
                // Offline or outside a room there is nobody to send to, so RaiseEvent is not
                // attempted.
                if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
                PhotonNetwork.RaiseEvent(DeathSyncEventCode, Pack(),
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            }
            catch (Exception ex)
            {
                Plugin.TrackerErr("[DeathCounter] Broadcast failed: " + ex.Message);
            }
        }

        private static object[] Pack()
        {
            // Photon serializes string and int arrays directly, so the dictionaries are flattened
            // into three arrays for sending.
            DeathCounterCore.BuildSnapshot(Plugin.DeathCountsBySteamId, Plugin.PlayerNamesBySteamId,
                out string[] ids, out int[] counts, out string[] names);
            return new object[] { ids, counts, names };
        }

        private static string SaveDir => Path.Combine(Application.persistentDataPath, "LorratoDeathCounter");

        private static string SavePathFor(string saveFile)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Characters invalid in file names on this OS are handled by SanitizeFileName before
            // .tsv is appended, giving one file per save under the persistent data folder.
            return Path.Combine(SaveDir, DeathCounterCore.SanitizeFileName(saveFile, invalid) + ".tsv");
        }

        internal static void SaveToDisk()
        {
            string save = GetSaveFileCurrent();
            // With no active save there is no file to write to, and the tally stays in memory
            // only.
            if (string.IsNullOrEmpty(save)) return;
            try
            {
                Directory.CreateDirectory(SaveDir);
                File.WriteAllText(SavePathFor(save), DeathCounterCore.Serialize(Plugin.DeathCountsBySteamId, Plugin.PlayerNamesBySteamId));
            }
            catch (Exception ex) { Plugin.TrackerErr("[DeathCounter] Save failed: " + ex.Message); }
        }

        private static void LoadFromDisk(string saveFile)
        {
            try
            {
                string path = SavePathFor(saveFile);
                // A missing file leaves the just-cleared tally empty, which is the start state for
                // a save with no recorded deaths.
                if (!File.Exists(path)) return;
                DeathCounterCore.Deserialize(File.ReadAllText(path), Plugin.DeathCountsBySteamId, Plugin.PlayerNamesBySteamId);
            }
            catch (Exception ex) { Plugin.TrackerErr("[DeathCounter] Load failed: " + ex.Message); }
        }

        internal static bool IsHost()
        {
            if (!isMasterResolved)
            {
                Type semi = AccessTools.TypeByName("SemiFunc");
                isMasterOrSpMethod = semi == null ? null : AccessTools.Method(semi, "IsMasterClientOrSingleplayer");
                isMasterResolved = true;
            }
            if (isMasterOrSpMethod != null)
            {
                // Exceptions from the reflected call fall through to the Photon check below.
                try { return (bool)isMasterOrSpMethod.Invoke(null, null); }
                catch { }
            }
            // Match SemiFunc.IsMasterClientOrSingleplayer() when it cannot be called directly.
            try { return PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; }
            catch { return true; }
        }

        private static string GetSaveFileCurrent()
        {
            if (!statsResolved)
            {
                Type statsMgrType = AccessTools.TypeByName("StatsManager");
                statsInstanceField = statsMgrType == null ? null : AccessTools.Field(statsMgrType, "instance");
                saveFileCurrentField = statsMgrType == null ? null : AccessTools.Field(statsMgrType, "saveFileCurrent");
                statsResolved = true;
            }
            try
            {
                // instance is read as a static field. If either field or the instance is missing,
                // the result is an empty string, which callers treat as no active save.
                object inst = statsInstanceField?.GetValue(null);
                return saveFileCurrentField?.GetValue(inst) as string ?? "";
            }
            catch { return ""; }
        }
    }
}
