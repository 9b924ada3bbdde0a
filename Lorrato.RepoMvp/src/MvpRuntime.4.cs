/*
 * Collects per-level player statistics on each client, closes each level with a stats report, and
 * on the host merges those reports into a ranked award display shared over the network. Update
 * polls four times a second and does several things: it resets everything when the current online
 * room changes, registers for network callbacks while in an online room, and starts a round once a
 * gameplay level is ready. While a round is active, the Record methods add to local counters and
 * to host-only per-player tallies. CloseRound freezes the local report, and guests send it to the
 * master client. When the closeout window ends, the host scores the reports, stores the result in
 * the static LastDisplay and sends it to the other players. Those players accept it only from the
 * master client and only with a matching round token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.RepoMvp
{
    /// <summary>
    /// One live instance is reachable through Active. Awake sets it, so the most recently awakened
    /// instance wins, and OnDestroy clears it only if it still points here.
    /// </summary>
    internal sealed class MvpRuntime : MonoBehaviour, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Event codes for the guest-to-host report and the host-to-guest award. ReceiveAward also
        /// drops any payload whose first element is not exactly Protocol, so both sides must agree
        /// on all three values.
        /// </summary>
        private const byte ReportEvent = 79, AwardEvent = 80;
        private const string Protocol = "lorrato.repo.mvp/8";
        /// <summary>
        /// Length of the host's wait for guest reports after closing. OnMasterClientSwitched
        /// restarts this window, and ReceiveReport still accepts reports up to one second past it.
        /// </summary>
        private const float CloseoutSeconds = 3f;

        internal static MvpRuntime Active;
        /// <summary>
        /// Shared result for the UI. DisplayRevision is incremented on every change, including
        /// clearing, so a reader can detect a new display by comparing revisions.
        /// </summary>
        internal static AwardDisplay LastDisplay;
        internal static int DisplayRevision;

        /// <summary>
        /// Holds the local report plus accepted guest reports, one per id. A guest's first accepted
        /// report wins, while the local report is stored without a duplicate check.
        /// </summary>
        private readonly Dictionary<string, PlayerRoundStats> reports = new Dictionary<string, PlayerRoundStats>(StringComparer.Ordinal);
        /// <summary>
        /// Host-only tallies keyed by player id. They are capped in the Record methods and copied
        /// into the matching reports in FinalizeRound.
        /// </summary>
        private readonly Dictionary<string, float> combat = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> healing = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> control = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by "steamId:enemyId" and holding the realtime of the last counted control on that
        /// pair, which enforces the 5 s cooldown in RecordControl.
        /// </summary>
        private readonly Dictionary<string, float> lastControlByTarget = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly MvpMeasurements measurements = new MvpMeasurements();
        /// <summary>
        /// Maps view IDs to snapshots of their owners. ReceiveReport uses it to tie a report's view
        /// id to the actor that actually sent it.
        /// </summary>
        private readonly Dictionary<int, Participant> participantsByView = new Dictionary<int, Participant>();
        /// <summary>
        /// sessionActive is true from StartRound to CloseRound. closing is true from CloseRound
        /// until FinalizeRound on the host, or until an award arrives or the next level is ready on
        /// a guest.
        /// </summary>
        private bool registered, scopeInitialized, sessionActive, closing, gameOver;
        private Room observedRoom;
        private float sessionStart, closeoutDeadline, pollAt, roundSeconds;
        private int expectedPlayers, deaths, damage, damagingHits, heavyHits, criticalEpisodes, sequence;
        /// <summary>
        /// Handle of the scene whose round was last closed, with -1 meaning none. It stops Update
        /// from starting a new round in the scene that was just closed.
        /// </summary>
        private int lastClosedSceneHandle = -1;
        /// <summary>
        /// lastDeathAt starts far in the past so the first death is never caught by the 0.5 s
        /// debounce.
        /// </summary>
        private float roomScouting, valuableDiscovery, downedSeconds, lastDeathAt = -1000f, lastDownedPoll;
        private string levelName = "", roundToken = "";
        private bool authorityChanged;

        private sealed class Participant
        {
            internal string SteamId = "", Name = "";
            internal int ActorNumber;
        }

        private void Awake() { Active = this; }
        private void OnDestroy()
        {
            // Callbacks are removed only if they were added, so add and remove calls stay paired.
            if (registered) PhotonNetwork.RemoveCallbackTarget(this);
            registered = false;
            if (Active == this) Active = null;
        }

        private void Update()
        {
            // Throttles work to every 0.25 s of unscaled time, so polling continues even if the
            // game's time scale is zero.
            if (Time.unscaledTime < pollAt) return;
            pollAt = Time.unscaledTime + 0.25f;
            try
            {
                RefreshSessionScope();
                // Offline mode counts as not connected, so callbacks are registered only for a
                // real online room and dropped as soon as that no longer holds.
                bool connected = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
                if (connected && !registered) { PhotonNetwork.AddCallbackTarget(this); registered = true; }
                else if (!connected && registered) { PhotonNetwork.RemoveCallbackTarget(this); registered = false; }
                // A new round needs a generated gameplay level, a local avatar, and a scene other
                // than the one just closed.
                bool gameplayReady = Plugin.IsGameplayLevel() &&
                    SceneManager.GetActiveScene().handle != lastClosedSceneHandle &&
                    LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
                    PlayerAvatar.instance != null;
                // Only a guest leaves closeout this way, when the next level is ready even though
                // no award arrived. The host leaves closeout only in FinalizeRound.
                if (closing && !Plugin.IsHost() && gameplayReady) closing = false;
                if (!sessionActive && !closing && gameplayReady) StartRound();
                if (sessionActive && Plugin.IsGameplayLevel())
                {
                    CaptureParticipants();
                    float now = Time.realtimeSinceStartup;
                    var localPlayer = PlayerAvatar.instance;
                    // Downed time grows by the real time since the last poll, clamped to [0,1].
                    // Polls 0.25 s apart add 0.25 s each while dead, and a 4 s stall adds only 1
                    // s.
                    if (localPlayer != null && (bool)Plugin.AvatarDead.GetValue(localPlayer))
                        downedSeconds += Mathf.Clamp(now - lastDownedPoll, 0f, 1f);
                    // Updated on every poll, dead or not, so time spent alive is never counted
                    // later.
                    lastDownedPoll = now;
                }
                // Only the host finalizes, once the closeout deadline has passed.
                if (closing && Plugin.IsHost() && Time.realtimeSinceStartup >= closeoutDeadline)
                    FinalizeRound();
            }
            catch (Exception ex) { Plugin.Log?.LogError("[MVP] Runtime update: " + ex); }
        }

        /// <summary>
        /// Compares the room by reference, with null when offline or not in a room. Joining another
        /// room or leaving one resets the session, while the very first call only records the
        /// current room.
        /// </summary>
        private void RefreshSessionScope()
        {
            Room currentRoom = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode ? PhotonNetwork.CurrentRoom : null;
            if (scopeInitialized && !ReferenceEquals(observedRoom, currentRoom)) ResetSession();
            observedRoom = currentRoom;
            scopeInitialized = true;
        }

        /// <summary>
        /// Goes further than StartRound: it also clears the round token, sequence, expected count,
        /// round length and game-over flag, and it drops the shared display.
        /// </summary>
        internal void ResetSession()
        {
            sessionActive = closing = authorityChanged = gameOver = false;
            deaths = damage = damagingHits = heavyHits = criticalEpisodes = 0;
            roomScouting = valuableDiscovery = downedSeconds = roundSeconds = 0f;
            measurements.Reset();
            combat.Clear(); healing.Clear(); control.Clear(); lastControlByTarget.Clear();
            reports.Clear(); participantsByView.Clear();
            expectedPlayers = sequence = 0;
            lastClosedSceneHandle = -1;
            levelName = roundToken = "";
            LastDisplay = null;
            DisplayRevision++;
        }

        /// <summary>
        /// Clears per-round counters but keeps roundToken and sequence. A late award for the
        /// previous token can therefore still match on a guest until the next CloseRound.
        /// </summary>
        private void StartRound()
        {
            sessionActive = true;
            closing = false;
            lastClosedSceneHandle = -1;
            deaths = damage = damagingHits = heavyHits = criticalEpisodes = 0;
            roomScouting = valuableDiscovery = downedSeconds = 0f;
            lastDeathAt = -1000f;
            combat.Clear(); healing.Clear(); control.Clear(); lastControlByTarget.Clear();
            measurements.Reset();
            reports.Clear(); participantsByView.Clear();
            authorityChanged = false;
            sessionStart = Time.realtimeSinceStartup;
            lastDownedPoll = sessionStart;
            CaptureParticipants();
            levelName = RunManager.instance.levelCurrent?.NarrativeName ?? "LEVEL";
            // Removes the previous level's award once collection for a new level begins, bumping
            // the revision only if something was actually shown.
            if (LastDisplay != null) { LastDisplay = null; DisplayRevision++; }
            Plugin.Log?.LogInfo("[MVP] Collecting " + levelName);
        }

        /// <summary>
        /// Counts only the local player's damage, and only during an active, unclosed round. For
        /// example, a 30 HP hit adds 30 to damage, 1 to hits and 1 to heavy hits, since 30 ≥ 25,
        /// with each counter capped.
        /// </summary>
        internal void RecordDamage(int amount, bool enteredCritical)
        {
            if (!sessionActive || closing || amount <= 0) return;
            damage = Math.Min(10000, damage + amount);
            damagingHits = Math.Min(100, damagingHits + 1);
            if (amount >= 25) heavyHits = Math.Min(100, heavyHits + 1);
            if (enteredCritical) criticalEpisodes = Math.Min(20, criticalEpisodes + 1);
        }

        internal void RecordDeath()
        {
            // Deaths closer together than 0.5 s of unscaled time count once, so repeated
            // notifications for the same death do not inflate the count.
            if (!sessionActive || closing || Time.unscaledTime - lastDeathAt < 0.5f) return;
            lastDeathAt = Time.unscaledTime;
            deaths = Math.Min(100, deaths + 1);
        }

        internal void RecordCombat(string steamId, int actualHpLoss)
        {
            if (!sessionActive || closing || !Plugin.IsHost() || string.IsNullOrEmpty(steamId)) return;
            combat.TryGetValue(steamId, out float current);
            // Negative HP loss adds nothing, and the running total stops at 10000.
            combat[steamId] = Math.Min(10000f, current + Math.Max(0, actualHpLoss));
        }

        internal void RecordRoomDiscovery(float points)
        {
            if (sessionActive && !closing && points > 0f) roomScouting = Math.Min(100000f, roomScouting + points);
        }

        internal void RecordValuableDiscovery(float points)
        {
            if (sessionActive && !closing && points > 0f)
                valuableDiscovery = Math.Min(100000f, valuableDiscovery + points);
        }

        /// <summary>
        /// Credits the local player's share of the haul and rescues at one extraction point. If an
        /// exception occurs, items already recorded stay recorded and only a warning is logged.
        /// </summary>
        internal void RecordExtraction(ExtractionPoint point)
        {
            if (!sessionActive || closing || point == null || RoundDirector.instance == null) return;
            try
            {
                foreach (GameObject valuableObject in RoundDirector.instance.dollarHaulList)
                {
                    if (valuableObject && valuableObject.TryGetComponent(out ValuableObject valuable))
                    {
                        // Items with no positive local haul score at this point are skipped. The
                        // item's full dollar value is stored alongside that score, keyed by
                        // instance id.
                        float native = valuable.GetLocalPlayerHaulScore(point.gameObject);
                        if (native <= 0f) continue;
                        float wholeValue = (float)Plugin.ValuableDollarValue.GetValue(valuable);
                        measurements.RecordValuable(valuableObject.GetInstanceID(), wholeValue, native);
                    }
                }
                if (GameDirector.instance == null) return;
                foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
                {
                    if (player == null) continue;
                    object field = Plugin.AvatarDeathHead.GetValue(player);
                    // Counts only death heads flagged as inside extraction. The rescue is keyed by
                    // the head's instance id with the local player's haul score for it.
                    if (!(field is PlayerDeathHead head) || !(bool)Plugin.HeadInExtraction.GetValue(head)) continue;
                    float carried = head.GetLocalPlayerHaulScore(point.gameObject);
                    measurements.RecordRescue(head.GetInstanceID(), carried);
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[MVP] Extraction contribution unavailable: " + ex.Message); }
        }

        internal void RecordHealing(string steamId, float amount)
        {
            if (!sessionActive || closing || !Plugin.IsHost() || string.IsNullOrEmpty(steamId) || amount <= 0f) return;
            healing.TryGetValue(steamId, out float current);
            healing[steamId] = Math.Min(100000f, current + amount);
        }

        /// <summary>
        /// Ignores control shorter than 0.5 s and counts at most 5 s per event. It also counts each
        /// player–enemy pair at most once per 5 s. For example, an 8 s stun adds 5, and a second
        /// stun on the same enemy 3 s later adds nothing.
        /// </summary>
        internal void RecordControl(string steamId, int enemyId, float seconds)
        {
            if (!sessionActive || closing || !Plugin.IsHost() || string.IsNullOrEmpty(steamId) || seconds < 0.5f) return;
            string key = steamId + ":" + enemyId;
            float now = Time.realtimeSinceStartup;
            if (lastControlByTarget.TryGetValue(key, out float previous) && now - previous < 5f) return;
            lastControlByTarget[key] = now;
            control.TryGetValue(steamId, out float current);
            control[steamId] = Math.Min(1000f, current + Math.Min(seconds, 5f));
        }

        internal void CloseRound(bool isGameOver)
        {
            // Refreshing the room scope first means a room change resets the session instead of
            // closing a stale round. A second call for the same round returns early.
            RefreshSessionScope();
            if (!sessionActive || closing) return;
            try
            {
                // Round length clamped at zero. The host uses it to validate guest reports and for
                // scoring.
                roundSeconds = Mathf.Max(0f, Time.realtimeSinceStartup - sessionStart);
                lastClosedSceneHandle = SceneManager.GetActiveScene().handle;
                // Host and guests each build this token from levels completed and the level's
                // name, for example "3:" plus the name. Reports and awards are matched against it.
                roundToken = RunManager.instance.levelsCompleted + ":" +
                             RunManager.instance.levelCurrent?.name;
                gameOver = isGameOver;
                PlayerAvatar local = PlayerAvatar.instance;
                var report = new PlayerRoundStats {
                    SteamId = Plugin.Id(local), Name = Plugin.PlayerName(local),
                    RoomScouting = roomScouting,
                    ValuableDiscovery = valuableDiscovery,
                    Deaths = deaths, DamageTaken = damage, DamagingHits = damagingHits,
                    HeavyHits = heavyHits, CriticalEpisodes = criticalEpisodes,
                    DownedSeconds = downedSeconds,
                    ParticipationSeconds = roundSeconds,
                    AliveAtEnd = local != null && !(bool)Plugin.AvatarDead.GetValue(local)
                };
                // Applied before logging, because the log reads the extraction-derived values from
                // the report.
                measurements.ApplyTo(report);
                // Flags flip before anything is sent, so late Record calls are ignored from here
                // on.
                sessionActive = false;
                closing = true;
                // Snapshotting again at close means players present at the end are expected to
                // report too.
                CaptureParticipants();
                if (!string.IsNullOrEmpty(report.SteamId) && report.ParticipationSeconds > 0f)
                    reports[report.SteamId] = report;
                // Expects as many reports as distinct ids seen in the round, or the stored count
                // if that is larger. Seeing four players with one stored report gives 4.
                expectedPlayers = Math.Max(reports.Count,
                    participantsByView.Values.Select(p => p.SteamId).Distinct(StringComparer.Ordinal).Count());
                closeoutDeadline = Time.realtimeSinceStartup + CloseoutSeconds;
                // Guests with a valid view in an online room send their report to the master
                // client. The view ID is included so the host can check the sender against its
                // snapshot.
                if (!Plugin.IsHost() && local != null && local.photonView != null &&
                    local.photonView.ViewID > 0 && PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
                {
                    bool sent = PhotonNetwork.RaiseEvent(ReportEvent, MvpWire.CreateReport(
                        roundToken, local.photonView.ViewID, report), new RaiseEventOptions {
                        Receivers = ReceiverGroup.MasterClient
                    }, SendOptions.SendReliable);
                    if (!sent) Plugin.Log?.LogWarning("[MVP] Guest report could not be sent for " + levelName);
                }
                float scoutingUnscored = ProgressionManager.instance?.roundPointsScouting ?? 0f;
                Plugin.Log?.LogInfo($"[MVP] Closed {levelName}: haul={report.Hauling:0}, rooms={report.RoomScouting:0}, " +
                    $"valuables={report.ValuableDiscovery:0}, rescue={report.Rescue:0}, scout={report.Scouting:0}, " +
                    $"nativeScoutUnscored={scoutingUnscored:0}, support={report.Support:0}, " +
                    $"deaths={report.Deaths}, damage={report.DamageTaken}, hits={report.DamagingHits}, " +
                    $"heavy={report.HeavyHits}, critical={report.CriticalEpisodes}");
            }
            catch (Exception ex) { sessionActive = closing = false; Plugin.Log?.LogError("[MVP] Level closeout failed: " + ex); }
        }

        /// <summary>
        /// Only adds or overwrites entries and never removes them; departures are removed in
        /// OnPlayerLeftRoom. Avatars without a positive view ID, an owner or an id are skipped.
        /// </summary>
        private void CaptureParticipants()
        {
            try
            {
                if (GameDirector.instance == null) return;
                foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
                {
                    if (avatar == null || avatar.photonView == null || avatar.photonView.ViewID <= 0 ||
                        avatar.photonView.Owner == null) continue;
                    string steamId = Plugin.Id(avatar);
                    if (string.IsNullOrEmpty(steamId)) continue;
                    participantsByView[avatar.photonView.ViewID] = new Participant {
                        SteamId = steamId, Name = Plugin.PlayerName(avatar), ActorNumber = avatar.photonView.Owner.ActorNumber
                    };
                }
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[MVP] Could not snapshot all closeout participants: " + ex.Message); }
        }

        public void OnEvent(EventData photonEvent)
        {
            try
            {
                RefreshSessionScope();
                // Reports are handled only on the host and awards only on guests, each after the
                // room check.
                if (photonEvent.Code == ReportEvent && Plugin.IsHost()) ReceiveReport(photonEvent);
                else if (photonEvent.Code == AwardEvent && !Plugin.IsHost()) ReceiveAward(photonEvent);
            }
            catch (Exception ex) { Plugin.Log?.LogError("[MVP] Photon event: " + ex); }
        }

        private void ReceiveReport(EventData photonEvent)
        {
            // A report is accepted only during closeout and no later than one second past the
            // deadline. It must also pass the wire check against this round's token and length,
            // name a known view, and come from the actor who owned that view.
            if (!closing || Time.realtimeSinceStartup > closeoutDeadline + 1f ||
                !MvpWire.TryReadReport(photonEvent.CustomData, roundToken, roundSeconds,
                out int viewId, out PlayerRoundStats report) ||
                !participantsByView.TryGetValue(viewId, out Participant participant) ||
                participant.ActorNumber != photonEvent.Sender) return;
            string steamId = participant.SteamId;
            // The identity comes from the host's snapshot rather than the payload. Duplicates are
            // dropped, so the first accepted report for an id stands.
            if (string.IsNullOrEmpty(steamId) || reports.ContainsKey(steamId)) return;
            report.SteamId = steamId;
            report.Name = participant.Name;
            reports[steamId] = report;
            Plugin.Log?.LogInfo($"[MVP] Accepted level report from actor {photonEvent.Sender} ({reports.Count}/{expectedPlayers})");
        }

        private void FinalizeRound()
        {
            // Cleared first, so Update calls this only once per closeout.
            closing = false;
            if (reports.Count < expectedPlayers)
            {
                // Lists the sorted, distinct actor numbers of snapshotted players who have no
                // report.
                string missing = string.Join(", ", participantsByView.Values
                    .Where(p => !reports.ContainsKey(p.SteamId)).Select(p => p.ActorNumber)
                    .Distinct().OrderBy(a => a).Select(a => a.ToString()));
                Plugin.Log?.LogWarning("[MVP] Missing level reports from actor(s) " + missing +
                    ". Every player needs the same RepoLevelMVP build for complete results.");
            }
            foreach (PlayerRoundStats report in reports.Values)
            {
                if (combat.TryGetValue(report.SteamId, out float damageAmount)) report.CombatDamage = damageAmount;
                if (healing.TryGetValue(report.SteamId, out float healingAmount)) report.Healing = healingAmount;
                if (control.TryGetValue(report.SteamId, out float controlAmount)) report.CrowdControl = controlAmount;
            }
            // Results are marked incomplete if the host changed during the round or any expected
            // report is missing.
            LevelAwards awards = MvpScoring.Evaluate(reports.Values, roundSeconds, authorityChanged || reports.Count < expectedPlayers);
            LogScores(awards);
            AwardDisplay display = FormatAwards(awards);
            display.Level = levelName;
            display.GameOver = gameOver;
            display.RoundToken = roundToken;
            // Each finalized round gets a higher sequence, and ApplyDisplay on receivers discards
            // anything not newer.
            display.Sequence = ++sequence;
            ApplyDisplay(display);
            BroadcastAward();
            Plugin.Log?.LogInfo($"[MVP] Result: {display.Mvp}; {display.Reverse}; reports={reports.Count}/{expectedPlayers}");
        }

        private void LogScores(LevelAwards awards)
        {
            foreach (PlayerAwardScore score in awards.Ranked)
            {
                PlayerRoundStats player = score.Player;
                // Finds the actor by matching id in the snapshot, falling back to 0. A player
                // counts as host when offline or when that actor is the master client.
                int actor = participantsByView.Values.FirstOrDefault(candidate => candidate.SteamId == player.SteamId)?.ActorNumber ?? 0;
                bool chosenHost = !(PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) || PhotonNetwork.MasterClient?.ActorNumber == actor;
                Plugin.Log?.LogInfo($"[MVP] Score actor={actor}, host={chosenHost}, name={SafeName(player.Name, 32)}: " +
                    $"raw(haul={player.Hauling:0.##}, rooms={player.RoomScouting:0.##}, valuables={player.ValuableDiscovery:0.##}, " +
                    $"scout={player.Scouting:0.##}, rescue={player.Rescue:0.##}, heal={player.Healing:0.##}, " +
                    $"combat={player.CombatDamage:0.##}, control={player.CrowdControl:0.##}, deaths={player.Deaths}, " +
                    $"damage={player.DamageTaken}, hits={player.DamagingHits}, heavy={player.HeavyHits}, " +
                    $"critical={player.CriticalEpisodes}, downed={player.DownedSeconds:0.##}); " +
                    $"points(total={score.Total:0.##}, haul={score.Hauling:0.##}, rooms={score.Rooms:0.##}, " +
                    $"valuables={score.Valuables:0.##}, scout={score.Scouting:0.##}, rescue={score.Rescue:0.##}, " +
                    $"heal={score.Healing:0.##}, support={score.Support:0.##}, combat={score.Combat:0.##}, " +
                    $"control={score.Control:0.##}, survival={score.Survival:0.##}, versatile={score.Versatility:0.##}, " +
                    $"oops={score.Mishap:0.##})");
            }
        }

        /// <summary>
        /// Handles three cases: incomplete data shows placeholders, a single player gets a solo
        /// line, and otherwise MVP, runners-up and the oops champion are built.
        /// </summary>
        private static AwardDisplay FormatAwards(LevelAwards awards)
        {
            var display = new AwardDisplay();
            if (awards.Incomplete)
            {
                display.Mvp = "MVP  DATA INCOMPLETE";
                display.Reverse = "OOPS CHAMP  DATA INCOMPLETE";
                display.ScoreDetails = "Missing reports or host change; ranking unavailable";
                return display;
            }
            if (awards.Ranked.Count == 1)
            {
                PlayerAwardScore solo = awards.Ranked[0];
                display.Mvp = $"SOLO  {solo.Total:0} PTS  {SafeName(solo.Player.Name, 24)}";
                // A solo round with no activity shows "NO ACTIVITY" in place of category details.
                display.ScoreDetails = awards.HasActivity ? ScoreDetails(solo) : "NO ACTIVITY";
                display.Reverse = "OOPS CHAMP  N/A (SOLO)";
                return display;
            }
            PlayerAwardScore mvp = awards.Mvp;
            display.Mvp = mvp == null ? "MVP  NO ACTIVITY" :
                $"MVP  {mvp.Total:0} PTS  {SafeName(mvp.Player.Name, 24)}";
            if (mvp != null)
            {
                display.ScoreDetails = ScoreDetails(mvp);
                // Shows up to two non-MVP players, in ranked order, whose points excluding
                // survival and versatility exceed 0.01. They are labelled #2 and #3 even if a
                // skipped player ranked between them.
                display.Rankings = string.Join("   ", awards.Ranked
                    .Where(score => score.Player.SteamId != mvp.Player.SteamId &&
                        score.Total - score.Survival - score.Versatility > .01f)
                    .Take(2).Select((score, index) => $"#{index + 2} {SafeName(score.Player.Name, 11)} {score.Total:0} PTS"));
            }
            PlayerAwardScore reverse = awards.ReverseMvp;
            display.Reverse = reverse == null ? "OOPS CHAMP  NONE" :
                $"OOPS CHAMP  {reverse.Mishap:0} SETBACK  {SafeName(reverse.Player.Name, 16)} / {OopsReason(reverse)}";
            return display;
        }

        private static string ScoreDetails(PlayerAwardScore score)
        {
            var categories = new[] {
                ("HAUL", score.Hauling), ("ROOMS", score.Rooms), ("VALUABLES", score.Valuables),
                ("SCOUT", score.Scouting),
                ("RESCUE", score.Rescue), ("HEAL", score.Healing), ("SUPPORT", score.Support),
                ("COMBAT", score.Combat), ("CONTROL", score.Control), ("SURVIVAL", score.Survival),
                ("VERSATILE", score.Versatility)
            };
            // Keeps categories worth at least 0.5 points and shows the top three by points. For
            // example, HAUL 120, SURVIVAL 40, SCOUT 12 and HEAL 0.3 become "HAUL 120   SURVIVAL 40
            // SCOUT 12".
            return string.Join("   ", categories.Where(category => category.Item2 >= .5f)
                .OrderByDescending(category => category.Item2).Take(3)
                .Select(category => $"{category.Item1} {category.Item2:0}"));
        }

        private static string SafeName(string name, int maximum)
        {
            // Null becomes a placeholder. Angle brackets become look-alike characters and line
            // breaks become spaces, so the name stays on one line without tag syntax.
            name = (name ?? "UNKNOWN PLAYER").Replace('<', '‹').Replace('>', '›').Replace('\r', ' ').Replace('\n', ' ');
            // Names over the limit keep maximum − 1 characters plus an ellipsis. A 30-character
            // name at limit 24 becomes 23 characters and "…".
            return name.Length <= maximum ? name : name.Substring(0, maximum - 1) + "…";
        }

        private static string OopsReason(PlayerAwardScore score)
        {
            PlayerRoundStats r = score.Player;
            var reasons = new List<(float Weight, string Label)>();
            // Weights each setback with its own cap and reports the two heaviest. For example, 2
            // KOs (170), 120 DMG (30) and 5 HITS (15) give "2 KOs, 120 DMG".
            if (score.LowScorePenalty > 0f) reasons.Add((score.LowScorePenalty, $"LOW MVP {score.Total:0}"));
            if (r.Deaths > 0) reasons.Add((Math.Min(3, r.Deaths) * 85f, $"{r.Deaths} KOs"));
            if (r.DamageTaken > 0) reasons.Add((Math.Min(300, r.DamageTaken) * .25f, $"{r.DamageTaken} DMG"));
            if (r.DamagingHits > 0) reasons.Add((Math.Min(12, r.DamagingHits) * 3f, $"{r.DamagingHits} HITS"));
            if (r.HeavyHits > 0) reasons.Add((Math.Min(6, r.HeavyHits) * 6f, $"{r.HeavyHits} HARD HITS"));
            if (r.CriticalEpisodes > 0) reasons.Add((Math.Min(4, r.CriticalEpisodes) * 12f, $"{r.CriticalEpisodes} LOW-HP"));
            if (r.DownedSeconds >= 1f) reasons.Add((Math.Min(90f, r.DownedSeconds) * .45f, $"{r.DownedSeconds:0}s DOWN"));
            // "ENDED DOWN" is added only for players dead at the end who also died or were downed
            // during the round.
            if (!r.AliveAtEnd && (r.Deaths > 0 || r.DownedSeconds > 0f)) reasons.Add((20f, "ENDED DOWN"));
            return string.Join(", ", reasons.OrderByDescending(item => item.Weight).Take(2).Select(item => item.Label).ToArray());
        }

        private static void ApplyDisplay(AwardDisplay display)
        {
            // Displays that are not newer than the current one are ignored.
            if (LastDisplay != null && display.Sequence <= LastDisplay.Sequence) return;
            // Raising the instance sequence to any received value means a client that later
            // becomes host numbers its next result above it. After receiving 5, it produces 6.
            if (Active != null) Active.sequence = Math.Max(Active.sequence, display.Sequence);
            LastDisplay = display;
            DisplayRevision++;
        }

        private void BroadcastAward(int[] targets = null)
        {
            if (LastDisplay == null || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
            // With no targets the award goes to everyone else. With targets it goes only to those
            // actors, as used for late joiners.
            RaiseEventOptions options = targets == null ? new RaiseEventOptions {
                Receivers = ReceiverGroup.Others } : new RaiseEventOptions { TargetActors = targets };
            // The order and count of these nine elements must match the index and type checks in
            // ReceiveAward.
            if (!PhotonNetwork.RaiseEvent(AwardEvent, new object[] {
                Protocol, LastDisplay.Level, LastDisplay.Mvp, LastDisplay.Reverse,
                LastDisplay.ScoreDetails, LastDisplay.Rankings,
                LastDisplay.GameOver, LastDisplay.Sequence, LastDisplay.RoundToken
            }, options, SendOptions.SendReliable))
                Plugin.Log?.LogWarning("[MVP] Award result could not be broadcast");
        }

        private void ReceiveAward(EventData photonEvent)
        {
            // The award is rejected during an active round, from anyone but the master client, or
            // if the payload is not exactly nine correctly typed elements. It is also rejected if
            // the sequence is not positive, the token is empty, or the token differs from this
            // client's own token when one is known.
            if (sessionActive || PhotonNetwork.MasterClient == null ||
                photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber ||
                !(photonEvent.CustomData is object[] payload) || payload.Length != 9 ||
                !(payload[0] is string protocol) || protocol != Protocol ||
                !(payload[1] is string level) || !(payload[2] is string mvp) ||
                !(payload[3] is string reverse) || !(payload[4] is string scoreDetails) ||
                !(payload[5] is string rankings) ||
                !(payload[6] is bool isGameOver) || !(payload[7] is int eventSequence) ||
                eventSequence <= 0 || !(payload[8] is string token) ||
                string.IsNullOrEmpty(token) ||
                (!string.IsNullOrEmpty(roundToken) && token != roundToken)) return;
            // Strings are truncated to 80 characters for the level and 160 for the rest before
            // being shown.
            ApplyDisplay(new AwardDisplay { Level = level.Length > 80 ? level.Substring(0, 80) : level,
                Mvp = mvp.Length > 160 ? mvp.Substring(0, 160) : mvp,
                Reverse = reverse.Length > 160 ? reverse.Substring(0, 160) : reverse,
                ScoreDetails = scoreDetails.Length > 160 ? scoreDetails.Substring(0, 160) : scoreDetails,
                Rankings = rankings.Length > 160 ? rankings.Substring(0, 160) : rankings,
                GameOver = isGameOver, RoundToken = token, Sequence = eventSequence });
            // A valid award ends this guest's closeout.
            closing = false;
        }

        /// <summary>
        /// A late joiner receives the last result directly.
        /// </summary>
        public void OnPlayerEnteredRoom(Player newPlayer)
        { if (Plugin.IsHost() && LastDisplay != null) BroadcastAward(new[] { newPlayer.ActorNumber }); }
        /// <summary>
        /// A player who leaves during the level is no longer expected to report.
        /// </summary>
        public void OnPlayerLeftRoom(Player otherPlayer)
        { if (sessionActive) foreach (int view in participantsByView.Where(p => p.Value.ActorNumber == otherPlayer.ActorNumber).Select(p => p.Key).ToList()) participantsByView.Remove(view); }
        public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged) { }
        public void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps) { }
        /// <summary>
        /// A host change during a round or closeout marks results incomplete. A new host that is
        /// closing restarts its wait window, and a host holding a display sends it again to
        /// everyone else.
        /// </summary>
        public void OnMasterClientSwitched(Player newMasterClient)
        {
            if (sessionActive || closing) authorityChanged = true;
            if (closing && Plugin.IsHost()) { closeoutDeadline = Time.realtimeSinceStartup + CloseoutSeconds; Plugin.Log?.LogWarning("[MVP] Host changed during closeout; ranking will be incomplete."); }
            if (Plugin.IsHost() && LastDisplay != null) BroadcastAward();
        }
    }
}
