/*
 * Tracks the local player's activity over one gameplay level and, on the Photon master client,
 * gathers every participant's stats to rank players and share the MVP result. Update polls four
 * times a second: it follows the current room, registers for Photon callbacks, starts a round once
 * a level is generated, and adds up downed time, while game hooks feed the Record methods during
 * the round. CloseRound freezes the local stats into a report, and a guest sends that report to
 * the master client. The host waits a fixed closeout window for guest reports, then FinalizeRound
 * checks completeness, scores, formats an AwardDisplay and broadcasts it. Extracted items are
 * announced to guests, who measure each item themselves so the host can reconcile everyone's
 * receipts. The static LastDisplay, DisplayRevision and a sequence number expose the newest result
 * to other code.
 */
using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lorrato.RepoMvp;

/// <summary>
/// Registered as a Photon callback target only while in an online room. The instance is published
/// through the static Active field.
/// </summary>
internal sealed class MvpRuntime : MonoBehaviour, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// Sent by guests to the master client only, carrying one level report.
    /// </summary>
    private const byte ReportEvent = 79;
    /// <summary>
    /// Sent by the host to the other players, carrying the formatted award display.
    /// </summary>
    private const byte AwardEvent = 80;
    /// <summary>
    /// Seconds the host waits after closing before finalizing. The window is started again if the
    /// host changes during closeout.
    /// </summary>
    private const float CloseoutSeconds = 3f;
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at the instance being
    /// destroyed.
    /// </summary>
    internal static MvpRuntime Active;
    internal static AwardDisplay LastDisplay;
    /// <summary>
    /// Incremented whenever LastDisplay is replaced or cleared, so readers can detect a change by
    /// comparing this counter.
    /// </summary>
    internal static int DisplayRevision;

    /// <summary>
    /// Level reports keyed by SteamId with ordinal comparison. The local report is added at close;
    /// a guest report is kept only if no report exists yet for that id.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, PlayerRoundStats> reports = new(StringComparer.Ordinal);
    /// <summary>
    /// Host-only HP-loss points per SteamId, capped at 10000 per player.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, float> combat = new(StringComparer.Ordinal);
    private readonly System.Collections.Generic.Dictionary<string, float> control = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by "steamId:enemyId" and holds the time of the last accepted control episode, which
    /// enforces the 5-second cooldown in RecordControl.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, float> lastControlByTarget = new(StringComparer.Ordinal);
    private readonly MvpMeasurements measurements = new();
    /// <summary>
    /// Avatar view ID to player identity. It is only added to or overwritten during a round, so
    /// players who left stay listed.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, Participant> participantsByView = new();
    private bool registered;
    private bool scopeInitialized;
    private Photon.Realtime.Room observedRoom;
    /// <summary>
    /// sessionActive means stats are being collected, and closing covers the time between
    /// CloseRound and the final result. gameOver is copied into the display.
    /// </summary>
    private bool sessionActive, closing, gameOver;
    /// <summary>
    /// lastDeathAt starts at -1000 so the first death can never fall inside the 0.5-second
    /// debounce.
    /// </summary>
    private float sessionStart, closeoutDeadline, pollAt, roundSeconds, lastDeathAt = -1000f;
    private int haulGoal;
    private int expectedPlayers, deaths, damage, damagingHits, heavyHits, criticalEpisodes;
    private float roomScouting, valuableDiscovery, downedSeconds, lastDownedPoll;
    /// <summary>
    /// Hash code of the scene that was just closed, which stops Update from starting a new round in
    /// the same scene. -1 means no scene is blocked.
    /// </summary>
    private int lastClosedSceneHandle = -1;
    /// <summary>
    /// roundToken is captured at close. MvpWire checks it so that reports and awards from another
    /// level are rejected.
    /// </summary>
    private string levelName = "", roundToken = "";
    /// <summary>
    /// Increases with every finalized or accepted display so that ApplyDisplay can drop older
    /// results.
    /// </summary>
    private int sequence;
    /// <summary>
    /// Any of these flags marks the level's result as incomplete.
    /// </summary>
    private bool authorityChanged, deliveryDataMissing, participantDeparted;

    private sealed class Participant
    {
        internal string SteamId = "", Name = "";
        internal int ActorNumber;
    }

    private void Awake() => Active = this;

    private void OnDestroy()
    {
        if (registered) PhotonNetwork.RemoveCallbackTarget(this);
        registered = false;
        if (Active == this) Active = null;
    }

    private void Update()
    {
        // Unscaled time keeps polling going even when the game's time scale is zero.
        if (Time.unscaledTime < pollAt) return;
        pollAt = Time.unscaledTime + 0.25f;

        try
        {
            // Runs first so that a room change resets the session before anything else reads
            // state.
            RefreshSessionScope();
            // Offline mode is treated like having no room, because no remote events arrive.
            bool online = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
            if (online && !registered)
            {
                PhotonNetwork.AddCallbackTarget(this);
                registered = true;
            }
            else if (!online && registered)
            {
                PhotonNetwork.RemoveCallbackTarget(this);
                registered = false;
            }

            // A round can start only in a generated gameplay level that has a local avatar and is
            // not the scene that was just closed.
            bool generated = Plugin.IsGameplayLevel()
                && SceneManager.GetActiveScene().GetHashCode() != lastClosedSceneHandle
                && LevelGenerator.Instance != null
                && LevelGenerator.Instance.Generated
                && PlayerAvatar.instance != null;
            // A guest otherwise leaves closing only when an award arrives. A newly generated level
            // ends that wait so the next round can start. The host stays closing until
            // FinalizeRound.
            if (closing && !Plugin.IsHost() && generated) closing = false;
            if (!sessionActive && !closing && generated) StartRound();

            if (sessionActive && Plugin.IsGameplayLevel())
            {
                CaptureParticipants();
                float now = Time.realtimeSinceStartup;
                PlayerAvatar avatar = PlayerAvatar.instance;
                // Adds the time since the previous poll, clamped to one second so that a stall
                // counts at most 1s. For example, polls at 10.00 and 10.25 while dead add 0.25.
                if (avatar != null && (bool)Plugin.AvatarDead.GetValue(avatar))
                    downedSeconds += Mathf.Clamp(now - lastDownedPoll, 0f, 1f);
                // Updated on every poll even while alive, so time before a death is never counted
                // as downed.
                lastDownedPoll = now;
            }
            // Only the host finalizes, and only after the closeout window has run out.
            if (closing && Plugin.IsHost() && Time.realtimeSinceStartup >= closeoutDeadline)
                FinalizeRound();
        }
        catch (Exception exception)
        {
            // The error is logged and the next poll tries again.
            Plugin.Log?.LogError("[MVP] Runtime update: " + exception);
        }
    }

    /// <summary>
    /// Compares the Photon room object by reference, with null standing for offline or no room. The
    /// first call only records the room. Joining, leaving or switching rooms afterwards resets the
    /// whole session.
    /// </summary>
    private void RefreshSessionScope()
    {
        Photon.Realtime.Room room = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode
            ? PhotonNetwork.CurrentRoom : null;
        if (scopeInitialized && !ReferenceEquals(observedRoom, room))
            ResetSession();
        observedRoom = room;
        scopeInitialized = true;
    }

    /// <summary>
    /// Unlike StartRound, this also clears sequence, roundToken and the shown display, so nothing
    /// from the previous room is carried over or accepted.
    /// </summary>
    internal void ResetSession()
    {
        sessionActive = closing = authorityChanged = deliveryDataMissing = participantDeparted = gameOver = false;
        deaths = damage = damagingHits = heavyHits = criticalEpisodes = 0;
        roomScouting = valuableDiscovery = downedSeconds = roundSeconds = 0;
        measurements.Reset();
        combat.Clear();
        control.Clear();
        lastControlByTarget.Clear();
        reports.Clear();
        participantsByView.Clear();
        expectedPlayers = sequence = haulGoal = 0;
        lastClosedSceneHandle = -1;
        levelName = roundToken = "";
        LastDisplay = null;
        DisplayRevision++;
    }

    /// <summary>
    /// Resets per-round counters and clears any shown result, but keeps sequence and roundToken.
    /// roundSeconds is set later by CloseRound.
    /// </summary>
    private void StartRound()
    {
        sessionActive = true;
        closing = false;
        lastClosedSceneHandle = -1;
        deaths = damage = damagingHits = heavyHits = criticalEpisodes = 0;
        roomScouting = valuableDiscovery = downedSeconds = 0;
        haulGoal = 0;
        lastDeathAt = -1000f;
        combat.Clear();
        control.Clear();
        lastControlByTarget.Clear();
        measurements.Reset();
        reports.Clear();
        participantsByView.Clear();
        authorityChanged = deliveryDataMissing = participantDeparted = false;
        sessionStart = Time.realtimeSinceStartup;
        lastDownedPoll = sessionStart;
        // Records the players present at the start of the round so that later leavers are still
        // expected to report.
        CaptureParticipants();
        levelName = RunManager.instance.levelCurrent?.NarrativeName ?? "LEVEL";
        if (LastDisplay != null)
        {
            LastDisplay = null;
            DisplayRevision++;
        }
        Plugin.Log?.LogInfo("[MVP] Collecting " + levelName);
    }

    /// <summary>
    /// Each counter is capped. For example, a 30-point hit that drops the player into critical adds
    /// 30 damage, one hit, one heavy hit (30 ≥ 25) and one critical episode.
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
        // Death signals less than 0.5 unscaled seconds apart count as a single death.
        if (!sessionActive || closing || Time.unscaledTime - lastDeathAt < 0.5f) return;
        lastDeathAt = Time.unscaledTime;
        deaths = Math.Min(100, deaths + 1);
    }

    internal void RecordCombat(string steamId, int actualHpLoss)
    {
        // Host-only. A negative HP loss counts as zero.
        if (!sessionActive || closing || !Plugin.IsHost() || string.IsNullOrEmpty(steamId)) return;
        combat.TryGetValue(steamId, out float prior);
        combat[steamId] = Math.Min(10000, prior + Math.Max(0, actualHpLoss));
    }

    internal void RecordRoomDiscovery(float points)
    {
        // Non-positive points are ignored, and the total is capped at 100000.
        if (sessionActive && !closing && points > 0)
            roomScouting = Math.Min(100000, roomScouting + points);
    }

    internal void RecordValuableDiscovery(float points)
    {
        if (sessionActive && !closing && points > 0)
            valuableDiscovery = Math.Min(100000, valuableDiscovery + points);
    }

    /// <summary>
    /// Host-only through CanRecordDelivery. The item is stopped here if CommitDelivery rejects it,
    /// so no receipt is recorded and no announcement is sent.
    /// </summary>
    internal void RecordExtractedValuable(ExtractionPoint point, ValuableObject valuable)
    {
        if (!CanRecordDelivery(point) || valuable == null) return;
        // Online mode uses the PhotonView ID so that guests can find the same object. Offline mode
        // uses the instance ID, whose negative values are allowed only there.
        int networkID = Online
            ? (Plugin.ValuableView.GetValue(valuable) as Photon.Pun.PhotonView)?.ViewID ?? 0
            : valuable.GetInstanceID();
        if (networkID == 0 || (Online && networkID < 0))
        {
            FlagDeliveryDataMissing("an extracted valuable had no view ID");
            return;
        }
        float price = (float)Plugin.ValuableDollarValue.GetValue(valuable);
        if (!MvpMeasurements.ValidUnits(price))
        {
            FlagDeliveryDataMissing("an extracted valuable had an invalid price");
            return;
        }
        if (!measurements.CommitDelivery(networkID, price)) return;
        // The host measures its own receipt before announcing the item, so it counts among the
        // expected receipts.
        RecordReceipt(networkID, Plugin.TryReadDeliveryUnits(valuable, point.gameObject, out float units), units);
        BroadcastDelivery(point, networkID, false);
    }

    internal void RecordExtractedRescue(ExtractionPoint point, PlayerDeathHead head)
    {
        if (!CanRecordDelivery(point) || head == null) return;
        int networkID = Online
            ? (Plugin.HeadView.GetValue(head) as Photon.Pun.PhotonView)?.ViewID ?? 0
            : head.GetInstanceID();
        if (networkID == 0 || (Online && networkID < 0))
        {
            FlagDeliveryDataMissing("a revived death head had no view ID");
            return;
        }
        // A rescue is committed with a value of 1 and the rescue flag instead of a price.
        if (!measurements.CommitDelivery(networkID, 1f, true)) return;
        RecordRescueReceipt(point, head, networkID);
        BroadcastDelivery(point, networkID, true);
    }

    /// <summary>
    /// Requires an active host round and a non-shop extraction point. If the reflected shop field
    /// is not a bool, the delivery is refused.
    /// </summary>
    private bool CanRecordDelivery(ExtractionPoint point)
    {
        return sessionActive && !closing && Plugin.IsHost() && point != null
            && Plugin.ExtractionIsShop.GetValue(point) is bool isShop && !isShop;
    }

    private static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;

    /// <summary>
    /// Built as levels completed, a colon, then the level asset name, and empty when there is no
    /// RunManager. Host and guests compute it on their own, so it matches only within the same
    /// level.
    /// </summary>
    private static string CurrentRoundToken() =>
        RunManager.instance == null ? ""
        : RunManager.instance.levelsCompleted + ":" + RunManager.instance.levelCurrent?.name;

    /// <summary>
    /// Records that every actor present, the host included, owes a receipt, then sends the item to
    /// the guests only. A failure to send or to resolve data marks delivery data as missing.
    /// </summary>
    private void BroadcastDelivery(ExtractionPoint point, int itemId, bool rescue)
    {
        if (!Online) return;
        int hostActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
        int[] present = PhotonNetwork.CurrentRoom?.Players.Keys.Where(actor => actor > 0).ToArray();
        if (hostActor <= 0 || present == null || !present.Contains(hostActor))
        {
            FlagDeliveryDataMissing("could not identify the players present at delivery");
            return;
        }
        // Set before the guest-only check, so a host alone in an online room still expects its own
        // receipt.
        measurements.ExpectReceipts(itemId, present);
        int[] guests = present.Where(actor => actor != hostActor).ToArray();
        if (guests.Length == 0) return;
        if (Plugin.ExtractionView.GetValue(point) is not Photon.Pun.PhotonView view
            || view == null || view.ViewID <= 0)
        {
            FlagDeliveryDataMissing("an extraction point had no view ID");
            return;
        }
        // Code 81 is the delivery announcement that OnEvent sends to ReceiveDelivery on guests.
        if (!PhotonNetwork.RaiseEvent(81,
                MvpWire.CreateDelivery(CurrentRoundToken(), view.ViewID, itemId, rescue),
                new RaiseEventOptions { TargetActors = guests }, SendOptions.SendReliable))
            FlagDeliveryDataMissing("could not announce extracted item " + itemId);
    }

    private void RecordReceipt(int itemId, bool hasTracking, float units)
    {
        // A receipt fails if units could not be read or if the measurements reject the item.
        if (!hasTracking || !measurements.RecordReceipt(itemId, units))
            FlagDeliveryDataMissing("no valid tracking record for extracted item " + itemId);
    }

    /// <summary>
    /// A head belonging to the local player counts as valid with zero units and no read. Any other
    /// head needs readable delivery units.
    /// </summary>
    private void RecordRescueReceipt(ExtractionPoint point, PlayerDeathHead head, int itemId)
    {
        float units = 0f;
        bool valid = head.playerAvatar != null
            && (head.playerAvatar == PlayerAvatar.instance
                || Plugin.TryReadDeliveryUnits(head, point.gameObject, out units));
        RecordReceipt(itemId, valid, units);
    }

    internal void FlagDeliveryDataMissing(string reason)
    {
        // Only the first reason in a round is logged. Calls outside active collection are ignored.
        if (!sessionActive || closing || deliveryDataMissing) return;
        deliveryDataMissing = true;
        Plugin.Log?.LogWarning("[MVP] Delivery data incomplete: " + reason);
    }

    /// <summary>
    /// Episodes shorter than 0.5s are ignored, and one player and enemy pair counts at most once
    /// every 5s. For example, a 12s hold adds 5 points, and a second hold on the same enemy 3s
    /// later adds nothing. The total is capped at 1000.
    /// </summary>
    internal void RecordControl(string steamId, int enemyId, float seconds)
    {
        if (!sessionActive || closing || !Plugin.IsHost() || string.IsNullOrEmpty(steamId)
            || seconds < 0.5f) return;
        string target = steamId + ":" + enemyId;
        float now = Time.realtimeSinceStartup;
        if (lastControlByTarget.TryGetValue(target, out float last) && now - last < 5f)
            return;
        lastControlByTarget[target] = now;
        control.TryGetValue(steamId, out float prior);
        control[steamId] = Math.Min(1000f, prior + Math.Min(seconds, 5f));
    }

    internal void CloseRound(bool isGameOver)
    {
        RefreshSessionScope();
        // The room refresh above can reset the session, and after that close does nothing.
        if (!sessionActive || closing) return;
        try
        {
            roundSeconds = Mathf.Max(0f, Time.realtimeSinceStartup - sessionStart);
            // Stored so that Update will not start a new round in the scene being closed.
            lastClosedSceneHandle = SceneManager.GetActiveScene().GetHashCode();
            roundToken = CurrentRoundToken();
            haulGoal = RoundDirector.instance != null ? (int)Plugin.RoundHaulGoal.GetValue(RoundDirector.instance) : 0;
            gameOver = isGameOver;
            PlayerAvatar avatar = PlayerAvatar.instance;
            // Stats are captured before sessionActive turns false, and from then on the Record
            // methods ignore new input.
            PlayerRoundStats stats = new()
            {
                SteamId = Plugin.Id(avatar),
                Name = Plugin.PlayerName(avatar),
                ActorNumber = Online ? PhotonNetwork.LocalPlayer?.ActorNumber ?? 0 : 0,
                RoomScouting = roomScouting, ValuableDiscovery = valuableDiscovery, Deaths = deaths,
                DamageTaken = damage, DamagingHits = damagingHits, HeavyHits = heavyHits,
                CriticalEpisodes = criticalEpisodes, DownedSeconds = downedSeconds,
                ParticipationSeconds = roundSeconds,
                AliveAtEnd = avatar != null && !(bool)Plugin.AvatarDead.GetValue(avatar),
                DeliveryReceipts = measurements.SnapshotReceipts(),
                DeliveryDataMissing = deliveryDataMissing
            };
            sessionActive = false;
            closing = true;
            CaptureParticipants();
            // The local report is kept only when the player has an id and a positive round length.
            if (!string.IsNullOrEmpty(stats.SteamId) && stats.ParticipationSeconds > 0f)
                reports[stats.SteamId] = stats;
            // Expects at least as many reports as distinct ids seen during the round. For example,
            // three ids seen with only the local report gives 1 of 3.
            expectedPlayers = Math.Max(reports.Count,
                participantsByView.Values.Select(participant => participant.SteamId)
                    .Distinct(StringComparer.Ordinal).Count());
            closeoutDeadline = Time.realtimeSinceStartup + CloseoutSeconds;

            // A guest sends its report with its avatar view ID, which the host uses to match the
            // sender to a known participant.
            if (!Plugin.IsHost() && avatar?.photonView != null
                && avatar.photonView.ViewID > 0
                && PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
            {
                if (!PhotonNetwork.RaiseEvent(ReportEvent,
                        MvpWire.CreateReport(roundToken, avatar.photonView.ViewID, stats),
                        new RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.MasterClient },
                        SendOptions.SendReliable))
                    Plugin.Log?.LogWarning("[MVP] Guest report could not be sent for " + levelName);
            }

            Plugin.Log?.LogInfo($"[MVP] Closed {levelName}: quota={haulGoal}, delivery receipts={stats.DeliveryReceipts.Count}, rooms={stats.RoomScouting:0}, valuables={stats.ValuableDiscovery:0}, deaths={stats.Deaths}, damage={stats.DamageTaken}, hits={stats.DamagingHits}, heavy={stats.HeavyHits}, critical={stats.CriticalEpisodes}");
        }
        catch (Exception exception)
        {
            // Leaves the runtime neither collecting nor closing, so this level's data is dropped.
            sessionActive = closing = false;
            Plugin.Log?.LogError("[MVP] Level closeout failed: " + exception);
        }
    }

    /// <summary>
    /// Overwrites entries by view ID and never removes any. The same SteamId under different actor
    /// numbers later reveals a rejoin. A failure keeps the entries gathered so far.
    /// </summary>
    private void CaptureParticipants()
    {
        try
        {
            if (GameDirector.instance == null) return;
            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
            {
                if (avatar == null || avatar.photonView == null || avatar.photonView.ViewID <= 0
                    || avatar.photonView.Owner == null) continue;
                string id = Plugin.Id(avatar);
                if (!string.IsNullOrEmpty(id))
                    participantsByView[avatar.photonView.ViewID] = new Participant
                    {
                        SteamId = id,
                        Name = Plugin.PlayerName(avatar),
                        ActorNumber = avatar.photonView.Owner.ActorNumber
                    };
            }
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogWarning("[MVP] Could not snapshot all closeout participants: " + exception.Message);
        }
    }

    public void OnEvent(EventData photonEvent)
    {
        try
        {
            // Refreshed first so that an event from a new room is not applied to the old session.
            RefreshSessionScope();
            if (photonEvent.Code == ReportEvent && Plugin.IsHost()) ReceiveReport(photonEvent);
            else if (photonEvent.Code == AwardEvent && !Plugin.IsHost()) ReceiveAward(photonEvent);
            else if (photonEvent.Code == 81 && !Plugin.IsHost()) ReceiveDelivery(photonEvent);
        }
        catch (Exception exception)
        {
            Plugin.Log?.LogError("[MVP] Photon event: " + exception);
        }
    }

    /// <summary>
    /// Guest side. The announcement is accepted only from the master client, for the current round
    /// token, while collecting. The guest then measures the item from its own copies of both
    /// objects.
    /// </summary>
    private void ReceiveDelivery(EventData photonEvent)
    {
        if (!sessionActive || closing || PhotonNetwork.MasterClient == null
            || photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber
            || !MvpWire.TryReadDelivery(photonEvent.CustomData, CurrentRoundToken(),
                out int extractionID, out int itemID, out bool rescue)) return;
        try
        {
            Photon.Pun.PhotonView extractionView = Photon.Pun.PhotonView.Find(extractionID);
            Photon.Pun.PhotonView itemView = Photon.Pun.PhotonView.Find(itemID);
            if (extractionView != null && itemView != null
                && extractionView.gameObject.TryGetComponent(out ExtractionPoint point))
            {
                if (rescue && itemView.gameObject.TryGetComponent(out PlayerDeathHead head))
                    RecordRescueReceipt(point, head, itemID);
                else if (!rescue && itemView.gameObject.TryGetComponent(out ValuableObject valuable))
                    RecordReceipt(itemID, Plugin.TryReadDeliveryUnits(valuable, point.gameObject, out float units), units);
                else FlagDeliveryDataMissing("could not resolve extracted item " + itemID);
            }
            else FlagDeliveryDataMissing("could not resolve extracted item " + itemID);
        }
        catch (Exception exception)
        {
            FlagDeliveryDataMissing("could not measure extracted item " + itemID + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Host side. The report is accepted while closing and up to one second past the deadline, and
    /// the reader also checks the round token and round length. The report counts only if the
    /// sender owns the avatar view it names.
    /// </summary>
    private void ReceiveReport(EventData photonEvent)
    {
        if (!closing || Time.realtimeSinceStartup > closeoutDeadline + 1f
            || !MvpWire.TryReadReport(photonEvent.CustomData, roundToken, roundSeconds,
                out int viewID, out PlayerRoundStats stats)
            || !participantsByView.TryGetValue(viewID, out Participant participant)
            || participant.ActorNumber != photonEvent.Sender) return;
        string id = participant.SteamId;
        // The first report per id wins. The identity fields then come from the host's own
        // participant record and not from the message.
        if (string.IsNullOrEmpty(id) || reports.ContainsKey(id)) return;
        stats.SteamId = id;
        stats.Name = participant.Name;
        stats.ActorNumber = participant.ActorNumber;
        reports[id] = stats;
        Plugin.Log?.LogInfo($"[MVP] Accepted level report from actor {photonEvent.Sender} ({reports.Count}/{expectedPlayers})");
    }

    /// <summary>
    /// Any failed check marks the result incomplete and skips scoring, but a display is still
    /// produced and broadcast.
    /// </summary>
    private void FinalizeRound()
    {
        closing = false;
        bool incompleteReports = reports.Count < expectedPlayers;
        if (incompleteReports)
        {
            // Lists the actor numbers of known participants without a report, without duplicates
            // and in ascending order.
            string missingActors = string.Join(", ", participantsByView.Values
                .Where(participant => !reports.ContainsKey(participant.SteamId))
                .Select(participant => participant.ActorNumber).Distinct().OrderBy(actor => actor));
            Plugin.Log?.LogWarning("[MVP] Missing level reports from actor(s) " + missingActors +
                ". Every player needs the same RepoLevelMVP build for complete results.");
        }
        bool delivery = deliveryDataMissing || reports.Values.Any(report => report.DeliveryDataMissing);
        if (delivery) Plugin.Log?.LogWarning("[MVP] At least one participant could not measure all deliveries.");
        // Receipts are reconciled only online and only when no earlier delivery problem was found.
        if (Online && !delivery && !measurements.TryVerifyReceipts(reports.Values, out string receiptFailure))
        {
            delivery = true;
            Plugin.Log?.LogWarning("[MVP] Delivery reconciliation failed: " + receiptFailure);
        }
        // A rejoin is detected when one SteamId has been seen with more than one actor number.
        bool participantChanged = participantDeparted || participantsByView.Values
            .GroupBy(participant => participant.SteamId, StringComparer.Ordinal)
            .Any(group => group.Select(participant => participant.ActorNumber).Distinct().Skip(1).Any());
        if (participantChanged) Plugin.Log?.LogWarning("[MVP] A player left or rejoined during the level.");
        LevelAwards awards = new()
        {
            Incomplete = authorityChanged || incompleteReports || delivery || participantChanged
        };
        if (!awards.Incomplete)
        {
            // Deliveries are shared out before scoring. Combat and control come from the host's
            // own tallies and replace any values in the reports.
            measurements.AllocateDeliveries(reports.Values);
            foreach (PlayerRoundStats report in reports.Values)
            {
                if (combat.TryGetValue(report.SteamId, out float damagePoints))
                    report.CombatDamage = damagePoints;
                if (control.TryGetValue(report.SteamId, out float controlPoints))
                    report.CrowdControl = controlPoints;
            }
            awards = MvpScoring.Evaluate(reports.Values, roundSeconds, false, haulGoal);
            LogScores(awards);
        }
        AwardDisplay display = FormatAwards(awards);
        display.Level = levelName;
        display.GameOver = gameOver;
        display.RoundToken = roundToken;
        // Pre-incremented so that each new result outranks any display shown before.
        display.Sequence = ++sequence;
        ApplyDisplay(display);
        BroadcastAward();
        Plugin.Log?.LogInfo($"[MVP] Result: {display.Mvp}; {display.Reverse}; reports={reports.Count}/{expectedPlayers}");
    }

    private void LogScores(LevelAwards awards)
    {
        foreach (PlayerAwardScore score in awards.Ranked)
        {
            PlayerRoundStats report = score.Player;
            int actor = report.ActorNumber;
            // The player counts as host when offline or when the actor is the master client.
            bool host = !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode
                || PhotonNetwork.MasterClient?.ActorNumber == actor;
            Plugin.Log?.LogInfo(
                $"[MVP] Score actor={actor}, host={host}, name={SafeName(report.Name, 32)}: " +
                $"raw(haul={report.Hauling:0.##}, rooms={report.RoomScouting:0.##}, valuables={report.ValuableDiscovery:0.##}, " +
                $"rescue={report.Rescue:0.##}, combat={report.CombatDamage:0.##}, control={report.CrowdControl:0.##}, deaths={report.Deaths}, " +
                $"damage={report.DamageTaken}, hits={report.DamagingHits}, heavy={report.HeavyHits}, " +
                $"critical={report.CriticalEpisodes}, downed={report.DownedSeconds:0.##}); " +
                $"points(total={score.Total:0.##}, haul={score.Hauling:0.##}, rooms={score.Rooms:0.##}, " +
                $"valuables={score.Valuables:0.##}, rescue={score.Rescue:0.##}, combat={score.Combat:0.##}, " +
                $"control={score.Control:0.##}, survival={score.Survival:0.##}, versatile={score.Versatility:0.##}, " +
                $"oops={score.Mishap:0.##})");
        }
    }

    /// <summary>
    /// An incomplete result gets fixed placeholder text and no player rows.
    /// </summary>
    private static AwardDisplay FormatAwards(LevelAwards awards)
    {
        AwardDisplay display = new();
        if (awards.Incomplete)
        {
            display.Mvp = "MVP  DATA INCOMPLETE";
            display.Reverse = "OOPS CHAMP  DATA INCOMPLETE";
            display.ScoreDetails = "Missing round data or host change. Ranking unavailable.";
            return display;
        }
        display.Players = new AwardPlayerRow[awards.Ranked.Count];
        int place = 0;
        float lastTotal = -1;
        for (int index = 0; index < awards.Ranked.Count; index++)
        {
            PlayerAwardScore entry = awards.Ranked[index];
            // Tied totals share a place, and the next distinct total skips ahead. For example,
            // totals 50, 50 and 30 give places 1, 1 and 3.
            if (entry.Total != lastTotal) place = index + 1;
            lastTotal = entry.Total;
            display.Players[index] = new AwardPlayerRow(place, SafeName(entry.Player.Name, 32), entry.Total,
                ScoreDetails(entry, int.MaxValue));
        }
        // With a single ranked player, the solo line is shown and no mishap award is given.
        if (awards.Ranked.Count == 1)
        {
            PlayerAwardScore solo = awards.Ranked[0];
            display.Mvp = $"SOLO  {solo.Total:0.#} PTS  {SafeName(solo.Player.Name, 24)}";
            display.ScoreDetails = awards.HasActivity ? ScoreDetails(solo) : "NO ACTIVITY";
            display.Reverse = "OOPS CHAMP  N/A (SOLO)";
            return display;
        }
        PlayerAwardScore winner = awards.Mvp;
        display.Mvp = "MVP  NO ACTIVITY";
        if (winner != null)
        {
            int coWinners = awards.MvpWinners.Count;
            // With co-winners, the first two names are shown plus a count. For example, four
            // winners give "A + B +2", and no score details are set.
            if (coWinners > 1)
            {
                string names = string.Join(" + ", awards.MvpWinners.Take(2).Select(score => SafeName(score.Player.Name, 16)));
                if (coWinners > 2) names += $" +{coWinners - 2}";
                display.Mvp = $"CO-MVP  {winner.Total:0.#} PTS  {names}";
            }
            else
            {
                display.Mvp = $"MVP  {winner.Total:0.#} PTS  {SafeName(winner.Player.Name, 24)}";
                display.ScoreDetails = ScoreDetails(winner);
            }
            // Shows up to two further rows that are not in first place and have a positive total.
            display.Rankings = string.Join("   ", display.Players
                .Where(row => row.Place > 1 && row.Total > 0).Take(2)
                .Select(row => $"#{row.Place} {SafeName(row.Name, 11)} {row.Total:0.#} PTS"));
        }
        PlayerAwardScore reverse = awards.ReverseMvp;
        display.Reverse = reverse == null ? "OOPS CHAMP  NONE" :
            $"OOPS CHAMP  {reverse.Mishap:0} SETBACK  {SafeName(reverse.Player.Name, 16)} / {OopsReason(reverse)}";
        return display;
    }

    /// <summary>
    /// By default it shows the three highest positive categories, and passing int.MaxValue shows
    /// all of them.
    /// </summary>
    private static string ScoreDetails(PlayerAwardScore score, int limit = 3) =>
        string.Join("   ", score.Categories().Where(category => category.Points > 0)
            .OrderByDescending(category => category.Points).Take(limit)
            .Select(category => $"{category.Label} {category.Points:0.#}"));

    private static string SafeName(string name, int maximum)
    {
        // Angle brackets are swapped for look-alike characters and line breaks for spaces. A
        // missing name becomes UNKNOWN PLAYER.
        name = (name ?? "UNKNOWN PLAYER").Replace('<', '‹').Replace('>', '›')
            .Replace('\r', ' ').Replace('\n', ' ');
        // Longer names are cut to maximum minus one characters plus an ellipsis. For example, a
        // 20-character name with a maximum of 16 becomes 15 characters and "…".
        return name.Length <= maximum ? name : name.Substring(0, maximum - 1) + "…";
    }

    /// <summary>
    /// Weights each mishap with a capped score and keeps the two heaviest reasons. For example, 2
    /// KOs (170) and 120 DMG (30) beat 4 HITS (12).
    /// </summary>
    private static string OopsReason(PlayerAwardScore score)
    {
        PlayerRoundStats report = score.Player;
        System.Collections.Generic.List<(float Points, string Text)> reasons = new();
        if (report.Deaths > 0) reasons.Add((Math.Min(3, report.Deaths) * 85f, report.Deaths + " KOs"));
        if (report.DamageTaken > 0)
            reasons.Add((Math.Min(300, report.DamageTaken) * 0.25f, report.DamageTaken + " DMG"));
        if (report.DamagingHits > 0)
            reasons.Add((Math.Min(12, report.DamagingHits) * 3f, report.DamagingHits + " HITS"));
        if (report.HeavyHits > 0)
            reasons.Add((Math.Min(6, report.HeavyHits) * 6f, report.HeavyHits + " HARD HITS"));
        if (report.CriticalEpisodes > 0)
            reasons.Add((Math.Min(4, report.CriticalEpisodes) * 12f, report.CriticalEpisodes + " LOW-HP"));
        if (report.DownedSeconds >= 1f)
            reasons.Add((Math.Min(90f, report.DownedSeconds) * 0.45f, report.DownedSeconds.ToString("0") + "s DOWN"));
        // A player who was down at some point and is not alive at the end gets a flat 20.
        if (!report.AliveAtEnd && (report.Deaths > 0 || report.DownedSeconds > 0f))
            reasons.Add((20f, "ENDED DOWN"));
        return string.Join(", ", reasons.OrderByDescending(item => item.Points).Take(2)
            .Select(item => item.Text).ToArray());
    }

    private static void ApplyDisplay(AwardDisplay display)
    {
        // A display whose sequence is not newer than the current one is ignored.
        if (LastDisplay != null && display.Sequence <= LastDisplay.Sequence) return;
        // A guest that later becomes host keeps numbering after the highest sequence it has
        // received.
        if (Active != null) Active.sequence = Math.Max(Active.sequence, display.Sequence);
        LastDisplay = display;
        DisplayRevision++;
    }

    private void BroadcastAward(int[] targets = null)
    {
        // Sends to all other players, or only to the given actors when targets are passed.
        if (LastDisplay == null || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode) return;
        RaiseEventOptions options = targets == null
            ? new RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.Others }
            : new RaiseEventOptions { TargetActors = targets };
        if (!PhotonNetwork.RaiseEvent(AwardEvent, MvpWire.CreateAward(LastDisplay), options, SendOptions.SendReliable))
            Plugin.Log?.LogWarning("[MVP] Award result could not be broadcast");
    }

    private void ReceiveAward(EventData photonEvent)
    {
        // Ignored while collecting and from anyone but the master client. The token must match the
        // roundToken captured at this client's own close.
        if (sessionActive || PhotonNetwork.MasterClient == null
            || photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber
            || !MvpWire.TryReadAward(photonEvent.CustomData, roundToken, out AwardDisplay display)) return;
        ApplyDisplay(display);
        // Receiving the result ends the guest's closing state.
        closing = false;
    }

    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        // Players who join late are sent the latest result.
        if (Plugin.IsHost() && LastDisplay != null)
            BroadcastAward(new[] { newPlayer.ActorNumber });
    }

    public void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        // Any departure during collection marks the participant list as changed.
        if (sessionActive) participantDeparted = true;
    }
    public void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged) { }
    public void OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps) { }

    public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        // No new host should collect partial per-player invariants after a level has
        // already been open or closing. The outgoing host may be the only machine
        // that saw custom combat/control callbacks, so its award attempt is incomplete.
        if (sessionActive || closing) authorityChanged = true;
        // The new host starts a fresh closeout window, so it still finalizes, as an incomplete
        // result, after waiting.
        if (closing && Plugin.IsHost())
        {
            closeoutDeadline = Time.realtimeSinceStartup + CloseoutSeconds;
            Plugin.Log?.LogWarning("[MVP] Host changed during closeout; ranking will be incomplete.");
        }
        // A new host sends out the result it already holds.
        if (Plugin.IsHost() && LastDisplay != null) BroadcastAward();
    }
}
