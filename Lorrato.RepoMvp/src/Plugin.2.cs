/*
 * Records per-player contributions during a level by wrapping native game methods with Harmony
 * prefixes, postfixes and one transpiler, then forwarding the measured differences to
 * `MvpRuntime.Active`. Most hooks read a value before the native call, carry it in Harmony's
 * `__state`, read it again afterwards and report only the positive change, capped per event.
 * Combat, extraction, breakage and shop-keeper friendly fire are measured only on the host. Each
 * peer measures its own local player's damage, healing, deaths, scouting and friendly-fire hits.
 * Non-host peers also keep cart membership consistent and cache delivery scores before objects
 * disappear. Every private game field is reached through `FieldInfo` handles resolved once when
 * the class is first used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;

namespace Lorrato.RepoMvp {
    /// <summary>
    /// Plugin entry point. `Awake` installs every hook. The first scene load then creates the
    /// persistent runtime object that the hooks report into through `MvpRuntime.Active`.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin {
        public const string Guid = "lorrato.repo.mvp";
        public const string Name = "REPO Level MVP";
        public const string Version = "0.3.0";
        /// <summary>
        /// Assigned in `Awake`. The static helpers use it as `Log?.` so a call made before
        /// assignment does not throw.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Keeps the runtime object alive across scenes and stops a second one from being created.
        /// </summary>
        private static GameObject runtimeRoot;
        private Harmony harmony;
        internal static ConfigEntry<KeyboardShortcut> toggleKey;
        internal static ConfigEntry<KeyboardShortcut> detailsKey;
        internal static ConfigEntry<bool> showInShop;
        /// <summary>
        /// Reflection handles into private game fields, resolved once at type initialisation. The
        /// ones read later through `?.` are treated as possibly absent, while the rest are
        /// dereferenced directly, usually inside try blocks.
        /// </summary>
        internal static readonly FieldInfo AvatarSteamId = AccessTools.Field(typeof(PlayerAvatar), "steamID");
        internal static readonly FieldInfo AvatarName = AccessTools.Field(typeof(PlayerAvatar), "playerName");
        internal static readonly FieldInfo AvatarDead = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        internal static readonly FieldInfo HealthValue = AccessTools.Field(typeof(PlayerHealth), "health");
        internal static readonly FieldInfo HealthMaximum = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        internal static readonly FieldInfo HealthPlayerAvatar = AccessTools.Field(typeof(PlayerHealth), "playerAvatar");
        internal static readonly FieldInfo EnemyHealthField = AccessTools.Field(typeof(Enemy), "Health");
        internal static readonly FieldInfo EnemyHealthValue = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        internal static readonly FieldInfo ColliderCauser = AccessTools.Field(typeof(HurtCollider), "playerCausingHurt");
        internal static readonly FieldInfo ColliderCauserOverride = AccessTools.Field(typeof(HurtCollider), "playerCausingHurtOverride");
        internal static readonly FieldInfo ColliderEnemyHost = AccessTools.Field(typeof(HurtCollider), "enemyHost");
        internal static readonly FieldInfo RoomPlayer = AccessTools.Field(typeof(RoomVolumeCheck), "player");
        internal static readonly FieldInfo ValuableDollarValue = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        internal static readonly FieldInfo ValuableView = AccessTools.Field(typeof(ValuableObject), "photonView");
        internal static readonly FieldInfo HeadView = AccessTools.Field(typeof(PlayerDeathHead), "photonView");
        /// <summary>
        /// One tracking accessor per item type, because valuables and death heads each carry their
        /// own nested extraction-tracking record type.
        /// </summary>
        private static readonly ExtractionTracking ValuableTracking = new ExtractionTracking(typeof(ValuableObject));
        private static readonly ExtractionTracking HeadTracking = new ExtractionTracking(typeof(PlayerDeathHead));
        internal static readonly FieldInfo ExtractionView = AccessTools.Field(typeof(ExtractionPoint), "photonView");
        internal static readonly FieldInfo ExtractionIsShop = AccessTools.Field(typeof(ExtractionPoint), "isShop");
        internal static readonly FieldInfo RoundHaulGoal = AccessTools.Field(typeof(RoundDirector), "haulGoal");
        private static readonly FieldInfo RoundExtractionPoint = AccessTools.Field(typeof(RoundDirector), "extractionPointCurrent");
        private static readonly FieldInfo RoundExtractionPointList = AccessTools.Field(typeof(RoundDirector), "extractionPointList");
        private static readonly FieldInfo HeadTriggered = AccessTools.Field(typeof(PlayerDeathHead), "triggered");
        internal static readonly FieldInfo ValuableImpactDetector = AccessTools.Field(typeof(ValuableObject), "impactDetector");
        internal static readonly FieldInfo ValuablePhysGrabObject = AccessTools.Field(typeof(ValuableObject), "physGrabObject");
        internal static readonly FieldInfo ValuablePlayerGrabbedTime = AccessTools.Field(typeof(ValuableObject), "playerGrabbedTime");
        internal static readonly FieldInfo ValuableCartSnapshots = AccessTools.Field(typeof(ValuableObject), "cartSnapshots");
        internal static readonly FieldInfo DetectorCurrentCart = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "currentCart");
        internal static readonly FieldInfo DetectorCurrentCartPrev = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "currentCartPrev");
        internal static readonly FieldInfo DetectorPhysGrabObject = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "physGrabObject");
        private static readonly FieldInfo DetectorValuableObject = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "valuableObject");
        private static readonly FieldInfo DetectorEnemyInteractionTimer = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "enemyInteractionTimer");
        internal static readonly FieldInfo PhysObjectLastGrabber = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");
        private static readonly FieldInfo PhysObjectGrabbedTimer = AccessTools.Field(typeof(PhysGrabObject), "grabbedTimer");
        internal static readonly FieldInfo CartItemsInCart = AccessTools.Field(typeof(PhysGrabCart), "itemsInCart");
        internal static readonly FieldInfo CartInCartTransform = AccessTools.Field(typeof(PhysGrabCart), "inCart");
        internal static readonly FieldInfo CartPhysGrabObject = AccessTools.Field(typeof(PhysGrabCart), "physGrabObject");
        private static readonly FieldInfo HeadInExtraction = AccessTools.Field(typeof(PlayerDeathHead), "inExtractionPoint");
        internal static readonly FieldInfo EnemyStunned = AccessTools.Field(typeof(Enemy), "StateStunned");

        /// <summary>
        /// Binds the three display settings, then patches every native method in one try block. If
        /// any target cannot be resolved, every patch already applied is removed, so the game never
        /// runs with only part of the hooks installed.
        /// </summary>
        private void Awake() {
            Log = Logger;
            toggleKey = Config.Bind(
                "Display",
                "ToggleKey",
                new KeyboardShortcut(KeyCode.F8),
                "Show or hide the standalone MVP results panel. When DeathCounter is installed, its shared panel key takes precedence.");
            detailsKey = Config.Bind(
                "Display",
                "DetailsKey",
                new KeyboardShortcut(KeyCode.F10),
                "Open or close the full MVP results in the truck (or shop) when DeathCounter shows the compact summary.");
            showInShop = Config.Bind(
                "Display",
                "ShowInShop",
                true,
                "Allow opening the last level's MVP panel in the shop with the Toggle/Details key.");
            // The Harmony id is the plugin GUID. Because of that, `UnpatchSelf` in the catch
            // removes exactly the patches made here.
            harmony = new Harmony(Guid);
            try {
                // Level transitions and session resets close or clear the round. The host closes
                // it through `ChangeLevel`, other peers through `UpdateLevel`.
                harmony.Patch(AccessTools.Method(typeof(RunManager), "ChangeLevel"), prefix: new HarmonyMethod(typeof(Plugin), nameof(ChangeLevelPrefix)));
                harmony.Patch(AccessTools.Method(typeof(RunManager), "UpdateLevel"), prefix: new HarmonyMethod(typeof(Plugin), nameof(UpdateLevelPrefix)));
                harmony.Patch(AccessTools.Method(typeof(RunManager), "ResetProgress"), prefix: new HarmonyMethod(typeof(Plugin), nameof(ResetProgressPrefix)));
                harmony.Patch(AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.OnSceneSwitch)), prefix: new HarmonyMethod(typeof(Plugin), nameof(SceneSwitchPrefix)));
                harmony.Patch(AccessTools.Method(typeof(LevelGenerator), "GenerateDoneApply"), postfix: new HarmonyMethod(typeof(Plugin), nameof(GenerateDoneApplyPostfix)));
                // Prefix and postfix pairs like this one bracket a native call so that its effect
                // can be measured as a before-and-after difference.
                harmony.Patch(AccessTools.Method(typeof(PlayerHealth), "Hurt"), prefix: new HarmonyMethod(typeof(Plugin), nameof(HurtPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(HurtPostfix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerHealth), "HealOther"), prefix: new HarmonyMethod(typeof(Plugin), nameof(HealOtherPrefix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerDeath"), prefix: new HarmonyMethod(typeof(Plugin), nameof(DeathPrefix)));
                harmony.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"), prefix: new HarmonyMethod(typeof(Plugin), nameof(EnemyHurtPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(EnemyHurtPostfix)));
                // The transpiler rewrites the enemy hurt and stun calls inside the physics
                // collision handler so that hits from thrown or held objects can be attributed.
                harmony.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.OnCollisionStay)), transpiler: new HarmonyMethod(typeof(Plugin), nameof(PhysicsCombatTranspiler)));
                harmony.Patch(AccessTools.Method(typeof(RoomVolumeCheck), nameof(RoomVolumeCheck.CheckSet)), prefix: new HarmonyMethod(typeof(Plugin), nameof(RoomCheckPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(RoomCheckPostfix)));
                harmony.Patch(AccessTools.Method(typeof(PhysGrabber), "DiscoverLogic"), prefix: new HarmonyMethod(typeof(Plugin), nameof(DiscoveryPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(DiscoveryPostfix)));
                harmony.Patch(AccessTools.Method(typeof(ExtractionPoint), "SpawnExtractingVisuals"), prefix: new HarmonyMethod(typeof(Plugin), nameof(CargoDeliveredPrefix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerDeathHead), "Revive"), prefix: new HarmonyMethod(typeof(Plugin), nameof(HeadRevivedPrefix)));
                harmony.Patch(AccessTools.Method(typeof(ValuableObject), "UpdateExtractionTracking"), prefix: new HarmonyMethod(typeof(Plugin), nameof(ValuableTrackPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(ValuableTrackPostfix)));
                // Freeze each paid object's identity before Photon can discard its view component.
                harmony.Patch(AccessTools.Method(typeof(PhysGrabObject), "DestroyPhysGrabObjectRPC"), prefix: new HarmonyMethod(typeof(Plugin), nameof(CacheValuableReceiptsPrefix)));
                // `OnDisable` covers objects that go away without the destroy RPC, so their
                // receipts are cached too.
                harmony.Patch(AccessTools.Method(typeof(PhysGrabObject), "OnDisable"), prefix: new HarmonyMethod(typeof(Plugin), nameof(CacheValuableReceiptsPrefix)));
                // Heads clear their tracking records here, so the delivery units are read first.
                harmony.Patch(AccessTools.Method(typeof(PlayerDeathHead), "ResetExtractionTracking"), prefix: new HarmonyMethod(typeof(Plugin), nameof(CacheHeadReceiptsPrefix)));
                // These three hooks run their bodies only on non-host peers, except the snapshot
                // prefix. They keep the client's view of which cart holds a valuable consistent
                // with its `inCart` flag.
                harmony.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.InCartRPC)), postfix: new HarmonyMethod(typeof(Plugin), nameof(InCartRpcPostfix)));
                harmony.Patch(AccessTools.Method(typeof(ValuableObject), "GetCurrentCart"), postfix: new HarmonyMethod(typeof(Plugin), nameof(GetCurrentCartPostfix)));
                harmony.Patch(AccessTools.Method(typeof(ValuableObject), "UpdateCartSnapshots"), prefix: new HarmonyMethod(typeof(Plugin), nameof(UpdateCartSnapshotsPrefix)));
                // Marks valuables struck by enemy-hosted or player-caused hurt colliders. The
                // later breakage attribution can then exclude enemies or credit the weapon holder.
                harmony.Patch(AccessTools.Method(typeof(HurtCollider), nameof(HurtCollider.PhysObjectHurt)), prefix: new HarmonyMethod(typeof(Plugin), nameof(PhysObjectHurtPrefix)));
                harmony.Patch(AccessTools.Method(typeof(PhysGrabObjectImpactDetector), nameof(PhysGrabObjectImpactDetector.BreakRPC)), prefix: new HarmonyMethod(typeof(Plugin), nameof(BreakRpcPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(BreakRpcPostfix)));
                harmony.Patch(AccessTools.Method(typeof(HurtCollider), "PlayerHurt"), prefix: new HarmonyMethod(typeof(Plugin), nameof(PlayerHurtPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(PlayerHurtPostfix)));
                harmony.Patch(AccessTools.Method(typeof(SemiFunc), nameof(SemiFunc.PlayerShopKeeperPhysObjectHitPlayerHost)), prefix: new HarmonyMethod(typeof(Plugin), nameof(PhysObjectFriendlyFirePrefix)));
                // The runtime components are created only once a scene has loaded, not during
                // `Awake`.
                SceneManager.sceneLoaded += OnInitialSceneLoaded;
                Log.LogInfo($"{Name} {Version} loaded. Waiting for game scene.");
            } catch (Exception exception) {
                // Logs the resolution failure. The catch then leaves the game unpatched.
                Log.LogError("[MVP] Required native hook missing: " + exception);
                harmony.UnpatchSelf();
            }
        }

        /// <summary>
        /// Unsubscribes first, so only the first scene load creates anything. The null check is a
        /// second guard against duplicates. `DontDestroyOnLoad` lets the runtime and its UI outlive
        /// every later scene change.
        /// </summary>
        private static void OnInitialSceneLoaded(Scene scene, LoadSceneMode mode) {
            SceneManager.sceneLoaded -= OnInitialSceneLoaded;
            if (runtimeRoot != null) return;
            runtimeRoot = new GameObject("REPO MVP Runtime");
            DontDestroyOnLoad(runtimeRoot);
            runtimeRoot.AddComponent<MvpRuntime>();
            runtimeRoot.AddComponent<MvpFallbackUi>();
        }


        /// <summary>
        /// On a peer whose level has finished generating but whose generator state value is still
        /// at or below 11, the state is forced to `Done`. Any exception is swallowed, so a missing
        /// generator or state field never breaks level loading.
        /// </summary>
        internal static void EnsureGuestLevelStateDone() {
            try {
                LevelGenerator generator = LevelGenerator.Instance;
                if (generator != null && generator.Generated && (int)generator.State <= 11) {
                    generator.State = LevelGenerator.LevelState.Done;
                    Log?.LogInfo("[MVP] Synchronized guest LevelGenerator.State -> Done so extraction tracking initializes.");
                }
            } catch { }
        }
        /// <summary>
        /// Runs after the native generation-finish step. The state correction therefore happens
        /// once the level is actually built.
        /// </summary>
        private static void GenerateDoneApplyPostfix() { EnsureGuestLevelStateDone(); }
        /// <summary>
        /// True only inside a regular level or the arena. Any exception while querying counts as
        /// not gameplay, which turns every recording hook off.
        /// </summary>
        internal static bool IsGameplayLevel() {
            try { return RunManager.instance != null && (SemiFunc.RunIsLevel() || SemiFunc.RunIsArena()); } catch { return false; }
        }
        /// <summary>
        /// Offline play, being outside a room, or being the master client all count as host. If
        /// Photon state cannot be read, the method answers true, so host-side measurement keeps
        /// running in solo play.
        /// </summary>
        internal static bool IsHost() {
            try { return PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } catch { return true; }
        }
        /// <summary>
        /// Stable identity for a player. It uses the Steam id unless that id is blank or "0".
        /// Otherwise it uses "view-" plus the avatar's Photon view id in an online room (ViewID
        /// 1001 gives "view-1001"), or "solo-local" offline. A null avatar yields "", which callers
        /// treat as "no actor" and use to drop the event.
        /// </summary>
        internal static string Id(PlayerAvatar avatar) {
            if (avatar == null) { return ""; }
            string steam = AvatarSteamId.GetValue(avatar) as string ?? "";
            if (!string.IsNullOrWhiteSpace(steam) && steam != "0") { return steam; }
            return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode ? "view-" + avatar.photonView.ViewID : "solo-local";
        }
        /// <summary>
        /// Display name, trimmed to 48 characters. A null avatar or blank name becomes "UNKNOWN
        /// PLAYER".
        /// </summary>
        internal static string PlayerName(PlayerAvatar avatar) {
            if (avatar == null) { return "UNKNOWN PLAYER"; }
            string name = AvatarName.GetValue(avatar) as string;
            if (string.IsNullOrWhiteSpace(name)) { name = "UNKNOWN PLAYER"; }
            return name.Length <= 48 ? name : name.Substring(0, 48);
        }
        /// <summary>
        /// True when this peer controls the avatar. When offline or not in a room, every avatar
        /// counts as owned.
        /// </summary>
        private static bool Owns(PlayerAvatar avatar) {
            return avatar != null && (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || (avatar.photonView != null && avatar.photonView.IsMine));
        }
        /// <summary>
        /// Host-side round close, run before the level changes. A failure is passed on only when it
        /// happened in the arena; any other failed level closes as not failed.
        /// </summary>
        private static void ChangeLevelPrefix(bool _levelFailed) {
            if (!IsHost() || !IsGameplayLevel()) { return; }
            MvpRuntime.Active?.CloseRound(_levelFailed && SemiFunc.RunIsArena());
        }
        /// <summary>
        /// Non-host counterpart of the previous hook. Its host check is the exact opposite, so a
        /// peer never closes the same round through both hooks.
        /// </summary>
        private static void UpdateLevelPrefix(bool _gameOver) {
            if (IsHost() || !IsGameplayLevel()) { return; }
            MvpRuntime.Active?.CloseRound(_gameOver);
        }
        /// <summary>
        /// A progress reset outside gameplay clears the whole session. Inside a level it is
        /// ignored.
        /// </summary>
        private static void ResetProgressPrefix() {
            if (!IsGameplayLevel()) { MvpRuntime.Active?.ResetSession(); }
        }
        private static void SceneSwitchPrefix(bool _leaveGame) {
            if (_leaveGame) { MvpRuntime.Active?.ResetSession(); }
        }
        /// <summary>
        /// Saves the locally owned player's health before damage. A state of 0 tells the postfix to
        /// skip. That covers hurt caused by healing, non-gameplay scenes, other players' avatars,
        /// and a player already at 0 health.
        /// </summary>
        private static void HurtPrefix(PlayerHealth __instance, bool hurtByHeal, ref int __state) {
            __state = 0;
            if (hurtByHeal || !IsGameplayLevel() || !Owns(__instance.GetComponent<PlayerAvatar>())) { return; }
            __state = (int)HealthValue.GetValue(__instance);
        }
        /// <summary>
        /// Credits the health actually lost, not the requested damage. For example, 100 before and
        /// 75 after records 25. A single hit is capped at 1000.
        /// </summary>
        private static void HurtPostfix(PlayerHealth __instance, int __state) {
            if (__state <= 0) { return; }
            int after = (int)HealthValue.GetValue(__instance);
            int lost = __state - after;
            if (lost > 0) { MvpRuntime.Active?.RecordDamage(Math.Min(lost, 1000)); }
        }
        /// <summary>
        /// Credits the local player for healing someone else, so an owned target (self-heal) and
        /// dead targets are skipped. Only the part that fits under maximum health counts. For
        /// example, healing 25 on a player at 90/100 records 10. Each event is capped at 200.
        /// </summary>
        private static void HealOtherPrefix(PlayerHealth __instance, int healAmount) {
            if (!IsGameplayLevel() || healAmount <= 0 || __instance == null || MvpRuntime.Active == null) { return; }
            try {
                // The avatar is looked up on the same object first, falling back to the health
                // component's stored avatar reference.
                PlayerAvatar target = __instance.GetComponent<PlayerAvatar>() ?? HealthPlayerAvatar.GetValue(__instance) as PlayerAvatar;
                if (target == null || Owns(target) || (bool)AvatarDead.GetValue(target)) { return; }
                int current = (int)HealthValue.GetValue(__instance);
                int maximum = (int)HealthMaximum.GetValue(__instance);
                int applied = Math.Min(healAmount, maximum - current);
                if (applied > 0) { MvpRuntime.Active.RecordHealSupport(Math.Min(applied, 200)); }
            } catch { }
        }
        /// <summary>
        /// Checks `deadSet` before the native death runs. A repeated death call on an avatar
        /// already marked dead is therefore not counted again.
        /// </summary>
        private static void DeathPrefix(PlayerAvatar __instance) {
            if (!IsGameplayLevel() || !Owns(__instance) || (bool)AvatarDead.GetValue(__instance)) { return; }
            MvpRuntime.Active?.RecordDeath();
        }
        /// <summary>
        /// Saves the round's scouting points before a room check made by the local player's own
        /// avatar. The value -1 means the postfix should ignore the call.
        /// </summary>
        private static void RoomCheckPrefix(RoomVolumeCheck __instance, ref float __state) {
            __state = -1f;
            if (!IsGameplayLevel() || MvpRuntime.Active == null || !(RoomPlayer.GetValue(__instance) is PlayerAvatar player) || player != PlayerAvatar.instance || ProgressionManager.instance == null) { return; }
            __state = ProgressionManager.instance.roundPointsScouting;
        }
        /// <summary>
        /// Any increase in scouting points during the native check is credited as room discovery.
        /// For example, 12 before and 14 after records 2.
        /// </summary>
        private static void RoomCheckPostfix(float __state) {
            if (__state < 0f || ProgressionManager.instance == null) { return; }
            float gain = ProgressionManager.instance.roundPointsScouting - __state;
            if (gain > 0f) { MvpRuntime.Active?.RecordRoomDiscovery(gain); }
        }
        /// <summary>
        /// Same before-and-after scouting measurement, but for a valuable discovered through the
        /// local player's own grabber.
        /// </summary>
        private static void DiscoveryPrefix(PhysGrabber __instance, ValuableObject _valuableObject, ref float __state) {
            __state = -1f;
            if (!IsGameplayLevel() || !_valuableObject || __instance.playerAvatar == null || __instance.playerAvatar != PlayerAvatar.instance || ProgressionManager.instance == null) { return; }
            __state = ProgressionManager.instance.roundPointsScouting;
        }
        /// <summary>
        /// Positive growth of scouting points during discovery is credited as valuable discovery.
        /// </summary>
        private static void DiscoveryPostfix(float __state) {
            if (__state < 0f || ProgressionManager.instance == null) { return; }
            float gain = ProgressionManager.instance.roundPointsScouting - __state;
            if (gain > 0f) { MvpRuntime.Active?.RecordValuableDiscovery(gain); }
        }
        /// <summary>
        /// Host-only hook on extraction visuals. `__0` is the native method's first parameter, the
        /// delivered object. Only objects carrying a `ValuableObject` are reported. A failure only
        /// logs a warning, so the extraction itself continues.
        /// </summary>
        private static void CargoDeliveredPrefix(ExtractionPoint __instance, PhysGrabObject __0) {
            if (__0 == null || !IsHost() || !IsGameplayLevel()) { return; }
            try {
                if (__0.TryGetComponent<ValuableObject>(out ValuableObject valuable)) {
                    MvpRuntime.Active?.RecordExtractedValuable(__instance, valuable);
                }
            } catch (Exception exception) { Log?.LogWarning("[MVP] Cargo measurement failed: " + exception.Message); }
        }
        /// <summary>
        /// Counts a rescue only when the head is triggered and inside an extraction point, its
        /// player is still marked dead, and the round has a current extraction point. As a prefix,
        /// it reads these flags as the native revive finds them.
        /// </summary>
        private static void HeadRevivedPrefix(PlayerDeathHead __instance) {
            if (!IsHost() || !IsGameplayLevel() || RoundDirector.instance == null) { return; }
            try {
                if (HeadTriggered.GetValue(__instance) is bool triggered && triggered
                    && HeadInExtraction.GetValue(__instance) is bool inside && inside
                    && __instance.playerAvatar != null
                    && AvatarDead.GetValue(__instance.playerAvatar) is bool dead && dead
                    && RoundExtractionPoint.GetValue(RoundDirector.instance) is ExtractionPoint point) {
                    MvpRuntime.Active?.RecordExtractedRescue(point, __instance);
                }
            } catch (Exception exception) { Log?.LogWarning("[MVP] Rescue measurement failed: " + exception.Message); }
        }
        /// <summary>
        /// Runs around the native extraction-tracking update, only for a valuable riding in a cart
        /// that the local player is holding while not holding the valuable itself. It snapshots
        /// each tracking record's closest-ring value so that the postfix can credit the cart
        /// driver.
        /// </summary>
        private static void ValuableTrackPrefix(ValuableObject __instance, ref int[] __state) {
            __state = null;
            if (!IsGameplayLevel() || __instance == null) { return; }
            try {
                if (!(ValuablePhysGrabObject.GetValue(__instance) is PhysGrabObject phys) || phys.grabbedLocal) { return; }
                if (!(ValuableImpactDetector.GetValue(__instance) is PhysGrabObjectImpactDetector detector) || !detector.inCart) { return; }
                if (!(DetectorCurrentCart.GetValue(detector) is PhysGrabCart cart)) { return; }
                if (!(CartPhysGrabObject.GetValue(cart) is PhysGrabObject cartPhys) || !cartPhys.grabbedLocal) { return; }
                __state = ValuableTracking.SnapshotClosestRings(__instance);
            } catch { }
        }
        /// <summary>
        /// Adds 0.8 to the local haul score of each record whose ring value dropped during the
        /// native update. A null state from the prefix means nothing is credited.
        /// </summary>
        private static void ValuableTrackPostfix(ValuableObject __instance, int[] __state) {
            if (__state == null || __instance == null) { return; }
            try { ValuableTracking.CreditCartDriver(__instance, __state, 0.8f); } catch { }
        }
        /// <summary>
        /// On non-host peers, just before a valuable is destroyed or disabled, caches its local
        /// haul score for every extraction point that holds a tracking record for it. The cache is
        /// keyed by the valuable's view id and the point's view id. Objects without a valid
        /// positive view id are skipped.
        /// </summary>
        private static void CacheValuableReceiptsPrefix(PhysGrabObject __instance) {
            if (IsHost() || !IsGameplayLevel() || __instance == null || MvpRuntime.Active == null || RoundDirector.instance == null) { return; }
            try {
                if (!__instance.TryGetComponent<ValuableObject>(out ValuableObject valuable)
                    || !(ValuableView.GetValue(valuable) is PhotonView valuableView)
                    || valuableView == null || valuableView.ViewID <= 0) { return; }
                if (!(RoundExtractionPointList?.GetValue(RoundDirector.instance) is IList points)) { return; }
                // The extraction point list is read as untyped entries, so anything that is not a
                // live `GameObject` with an `ExtractionPoint` is skipped.
                foreach (object raw in points) {
                    if (!(raw is GameObject pointObject) || pointObject == null || !pointObject.TryGetComponent<ExtractionPoint>(out ExtractionPoint point)) { continue; }
                    if (!(ExtractionView.GetValue(point) is PhotonView pointView) || pointView == null || pointView.ViewID <= 0) { continue; }
                    float units;
                    if (TryReadDeliveryUnits(valuable, pointObject, out units)) { MvpRuntime.Active.CacheDeliveryUnits(valuableView.ViewID, pointView.ViewID, units); }
                }
            } catch { }
        }
        /// <summary>
        /// Head counterpart of the valuable cache. It runs before the head resets its extraction
        /// tracking, while the records still exist.
        /// </summary>
        private static void CacheHeadReceiptsPrefix(PlayerDeathHead __instance) {
            if (IsHost() || !IsGameplayLevel() || __instance == null || MvpRuntime.Active == null || RoundDirector.instance == null) { return; }
            try {
                if (!(HeadView.GetValue(__instance) is PhotonView headView) || headView == null || headView.ViewID <= 0) { return; }
                if (!(RoundExtractionPointList?.GetValue(RoundDirector.instance) is IList points)) { return; }
                foreach (object raw in points) {
                    if (!(raw is GameObject pointObject) || pointObject == null || !pointObject.TryGetComponent<ExtractionPoint>(out ExtractionPoint point)) { continue; }
                    if (!(ExtractionView.GetValue(point) is PhotonView pointView) || pointView == null || pointView.ViewID <= 0) { continue; }
                    float units;
                    if (TryReadDeliveryUnits(__instance, pointObject, out units)) { MvpRuntime.Active.CacheDeliveryUnits(headView.ViewID, pointView.ViewID, units); }
                }
            } catch { }
        }
        /// <summary>
        /// Returns false when the item has no tracking record for this point. That way callers
        /// never cache a zero for a point the item never visited. The score itself comes from the
        /// game's own per-point local haul calculation.
        /// </summary>
        internal static bool TryReadDeliveryUnits(ValuableObject valuable, GameObject point, out float units) {
            units = 0f;
            if (!ValuableTracking.HasRecord(valuable, point)) { return false; }
            units = valuable.GetLocalPlayerHaulScore(point);
            return true;
        }
        internal static bool TryReadDeliveryUnits(PlayerDeathHead head, GameObject point, out float units) {
            units = 0f;
            if (!HeadTracking.HasRecord(head, point)) { return false; }
            units = head.GetLocalPlayerHaulScore(point);
            return true;
        }
        /// <summary>
        /// Client-side repair after the in-cart RPC. Leaving a cart moves the current cart into the
        /// previous slot and clears the current one. Entering resolves the cart locally. The
        /// current cart is replaced only when one is found, and the old cart is kept as previous
        /// only when it differs.
        /// </summary>
        private static void InCartRpcPostfix(PhysGrabObjectImpactDetector __instance) {
            if (__instance == null || IsHost()) { return; }
            try {
                if (!__instance.inCart) {
                    if (DetectorCurrentCart.GetValue(__instance) is PhysGrabCart oldCart && oldCart != null) {
                        DetectorCurrentCartPrev.SetValue(__instance, oldCart);
                    }
                    DetectorCurrentCart.SetValue(__instance, null);
                    return;
                }
                PhysGrabObject phys = DetectorPhysGrabObject.GetValue(__instance) as PhysGrabObject;
                PhysGrabCart cart = ResolveCartForObject(__instance.transform, phys);
                if (cart != null) {
                    if (DetectorCurrentCart.GetValue(__instance) is PhysGrabCart oldCart && oldCart != null && oldCart != cart) {
                        DetectorCurrentCartPrev.SetValue(__instance, oldCart);
                    }
                    DetectorCurrentCart.SetValue(__instance, cart);
                }
            } catch { }
        }
        /// <summary>
        /// Client-side correction of the native cart lookup so that its result agrees with the
        /// detector's `inCart` flag. It forces null when the item is out of a cart, recording the
        /// old result as previous. When the item is in a cart but the lookup returned nothing, it
        /// resolves the cart locally.
        /// </summary>
        private static void GetCurrentCartPostfix(ValuableObject __instance, ref PhysGrabCart __result) {
            if (__instance == null || IsHost()) { return; }
            try {
                if (!(ValuableImpactDetector.GetValue(__instance) is PhysGrabObjectImpactDetector detector)) { return; }
                if (!detector.inCart) {
                    if (__result != null) {
                        DetectorCurrentCartPrev.SetValue(detector, __result);
                        DetectorCurrentCart.SetValue(detector, null);
                        __result = null;
                    }
                    return;
                }
                if (__result == null) {
                    PhysGrabObject phys = ValuablePhysGrabObject.GetValue(__instance) as PhysGrabObject;
                    PhysGrabCart cart = ResolveCartForObject(__instance.transform, phys);
                    if (cart != null) {
                        DetectorCurrentCart.SetValue(detector, cart);
                        __result = cart;
                    }
                }
            } catch { }
        }
        /// <summary>
        /// Before the native snapshot update, this seeds the valuable's grab-time table when it is
        /// empty. It uses everyone currently grabbing it or, failing that, its last grabber, each
        /// with 1f. Then it removes an existing but empty snapshot for the current cart.
        /// </summary>
        private static void UpdateCartSnapshotsPrefix(ValuableObject __instance) {
            if (__instance == null || !IsGameplayLevel()) { return; }
            try {
                if (!(ValuableImpactDetector.GetValue(__instance) is PhysGrabObjectImpactDetector detector) || !detector.inCart) { return; }
                if (!(ValuablePlayerGrabbedTime.GetValue(__instance) is Dictionary<PhysGrabber, float> grabs)) { return; }
                PhysGrabObject phys = ValuablePhysGrabObject.GetValue(__instance) as PhysGrabObject;
                if (grabs.Count == 0 && phys != null) {
                    if (phys.playerGrabbing != null && phys.playerGrabbing.Count > 0) {
                        foreach (PhysGrabber playerGrabbing in phys.playerGrabbing) {
                            if (playerGrabbing != null) { grabs[playerGrabbing] = 1f; }
                        }
                    } else if (PhysObjectLastGrabber.GetValue(phys) is PlayerAvatar lastGrabber && lastGrabber != null && lastGrabber.physGrabber != null) {
                        grabs[lastGrabber.physGrabber] = 1f;
                    }
                }
                if (grabs.Count <= 0) { return; }
                if (!(ValuableCartSnapshots.GetValue(__instance) is Dictionary<PhysGrabCart, Dictionary<PhysGrabber, float>> snaps)) { return; }
                PhysGrabCart cart = DetectorCurrentCart.GetValue(detector) as PhysGrabCart;
                // Non-host peers may have no current cart recorded yet, so one is resolved and
                // stored before the snapshot lookup.
                if (cart == null && !IsHost()) {
                    cart = ResolveCartForObject(__instance.transform, phys);
                    if (cart != null) { DetectorCurrentCart.SetValue(detector, cart); }
                }
                if (cart != null && snaps.TryGetValue(cart, out Dictionary<PhysGrabber, float> snap) && snap.Count == 0) {
                    snaps.Remove(cart);
                }
            } catch { }
        }
        /// <summary>
        /// Finds a cart for an object. A cart whose item list contains the object wins outright.
        /// Otherwise the nearest cart by squared distance under 25 is chosen, meaning within 5
        /// units, measured from the cart's inner transform when it has one. For example, a squared
        /// distance of 16 beats one of 24, while 30 is rejected. Every call scans all carts in the
        /// scene.
        /// </summary>
        private static PhysGrabCart ResolveCartForObject(Transform target, PhysGrabObject physObject) {
            if (target == null) { return null; }
            PhysGrabCart[] carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
            if (carts == null || carts.Length == 0) { return null; }
            if (physObject != null) {
                foreach (PhysGrabCart candidate in carts) {
                    if (candidate == null) { continue; }
                    if (CartItemsInCart.GetValue(candidate) is List<PhysGrabObject> items && items.Contains(physObject)) { return candidate; }
                }
            }
            PhysGrabCart nearestCart = null;
            // 25 is a squared distance, compared against `sqrMagnitude` without taking a square
            // root.
            float bestDistance = 25f;
            Vector3 valuablePosition = target.position;
            foreach (PhysGrabCart candidate in carts) {
                if (candidate == null) { continue; }
                Transform cartTransform = CartInCartTransform.GetValue(candidate) as Transform ?? candidate.transform;
                float distance = (cartTransform.position - valuablePosition).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; nearestCart = candidate; }
            }
            return nearestCart;
        }
        /// <summary>
        /// Host-only snapshot before a hurt collider damages an enemy. The override causer takes
        /// priority over the regular causer. It saves enemy health (0 when there is no health
        /// component) and the current stun timer. A default state, with a null actor, makes the
        /// postfix do nothing.
        /// </summary>
        private static void EnemyHurtPrefix(HurtCollider __instance, Enemy _enemy, ref CombatHit __state) {
            __state = default;
            if (!IsHost() || !IsGameplayLevel() || _enemy == null) { return; }
            PlayerAvatar player = ColliderCauserOverride?.GetValue(__instance) as PlayerAvatar ?? ColliderCauser.GetValue(__instance) as PlayerAvatar;
            if (player == null) { return; }
            EnemyHealth health = EnemyHealthField.GetValue(_enemy) as EnemyHealth;
            string actor = Id(player);
            if (string.IsNullOrWhiteSpace(actor)) { return; }
            EnemyStateStunned initialStun = EnemyStunned.GetValue(_enemy) as EnemyStateStunned;
            __state = new CombatHit(actor, _enemy, health, health == null ? 0 : (int)EnemyHealthValue.GetValue(health), initialStun == null ? 0f : initialStun.stunTimer);
        }
        /// <summary>
        /// Counts only when the native call reports a hit. Damage is the health drop, floored at 0
        /// after the hit. For example, 40 before and -5 after records 40, capped at 1000, plus a
        /// kill, because health crossed from positive to zero.
        /// </summary>
        private static void EnemyHurtPostfix(bool __result, CombatHit __state) {
            if (!__result || __state.Enemy == null || string.IsNullOrEmpty(__state.Actor)) { return; }
            if (__state.Health != null) {
                int after = Math.Max(0, (int)EnemyHealthValue.GetValue(__state.Health));
                int applied = __state.Before - after;
                if (applied > 0) { MvpRuntime.Active?.RecordCombat(__state.Actor, Math.Min(applied, 1000)); }
                if (__state.Before > 0 && after <= 0) { MvpRuntime.Active?.RecordKill(__state.Actor); }
            }
            // A stun counts when the stun timer grew by at least 0.5 during the hit. It is
            // reported with the stun component's instance id alongside the gain.
            var stun = EnemyStunned.GetValue(__state.Enemy) as EnemyStateStunned;
            float gained = stun == null ? 0f : stun.stunTimer - __state.StunBefore;
            if (stun != null && gained >= 0.5f) {
                MvpRuntime.Active?.RecordControl(__state.Actor, stun.GetInstanceID(), gained);
            }
        }

        /// <summary>
        /// Rewrites the collision handler only if it contains exactly one `EnemyHealth.Hurt(int,
        /// Vector3)` call and exactly two `EnemyStateStunned.Set(float)` calls. Otherwise it warns
        /// and returns the code unchanged. Each matched call becomes a static call to an observer
        /// that takes the same receiver and arguments plus the detector.
        /// </summary>
        private static IEnumerable<CodeInstruction> PhysicsCombatTranspiler(IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo hurt = AccessTools.Method(typeof(EnemyHealth), nameof(EnemyHealth.Hurt), new[] { typeof(int), typeof(Vector3) });
            MethodInfo stun = AccessTools.Method(typeof(EnemyStateStunned), nameof(EnemyStateStunned.Set), new[] { typeof(float) });
            if (hurt == null || stun == null || code.Count(instruction => instruction.Calls(hurt)) != 1 || code.Count(instruction => instruction.Calls(stun)) != 2) {
                Log?.LogWarning("[MVP] The native physical combat pattern changed.");
                return code;
            }
            MethodInfo damage = AccessTools.Method(typeof(Plugin), nameof(ObservePhysicsDamage));
            MethodInfo stunned = AccessTools.Method(typeof(Plugin), nameof(ObservePhysicsStun));
            // The loop walks backwards, so inserting an instruction never shifts the indices still
            // to be visited.
            for (int i = code.Count - 1; i >= 0; i--) {
                CodeInstruction instruction = code[i];
                MethodInfo replacement = instruction.Calls(hurt) ? damage : instruction.Calls(stun) ? stunned : null;
                if (replacement == null) { continue; }
                // `Ldarg_0` pushes the detector as the last argument right before the call. The
                // original call's labels move onto it, so any jump that targeted the call now also
                // loads the detector first.
                CodeInstruction detector = new CodeInstruction(OpCodes.Ldarg_0);
                detector.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                code.Insert(i, detector);
            }
            return code;
        }
        /// <summary>
        /// Credits physics hits only on the host, and only while the object's grab timer is
        /// positive. The last player to grab it is then the causer. Otherwise it returns "", which
        /// disables recording.
        /// </summary>
        private static string PhysicsCauser(PhysGrabObjectImpactDetector detector) {
            if (!IsHost() || !IsGameplayLevel() || !(DetectorPhysGrabObject.GetValue(detector) is PhysGrabObject phys) || phys == null || !(PhysObjectGrabbedTimer.GetValue(phys) is float timer) || timer <= 0f) { return ""; }
            return Id(PhysObjectLastGrabber.GetValue(phys) as PlayerAvatar);
        }
        /// <summary>
        /// Always performs the real hurt. Health is read beforehand only when there is a causer, so
        /// a before value of 0 skips all crediting. Damage is the floored health drop, capped at
        /// 1000, and a kill is counted when health reaches zero.
        /// </summary>
        private static void ObservePhysicsDamage(EnemyHealth health, int damage, Vector3 direction, PhysGrabObjectImpactDetector detector) {
            string actor = PhysicsCauser(detector);
            int before = actor.Length > 0 ? (int)EnemyHealthValue.GetValue(health) : 0;
            health.Hurt(damage, direction);
            if (before > 0) {
                int after = Math.Max(0, (int)EnemyHealthValue.GetValue(health));
                int applied = before - after;
                if (applied > 0) { MvpRuntime.Active?.RecordCombat(actor, Math.Min(applied, 1000)); }
                if (after <= 0) { MvpRuntime.Active?.RecordKill(actor); }
            }
        }
        /// <summary>
        /// Always applies the real stun. Control is credited only when there is a causer and the
        /// timer grew by at least 0.5.
        /// </summary>
        private static void ObservePhysicsStun(EnemyStateStunned state, float seconds, PhysGrabObjectImpactDetector detector) {
            string actor = PhysicsCauser(detector);
            float before = state.stunTimer;
            state.Set(seconds);
            if (actor.Length > 0 && state.stunTimer - before >= 0.5f) { MvpRuntime.Active?.RecordControl(actor, state.GetInstanceID(), state.stunTimer - before); }
        }
        /// <summary>
        /// Host-only marking of objects struck by hurt colliders. Enemy-hosted colliders mark the
        /// object, and every item in it if it is a cart, as enemy-touched with 3f. Player-caused
        /// colliders mark a weapon hit by that player with 2f.
        /// </summary>
        private static void PhysObjectHurtPrefix(HurtCollider __instance, PhysGrabObject physGrabObject) {
            if (!IsHost() || !IsGameplayLevel() || __instance == null || physGrabObject == null || MvpRuntime.Active == null) { return; }
            try {
                if (ColliderEnemyHost?.GetValue(__instance) != null) {
                    MvpRuntime.Active.MarkEnemyValuableTouch(physGrabObject.GetInstanceID(), 3f);
                    if (physGrabObject.TryGetComponent<PhysGrabCart>(out PhysGrabCart carriedCart) && CartItemsInCart?.GetValue(carriedCart) is List<PhysGrabObject> carriedItems) {
                        foreach (PhysGrabObject carried in carriedItems) {
                            if (carried != null) { MvpRuntime.Active.MarkEnemyValuableTouch(carried.GetInstanceID(), 3f); }
                        }
                    }
                    return;
                }
                PlayerAvatar colliderCauser = ColliderCauserOverride?.GetValue(__instance) as PlayerAvatar ?? ColliderCauser?.GetValue(__instance) as PlayerAvatar;
                if (colliderCauser != null) {
                    MvpRuntime.Active.MarkWeaponValuableHit(physGrabObject.GetInstanceID(), Id(colliderCauser), 2f);
                }
            } catch { }
        }

        // Vanilla eats value loss in PhysGrabObjectImpactDetector.BreakRPC; keep causally attributable losses only.
        private static void BreakRpcPrefix(PhysGrabObjectImpactDetector __instance, bool _loseValue, ref BreakState __state) {
            // Snapshots the valuable's dollar value only on the host, only when this break loses
            // value, and only for an object that is not already dead.
            __state = default;
            if (!IsHost() || !IsGameplayLevel() || !_loseValue || __instance == null) { return; }
            try {
                if (!(DetectorValuableObject?.GetValue(__instance) is ValuableObject valuable) || valuable == null) { return; }
                if (!(DetectorPhysGrabObject?.GetValue(__instance) is PhysGrabObject phys) || phys == null || phys.dead) { return; }
                float before = (float)ValuableDollarValue.GetValue(valuable);
                if (before > 0f) { __state = new BreakState(valuable, phys, before); }
            } catch { }
        }

        /// <summary>
        /// The loss is the snapshot minus the value after the break, where a dead object counts as
        /// 0. Losses under 1 are ignored. The loss is split evenly among the causers. For example,
        /// 300 to 180 with two grabbers charges 60 to each.
        /// </summary>
        private static void BreakRpcPostfix(PhysGrabObjectImpactDetector __instance, BreakState __state) {
            if (__state.Valuable == null || __state.Phys == null || __state.Before <= 0f || MvpRuntime.Active == null) { return; }
            try {
                float after = __state.Phys.dead ? 0f : Math.Max(0f, (float)ValuableDollarValue.GetValue(__state.Valuable));
                float lost = __state.Before - after;
                if (lost < 1f) { return; }
                List<string> causers = ResolveBreakageCausers(__instance, __state.Phys);
                if (causers.Count == 0) { return; }
                float share = lost / causers.Count;
                foreach (string actor in causers) { MvpRuntime.Active.RecordValuableDamage(actor, share); }
            } catch { }
        }

        /// <summary>
        /// Chooses who is blamed for a break, in this order. Any enemy involvement on the object or
        /// its cart blames nobody. Otherwise a recorded weapon hit blames that player alone. Next
        /// come the object's current grabbers, then its last grabber while its grab timer runs,
        /// then the same two checks on the cart. If none apply, the result is an empty list.
        /// </summary>
        private static List<string> ResolveBreakageCausers(PhysGrabObjectImpactDetector det, PhysGrabObject phys) {
            List<string> causers = new List<string>(0);
            if (det == null || phys == null || MvpRuntime.Active == null) { return causers; }
            if ((DetectorEnemyInteractionTimer?.GetValue(det) is float enemyTimer && enemyTimer > 0f) || phys.enemyInteractTimer > 0f || MvpRuntime.Active.IsEnemyValuableTouch(phys.GetInstanceID())) { return causers; }
            PhysGrabCart sourceCart = det.inCart ? DetectorCurrentCart?.GetValue(det) as PhysGrabCart : null;
            PhysGrabObject cartPhys = sourceCart != null ? CartPhysGrabObject?.GetValue(sourceCart) as PhysGrabObject : null;
            if (cartPhys != null) {
                if (cartPhys.enemyInteractTimer > 0f || MvpRuntime.Active.IsEnemyValuableTouch(cartPhys.GetInstanceID())) { return causers; }
                if (cartPhys.TryGetComponent<PhysGrabObjectImpactDetector>(out PhysGrabObjectImpactDetector cartDetector) && DetectorEnemyInteractionTimer?.GetValue(cartDetector) is float cartTimer && cartTimer > 0f) { return causers; }
            }
            if (MvpRuntime.Active.TryGetWeaponValuableHit(phys.GetInstanceID(), out string weaponCauser)) { return new List<string>(1) { weaponCauser }; }
            causers = CollectGrabberIds(phys);
            if (causers.Count > 0) { return causers; }
            if (PhysObjectGrabbedTimer?.GetValue(phys) is float physGrabbedTimer && physGrabbedTimer > 0f && PhysObjectLastGrabber?.GetValue(phys) is PlayerAvatar lastOnItem && lastOnItem != null) {
                string actor = Id(lastOnItem);
                if (!string.IsNullOrEmpty(actor)) { return new List<string>(1) { actor }; }
            }
            if (cartPhys != null) {
                causers = CollectGrabberIds(cartPhys);
                if (causers.Count > 0) { return causers; }
                if (PhysObjectGrabbedTimer?.GetValue(cartPhys) is float cartGrabbedTimer && cartGrabbedTimer > 0f && PhysObjectLastGrabber?.GetValue(cartPhys) is PlayerAvatar lastOnCart && lastOnCart != null) {
                    string actor = Id(lastOnCart);
                    if (!string.IsNullOrEmpty(actor)) { return new List<string>(1) { actor }; }
                }
            }
            return causers;
        }

        /// <summary>
        /// Ids of everyone currently grabbing the object. Each id is added once, and null grabbers
        /// and avatars are skipped.
        /// </summary>
        private static List<string> CollectGrabberIds(PhysGrabObject phys) {
            List<string> ids = new List<string>();
            if (phys.playerGrabbing == null || phys.playerGrabbing.Count == 0) { return ids; }
            foreach (PhysGrabber pg in phys.playerGrabbing) {
                if (pg == null || pg.playerAvatar == null) { continue; }
                string actor = Id(pg.playerAvatar);
                if (!string.IsNullOrEmpty(actor) && !ids.Contains(actor)) { ids.Add(actor); }
            }
            return ids;
        }

        /// <summary>
        /// Runs on the peer that owns the victim. It snapshots the victim's health before a
        /// player-caused hurt collider hits, excluding enemy-hosted colliders, dead victims and
        /// self-inflicted hits.
        /// </summary>
        private static void PlayerHurtPrefix(HurtCollider __instance, PlayerAvatar _player, ref FriendlyFireHit __state) {
            __state = default;
            if (!IsGameplayLevel() || __instance == null || _player == null || !Owns(_player) || _player.playerHealth == null) { return; }
            try {
                if (ColliderEnemyHost?.GetValue(__instance) != null || (bool)AvatarDead.GetValue(_player)) { return; }
                PlayerAvatar source = ColliderCauserOverride?.GetValue(__instance) as PlayerAvatar ?? ColliderCauser?.GetValue(__instance) as PlayerAvatar;
                if (source == null || source == _player) { return; }
                int before = (int)HealthValue.GetValue(_player.playerHealth);
                if (before > 0) { __state = new FriendlyFireHit(source, _player.playerHealth, before); }
            } catch { }
        }

        /// <summary>
        /// Reports the measured health loss together with the attacker avatar, capped at 200. A
        /// default state, with a null attacker, does nothing.
        /// </summary>
        private static void PlayerHurtPostfix(FriendlyFireHit __state) {
            if (__state.Attacker == null || __state.Health == null || __state.Before <= 0) { return; }
            try {
                int after = Math.Max(0, (int)HealthValue.GetValue(__state.Health));
                int applied = __state.Before - after;
                if (applied > 0) { MvpRuntime.Active?.ReportFriendlyFire(__state.Attacker, Math.Min(applied, 200)); }
            } catch { }
        }

        /// <summary>
        /// Host-only hook on the shop-keeper physics-hit function. It uses the damage argument as
        /// given rather than a measured loss, capped at 200, and ignores self-hits.
        /// </summary>
        private static void PhysObjectFriendlyFirePrefix(PlayerAvatar _attacker, PlayerAvatar _victim, int _damage) {
            if (!IsHost() || !IsGameplayLevel() || _damage <= 0 || _attacker == null || _victim == null || _attacker == _victim) { return; }
            MvpRuntime.Active?.RecordFriendlyFire(Id(_attacker), Math.Min(_damage, 200));
        }

        /// <summary>
        /// Carries the enemy-hit snapshot from prefix to postfix. Its default has a null actor and
        /// enemy, which the postfix treats as "not measured".
        /// </summary>
        private readonly struct CombatHit {
            internal readonly string Actor;
            internal readonly Enemy Enemy;
            internal readonly EnemyHealth Health;
            internal readonly int Before;
            internal readonly float StunBefore;
            internal CombatHit(string actor, Enemy enemy, EnemyHealth health, int before, float stunBefore) {
                Actor = actor; Enemy = enemy; Health = health; Before = before; StunBefore = stunBefore;
            }
        }
        /// <summary>
        /// Carries the pre-break dollar value. Its default has a null valuable, which makes the
        /// postfix skip.
        /// </summary>
        private readonly struct BreakState {
            internal readonly ValuableObject Valuable;
            internal readonly PhysGrabObject Phys;
            internal readonly float Before;
            internal BreakState(ValuableObject valuable, PhysGrabObject phys, float before) {
                Valuable = valuable; Phys = phys; Before = before;
            }
        }

        /// <summary>
        /// Carries the friendly-fire victim's health before the hit. Its default has a null
        /// attacker, which makes the postfix skip.
        /// </summary>
        private readonly struct FriendlyFireHit {
            internal readonly PlayerAvatar Attacker;
            internal readonly PlayerHealth Health;
            internal readonly int Before;
            internal FriendlyFireHit(PlayerAvatar attacker, PlayerHealth health, int before) {
                Attacker = attacker; Health = health; Before = before;
            }
        }
        // ValuableObject.extractionPointTrackings (plus each record's
        // extractionPoint / closestRingReached / localPlayerHaulToExtraction),
        // reached by name so this one class serves both ValuableObject and
        // PlayerDeathHead.
        private sealed class ExtractionTracking {
            /// <summary>
            /// Each handle stays null when its field or the nested record type cannot be found, and
            /// every method checks for that before use.
            /// </summary>
            private readonly FieldInfo records, extractionPoint, closestRing, haulScore;
            internal ExtractionTracking(Type itemType) {
                records = AccessTools.Field(itemType, "extractionPointTrackings");
                Type trackingType = itemType.GetNestedType("ExtractionPointTracking", BindingFlags.Public | BindingFlags.NonPublic);
                extractionPoint = trackingType == null ? null : AccessTools.Field(trackingType, "extractionPoint");
                closestRing = trackingType == null ? null : AccessTools.Field(trackingType, "closestRingReached");
                haulScore = trackingType == null ? null : AccessTools.Field(trackingType, "localPlayerHaulToExtraction");
            }
            /// <summary>
            /// True when any of the item's tracking records names this exact extraction point
            /// `GameObject`.
            /// </summary>
            internal bool HasRecord(Component item, GameObject point) {
                if (point == null || extractionPoint == null) { return false; }
                if (!(records?.GetValue(item) is IEnumerable trackings)) { return false; }
                foreach (object tracking in trackings) {
                    if (tracking != null && (extractionPoint.GetValue(tracking) as GameObject) == point) { return true; }
                }
                return false;
            }
            /// <summary>
            /// Returns one ring value per tracking record, index-aligned with the record list, with
            /// -1 for a null record. It returns null when the list is empty or the fields are
            /// missing, which makes the later credit step do nothing.
            /// </summary>
            internal int[] SnapshotClosestRings(Component item) {
                if (closestRing == null || haulScore == null || !(records?.GetValue(item) is IList trackings) || trackings.Count == 0) { return null; }
                int[] before = new int[trackings.Count];
                for (int index = 0; index < trackings.Count; index++) {
                    before[index] = trackings[index] == null ? -1 : (int)closestRing.GetValue(trackings[index]);
                }
                return before;
            }
            /// <summary>
            /// Walks only the indices present in both the snapshot and the current list. It adds
            /// one bonus per record per call whenever the ring value dropped and stays
            /// non-negative, however far it dropped: 3 to 1 adds 0.8 once.
            /// </summary>
            internal void CreditCartDriver(Component item, int[] beforeRings, float bonusPerRing) {
                if (closestRing == null || haulScore == null || !(records?.GetValue(item) is IList trackings)) { return; }
                int count = Math.Min(beforeRings.Length, trackings.Count);
                for (int index = 0; index < count; index++) {
                    object tracking = trackings[index];
                    if (tracking == null || beforeRings[index] == -1) { continue; }
                    int after = (int)closestRing.GetValue(tracking);
                    if (after >= 0 && after < beforeRings[index]) {
                        float score = (float)haulScore.GetValue(tracking);
                        haulScore.SetValue(tracking, score + bonusPerRing);
                    }
                }
            }
        }
    }
}
