/*
 * Collects per-level player statistics by hooking game methods with Harmony and forwarding each
 * event to MvpRuntime.Active. Awake binds the toggle key and patches the level-change, damage,
 * death, scouting, extraction, healing and enemy-hit methods; the first loaded scene then creates
 * a persistent object carrying MvpRuntime and MvpFallbackUi. Each prefix/postfix pair passes a
 * snapshot through Harmony's __state, taken before the original method runs, so the postfix can
 * measure what the call changed. Host checks decide which client records shared stats such as
 * healing, combat and round closing, while ownership checks limit personal damage and death stats
 * to the local avatar.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Lorrato.RepoMvp
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "lorrato.repo.mvp";
        public const string Name = "REPO Level MVP";
        public const string Version = "0.1.4";
        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> toggleKey;
        /// <summary>
        /// Reflection handles for private game fields are resolved once, when the class
        /// initialises, and every hook below reuses them.
        /// </summary>
        internal static readonly FieldInfo AvatarSteamId = AccessTools.Field(typeof(PlayerAvatar), "steamID");
        internal static readonly FieldInfo AvatarName = AccessTools.Field(typeof(PlayerAvatar), "playerName");
        internal static readonly FieldInfo AvatarDead = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        internal static readonly FieldInfo AvatarDeathHead = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
        internal static readonly FieldInfo HealthValue = AccessTools.Field(typeof(PlayerHealth), "health");
        internal static readonly FieldInfo HealthMaximum = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        internal static readonly FieldInfo EnemyHealthField = AccessTools.Field(typeof(Enemy), "Health");
        internal static readonly FieldInfo EnemyHealthValue = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
        internal static readonly FieldInfo ColliderCauser = AccessTools.Field(typeof(HurtCollider), "playerCausingHurt");
        internal static readonly FieldInfo RoomPlayer = AccessTools.Field(typeof(RoomVolumeCheck), "player");
        internal static readonly FieldInfo ValuableDollarValue = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        internal static readonly FieldInfo HeadInExtraction = AccessTools.Field(typeof(PlayerDeathHead), "inExtractionPoint");
        internal static readonly FieldInfo EnemyStunned = AccessTools.Field(typeof(Enemy), "StateStunned");
        /// <summary>
        /// Static, so OnInitialSceneLoaded creates the runtime object at most once per process.
        /// </summary>
        private static GameObject runtimeRoot;
        private Harmony harmony;
        /// <summary>
        /// Player health captured by HurtPrefix for HurtPostfix; the default value (0, 0) means the
        /// hit is not tracked, because the postfix returns when Health is at most zero.
        /// </summary>
        private readonly struct HealthBeforeHit
        {
            internal readonly int Health;
            internal readonly int Maximum;
            internal HealthBeforeHit(int health, int maximum)
            {
                Health = health;
                Maximum = maximum;
            }
        }

        /// <summary>
        /// Enemy hit snapshot passed from EnemyHurtPrefix to EnemyHurtPostfix; the default value
        /// has a null Enemy and Actor, which the postfix treats as untracked.
        /// </summary>
        private readonly struct CombatHit
        {
            internal readonly string Actor;
            internal readonly Enemy Enemy;
            internal readonly EnemyHealth Health;
            internal readonly int Before;
            internal readonly float StunBefore;
            internal CombatHit(string actor, Enemy enemy, EnemyHealth health, int before, float stunBefore)
            {
                Actor = actor; this.Enemy = enemy; Health = health; Before = before; StunBefore = stunBefore;
            }
        }

        private void Awake()
        {
            Log = Logger;
            toggleKey = Config.Bind("Display", "ToggleKey", new KeyboardShortcut(KeyCode.F8),
                "Show or hide the standalone MVP results panel. When DeathCounter is installed, its shared panel key takes precedence.");
            harmony = new Harmony(Guid);
            // All patches share one try block: if any lookup or Patch call throws, the catch
            // removes every patch already applied, and the sceneLoaded subscription below is never
            // made, so no runtime object is created.
            try
            {
                harmony.Patch(AccessTools.Method(typeof(RunManager), "ChangeLevel"), prefix: new HarmonyMethod(typeof(Plugin), nameof(ChangeLevelPrefix)));
                harmony.Patch(AccessTools.Method(typeof(RunManager), "UpdateLevel"), prefix: new HarmonyMethod(typeof(Plugin), nameof(UpdateLevelPrefix)));
                harmony.Patch(AccessTools.Method(typeof(RunManager), "ResetProgress"), prefix: new HarmonyMethod(typeof(Plugin), nameof(ResetProgressPrefix)));
                harmony.Patch(AccessTools.Method(typeof(SemiFunc), "OnSceneSwitch"), prefix: new HarmonyMethod(typeof(Plugin), nameof(SceneSwitchPrefix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerHealth), "Hurt"), prefix: new HarmonyMethod(typeof(Plugin), nameof(HurtPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(HurtPostfix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "PlayerDeath"), prefix: new HarmonyMethod(typeof(Plugin), nameof(DeathPrefix)));
                harmony.Patch(AccessTools.Method(typeof(HurtCollider), "EnemyHurt"), prefix: new HarmonyMethod(typeof(Plugin), nameof(EnemyHurtPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(EnemyHurtPostfix)));
                harmony.Patch(AccessTools.Method(typeof(RoomVolumeCheck), "CheckSet"), prefix: new HarmonyMethod(typeof(Plugin), nameof(RoomCheckPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(RoomCheckPostfix)));
                harmony.Patch(AccessTools.Method(typeof(PhysGrabber), "DiscoverLogic"), prefix: new HarmonyMethod(typeof(Plugin), nameof(DiscoveryPrefix)), postfix: new HarmonyMethod(typeof(Plugin), nameof(DiscoveryPostfix)));
                harmony.Patch(AccessTools.Method(typeof(ExtractionPoint), "ExtractionPointSurplus"), prefix: new HarmonyMethod(typeof(Plugin), nameof(ExtractionCommittedPrefix)));
                harmony.Patch(AccessTools.Method(typeof(PlayerAvatar), "HealedOther"), prefix: new HarmonyMethod(typeof(Plugin), nameof(HealedOtherPrefix)));
                // The runtime object is created only once the first scene has loaded, not during
                // Awake.
                SceneManager.sceneLoaded += OnInitialSceneLoaded;
                Log.LogInfo("REPO Level MVP 0.1.4 loaded. Waiting for game scene.");
            }
            catch (Exception e)
            {
                Log.LogError("[MVP] Required native hook missing: " + e);
                harmony.UnpatchSelf();
            }
        }
        private static void OnInitialSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Unsubscribing first makes this run once; the null check also stops a second runtime
            // object from being created.
            SceneManager.sceneLoaded -= OnInitialSceneLoaded;
            if (runtimeRoot != null) return;
            runtimeRoot = new GameObject("REPO MVP Runtime");
            Object.DontDestroyOnLoad(runtimeRoot);
            runtimeRoot.AddComponent<MvpRuntime>();
            runtimeRoot.AddComponent<MvpFallbackUi>();
        }

        /// <summary>
        /// Game singletons are queried inside a try; any exception counts as not being in a
        /// gameplay level.
        /// </summary>
        internal static bool IsGameplayLevel()
        {
            try { return RunManager.instance != null && (SemiFunc.RunIsLevel() || SemiFunc.RunIsArena()); }
            catch { return false; }
        }
        /// <summary>
        /// Offline mode, being outside a room, or being master client all count as host; an
        /// exception also counts as host.
        /// </summary>
        internal static bool IsHost()
        {
            try { return PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; }
            catch { return true; }
        }
        /// <summary>
        /// The Steam ID is used unless it is blank or "0". Otherwise an online room gives "view-"
        /// plus the Photon view ID (view 1001 gives "view-1001"), and any other case gives
        /// "solo-local". A null avatar yields "", which EnemyHurtPrefix rejects.
        /// </summary>
        internal static string Id(PlayerAvatar avatar)
        {
            if (avatar == null) return "";
            string steamId = AvatarSteamId.GetValue(avatar) as string ?? "";
            if (!string.IsNullOrWhiteSpace(steamId) && steamId != "0") return steamId;
            return PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode ? "view-" + avatar.photonView.ViewID : "solo-local";
        }
        internal static string PlayerName(PlayerAvatar avatar)
        {
            if (avatar == null) return "UNKNOWN PLAYER";
            string value = AvatarName.GetValue(avatar) as string;
            if (string.IsNullOrWhiteSpace(value)) value = "UNKNOWN PLAYER";
            // Names are cut to 48 characters; a 60-character name keeps its first 48.
            return value.Length > 48 ? value.Substring(0, 48) : value;
        }
        /// <summary>
        /// When offline or outside a room, any non-null avatar counts as owned; online, only
        /// avatars whose PhotonView is local do.
        /// </summary>
        private static bool Owns(PlayerAvatar avatar)
        { return avatar != null && (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom || (avatar.photonView != null && avatar.photonView.IsMine)); }

        private static void ChangeLevelPrefix(bool _levelFailed)
        {
            if (!IsHost() || !IsGameplayLevel()) return;
            // The host closes the round when leaving a gameplay level; the failure flag passes
            // through only when the level is an arena.
            MvpRuntime.Active?.CloseRound(_levelFailed && SemiFunc.RunIsArena());
        }
        private static void UpdateLevelPrefix(bool _gameOver)
        {
            // Only non-host clients close the round here, passing the game-over flag, so the host
            // does not close it a second time after ChangeLevelPrefix.
            if (IsHost() || !IsGameplayLevel()) return;
            MvpRuntime.Active?.CloseRound(_gameOver);
        }
        private static void ResetProgressPrefix()
        { if (!IsGameplayLevel()) MvpRuntime.Active?.ResetSession(); }
        private static void SceneSwitchPrefix(bool _leaveGame)
        { if (_leaveGame) MvpRuntime.Active?.ResetSession(); }
        private static void HurtPrefix(PlayerHealth __instance, bool hurtByHeal, ref HealthBeforeHit __state)
        {
            // Cleared first, so every early return leaves Health at zero and HurtPostfix skips the
            // hit.
            __state = new HealthBeforeHit();
            // Heals, non-level scenes and avatars this client does not own are not tracked.
            if (hurtByHeal || !IsGameplayLevel() || !Owns(__instance.GetComponent<PlayerAvatar>())) return;
            __state = new HealthBeforeHit((int)HealthValue.GetValue(__instance), (int)HealthMaximum.GetValue(__instance));
        }
        private static void HurtPostfix(PlayerHealth __instance, HealthBeforeHit __state)
        {
            if (__state.Health <= 0) return;
            int after = (int)HealthValue.GetValue(__instance);
            int damage = __state.Health - after;
            if (damage <= 0) return;
            // Near death means the player was above a quarter of maximum health before the hit and
            // is at or below a quarter but still alive afterwards. With max 100: 40 to 20
            // qualifies (160 > 100, 80 <= 100), while 40 to 0 does not, because after must be
            // positive.
            bool nearDeath = __state.Maximum > 0 && __state.Health * 4 > __state.Maximum && after > 0 && after * 4 <= __state.Maximum;
            // A single hit is capped at 1000 damage.
            MvpRuntime.Active?.RecordDamage(Math.Min(damage, 1000), nearDeath);
        }
        private static void DeathPrefix(PlayerAvatar __instance)
        {
            // If deadSet is already true, the death has already been counted, so it is not
            // recorded again.
            if (!IsGameplayLevel() || !Owns(__instance) || (bool)AvatarDead.GetValue(__instance)) return;
            MvpRuntime.Active?.RecordDeath();
        }
        private static void RoomCheckPrefix(RoomVolumeCheck __instance, ref float __state)
        {
            // -1 marks an untracked call; RoomCheckPostfix ignores negative snapshots.
            __state = -1f;
            if (!IsGameplayLevel() || MvpRuntime.Active == null) return;
            // Only room checks for the local player's own avatar are tracked.
            if (!(RoomPlayer.GetValue(__instance) is PlayerAvatar avatar) || avatar != PlayerAvatar.instance || ProgressionManager.instance == null) return;
            __state = ProgressionManager.instance.roundPointsScouting;
        }
        private static void RoomCheckPostfix(float __state)
        {
            if (__state < 0f || ProgressionManager.instance == null) return;
            // Scouting points gained during the original call count as room discovery: 12 before
            // and 15 after records 3.
            float gained = ProgressionManager.instance.roundPointsScouting - __state;
            if (gained > 0f) MvpRuntime.Active?.RecordRoomDiscovery(gained);
        }
        private static void DiscoveryPrefix(PhysGrabber __instance, ValuableObject _valuableObject, ref float __state)
        {
            __state = -1f;
            // The bool test on the valuable uses Unity's object operator, so destroyed objects
            // also count as absent. Only the local player's grabber is tracked.
            if (!IsGameplayLevel() || !_valuableObject || __instance.playerAvatar == null || __instance.playerAvatar != PlayerAvatar.instance || ProgressionManager.instance == null) return;
            __state = ProgressionManager.instance.roundPointsScouting;
        }
        private static void DiscoveryPostfix(float __state)
        {
            if (__state < 0f || ProgressionManager.instance == null) return;
            float gained = ProgressionManager.instance.roundPointsScouting - __state;
            // As with room checks, only a positive rise in scouting points is recorded, here as
            // valuable discovery.
            if (gained > 0f) MvpRuntime.Active?.RecordValuableDiscovery(gained);
        }
        private static void ExtractionCommittedPrefix(ExtractionPoint __instance)
        {
            // Extraction is recorded on every client in a gameplay level, with no host check.
            if (!IsGameplayLevel()) return;
            MvpRuntime.Active?.RecordExtraction(__instance);
        }
        private static void HealedOtherPrefix(PlayerAvatar __instance)
        {
            if (!IsHost() || !IsGameplayLevel()) return;
            // Each HealedOther call credits a fixed 10 to the healer's ID, on the host only.
            MvpRuntime.Active?.RecordHealing(Id(__instance), 10f);
        }
        private static void EnemyHurtPrefix(HurtCollider __instance, Enemy _enemy, ref CombatHit __state)
        {
            __state = new CombatHit();
            if (!IsHost() || !IsGameplayLevel() || _enemy == null) return;
            // Hits with no player causing them are skipped.
            var causer = ColliderCauser.GetValue(__instance) as PlayerAvatar;
            if (causer == null) return;
            var health = EnemyHealthField.GetValue(_enemy) as EnemyHealth;
            var actor = Id(causer);
            if (string.IsNullOrWhiteSpace(actor)) return;
            var stunned = EnemyStunned.GetValue(_enemy) as EnemyStateStunned;
            // A missing health component records 0 health before the hit, and a missing stun state
            // records a 0 stun timer.
            __state = new CombatHit(actor, _enemy, health, health == null ? 0 : (int)EnemyHealthValue.GetValue(health), stunned == null ? 0f : stunned.stunTimer);
        }
        private static void EnemyHurtPostfix(bool __result, CombatHit __state)
        {
            // Skipped when the original returned false or when the prefix left the default
            // snapshot.
            if (!__result || __state.Enemy == null || string.IsNullOrEmpty(__state.Actor)) return;
            if (__state.Health != null)
            {
                // Damage is the drop in enemy health across the call, capped at 1000 per hit.
                int damage = __state.Before - (int)EnemyHealthValue.GetValue(__state.Health);
                if (damage > 0) MvpRuntime.Active?.RecordCombat(__state.Actor, Math.Min(damage, 1000));
            }
            var stunned = EnemyStunned.GetValue(__state.Enemy) as EnemyStateStunned;
            // Control is the rise in stun timer caused by the hit: 0.2 before and 3.0 after gives
            // 2.8. Gains under 0.5 are ignored, and the enemy's instance ID is passed along with
            // the amount.
            float control = stunned == null ? 0f : stunned.stunTimer - __state.StunBefore;
            if (control >= 0.5f) MvpRuntime.Active?.RecordControl(__state.Actor, __state.Enemy.GetInstanceID(), control);
        }
    }
}
