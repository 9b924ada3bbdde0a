/*
 * Hooks game methods with Harmony to measure what the local player and, on the host, each player
 * contributes during a level, and forwards every measurement to MvpRuntime.Active. Awake binds two
 * display keys and installs all patches, and the first scene load afterwards creates a persistent
 * object carrying MvpRuntime and MvpFallbackUi. Most hooks are prefix and postfix pairs that share
 * a __state value: the prefix snapshots health, stun time or scouting points before the original
 * runs, and the postfix records the difference. Private game fields are read through the static
 * FieldInfo handles. On non-host clients, three cart patches rebuild cart references so that cart
 * snapshots still resolve.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Lorrato.RepoMvp
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lorrato.repo.mvp"; public const string Name = "REPO Level MVP"; public const string Version = "0.2.1";
        /// <summary>
        /// Log is set in Awake, and the static hooks use it through Log?. in case they run earlier;
        /// runtimeRoot persists across scenes and is created once.
        /// </summary>
        internal static ManualLogSource Log; internal static ConfigEntry<KeyboardShortcut> toggleKey, detailsKey; static GameObject runtimeRoot; Harmony harmony;
        /// <summary>
        /// Reflection handles are resolved once when the type initializes and are shared by every
        /// hook. A read through one of them throws if its field was not found, so most callers that
        /// read them either sit in try/catch or only run after the lookups succeeded.
        /// </summary>
        internal static readonly FieldInfo AvatarSteamId=AccessTools.Field(typeof(PlayerAvatar),"steamID"), AvatarName=AccessTools.Field(typeof(PlayerAvatar),"playerName"), AvatarDead=AccessTools.Field(typeof(PlayerAvatar),"deadSet"),
            HealthValue=AccessTools.Field(typeof(PlayerHealth),"health"), HealthMaximum=AccessTools.Field(typeof(PlayerHealth),"maxHealth"),
            EnemyHealthField=AccessTools.Field(typeof(Enemy),"Health"), EnemyHealthValue=AccessTools.Field(typeof(EnemyHealth),"healthCurrent"), ColliderCauser=AccessTools.Field(typeof(HurtCollider),"playerCausingHurt"),
            RoomPlayer=AccessTools.Field(typeof(RoomVolumeCheck),"player"), ValuableDollarValue=AccessTools.Field(typeof(ValuableObject),"dollarValueCurrent"), ValuableView=AccessTools.Field(typeof(ValuableObject),"photonView"), HeadView=AccessTools.Field(typeof(PlayerDeathHead),"photonView"), ExtractionView=AccessTools.Field(typeof(ExtractionPoint),"photonView"), ExtractionIsShop=AccessTools.Field(typeof(ExtractionPoint),"isShop"),
            RoundHaulGoal=AccessTools.Field(typeof(RoundDirector),"haulGoal"), RoundExtractionPoint=AccessTools.Field(typeof(RoundDirector),"extractionPointCurrent"), HeadTriggered=AccessTools.Field(typeof(PlayerDeathHead),"triggered"), EnemyStunned = AccessTools.Field(typeof(Enemy), "StateStunned"),
            ValuableImpactDetector = AccessTools.Field(typeof(ValuableObject), "impactDetector"), ValuablePhysGrabObject = AccessTools.Field(typeof(ValuableObject), "physGrabObject"), ValuablePlayerGrabbedTime = AccessTools.Field(typeof(ValuableObject), "playerGrabbedTime"), ValuableCartSnapshots = AccessTools.Field(typeof(ValuableObject), "cartSnapshots"), DetectorCurrentCart = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "currentCart"), DetectorCurrentCartPrev = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "currentCartPrev"), DetectorPhysGrabObject = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "physGrabObject"), PhysObjectLastGrabber = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing"), PhysObjectGrabbedTimer = AccessTools.Field(typeof(PhysGrabObject), "grabbedTimer"), CartItemsInCart = AccessTools.Field(typeof(PhysGrabCart), "itemsInCart"), CartInCartTransform = AccessTools.Field(typeof(PhysGrabCart), "inCart"), HeadInExtraction = AccessTools.Field(typeof(PlayerDeathHead), "inExtractionPoint");
        /// <summary>
        /// A default value has Health 0, which HurtPostfix treats as "nothing was captured".
        /// </summary>
        readonly struct HealthBeforeHit { internal readonly int Health, Maximum; internal HealthBeforeHit(int health, int maximum) { Health=health; Maximum=maximum; } }
        /// <summary>
        /// Holds the handles for an item's extractionPointTrackings list and its nested record's
        /// extractionPoint field; either handle stays null when the item type lacks it.
        /// </summary>
        sealed class ExtractionTracking { readonly FieldInfo records, extractionPoint;
            internal ExtractionTracking(Type itemType) { records=AccessTools.Field(itemType,"extractionPointTrackings"); Type type=itemType.GetNestedType("ExtractionPointTracking",BindingFlags.Public|BindingFlags.NonPublic); extractionPoint= type==null?null:AccessTools.Field(type,"extractionPoint"); }
            /// <summary>
            /// Returns true only if some record in the item's tracking list points at exactly this
            /// extraction point. A null point, a missing handle or a list value that is not
            /// enumerable all give false.
            /// </summary>
            internal bool HasRecord(Component item, GameObject point) { if(point==null || extractionPoint==null) return false; System.Collections.IEnumerable records=this.records?.GetValue(item) as System.Collections.IEnumerable; if(records==null) return false; foreach(object record in records) if(record!=null && extractionPoint.GetValue(record) as GameObject==point) return true; return false; }
        }
        /// <summary>
        /// One tracker for valuables and one for death heads; TryReadDeliveryUnits reads delivery
        /// units only after one of them finds a record.
        /// </summary>
        static readonly ExtractionTracking ValuableTracking=new ExtractionTracking(typeof(ValuableObject)), HeadTracking=new ExtractionTracking(typeof(PlayerDeathHead));
        /// <summary>
        /// A default value has a null Actor and Enemy, and EnemyHurtPostfix skips those hits.
        /// </summary>
        readonly struct CombatHit { internal readonly string Actor; internal readonly Enemy Enemy; internal readonly EnemyHealth Health; internal readonly int Before; internal readonly float StunBefore; internal CombatHit(string actor, Enemy enemy, EnemyHealth health, int before, float stunBefore) { Actor=actor; Enemy=enemy; Health=health; Before=before; StunBefore=stunBefore; } }
        void Awake()
        {
            // The setting descriptions say the keys defer to DeathCounter's shared panel; that
            // handling lives in the UI components, not here.
            Log = Logger; toggleKey = Config.Bind("Display", "ToggleKey", new KeyboardShortcut(KeyCode.F8), "Show or hide the standalone MVP results panel. When DeathCounter is installed, its shared panel key takes precedence."); detailsKey = Config.Bind("Display", "DetailsKey", new KeyboardShortcut(KeyCode.F10), "Open or close the full MVP results in the truck when DeathCounter shows the compact summary.");
            harmony = new Harmony(Guid);
            // If any hook target is missing, Patch throws, every patch applied so far is removed,
            // and the sceneLoaded subscription is never reached, so no runtime object is created.
            try
            {
                harmony.Patch(AccessTools.Method(typeof(RunManager), "ChangeLevel"), prefix: new HarmonyMethod(typeof(Plugin), nameof(ChangeLevelPrefix)));
                harmony.Patch(AccessTools.Method(typeof(RunManager), "UpdateLevel"), prefix: new HarmonyMethod(typeof(Plugin), nameof(UpdateLevelPrefix)));
                harmony.Patch(AccessTools.Method(typeof(RunManager), "ResetProgress"), prefix: new HarmonyMethod(typeof(Plugin), nameof(ResetProgressPrefix)));
                harmony.Patch(AccessTools.Method(typeof(SemiFunc), "OnSceneSwitch"), prefix: new HarmonyMethod(typeof(Plugin), nameof(SceneSwitchPrefix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerHealth), "Hurt"), prefix: new HarmonyMethod(typeof(Plugin), nameof(HurtPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(HurtPostfix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerDeath"), prefix: new HarmonyMethod(typeof(Plugin), nameof(DeathPrefix)));
                harmony.Patch(
                    AccessTools.Method(typeof(HurtCollider), "EnemyHurt"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(EnemyHurtPrefix)),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(EnemyHurtPostfix)));
                // Rewrites enemy damage and stun calls inside impact handling so that damage from
                // thrown or held objects can be credited to a player.
                harmony.Patch(
                    AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay"),
                    transpiler: new HarmonyMethod(typeof(Plugin), nameof(PhysicsCombatTranspiler)));
                harmony.Patch(AccessTools.Method(typeof(RoomVolumeCheck), "CheckSet"), prefix: new HarmonyMethod(typeof(Plugin), nameof(RoomCheckPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(RoomCheckPostfix)));
                harmony.Patch(AccessTools.Method(typeof(PhysGrabber), "DiscoverLogic"), prefix: new HarmonyMethod(typeof(Plugin), nameof(DiscoveryPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(DiscoveryPostfix)));
                harmony.Patch(AccessTools.Method(typeof(ExtractionPoint), "SpawnExtractingVisuals"), prefix: new HarmonyMethod(typeof(Plugin), nameof(CargoDeliveredPrefix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerDeathHead), "Revive"), prefix: new HarmonyMethod(typeof(Plugin), nameof(HeadRevivedPrefix)));
                // The cart patches below act only on non-host clients; their bodies return early
                // on the host.
                harmony.Patch(
                    AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "InCartRPC"),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(InCartRpcPostfix)));
                harmony.Patch(
                    AccessTools.Method(typeof(ValuableObject), "GetCurrentCart"),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(GetCurrentCartPostfix)));
                harmony.Patch(
                    AccessTools.Method(typeof(ValuableObject), "UpdateCartSnapshots"),
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(UpdateCartSnapshotsPrefix)));
                SceneManager.sceneLoaded += OnInitialSceneLoaded;
                Log.LogInfo(Name + " " + Version + " loaded. Waiting for game scene.");
            }
            catch (Exception e) { Log.LogError("[MVP] Required native hook missing: " + e); harmony.UnpatchSelf(); }
        }
        /// <summary>
        /// Runs once. It unsubscribes itself, and the runtimeRoot check stops a second root from
        /// being created, so only one MvpRuntime exists for the whole session.
        /// </summary>
        static void OnInitialSceneLoaded(Scene scene, LoadSceneMode mode) {
            SceneManager.sceneLoaded -= OnInitialSceneLoaded;
            if(runtimeRoot != null) return;
            runtimeRoot = new GameObject("REPO MVP Runtime"); DontDestroyOnLoad(runtimeRoot);
            runtimeRoot.AddComponent<MvpRuntime>(); runtimeRoot.AddComponent<MvpFallbackUi>();
        }
        /// <summary>
        /// Any exception while querying the run state counts as "not a level", so hooks stay
        /// inactive until the game's managers are ready.
        /// </summary>
        internal static bool IsGameplayLevel() { try { return RunManager.instance != null && (SemiFunc.RunIsLevel() || SemiFunc.RunIsArena()); } catch { return false; } }
        /// <summary>
        /// Offline play, not being in a room, or an exception all count as host, so single-player
        /// follows the host paths.
        /// </summary>
        internal static bool IsHost() { try { return PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; } catch { return true; } }
        /// <summary>
        /// Prefers the Steam ID unless it is blank or "0". Otherwise it falls back to the avatar's
        /// network view, for example "view-1001" online, or to "solo-local" offline. A null avatar
        /// gives "", which the combat hooks treat as "no actor".
        /// </summary>
        internal static string Id(PlayerAvatar avatar) { if(avatar==null) return ""; string steam=AvatarSteamId.GetValue(avatar) as string ?? ""; if(!string.IsNullOrWhiteSpace(steam) && steam!="0") return steam; return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode ? "view-"+avatar.photonView.ViewID : "solo-local"; }
        /// <summary>
        /// Names are cut to 48 characters, and a blank name becomes a placeholder.
        /// </summary>
        internal static string PlayerName(PlayerAvatar avatar) { if(avatar==null) return "UNKNOWN PLAYER"; string name=AvatarName.GetValue(avatar) as string; if(string.IsNullOrWhiteSpace(name)) name="UNKNOWN PLAYER"; return name.Length<=48?name:name.Substring(0,48); }
        /// <summary>
        /// True for an avatar this client controls, and for any avatar when offline or outside a
        /// room.
        /// </summary>
        static bool Owns(PlayerAvatar avatar) { return avatar!=null && (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || (avatar.photonView!=null && avatar.photonView.IsMine)); }
        /// <summary>
        /// The host closes the round when the level changes. It is marked as failed only when the
        /// level failed and the run is in the arena.
        /// </summary>
        static void ChangeLevelPrefix(bool _levelFailed) { if(IsHost() && IsGameplayLevel()) MvpRuntime.Active?.CloseRound(_levelFailed && SemiFunc.RunIsArena()); }
        /// <summary>
        /// Clients close the round here instead, passing the game-over flag; the prefix runs before
        /// the original, so the level checks still see the finished level.
        /// </summary>
        static void UpdateLevelPrefix(bool _gameOver) { if(!IsHost() && IsGameplayLevel()) MvpRuntime.Active?.CloseRound(_gameOver); }
        /// <summary>
        /// Progress resets only reset the MVP session when they happen outside a gameplay level.
        /// </summary>
        static void ResetProgressPrefix() { if(!IsGameplayLevel()) MvpRuntime.Active?.ResetSession(); }
        static void SceneSwitchPrefix(bool _leaveGame) { if(_leaveGame) MvpRuntime.Active?.ResetSession(); }
        /// <summary>
        /// Snapshots current and maximum health, but only for real hits on an avatar this client
        /// owns during a level. Heals and other players' hits keep the default state.
        /// </summary>
        static void HurtPrefix(PlayerHealth __instance, bool hurtByHeal, ref HealthBeforeHit __state) { __state = default(HealthBeforeHit); if(hurtByHeal || !IsGameplayLevel() || !Owns(__instance.GetComponent<PlayerAvatar>())) return; __state = new HealthBeforeHit((int)HealthValue.GetValue(__instance), (int)HealthMaximum.GetValue(__instance)); }
        /// <summary>
        /// A hit is critical when health was above a quarter of the maximum and ends at or below it
        /// without reaching zero. For example, with maximum 100, going from 30 to 20 is critical
        /// (120 &gt; 100, 80 &lt;= 100), while going from 25 to 10 is not (100 is not above 100).
        /// Damage is capped at 1000 per hit.
        /// </summary>
        static void HurtPostfix(PlayerHealth __instance, HealthBeforeHit __state) { if(__state.Health <= 0) return; int after=(int)HealthValue.GetValue(__instance), total=__state.Health-after; if(total<=0) return; bool critical = __state.Maximum>0 && __state.Health*4>__state.Maximum && after>0 && after*4<=__state.Maximum; MvpRuntime.Active?.RecordDamage(Math.Min(total, 1000), critical); }
        /// <summary>
        /// deadSet already being true means this death was already handled, so repeated calls
        /// record one death.
        /// </summary>
        static void DeathPrefix(PlayerAvatar __instance) { if(!IsGameplayLevel() || !Owns(__instance) || (bool)AvatarDead.GetValue(__instance)) return; MvpRuntime.Active?.RecordDeath(); }
        /// <summary>
        /// -1 marks "not tracked". Only room checks for the local player are tracked, by
        /// snapshotting the round's scouting points before the check.
        /// </summary>
        static void RoomCheckPrefix(RoomVolumeCheck __instance, ref float __state) { __state=-1f; if(!IsGameplayLevel() || MvpRuntime.Active==null) return; PlayerAvatar player=RoomPlayer.GetValue(__instance) as PlayerAvatar; if(player==null || player!=PlayerAvatar.instance || ProgressionManager.instance==null) return; __state=ProgressionManager.instance.roundPointsScouting; }
        /// <summary>
        /// Any increase in scouting points during the check is credited as room discovery.
        /// </summary>
        static void RoomCheckPostfix(float __state) { if(__state<0f || ProgressionManager.instance==null) return; float gained=ProgressionManager.instance.roundPointsScouting-__state; if(gained>0f) MvpRuntime.Active?.RecordRoomDiscovery(gained); }
        /// <summary>
        /// Same snapshot as the room check, taken when the local player's grabber discovers a
        /// valuable.
        /// </summary>
        static void DiscoveryPrefix(PhysGrabber __instance, ValuableObject _valuableObject, ref float __state) { __state=-1f; if(!IsGameplayLevel() || _valuableObject==null || __instance.playerAvatar==null || __instance.playerAvatar!=PlayerAvatar.instance || ProgressionManager.instance==null) return; __state=ProgressionManager.instance.roundPointsScouting; }
        static void DiscoveryPostfix(float __state) { if(__state<0f || ProgressionManager.instance==null) return; float gained=ProgressionManager.instance.roundPointsScouting-__state; if(gained>0f) MvpRuntime.Active?.RecordValuableDiscovery(gained); }
        /// <summary>
        /// Runs on the host when an extraction point starts extracting an object, which is passed
        /// as the first argument. Only objects carrying a ValuableObject are recorded.
        /// </summary>
        static void CargoDeliveredPrefix(ExtractionPoint __instance, PhysGrabObject __0) {
            if(__0==null || !IsHost() || !IsGameplayLevel()) return;
            // Failures are reported to the runtime rather than rethrown, so the game's own method
            // still runs.
            try { ValuableObject valuable; if(__0.TryGetComponent<ValuableObject>(out valuable)) MvpRuntime.Active?.RecordExtractedValuable(__instance, valuable); }
            catch(Exception e) { MvpRuntime.Active?.FlagDeliveryDataMissing("cargo measurement failed: "+e.Message); }
        }
        /// <summary>
        /// A revive counts as a rescue only if the head is triggered, sits in an extraction point,
        /// and its avatar is marked dead. It is credited to the round's current extraction point.
        /// </summary>
        static void HeadRevivedPrefix(PlayerDeathHead __instance) {
            if(!IsHost() || !IsGameplayLevel() || RoundDirector.instance==null) return;
            // Each flag must read as a boxed true; a missing or non-bool value skips the rescue.
            try { if(HeadTriggered.GetValue(__instance) is bool && (bool)HeadTriggered.GetValue(__instance) && HeadInExtraction.GetValue(__instance) is bool && (bool)HeadInExtraction.GetValue(__instance) && __instance.playerAvatar!=null && AvatarDead.GetValue(__instance.playerAvatar) is bool && (bool)AvatarDead.GetValue(__instance.playerAvatar)) { ExtractionPoint point=RoundExtractionPoint.GetValue(RoundDirector.instance) as ExtractionPoint; if(point!=null) MvpRuntime.Active?.RecordExtractedRescue(point, __instance); } }
            catch(Exception e) { MvpRuntime.Active?.FlagDeliveryDataMissing("rescue measurement failed: "+e.Message); }
        }
        /// <summary>
        /// Reports delivery units only when the object holds a tracking record for this point;
        /// otherwise units stays 0 and the result is false.
        /// </summary>
        internal static bool TryReadDeliveryUnits(ValuableObject valuable, GameObject point, out float units) { units=0f; if(!ValuableTracking.HasRecord(valuable, point)) return false; units=valuable.GetLocalPlayerHaulScore(point); return true; }
        internal static bool TryReadDeliveryUnits(PlayerDeathHead head, GameObject point, out float units) { units=0f; if(!HeadTracking.HasRecord(head, point)) return false; units=head.GetLocalPlayerHaulScore(point); return true; }
        /// <summary>
        /// On clients, keeps the detector's current and previous cart fields in line with the
        /// synced inCart flag.
        /// </summary>
        static void InCartRpcPostfix(PhysGrabObjectImpactDetector __instance) {
            if(__instance==null || IsHost()) return;
            try {
                PhysGrabCart previous=DetectorCurrentCart.GetValue(__instance) as PhysGrabCart;
                // When the object has left a cart, the old cart moves to the previous slot and the
                // current slot is cleared.
                if(!__instance.inCart){ if(previous!=null) DetectorCurrentCartPrev.SetValue(__instance, previous); DetectorCurrentCart.SetValue(__instance, null); return; }
                PhysGrabObject physObject=DetectorPhysGrabObject.GetValue(__instance) as PhysGrabObject;
                PhysGrabCart actual=ResolveCartForObject(__instance.transform, physObject);
                // The previous slot is updated only when the cart actually changed; if no cart can
                // be resolved, the fields are left unchanged.
                if(actual!=null) { if(previous!=null && previous!=actual) DetectorCurrentCartPrev.SetValue(__instance, previous); DetectorCurrentCart.SetValue(__instance, actual); }
            } catch {}
        }
        /// <summary>
        /// On clients, corrects GetCurrentCart. It returns null when the detector says the object
        /// is not in a cart, and resolves the cart itself when the object is in a cart but the
        /// original found none.
        /// </summary>
        static void GetCurrentCartPostfix(ValuableObject __instance, ref PhysGrabCart __result) {
            if(__instance==null || IsHost()) return;
            try {
                PhysGrabObjectImpactDetector detector=ValuableImpactDetector.GetValue(__instance) as PhysGrabObjectImpactDetector;
                if(detector==null) return;
                if(!detector.inCart){ if(__result!=null){ DetectorCurrentCartPrev.SetValue(detector, __result); DetectorCurrentCart.SetValue(detector, null); __result=null; } return; }
                if(__result==null) {
                    PhysGrabObject physObject=ValuablePhysGrabObject.GetValue(__instance) as PhysGrabObject;
                    PhysGrabCart actual=ResolveCartForObject(__instance.transform, physObject);
                    if(actual!=null) { DetectorCurrentCart.SetValue(detector, actual); __result=actual; }
                }
            } catch {}
        }
        /// <summary>
        /// Before the game updates cart snapshots for a valuable in a cart, this makes sure the
        /// grabbed-time map has at least one grabber. It also removes an existing empty snapshot
        /// for the current cart.
        /// </summary>
        static void UpdateCartSnapshotsPrefix(ValuableObject __instance) {
            if(__instance==null || !IsGameplayLevel()) return;
            try {
                PhysGrabObjectImpactDetector detector=ValuableImpactDetector.GetValue(__instance) as PhysGrabObjectImpactDetector;
                if(detector==null || !detector.inCart) return;
                Dictionary<PhysGrabber, float> grabbed=ValuablePlayerGrabbedTime.GetValue(__instance) as Dictionary<PhysGrabber, float>;
                if(grabbed==null) return;
                PhysGrabObject physObject=ValuablePhysGrabObject.GetValue(__instance) as PhysGrabObject;
                // Seeding happens only when the map is empty: current grabbers first, otherwise
                // the last avatar that grabbed the object, each with time 1.
                if(grabbed.Count==0 && physObject!=null) {
                    if(physObject.playerGrabbing!=null && physObject.playerGrabbing.Count>0) {
                        foreach(PhysGrabber grabber in physObject.playerGrabbing) if(grabber!=null) grabbed[grabber]=1f;
                    } else if(PhysObjectLastGrabber.GetValue(physObject) is PlayerAvatar lastAvatar && lastAvatar!=null && lastAvatar.physGrabber!=null) {
                        grabbed[lastAvatar.physGrabber]=1f;
                    }
                }
                if(grabbed.Count>0) {
                    Dictionary<PhysGrabCart, Dictionary<PhysGrabber, float>> snapshots=ValuableCartSnapshots.GetValue(__instance) as Dictionary<PhysGrabCart, Dictionary<PhysGrabber, float>>;
                    if(snapshots!=null) {
                        PhysGrabCart detectorCart=DetectorCurrentCart.GetValue(detector) as PhysGrabCart;
                        // Clients may lack the detector's cart reference, so it is resolved and
                        // stored before the snapshots are looked up.
                        if(detectorCart==null && !IsHost()) {
                            detectorCart=ResolveCartForObject(__instance.transform, physObject);
                            if(detectorCart!=null) DetectorCurrentCart.SetValue(detector, detectorCart);
                        }
                        if(detectorCart!=null && snapshots.TryGetValue(detectorCart, out Dictionary<PhysGrabber, float> cartDictionary) && cartDictionary.Count==0) snapshots.Remove(detectorCart);
                    }
                }
            } catch {}
        }
        /// <summary>
        /// Finds the cart holding an object. A cart whose item list contains the object wins;
        /// otherwise the nearest cart is used, measured from its inCart transform or its own
        /// transform. Returns null if there are no carts or nothing qualifies.
        /// </summary>
        static PhysGrabCart ResolveCartForObject(Transform target, PhysGrabObject physObject) {
            if(target==null) return null;
            PhysGrabCart[] carts=FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None);
            if(carts==null || carts.Length==0) return null;
            if(physObject!=null) {
                foreach(PhysGrabCart candidate in carts) {
                    if(candidate==null) continue;
                    if(CartItemsInCart.GetValue(candidate) is List<PhysGrabObject> itemsInCart && itemsInCart.Contains(physObject)) return candidate;
                }
            }
            // Distances are compared squared, so 25 means within 5 units. A cart 4 units away (16)
            // qualifies, and one 6 units away (36) does not. Each closer match also lowers the
            // limit.
            PhysGrabCart nearest=null; float maxDistance=25f; Vector3 position=target.position;
            foreach(PhysGrabCart candidate in carts) {
                if(candidate==null) continue;
                Transform top=CartInCartTransform.GetValue(candidate) as Transform ?? candidate.transform;
                float distance=(top.position-position).sqrMagnitude;
                if(distance<maxDistance) { maxDistance=distance; nearest=candidate; }
            }
            return nearest;
        }
        /// <summary>
        /// On the host, snapshots an enemy's health and stun timer before a hurt collider damages
        /// it. Only hits whose collider names a causing player with a usable ID are tracked.
        /// </summary>
        static void EnemyHurtPrefix(HurtCollider __instance, Enemy _enemy, ref CombatHit __state) {
            __state=default(CombatHit);
            if(!IsHost() || !IsGameplayLevel() || _enemy==null) return;
            PlayerAvatar avatar=ColliderCauser.GetValue(__instance) as PlayerAvatar; if(avatar==null) return;
            EnemyHealth health=EnemyHealthField.GetValue(_enemy) as EnemyHealth; string actor=Id(avatar); if(string.IsNullOrWhiteSpace(actor)) return;
            EnemyStateStunned stunned=EnemyStunned.GetValue(_enemy) as EnemyStateStunned;
            // If the enemy has no health component, its starting health is recorded as 0, and the
            // stun timer falls back to 0.
            __state=new CombatHit(actor, _enemy, health, health==null ? 0 : (int)EnemyHealthValue.GetValue(health), stunned==null ? 0f : stunned.stunTimer);
        }
        /// <summary>
        /// Credits damage only if the original reported a hit. Health lost is capped at 1000.
        /// </summary>
        static void EnemyHurtPostfix(bool __result, CombatHit __state) {
            if(!__result || __state.Enemy==null || string.IsNullOrEmpty(__state.Actor)) return;
            if(__state.Health!=null) {
                int after=(int)EnemyHealthValue.GetValue(__state.Health), damage=__state.Before-after;
                if(damage>0) MvpRuntime.Active?.RecordCombat(__state.Actor, Math.Min(damage, 1000));
            }
            EnemyStateStunned stun=EnemyStunned.GetValue(__state.Enemy) as EnemyStateStunned;
            float added=stun==null ? 0f : stun.stunTimer-__state.StunBefore;
            // Added stun of at least half a second counts as crowd control, keyed by the stun
            // state's instance ID.
            if(stun!=null && added>=0.5f) MvpRuntime.Active?.RecordControl(__state.Actor, stun.GetInstanceID(), added);
        }
        /// <summary>
        /// Requires exactly one EnemyHealth.Hurt(int, Vector3) call and two
        /// EnemyStateStunned.Set(float) calls in the method. If the count differs, the method is
        /// returned unchanged with a warning.
        /// </summary>
        static IEnumerable<CodeInstruction> PhysicsCombatTranspiler(IEnumerable<CodeInstruction> instructions) {
            List<CodeInstruction> code=instructions.ToList();
            MethodInfo hurt=AccessTools.Method(typeof(EnemyHealth), "Hurt", new Type[] { typeof(int), typeof(Vector3) });
            MethodInfo stun=AccessTools.Method(typeof(EnemyStateStunned), "Set", new Type[] { typeof(float) });
            if(hurt==null || stun==null || code.Count(instruction => instruction.Calls(hurt))!=1 || code.Count(instruction => instruction.Calls(stun))!=2) { Log?.LogWarning("[MVP] The native physical combat pattern changed."); return code; }
            MethodInfo damageHook=AccessTools.Method(typeof(Plugin), nameof(ObservePhysicsDamage));
            MethodInfo stunHook=AccessTools.Method(typeof(Plugin), nameof(ObservePhysicsStun));
            // Walking backwards keeps earlier indices valid as instructions are inserted.
            for(int index=code.Count-1; index>=0; index--) {
                CodeInstruction instruction=code[index];
                MethodInfo hook = instruction.Calls(hurt) ? damageHook : instruction.Calls(stun) ? stunHook : null;
                if(hook == null) continue;
                // The inserted ldarg.0 pushes the detector after the original arguments, so the
                // hook receives them plus the detector. Moving the labels onto it makes jumps to
                // the old call land on the new first instruction.
                CodeInstruction first=new CodeInstruction(OpCodes.Ldarg_0); first.labels.AddRange(instruction.labels); instruction.labels.Clear();
                // The original call becomes a call to the static hook, which makes the original
                // call itself.
                instruction.opcode=OpCodes.Call; instruction.operand=hook;
                code.Insert(index, first);
            }
            return code;
        }
        /// <summary>
        /// Credits the last player who grabbed the object, but only on the host during a level and
        /// only while the object's grabbed timer is positive. Otherwise it returns "".
        /// </summary>
        static string PhysicsCauser(PhysGrabObjectImpactDetector detector) {
            if(!IsHost() || !IsGameplayLevel() || DetectorPhysGrabObject.GetValue(detector) is not PhysGrabObject physObject || physObject==null || PhysObjectGrabbedTimer.GetValue(physObject) is not float grabbedTimer || grabbedTimer<=0f) return "";
            return Id(PhysObjectLastGrabber.GetValue(physObject) as PlayerAvatar);
        }
        /// <summary>
        /// Replaces the Hurt call inside impact handling. Health is read before and after only when
        /// there is an actor, and health below zero counts as zero. For example, 30 health hit for
        /// 50 ends at -20 and credits 30. An enemy already at 0 earns no credit.
        /// </summary>
        static void ObservePhysicsDamage(EnemyHealth health, int damage, Vector3 direction, PhysGrabObjectImpactDetector detector) {
            string actor=PhysicsCauser(detector); int before=actor.Length>0 ? (int)EnemyHealthValue.GetValue(health) : 0;
            health.Hurt(damage, direction);
            if(before>0) { int applied=before-Math.Max(0, (int)EnemyHealthValue.GetValue(health)); if(applied>0) MvpRuntime.Active?.RecordCombat(actor, Math.Min(applied, 1000)); }
        }
        /// <summary>
        /// Always applies the stun. It credits crowd control only when there is an actor and the
        /// timer rose by at least half a second.
        /// </summary>
        static void ObservePhysicsStun(EnemyStateStunned state, float seconds, PhysGrabObjectImpactDetector detector) {
            string actor=PhysicsCauser(detector); float before=state.stunTimer; state.Set(seconds);
            if(actor.Length>0 && state.stunTimer-before>=0.5f) MvpRuntime.Active?.RecordControl(actor, state.GetInstanceID(), state.stunTimer-before);
        }
    }
}
