/*
 * Tracks each player's contribution during a gameplay level and, on the host, turns every player's
 * numbers into an MVP result shared with the whole room. A throttled Update starts a round once a
 * fresh level is generated, and callers feed the Record and Mark methods during play: local
 * counters cover this player, while host-only tallies cover combat, kills, control, breakage,
 * friendly fire and deliveries for everyone. CloseRound snapshots the local stats and enters a
 * closing phase in which guests send their report to the master client. The host waits for every
 * expected report or four seconds, then merges its tallies, scores, formats and broadcasts the
 * result. Results carry a rising sequence number so older ones are ignored, and moving to another
 * room wipes all state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.RepoMvp
{
    /// <summary>
    /// Lives as a component and is reached through the static Active field; it also registers with
    /// Photon for events and room callbacks while online.
    /// </summary>
    sealed class MvpRuntime : MonoBehaviour, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// How long the host waits for guest reports after a level closes.
        /// </summary>
        const float CloseoutSeconds = 4f;
        internal static MvpRuntime Active; internal static AwardDisplay LastDisplay;
        /// <summary>
        /// DisplayRevision is bumped whenever LastDisplay changes, so readers can compare revisions
        /// to notice a new result. sessionActive means the level is being collected, and closing
        /// means the level has ended but no result is applied yet.
        /// </summary>
        internal static int DisplayRevision; private bool registered, scopeInitialized, sessionActive, closing, gameOver;
        Room observedRoom; float sessionStart, closeoutDeadline, pollAt, roundSeconds;
        /// <summary>
        /// Local counters for this client's own player. lastDeathAt starts far in the past so the
        /// first death is never debounced.
        /// </summary>
        int haulGoal, expectedPlayers, deaths, damage; float roomScouting, valuableDiscovery, healSupport, downedSeconds, lastDownedPoll, lastDeathAt = -1000f;
        /// <summary>
        /// sequence numbers the results so newer ones win. lastClosedSceneHandle stores the hash of
        /// the scene that was just closed, which stops a new round from starting in that same
        /// scene.
        /// </summary>
        int sequence, lastClosedSceneHandle = -1;
        string levelName = "", roundToken = "";
        bool authorityChanged, participantDeparted;
        /// <summary>
        /// Final per-player reports keyed by Steam id with ordinal comparison; the host's own
        /// report and accepted guest reports end up here.
        /// </summary>
        readonly Dictionary<string, PlayerRoundStats> reports = new Dictionary<string, PlayerRoundStats>(StringComparer.Ordinal);
        /// <summary>
        /// Host-side tallies keyed by Steam id. lastControlByTarget is keyed by "steamId:enemyId"
        /// and throttles crowd-control credit per player and enemy pair.
        /// </summary>
        readonly Dictionary<string, float> combat = new Dictionary<string, float>(StringComparer.Ordinal), control = new Dictionary<string, float>(StringComparer.Ordinal), lastControlByTarget = new Dictionary<string, float>(StringComparer.Ordinal), valuableDamage = new Dictionary<string, float>(StringComparer.Ordinal), friendlyFire = new Dictionary<string, float>(StringComparer.Ordinal);
        readonly Dictionary<string, int> kills = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Expiry times, on the realtimeSinceStartup clock, per object id: when an enemy last
        /// touched a valuable, and which player's weapon last hit it.
        /// </summary>
        readonly Dictionary<int, float> enemyValuableTouchUntil = new Dictionary<int, float>();
        readonly Dictionary<int, (string SteamId, float ExpiresAt)> weaponValuableHit = new Dictionary<int, (string, float)>();
        /// <summary>
        /// Largest measured delivery units per item and extraction point pair; ReceiveDelivery
        /// reads it before falling back to a live measurement.
        /// </summary>
        readonly Dictionary<(int ItemId, int PointId), float> cachedDeliveryUnits = new Dictionary<(int, int), float>();
        readonly MvpMeasurements measurements = new MvpMeasurements();
        /// <summary>
        /// Maps PhotonView ids to player identities. Entries are only overwritten during a round,
        /// never removed, so a player who left is still known when the level closes.
        /// </summary>
        readonly Dictionary<int, Participant> participantsByView = new Dictionary<int, Participant>();
        sealed class Participant { internal string SteamId = "", Name = ""; internal int ActorNumber; }
        /// <summary>
        /// The latest instance to wake becomes the active one.
        /// </summary>
        void Awake() { Active = this; }
        /// <summary>
        /// Unregisters from Photon callbacks and clears Active only if this instance still holds
        /// it, so a newer instance is not dropped.
        /// </summary>
        void OnDestroy() { if (registered) PhotonNetwork.RemoveCallbackTarget(this); registered = false; if (Active == this) Active = null; }
        /// <summary>
        /// Runs at most four times a second. It keeps callback registration in step with the online
        /// state, starts and ends rounds, counts downed time and fires the host's closeout
        /// deadline.
        /// </summary>
        void Update()
        {
            // Uses unscaled time so the polling keeps running even when the game's time scale is
            // paused or slowed.
            if (Time.unscaledTime < pollAt) return; pollAt = Time.unscaledTime + 0.25f;
            try
            {
                // Must come first so a room change wipes the session before any round logic below
                // reads it.
                RefreshSessionScope();
                if (Online && !registered) { PhotonNetwork.AddCallbackTarget(this); registered = true; }
                else if (!Online && registered) { PhotonNetwork.RemoveCallbackTarget(this); registered = false; }
                // A level counts as ready only when it is a gameplay level, differs from the scene
                // just closed, is fully generated and has a local avatar. This stops the closing
                // level from instantly starting another round.
                bool levelReady = Plugin.IsGameplayLevel() && SceneManager.GetActiveScene().GetHashCode() != lastClosedSceneHandle &&
                    LevelGenerator.Instance != null && LevelGenerator.Instance.Generated && PlayerAvatar.instance != null;
                // Guests never finalize, so a guest still waiting for an award leaves the closing
                // phase as soon as the next level is ready. The host stays closing until
                // FinalizeRound runs.
                if (closing && !Plugin.IsHost() && levelReady) closing = false;
                if (!sessionActive && !closing && levelReady) StartRound();
                if (sessionActive && Plugin.IsGameplayLevel())
                {
                    CaptureParticipants();
                    float now = Time.realtimeSinceStartup; PlayerAvatar avatar = PlayerAvatar.instance;
                    // Each poll adds at most one second, so a long stall does not inflate the
                    // downed time. With 0.25 s polls and a 3 s hitch, only 1 s is added.
                    if (avatar != null && (bool)Plugin.AvatarDead.GetValue(avatar)) downedSeconds += Mathf.Clamp(now - lastDownedPoll, 0f, 1f);
                    lastDownedPoll = now;
                }
                // If not every report arrives, the host scores whatever it has once the
                // four-second window ends.
                if (closing && Plugin.IsHost() && Time.realtimeSinceStartup >= closeoutDeadline) FinalizeRound();
            }
            catch (Exception e) { Plugin.Log?.LogError("[MVP] Runtime update: " + e); }
        }
        /// <summary>
        /// Tracks the current online room, or null when offline. Any change after the first call
        /// resets the whole session, so stats never carry across rooms.
        /// </summary>
        void RefreshSessionScope()
        {
            Room room = Online ? PhotonNetwork.CurrentRoom : null;
            if (scopeInitialized && observedRoom != room) ResetSession();
            observedRoom = room; scopeInitialized = true;
        }
        /// <summary>
        /// Full wipe used on room changes. Unlike StartRound it also clears the sequence counter,
        /// the token and the shown result.
        /// </summary>
        internal void ResetSession()
        {
            sessionActive = closing = participantDeparted = gameOver = authorityChanged = false;
            deaths = damage = 0;
            roomScouting = valuableDiscovery = healSupport = downedSeconds = roundSeconds = 0f;
            measurements.Reset(); combat.Clear(); kills.Clear(); control.Clear(); lastControlByTarget.Clear(); valuableDamage.Clear(); friendlyFire.Clear(); enemyValuableTouchUntil.Clear(); weaponValuableHit.Clear(); cachedDeliveryUnits.Clear(); reports.Clear(); participantsByView.Clear();
            expectedPlayers = sequence = haulGoal = 0;
            lastClosedSceneHandle = -1; levelName = ""; roundToken = "";
            LastDisplay = null; DisplayRevision++;
        }
        /// <summary>
        /// Starts collecting a new level. The sequence counter and LastDisplay's sequence are kept,
        /// so numbering keeps rising across levels in the same room.
        /// </summary>
        void StartRound()
        {
            Plugin.EnsureGuestLevelStateDone();
            sessionActive = true; closing = false; lastClosedSceneHandle = -1; deaths = damage = 0; roomScouting = valuableDiscovery = healSupport = 0f; haulGoal = 0; lastDeathAt = -1000f;
            combat.Clear(); kills.Clear(); control.Clear(); lastControlByTarget.Clear(); valuableDamage.Clear(); friendlyFire.Clear(); enemyValuableTouchUntil.Clear(); weaponValuableHit.Clear(); cachedDeliveryUnits.Clear(); measurements.Reset();
            reports.Clear(); participantsByView.Clear();
            authorityChanged = participantDeparted = false;
            downedSeconds = 0f;
            // The downed-time poll is rebased to the start, so time before the round is never
            // counted.
            sessionStart = Time.realtimeSinceStartup; lastDownedPoll = sessionStart;
            CaptureParticipants();
            levelName = RunManager.instance.levelCurrent?.NarrativeName ?? "LEVEL";
            // Hides the previous level's result once a new level begins.
            if (LastDisplay != null) { LastDisplay = null; DisplayRevision++; }
            Plugin.Log?.LogInfo("[MVP] Collecting " + levelName);
        }
        /// <summary>
        /// All the Record methods ignore input outside an active round or during closeout. Damage
        /// is capped at 10000 and deaths at 100.
        /// </summary>
        internal void RecordDamage(int amount) { if (!sessionActive || closing || amount <= 0) return; damage = Math.Min(10000, damage + amount); }
        /// <summary>
        /// Two death reports within half a second count once, so a burst of hooks firing for a
        /// single death adds only one.
        /// </summary>
        internal void RecordDeath() { if (!sessionActive || closing || Time.unscaledTime - lastDeathAt < 0.5f) return; lastDeathAt = Time.unscaledTime; deaths = Math.Min(100, deaths + 1); }
        /// <summary>
        /// Combat, kills and the other host-only tallies are kept solely on the host, which later
        /// copies them into each report. A negative HP loss adds zero.
        /// </summary>
        internal void RecordCombat(string steamId, int actualHpLoss) { if (!sessionActive || closing || !Plugin.IsHost() || string.IsNullOrEmpty(steamId)) return; combat.TryGetValue(steamId, out float value); combat[steamId] = Math.Min(10000f, value + Math.Max(0, actualHpLoss)); }
        internal void RecordKill(string steamId) { if (!sessionActive || closing || !Plugin.IsHost() || string.IsNullOrEmpty(steamId)) return; kills.TryGetValue(steamId, out int value); kills[steamId] = Math.Min(100, value + 1); }
        internal void RecordRoomDiscovery(float points) { if (sessionActive && !closing && points > 0f) roomScouting = Math.Min(100000f, roomScouting + points); }
        internal void RecordValuableDiscovery(float points) { if (sessionActive && !closing && points > 0f) valuableDiscovery = Math.Min(100000f, valuableDiscovery + points); }
        internal void RecordHealSupport(int amount) { if (!sessionActive || closing || amount <= 0) return; healSupport = Math.Min(4000f, healSupport + amount); }
        /// <summary>
        /// Keeps the later of the old and new expiry, so a short touch cannot shorten a longer one
        /// that is still running.
        /// </summary>
        internal void MarkEnemyValuableTouch(int objId, float seconds)
        {
            if (!sessionActive || closing || !Plugin.IsHost() || objId == 0 || seconds <= 0f) return;
            float until = Time.realtimeSinceStartup + seconds;
            if (!enemyValuableTouchUntil.TryGetValue(objId, out float current) || until > current) enemyValuableTouchUntil[objId] = until;
        }
        internal bool IsEnemyValuableTouch(int objId) { return objId != 0 && enemyValuableTouchUntil.TryGetValue(objId, out float until) && Time.realtimeSinceStartup <= until; }
        /// <summary>
        /// The newest hit replaces any earlier attacker for that object, along with its expiry.
        /// </summary>
        internal void MarkWeaponValuableHit(int objId, string steamId, float seconds)
        {
            if (!sessionActive || closing || !Plugin.IsHost() || objId == 0 || string.IsNullOrEmpty(steamId) || seconds <= 0f) return;
            weaponValuableHit[objId] = (steamId, Time.realtimeSinceStartup + seconds);
        }
        /// <summary>
        /// Returns the attacker only while the hit is unexpired; otherwise it sets steamId to an
        /// empty string and returns false.
        /// </summary>
        internal bool TryGetWeaponValuableHit(int objId, out string steamId)
        {
            if (objId != 0 && weaponValuableHit.TryGetValue(objId, out var hit) && Time.realtimeSinceStartup <= hit.ExpiresAt && !string.IsNullOrEmpty(hit.SteamId)) { steamId = hit.SteamId; return true; }
            steamId = ""; return false;
        }
        /// <summary>
        /// NaN, infinite and non-positive amounts are ignored; the running total is capped at one
        /// million.
        /// </summary>
        internal void RecordValuableDamage(string steamId, float amount)
        {
            if (!sessionActive || closing || !Plugin.IsHost() || string.IsNullOrEmpty(steamId) || float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
            valuableDamage.TryGetValue(steamId, out float current); valuableDamage[steamId] = Math.Min(1000000f, current + amount);
        }
        internal void RecordFriendlyFire(string steamId, int actualHpLoss)
        {
            if (!sessionActive || closing || !Plugin.IsHost() || string.IsNullOrEmpty(steamId) || actualHpLoss <= 0) return;
            friendlyFire.TryGetValue(steamId, out float current);
            friendlyFire[steamId] = Math.Min(2000f, current + actualHpLoss);
        }
        /// <summary>
        /// Called on any client when its player is hurt by a teammate. The loss is clamped to 200
        /// per hit; the host records it directly, while a guest sends the attacker's view id to the
        /// master client.
        /// </summary>
        internal void ReportFriendlyFire(PlayerAvatar attacker, int actualHpLoss)
        {
            if (!sessionActive || closing || attacker == null || actualHpLoss <= 0) return;
            int amount = Math.Min(actualHpLoss, 200);
            if (Plugin.IsHost()) { RecordFriendlyFire(Plugin.Id(attacker), amount); return; }
            if (!Online || attacker.photonView == null || attacker.photonView.ViewID <= 0) return;
            if (!PhotonNetwork.RaiseEvent(MvpWire.FriendlyFireEventCode, MvpWire.CreateFriendlyFire(CurrentRoundToken(), attacker.photonView.ViewID, amount),
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable))
                Plugin.Log?.LogWarning("[MVP] Friendly-fire notice could not be sent");
        }
        /// <summary>
        /// Stores the largest positive, valid reading for each item and point pair, so a later,
        /// smaller measurement cannot lower it.
        /// </summary>
        internal void CacheDeliveryUnits(int itemId, int pointId, float units)
        {
            if (!sessionActive || closing || itemId <= 0 || pointId <= 0 || !MvpMeasurements.ValidUnits(units)) return;
            var key = (itemId, pointId); if (!cachedDeliveryUnits.TryGetValue(key, out float current) || units > current) cachedDeliveryUnits[key] = units;
        }
        internal bool TryGetCachedDeliveryUnits(int itemId, int pointId, out float units)
        {
            return cachedDeliveryUnits.TryGetValue((itemId, pointId), out units);
        }
        /// <summary>
        /// Host-only path for a sold valuable: it resolves a stable id, commits the price once,
        /// records the host's own weight receipt, then asks the guests to record theirs.
        /// </summary>
        internal void RecordExtractedValuable(ExtractionPoint point, ValuableObject valuable)
        {
            if (!CanRecordDelivery(point) || valuable == null) return;
            // Online the id is the item's PhotonView id, which every client shares; offline it is
            // the Unity instance id, which can be negative. That is why negative ids are rejected
            // only online.
            int id = Online ? (Plugin.ValuableView.GetValue(valuable) as PhotonView)?.ViewID ?? 0 : valuable.GetInstanceID();
            if (id == 0 || (Online && id < 0)) { Plugin.Log?.LogWarning("[MVP] Extracted valuable had no valid ID; skipping item."); return; }
            float price = (float)Plugin.ValuableDollarValue.GetValue(valuable);
            if (!MvpMeasurements.ValidUnits(price)) { Plugin.Log?.LogWarning("[MVP] Extracted valuable had an invalid price; skipping item."); return; }
            // If the commit is refused, nothing further is measured or broadcast for this item.
            if (!measurements.CommitDelivery(id, price, false)) return;
            bool weightFound = Plugin.TryReadDeliveryUnits(valuable, point.gameObject, out float units);
            measurements.RecordReceipt(id, weightFound ? units : 0f);
            BroadcastDelivery(point, id, false);
        }
        /// <summary>
        /// Same flow as for valuables, but the value committed is a flat 1 and the item is flagged
        /// as a rescue.
        /// </summary>
        internal void RecordExtractedRescue(ExtractionPoint point, PlayerDeathHead head)
        {
            if (!CanRecordDelivery(point) || head == null) return;
            int id = Online ? (Plugin.HeadView.GetValue(head) as PhotonView)?.ViewID ?? 0 : head.GetInstanceID();
            if (id == 0 || (Online && id < 0)) { Plugin.Log?.LogWarning("[MVP] Revived death head had no valid ID; skipping rescue."); return; }
            if (!measurements.CommitDelivery(id, 1f, true)) return;
            float units = 0f;
            // Weight is read only for another player's head; the local player's own head is
            // recorded as 0 units.
            bool weightFound = head.playerAvatar != null && head.playerAvatar != PlayerAvatar.instance && Plugin.TryReadDeliveryUnits(head, point.gameObject, out units);
            measurements.RecordReceipt(id, weightFound ? units : 0f);
            BroadcastDelivery(point, id, true);
        }
        /// <summary>
        /// Host only, and only for extraction points whose reflected shop flag is a boxed false. A
        /// missing or non-bool value blocks recording.
        /// </summary>
        bool CanRecordDelivery(ExtractionPoint point) { return sessionActive && !closing && Plugin.IsHost() && point != null && Plugin.ExtractionIsShop.GetValue(point) is bool shop && !shop; }
        static bool Online { get { return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode; } }
        /// <summary>
        /// Identifies the level by levels-completed count plus level name, for example "2:"
        /// followed by the name. Messages carry it so they stay tied to the level that produced
        /// them.
        /// </summary>
        static string CurrentRoundToken() { return RunManager.instance == null ? "" : RunManager.instance.levelsCompleted + ":" + RunManager.instance.levelCurrent?.name; }
        /// <summary>
        /// Registers every actor in the room, including the host, as owing a receipt for this item,
        /// then tells the other actors which point and item were delivered.
        /// </summary>
        void BroadcastDelivery(ExtractionPoint point, int itemId, bool rescue)
        {
            if (!Online) return;
            int hostActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
            int[] roster = PhotonNetwork.CurrentRoom?.Players.Keys.Where(actor => actor > 0).ToArray();
            // If the roster cannot be read or lacks the host, no receipts are expected and no
            // notice is sent.
            if (hostActor <= 0 || roster == null || !roster.Contains(hostActor)) { Plugin.Log?.LogWarning("[MVP] Could not resolve room roster for delivery notice " + itemId); return; }
            measurements.ExpectReceipts(itemId, roster);
            int[] targets = roster.Where(actor => actor != hostActor).ToArray();
            // With only the host in the room, the expected receipts are registered and there is no
            // one to notify.
            if (targets.Length == 0) return;
            PhotonView view = Plugin.ExtractionView.GetValue(point) as PhotonView;
            if (view == null || view.ViewID <= 0) { Plugin.Log?.LogWarning("[MVP] ExtractionPoint had no PhotonView ID for delivery notice " + itemId); return; }
            if (!PhotonNetwork.RaiseEvent(MvpWire.DeliveryEventCode, MvpWire.CreateDelivery(CurrentRoundToken(), view.ViewID, itemId, rescue),
                new RaiseEventOptions { TargetActors = targets }, SendOptions.SendReliable))
                Plugin.Log?.LogWarning("[MVP] Could not announce extracted item " + itemId);
        }
        /// <summary>
        /// Credits at most 5 s per event and ignores events under 0.5 s. Repeats for the same
        /// player and enemy within 5 s are dropped. For example, a 7 s stun adds 5, and a second
        /// stun 3 s later adds nothing. The total is capped at 1000.
        /// </summary>
        internal void RecordControl(string steamId, int enemyId, float seconds)
        {
            if (!sessionActive || closing || !Plugin.IsHost() || string.IsNullOrEmpty(steamId) || seconds < 0.5f) return;
            string identity = steamId + ":" + enemyId;
            float now = Time.realtimeSinceStartup; if (lastControlByTarget.TryGetValue(identity, out float last) && now - last < 5f) return;
            lastControlByTarget[identity] = now; control.TryGetValue(steamId, out float value); control[steamId] = Math.Min(1000f, value + Math.Min(seconds, 5f));
        }
        /// <summary>
        /// Ends the current level. It freezes duration, token and quota, builds this client's
        /// report and opens the closeout window. Guests then send their report, and an offline host
        /// finalizes immediately.
        /// </summary>
        internal void CloseRound(bool isGameOver)
        {
            RefreshSessionScope();
            if (!sessionActive || closing) return;
            try
            {
                // The scene's hash is remembered so Update won't start a new round until a
                // different scene is active.
                roundSeconds = Mathf.Max(0f, Time.realtimeSinceStartup - sessionStart); lastClosedSceneHandle = SceneManager.GetActiveScene().GetHashCode();
                roundToken = CurrentRoundToken();
                haulGoal = RoundDirector.instance != null ? (int)Plugin.RoundHaulGoal.GetValue(RoundDirector.instance) : 0; gameOver = isGameOver;
                PlayerAvatar avatar = PlayerAvatar.instance;
                PlayerRoundStats player = new PlayerRoundStats { SteamId = Plugin.Id(avatar), Name = Plugin.PlayerName(avatar), ActorNumber = Online ? PhotonNetwork.LocalPlayer?.ActorNumber ?? 0 : 0 };
                player.RoomScouting = roomScouting; player.ValuableDiscovery = valuableDiscovery; player.HealSupport = healSupport; player.Deaths = deaths; player.DamageTaken = damage; player.DownedSeconds = downedSeconds; player.ParticipationSeconds = roundSeconds;
                player.AliveAtEnd = avatar != null && !(bool)Plugin.AvatarDead.GetValue(avatar); player.DeliveryReceipts = measurements.SnapshotReceipts();
                // Stops collection before the final participant snapshot. The local report is
                // stored only with a Steam id and a positive duration.
                sessionActive = false; closing = true; CaptureParticipants(); if (!string.IsNullOrEmpty(player.SteamId) && player.ParticipationSeconds > 0f) reports[player.SteamId] = player;
                int roster = Online && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.Players.Count : 1;
                int captured = participantsByView.Values.Select(participant => participant.SteamId).Distinct(StringComparer.Ordinal).Count();
                // Expects the largest of reports held, room size and distinct captured players.
                // For example, with 3 in the room and 4 ids seen because one left, the host waits
                // for 4 reports.
                expectedPlayers = Math.Max(reports.Count, Math.Max(roster, captured));
                closeoutDeadline = Time.realtimeSinceStartup + CloseoutSeconds;
                // A guest reports through its avatar's view id, which the host maps back to a
                // known participant.
                if (!Plugin.IsHost() && avatar != null && avatar.photonView != null && avatar.photonView.ViewID > 0 && Online)
                {
                    if (!PhotonNetwork.RaiseEvent(MvpWire.ReportEventCode, MvpWire.CreateReport(roundToken, avatar.photonView.ViewID, player),
                        new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable))
                        Plugin.Log?.LogWarning("[MVP] Guest report could not be sent for " + levelName);
                }
                Plugin.Log?.LogInfo(string.Format("[MVP] Closed {0}: quota={1}, delivery receipts={2}, rooms={3:0}, valuables={4:0}, heal={5:0}, deaths={6}, damage={7}",
                    levelName, haulGoal, player.DeliveryReceipts.Count, player.RoomScouting, player.ValuableDiscovery, player.HealSupport, player.Deaths, player.DamageTaken));
                // Offline there is only the local report, so scoring happens at once. Online hosts
                // wait for reports or the deadline in Update.
                if (Plugin.IsHost() && !Online && reports.Count >= expectedPlayers) FinalizeRound();
            }
            catch (Exception e) { sessionActive = closing = false; Plugin.Log?.LogError("[MVP] Level closeout failed: " + e); }
        }
        /// <summary>
        /// Records or refreshes the identity behind every valid player avatar's view id. It skips
        /// avatars without a view, owner or Steam id, and a partial failure keeps whatever was
        /// captured.
        /// </summary>
        void CaptureParticipants()
        {
            try
            {
                GameDirector director = GameDirector.instance;
                if (director == null) return;
                foreach (PlayerAvatar avatar in director.PlayerList)
                {
                    if (avatar == null || avatar.photonView == null || avatar.photonView.ViewID <= 0 || avatar.photonView.Owner == null) continue;
                    string steamId = Plugin.Id(avatar); if (string.IsNullOrEmpty(steamId)) continue;
                    participantsByView[avatar.photonView.ViewID] = new Participant { SteamId = steamId, Name = Plugin.PlayerName(avatar), ActorNumber = avatar.photonView.Owner.ActorNumber };
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[MVP] Could not snapshot all closeout participants: " + e.Message); }
        }
        /// <summary>
        /// Refreshes room scope first, then routes by code. Reports and friendly-fire notices are
        /// handled only on the host; awards and delivery notices only on guests.
        /// </summary>
        public void OnEvent(EventData photonEvent)
        {
            try
            {
                RefreshSessionScope();
                if (photonEvent.Code == MvpWire.ReportEventCode && Plugin.IsHost()) ReceiveReport(photonEvent);
                else if (photonEvent.Code == MvpWire.AwardEventCode && !Plugin.IsHost()) ReceiveAward(photonEvent);
                else if (photonEvent.Code == MvpWire.DeliveryEventCode && !Plugin.IsHost()) ReceiveDelivery(photonEvent);
                else if (photonEvent.Code == MvpWire.FriendlyFireEventCode && Plugin.IsHost()) ReceiveFriendlyFire(photonEvent);
            }
            catch (Exception e) { Plugin.Log?.LogError("[MVP] Photon event: " + e); }
        }
        /// <summary>
        /// Guest side of a delivery. It only accepts notices sent by the current master client and
        /// tied to the current level, and always stores exactly one receipt per accepted item.
        /// </summary>
        void ReceiveDelivery(EventData photonEvent)
        {
            if (!sessionActive || closing || PhotonNetwork.MasterClient == null || photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber ||
                !MvpWire.TryReadDelivery(photonEvent.CustomData, CurrentRoundToken(), out int pointId, out int itemId, out bool rescue)) return;
            try
            {
                // A cached reading wins over a live lookup, which may fail once the item has been
                // removed.
                if (TryGetCachedDeliveryUnits(itemId, pointId, out float cachedUnits))
                {
                    measurements.RecordReceipt(itemId, cachedUnits);
                    return;
                }
                PhotonView pointView = PhotonView.Find(pointId), itemView = PhotonView.Find(itemId);
                if (pointView != null && itemView != null && pointView.gameObject.TryGetComponent(out ExtractionPoint source))
                {
                    if (rescue && itemView.gameObject.TryGetComponent(out PlayerDeathHead head))
                    {
                        float headUnits = 0f; bool rescueWeight = head.playerAvatar != null && head.playerAvatar != PlayerAvatar.instance && Plugin.TryReadDeliveryUnits(head, source.gameObject, out headUnits);
                        measurements.RecordReceipt(itemId, rescueWeight ? headUnits : 0f);
                        return;
                    }
                    if (!rescue && itemView.gameObject.TryGetComponent(out ValuableObject valuable))
                    {
                        bool pointWeight = Plugin.TryReadDeliveryUnits(valuable, source.gameObject, out float units);
                        measurements.RecordReceipt(itemId, pointWeight ? units : 0f);
                        return;
                    }
                }
                // Any item or point that cannot be resolved still gets a zero receipt, so the host
                // sees that this guest answered.
                Plugin.Log?.LogDebug($"[MVP] Guest could not resolve item {itemId} on delivery; recording 0.");
                measurements.RecordReceipt(itemId, 0f);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogDebug($"[MVP] Guest could not measure item {itemId} ({e.Message}); recording 0.");
                measurements.RecordReceipt(itemId, 0f);
            }
        }
        /// <summary>
        /// Host side of a guest report. It is accepted only during closeout up to one second past
        /// the deadline, only when the view id maps to a participant owned by the sending actor,
        /// and only once per Steam id.
        /// </summary>
        void ReceiveReport(EventData photonEvent)
        {
            if (!closing || Time.realtimeSinceStartup > closeoutDeadline + 1f || !MvpWire.TryReadReport(photonEvent.CustomData, roundToken, roundSeconds, out int viewId, out PlayerRoundStats received) ||
                !participantsByView.TryGetValue(viewId, out Participant participant) || participant.ActorNumber != photonEvent.Sender) return;
            string steamId = participant.SteamId; if (string.IsNullOrEmpty(steamId) || reports.ContainsKey(steamId)) return;
            // Identity fields come from the host's own participant snapshot, replacing whatever
            // the guest sent.
            received.SteamId = steamId; received.Name = participant.Name; received.ActorNumber = participant.ActorNumber; reports[steamId] = received;
            Plugin.Log?.LogInfo($"[MVP] Accepted level report from actor {photonEvent.Sender} ({reports.Count}/{expectedPlayers})");
            // Scores as soon as the last expected report lands, without waiting for the deadline.
            if (closing && Plugin.IsHost() && reports.Count >= expectedPlayers) FinalizeRound();
        }
        /// <summary>
        /// Host side of a guest's friendly-fire notice: the view id names the attacker, and the
        /// sender is the hurt player.
        /// </summary>
        void ReceiveFriendlyFire(EventData photonEvent)
        {
            if (!sessionActive || closing || !MvpWire.TryReadFriendlyFire(photonEvent.CustomData, CurrentRoundToken(), out int viewId, out int amount)) return;
            // An unknown attacker view or sender triggers a fresh snapshot before checking again.
            if (!participantsByView.ContainsKey(viewId) || !participantsByView.Values.Any(participant => participant.ActorNumber == photonEvent.Sender)) CaptureParticipants();
            // Rejected when the attacker stays unknown, when the sender is not a known
            // participant, or when the sender names themselves as the attacker.
            if (!participantsByView.TryGetValue(viewId, out Participant target) ||
                !participantsByView.Values.Any(candidate => candidate.ActorNumber == photonEvent.Sender) ||
                target.ActorNumber == photonEvent.Sender) return;
            RecordFriendlyFire(target.SteamId, amount);
        }
        /// <summary>
        /// Clearing closing first makes repeat calls no-ops. It logs gaps, merges host tallies into
        /// the reports, scores them unless the data is incomplete, then applies and broadcasts the
        /// result.
        /// </summary>
        void FinalizeRound()
        {
            if (!closing) return;
            closing = false;
            if (reports.Count < expectedPlayers)
            {
                string actors = string.Join(", ", participantsByView.Values.Where(participant => !reports.ContainsKey(participant.SteamId)).Select(participant => participant.ActorNumber).Distinct().OrderBy(actor => actor));
                Plugin.Log?.LogWarning("[MVP] Missing level reports from actor(s) " + actors + ". Scoring available participants.");
            }
            if (Online && !measurements.TryVerifyReceipts(reports.Values, out string receiptProblem)) Plugin.Log?.LogWarning("[MVP] Partial delivery receipts: " + receiptProblem);
            // The same Steam id showing up under more than one actor number means a player
            // rejoined.
            if (participantDeparted || participantsByView.Values.GroupBy(participant => participant.SteamId, StringComparer.Ordinal).Any(group => group.Select(participant => participant.ActorNumber).Distinct().Skip(1).Any()))
                Plugin.Log?.LogWarning("[MVP] A player left or rejoined during the level; scoring available reports.");
            // The result is marked incomplete when no reports exist or the host changed during the
            // level; it is still shown and broadcast.
            var awards = new LevelAwards { Incomplete = reports.Count == 0 || authorityChanged };
            if (!awards.Incomplete)
            {
                measurements.AllocateDeliveries(reports.Values);
                foreach (PlayerRoundStats player in reports.Values)
                {
                    // Players without an entry keep whatever their report already held for that
                    // field.
                    if (combat.TryGetValue(player.SteamId, out float damageDone)) player.CombatDamage = damageDone;
                    if (kills.TryGetValue(player.SteamId, out int killCount)) player.EnemyKills = killCount;
                    if (control.TryGetValue(player.SteamId, out float controlTime)) player.CrowdControl = controlTime;
                    if (valuableDamage.TryGetValue(player.SteamId, out float breakage)) player.ValuableDamage = breakage;
                    if (friendlyFire.TryGetValue(player.SteamId, out float friendlyDamage)) player.FriendlyFireDamage = friendlyDamage;
                }
                awards = MvpScoring.Evaluate(reports.Values, roundSeconds, false, haulGoal);
                LogScores(awards);
            }
            AwardDisplay display = FormatAwards(awards);
            display.Level = levelName; display.GameOver = gameOver; display.RoundToken = roundToken; display.Sequence = ++sequence;
            ApplyDisplay(display);
            BroadcastAward();
            Plugin.Log?.LogInfo($"[MVP] Result: {display.Mvp}; highlight={display.Highlight}; reports={reports.Count}/{expectedPlayers}");
        }
        void LogScores(LevelAwards awards)
        {
            foreach (PlayerAwardScore score in awards.Ranked)
            {
                PlayerRoundStats player = score.Player; int actor = player.ActorNumber;
                // Offline, every player counts as host.
                bool isHost = !Online || PhotonNetwork.MasterClient?.ActorNumber == actor;
                Plugin.Log?.LogInfo($"[MVP] Score actor={actor}, host={isHost}, name={SafeName(player.Name, 32)}: " +
                    $"raw(haul={player.Hauling:0.##}, rooms={player.RoomScouting:0.##}, valuables={player.ValuableDiscovery:0.##}, " +
                    $"rescue={player.Rescue:0.##}, heal={player.HealSupport:0.##}, " +
                    $"combat={player.CombatDamage:0.##}, kills={player.EnemyKills}, control={player.CrowdControl:0.##}, deaths={player.Deaths}, " +
                    $"damage={player.DamageTaken}, downed={player.DownedSeconds:0.##}, breakDmg={player.ValuableDamage:0.##}, ffDmg={player.FriendlyFireDamage:0.##}); " +
                    $"points(total={score.Total:0.##}, gross={score.GrossTotal:0.##}, penalty={score.Penalty:0.##}, title={score.TitleKey}, " +
                    $"haul={score.Hauling:0.##}, rooms={score.Rooms:0.##}, valuables={score.Valuables:0.##}, " +
                    $"rescue={score.Rescue:0.##}, combat={score.Combat:0.##}, control={score.Control:0.##}, " +
                    $"survival={score.Survival:0.##}, versatile={score.Versatility:0.##}, break=-{score.BreakagePenalty:0.##}, ff=-{score.FriendlyFirePenalty:0.##}, death=-{score.DeathPenalty:0.##})");
            }
        }

        /// <summary>
        /// Turns the ranked scores into display text. Players tied on total share a place; for
        /// example, totals 10, 10 and 7 give places 1, 1 and 3.
        /// </summary>
        static AwardDisplay FormatAwards(LevelAwards awards)
        {
            AwardDisplay display = new AwardDisplay();
            if (awards.Incomplete) { display.Mvp = "MVP  DATA INCOMPLETE"; display.Highlight = ""; display.ScoreDetails = "Host changed or no player data recorded. Ranking unavailable."; return display; }
            display.Players = new AwardPlayerRow[awards.Ranked.Count]; int place = 0; float previous = -1f;
            for (int i = 0; i < awards.Ranked.Count; i++)
            {
                PlayerAwardScore score = awards.Ranked[i]; if (score.Total != previous) place = i + 1; previous = score.Total;
                display.Players[i] = new AwardPlayerRow(place, SafeName(score.Player.Name, 32), score.Total, ScoreDetails(score, int.MaxValue), score.TitleKey);
            }
            // With a single player, the text names a solo score instead of an MVP. The details
            // read "NO ACTIVITY" unless there was activity or a penalty.
            if (awards.Ranked.Count == 1)
            {
                PlayerAwardScore solo = awards.Ranked[0];
                display.Mvp = string.Format("SOLO  {0:0.#} PTS  {1}", solo.Total, SafeName(solo.Player.Name, 24));
                display.ScoreDetails = awards.HasActivity || solo.Penalty > 0 ? ScoreDetails(solo) : "NO ACTIVITY";
                display.Highlight = ""; return display;
            }
            PlayerAwardScore mvp = awards.Mvp; display.Mvp = "MVP  NO ACTIVITY";
            if (mvp != null)
            {
                // Ties name the first two winners and add a count for the rest. For example, four
                // tied winners show "A + B +2".
                int tied = awards.MvpWinners.Count;
                if (tied > 1)
                {
                    string names = string.Join(" + ", awards.MvpWinners.Take(2).Select(score => SafeName(score.Player.Name, 16)));
                    if (tied > 2) names += string.Format(" +{0}", tied - 2);
                    display.Mvp = string.Format("CO-MVP  {0:0.#} PTS  {1}", mvp.Total, names);
                }
                else { display.Mvp = string.Format("MVP  {0:0.#} PTS  {1}", mvp.Total, SafeName(mvp.Player.Name, 24)); display.ScoreDetails = ScoreDetails(mvp); }
                // The runner-up line lists up to two rows placed below first with a positive
                // total.
                display.Rankings = string.Join("   ", display.Players.Where(row => row.Place > 1 && row.Total > 0).Take(2).Select(row => string.Format("#{0} {1} {2:0.#} PTS", row.Place, SafeName(row.Name, 11), row.Total)));
            }
            display.Highlight = awards.Highlight != null && !string.IsNullOrEmpty(awards.HighlightTitleKey) ? "HIGHLIGHT  " + awards.HighlightTitleKey + "  " + SafeName(awards.Highlight.Player.Name, 18) : "";
            return display;
        }

        /// <summary>
        /// Lists earned categories, largest first, followed by deductions. The default shows three
        /// categories and two deductions; with int.MaxValue it shows all categories and three
        /// deductions.
        /// </summary>
        static string ScoreDetails(PlayerAwardScore score, int limit = 3)
        {
            IEnumerable<string> earned = score.Categories()
                .Where(category => category.Points > 0)
                .OrderByDescending(category => category.Points)
                .Take(limit)
                .Select(category => string.Format("{0} {1:0.#}", category.Label, category.Points));
            IEnumerable<string> deducted = score.Deductions()
                .Where(deduction => deduction.Points > 0)
                .OrderByDescending(deduction => deduction.Points)
                .Take(limit == int.MaxValue ? 3 : 2)
                .Select(deduction => string.Format("{0} -{1:0.#}", deduction.Label, deduction.Points));
            return string.Join("   ", earned.Concat(deducted));
        }
        /// <summary>
        /// Swaps angle brackets for look-alike characters and line breaks for spaces, then cuts
        /// long names to the limit with an ellipsis. For example, "Alexander" at 5 becomes "Alex…".
        /// A null name becomes "UNKNOWN PLAYER".
        /// </summary>
        static string SafeName(string name, int maximum) { name = (name ?? "UNKNOWN PLAYER").Replace('<', '‹').Replace('>', '›').Replace('\r', ' ').Replace('\n', ' '); return name.Length <= maximum ? name : name.Substring(0, maximum - 1) + "…"; }
        /// <summary>
        /// Ignores any result whose sequence is not newer than the shown one. It raises the active
        /// counter to match, so a client that later becomes host numbers its results above what it
        /// has seen.
        /// </summary>
        static void ApplyDisplay(AwardDisplay display)
        {
            if (LastDisplay != null && display.Sequence <= LastDisplay.Sequence) return;
            if (Active != null) Active.sequence = Math.Max(Active.sequence, display.Sequence); LastDisplay = display; DisplayRevision++;
        }
        /// <summary>
        /// Sends the current result to chosen actors, or to everyone else when no targets are
        /// given; offline it sends nothing.
        /// </summary>
        void BroadcastAward(int[] targets = null)
        {
            if (LastDisplay == null || !Online) return;
            RaiseEventOptions options = targets != null ? new RaiseEventOptions { TargetActors = targets } : new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            if (!PhotonNetwork.RaiseEvent(MvpWire.AwardEventCode, MvpWire.CreateAward(LastDisplay), options, SendOptions.SendReliable)) Plugin.Log?.LogWarning("[MVP] Award result could not be broadcast");
        }
        /// <summary>
        /// Ignored while a round is still being collected, from anyone but the master client, or
        /// when the reader rejects it for this client's round token. Applying it also ends this
        /// guest's closing phase.
        /// </summary>
        void ReceiveAward(EventData photonEvent)
        {
            if (sessionActive || PhotonNetwork.MasterClient == null || photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber || !MvpWire.TryReadAward(photonEvent.CustomData, roundToken, out AwardDisplay display)) return;
            ApplyDisplay(display); closing = false;
        }
        /// <summary>
        /// Late joiners receive the last result directly.
        /// </summary>
        public void OnPlayerEnteredRoom(Player newPlayer) { if (Plugin.IsHost() && LastDisplay != null) BroadcastAward(new[] { newPlayer.ActorNumber }); }
        /// <summary>
        /// Only departures during collection are flagged; they add a warning to the log at
        /// finalize.
        /// </summary>
        public void OnPlayerLeftRoom(Player otherPlayer) { if (sessionActive) participantDeparted = true; }
        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        /// <summary>
        /// A host change during a level marks its result incomplete. If this client now hosts
        /// mid-closeout, it gets a fresh window before finalizing; any new host rebroadcasts the
        /// last result.
        /// </summary>
        public void OnMasterClientSwitched(Player newMasterClient)
        {
            if (sessionActive || closing) authorityChanged = true;
            if (closing && Plugin.IsHost()) { closeoutDeadline = Time.realtimeSinceStartup + CloseoutSeconds; Plugin.Log?.LogWarning("[MVP] Host changed during closeout; ranking will be incomplete."); }
            if (Plugin.IsHost() && LastDisplay != null) BroadcastAward();
        }
    }
}
