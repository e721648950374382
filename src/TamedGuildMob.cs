/*
 * Keeps guild ownership, obedience, stance, confusion and alarm state for one tamed creature in
 * its networked ZDO, so every peer reads the same values while only the owning peer runs the timed
 * logic. Awake caches components, registers the obedience-drop and confusion RPCs and starts
 * repeating obedience and confusion timers. OnEnable and OnDisable keep a static set of live mobs,
 * which is how one mob finds guild mates for swarm alarms. UpdateSwarmAggro and
 * UpdateStanceBehavior take a frame delta and steer the game's MonsterAI by writing its target,
 * alert flag, patrol point and follow target. The claim, tamer-change and guild-change methods
 * feed Interact, and children get their guild through inheritGuild and EggStart.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


namespace TameGuildWars {
    public class TamedGuildMob :MonoBehaviour, Interactable {
        /// <summary>
        /// Every persisted property below reads and writes this view's ZDO and falls back to a
        /// default when the view is missing or invalid, so reads never throw before the network
        /// object exists.
        /// </summary>
        private ZNetView m_nview;
        private BaseAI m_baseAI;
        /// <summary>
        /// Reset on every enable and set once RefreshOrdersForLoadedArea gets past its ownership
        /// and tamed checks, so stored orders are reapplied exactly once per load.
        /// </summary>
        private bool _ordersRefreshedForCurrentLoad;
        /// <summary>
        /// ZDO keys for the persisted state. Changing a key string makes values already stored
        /// under the old key unreadable, and the getters then return their defaults.
        /// </summary>
        private const string ZdoGuildName = "TGW_GuildName";
        private const string ZdoTamerId = "TGW_TamerID";
        private const string ZdoTamerName = "TGW_TamerName";
        private const string ZdoObedience = "TGW_Obedience";
        private const string ZdoStance = "TGW_Stance";
        private const string ZdoConfusion = "TGW_Confusion";
        private const string ZdoAlarmPlayerId = "TGW_AlarmPlayerId";
        private const string ZdoAlarmRaisedTicks = "TGW_AlarmRaisedTicks";
        private const string ZdoFollowTargetPlayerId = "TGW_FollowTargetPlayerId";
        private const string ZdoCommandLock = "TGW_CommandLock";
        private const string ZdoSkipDecay = "TGW_SkipDecay";
        
        /// <summary>
        /// Obedience rises by 1 per 10-second UpdateObedience tick while the tamer is within 50
        /// units, so going from 0 to 100 takes about 1000 seconds. A drop RPC costs 10, and hatched
        /// or inherited children start at 20.
        /// </summary>
        private readonly float ObedienceRecoverRate = 1f;
        private readonly float MaxObedience = 100f;
        private readonly float UpdateInterval = 10f;
        private readonly float TamerProximityRange = 50f;
        private readonly float ObedienceDrop = 10f;
        private readonly float childStartingObedience = 20f;
        /// <summary>
        /// These read the plugin config on every access, so config edits take effect without a
        /// restart. The Max calls turn negative settings into 0, and the swarm check interval never
        /// falls below 0.1 seconds.
        /// </summary>
        private float GuardMaxDistance => Mathf.Max(0f, TameGuildWarsPlugin.ConfigGuardLeashDistance.Value);
        private float ObedienceDecayRate => TameGuildWarsPlugin.ConfigObedienceDecayRate.Value;
        private float SwarmCheckInterval => Mathf.Max(0.1f, TameGuildWarsPlugin.ConfigSwarmCheckInterval.Value);
        private float SwarmRadius => Mathf.Max(0f, TameGuildWarsPlugin.ConfigSwarmRadius.Value);
        private bool MobActionLoggingEnabled => TameGuildWarsPlugin.ConfigMobActionLogging != null && TameGuildWarsPlugin.ConfigMobActionLogging.Value == TameGuildWarsPlugin.Toggle.On;

        /// <summary>
        /// Shared by every instance in the process. It holds only enabled mobs, and both swarm
        /// broadcasting and fallback swarming iterate it.
        /// </summary>
        private static readonly HashSet<TamedGuildMob> ActiveGuildMobs = new HashSet<TamedGuildMob>();
        private float _swarmCheckTimer;
        /// <summary>
        /// Local, non-networked memory of a swarm target. The mob keeps chasing its last known
        /// position until the Time.time deadline passes, even after MonsterAI drops the target.
        /// </summary>
        private Character _rememberedSwarmTarget;
        private Vector3 _rememberedSwarmTargetLastKnownPos = Vector3.zero;
        private float _rememberedSwarmTargetUntil;
        private float _swarmTargetReassertTimer;
        /// <summary>
        /// The starting angle is random in Awake, so mobs around the same ward start at different
        /// points on its circle. A patrol point of Vector3.zero means no point has been chosen yet.
        /// </summary>
        private float _wardPatrolAngle;
        private Vector3 _currentWardPatrolPoint = Vector3.zero;
        private float _wardPatrolStuckTimer = 0f;


        public MonsterAI MonsterAi { get; private set; }
        public Character Character{ get; private set;}
        public HitData m_lastHit;
        /// <summary>
        /// Caches the components and registers both RPCs so any peer can invoke them, with
        /// ownership checked inside the handlers. The timers start only when the view is valid, and
        /// their random 1–5 second first delay staggers mobs that spawn together.
        /// </summary>
        private void Awake() {
            MonsterAi = GetComponent<MonsterAI>();
            m_baseAI = GetComponent<BaseAI>();
            Character = GetComponent<Character>();
            m_nview = GetComponent<ZNetView>();
            _wardPatrolAngle = Random.Range(0f, 360f);

            m_nview.Register("RPC_ObedienceDrop", new System.Action<long>(RPC_ObedienceDrop));
            m_nview.Register<float>("RPC_TGW_AddConfusion", new System.Action<long, float>(RPC_AddConfusion));

            if (m_nview != null && m_nview.IsValid()) {
                // UpdateConfusion assumes this 2-second period when it converts the configured
                // duration into a decay per call.
                InvokeRepeating(nameof(UpdateObedience), Random.Range(1f, 5f), UpdateInterval);
                InvokeRepeating(nameof(UpdateConfusion), Random.Range(1f, 5f), 2f);
            }
        }

        /// <summary>
        /// The refresh is scheduled a quarter second out. UpdateStanceBehavior also calls it, and
        /// whichever runs first after the flag reset does the work.
        /// </summary>
        private void OnEnable()
        {
            ActiveGuildMobs.Add(this);
            _ordersRefreshedForCurrentLoad = false;
            Invoke(nameof(RefreshOrdersForLoadedArea), 0.25f);
        }

        /// <summary>
        /// Cancelling the pending refresh stops a mob disabled within 0.25 seconds of enabling from
        /// running it later.
        /// </summary>
        private void OnDisable()
        {
            ActiveGuildMobs.Remove(this);
            CancelInvoke(nameof(RefreshOrdersForLoadedArea));
        }


        // --- Guild Mob Properties ---

        public string GuildName {
            // A missing guild reads as an empty string, and the setter stores null as empty too,
            // so every emptiness check treats both the same.
            get {
                if (m_nview == null || !m_nview.IsValid()) return "";
                return m_nview.GetZDO().GetString(ZdoGuildName, "");
            }
            private set {
                if (m_nview != null && m_nview.IsValid()) {
                    m_nview.GetZDO().Set(ZdoGuildName, value ?? "");
                }
            }
        }

        /// <summary>
        /// Zero means no tamer. UpdateObedience treats such a mob as wild.
        /// </summary>
        public long TamerID {
            get {
                if (m_nview == null || !m_nview.IsValid()) return 0L;
                return m_nview.GetZDO().GetLong(ZdoTamerId, 0L);
            }
            private set {
                if (m_nview != null && m_nview.IsValid()) {
                    m_nview.GetZDO().Set(ZdoTamerId, value);
                }
            }
        }

        public string TamerName {
            get {
                if (m_nview == null || !m_nview.IsValid()) return "";
                return m_nview.GetZDO().GetString(ZdoTamerName, "");
            }
            private set {
                if (m_nview != null && m_nview.IsValid()) {
                    m_nview.GetZDO().Set(ZdoTamerName, value ?? "");
                }
            }
        }

        /// <summary>
        /// The setter clamps to 0–100, so writing 110 stores 100 and writing −5 stores 0.
        /// Throughout the class, obedience at or below zero means the mob ignores orders and
        /// swarms.
        /// </summary>
        public float Obedience {
            get {
                if (m_nview == null || !m_nview.IsValid()) return 0f;
                return m_nview.GetZDO().GetFloat(ZdoObedience, 0f);
            }
            private set {
                if (m_nview != null && m_nview.IsValid()) {
                    m_nview.GetZDO().Set(ZdoObedience, Mathf.Clamp(value, 0f, MaxObedience));
                }
            }
        }

        /// <summary>
        /// Stored as the enum's integer. A missing value or an invalid view reads as Guard.
        /// </summary>
        public GuildMobStance Stance {
            get {
                if (m_nview == null || !m_nview.IsValid()) return GuildMobStance.Guard;
                return (GuildMobStance)m_nview.GetZDO().GetInt(ZdoStance, (int)GuildMobStance.Guard);
            }
            private set {
                if (m_nview != null && m_nview.IsValid()) {
                    m_nview.GetZDO().Set(ZdoStance, (int)value);
                }
            }
        }

        /// <summary>
        /// Clamped to 0–100 like obedience, but the setter is public.
        /// </summary>
        public float Confusion {
            get {
                if (m_nview == null || !m_nview.IsValid()) return 0f;
                return m_nview.GetZDO().GetFloat(ZdoConfusion, 0f);
            }
            set {
                if (m_nview != null && m_nview.IsValid()) {
                    m_nview.GetZDO().Set(ZdoConfusion, Mathf.Clamp(value, 0f, 100f));
                }
            }
        }

        /// <summary>
        /// Zero means no alarm. Only the owning peer can write it; on other peers the write is
        /// silently skipped.
        /// </summary>
        public long AlarmPlayerId {
            get {
                if (m_nview == null || !m_nview.IsValid()) return 0L;
                return m_nview.GetZDO().GetLong(ZdoAlarmPlayerId, 0L);
            }
            set {
                if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) {
                    m_nview.GetZDO().Set(ZdoAlarmPlayerId, value);
                }
            }
        }

        /// <summary>
        /// Holds DateTime.UtcNow ticks (100-nanosecond units) instead of Time.time, and is compared
        /// against UtcNow in RaiseAlarm and UpdateAlarmState. Zero means the raise time is unknown.
        /// </summary>
        public long AlarmRaisedTicks {
            get {
                if (m_nview == null || !m_nview.IsValid()) return 0L;
                return m_nview.GetZDO().GetLong(ZdoAlarmRaisedTicks, 0L);
            }
            private set {
                if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) {
                    m_nview.GetZDO().Set(ZdoAlarmRaisedTicks, value);
                }
            }
        }

        // --- Properties for Menu Controls ---
        public bool CommandLocked {
            // Only player-issued SetStance calls respect this lock. Calls without a player, such
            // as TryClaim's reset to Guard, ignore it.
            get {
                if (m_nview == null || !m_nview.IsValid()) return false;
                return m_nview.GetZDO().GetBool(ZdoCommandLock, false);
            }
            set {
                if (m_nview != null && m_nview.IsValid()) {
                    m_nview.GetZDO().Set(ZdoCommandLock, value);
                }
            }
        }

        /// <summary>
        /// Zero means no explicit follow player. RefreshFollowTarget then falls back to TamerID and
        /// stores it here.
        /// </summary>
        public long FollowTargetPlayerId {
            get {
                if (m_nview == null || !m_nview.IsValid()) return 0L;
                return m_nview.GetZDO().GetLong(ZdoFollowTargetPlayerId, 0L);
            }
            private set {
                if (m_nview != null && m_nview.IsValid()) {
                    m_nview.GetZDO().Set(ZdoFollowTargetPlayerId, value);
                }
            }
        }

        /// <summary>
        /// When true, UpdateObedience returns at once, so both recovery and decay stop.
        /// </summary>
        public bool SkipDecay {
            get {
                if (m_nview == null || !m_nview.IsValid()) return false;
                return m_nview.GetZDO().GetBool(ZdoSkipDecay, false);
            }
            set {
                if (m_nview != null && m_nview.IsValid()) {
                    m_nview.GetZDO().Set(ZdoSkipDecay, value);
                }
            }
        }

        /// <summary>
        /// Ignores self-hits, mobs without obedience and non-owner peers. Only player attackers
        /// update the stored alarm; for other attackers the alarm id passed on is 0.
        /// </summary>
        public void RaiseAlarm(Character attacker) {
            if (Obedience <= 0f || attacker == null || attacker == Character) {
                return;
            }

            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) {
                return;
            }

            Player player = attacker as Player;
            bool attackerIsPlayer = player != null;
            long alarmPlayerId = attackerIsPlayer ? player.GetPlayerID() : 0L;
            // Read before they are overwritten, because the broadcast throttle compares the new
            // alarm with the previous one.
            long previousAlarmPlayerId = AlarmPlayerId;
            long previousAlarmTicks = AlarmRaisedTicks;
            long alarmTicks = System.DateTime.UtcNow.Ticks;
            if (attackerIsPlayer) {
                AlarmPlayerId = alarmPlayerId;
                AlarmRaisedTicks = alarmTicks;
            }
            LogMobAction($"alarm raised on {DescribeCharacter(attacker)}");
            // The mob tries to target the attacker itself before telling guild mates.
            TryApplySwarmTarget(attacker, alarmPlayerId, alarmTicks, "alarm");

            // Non-player attackers always broadcast. For the same player a new broadcast needs at
            // least one second since the last raise: hits at t and t+0.4 s broadcast once, a third
            // at t+1.2 s broadcasts again.
            bool shouldBroadcast = !attackerIsPlayer ||
                                   previousAlarmPlayerId != alarmPlayerId ||
                                   previousAlarmTicks == 0 ||
                                   new System.TimeSpan(alarmTicks - previousAlarmTicks).TotalSeconds >= 1d;

            if (shouldBroadcast) {
                BroadcastSwarmAlarm(attacker, alarmPlayerId, alarmTicks);
            }
        }

        /// <summary>
        /// Logs only when an alarm was actually set, so repeated clears stay quiet.
        /// </summary>
        public void ClearAlarm() {
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) {
                return;
            }

            bool hadAlarm = AlarmPlayerId != 0L || AlarmRaisedTicks != 0L;
            AlarmPlayerId = 0L;
            AlarmRaisedTicks = 0L;
            if (hadAlarm) {
                LogMobAction("alarm cleared");
            }
        }

        /// <summary>
        /// Sends the target to each live same-guild mob within SwarmRadius of this one, measured in
        /// squared distance. A radius of 0 excludes every mob not at exactly this position. Each
        /// recipient runs its own ownership check in TryApplySwarmTarget.
        /// </summary>
        private void BroadcastSwarmAlarm(Character attacker, long attackerPlayerId, long alarmTicks) {
            if (attacker == null || attacker.IsDead() || string.IsNullOrEmpty(GuildName)) {
                return;
            }

            float radiusSqr = SwarmRadius * SwarmRadius;
            Vector3 position = transform.position;
            foreach (TamedGuildMob other in ActiveGuildMobs) {
                if (other == null ||
                    other == this ||
                    other.Character == null ||
                    !other.IsSameGuild(GuildName) ||
                    (other.transform.position - position).sqrMagnitude > radiusSqr) {
                    continue;
                }

                other.TryApplySwarmTarget(attacker, attackerPlayerId, alarmTicks, "broadcast swarm");
            }
        }

        /// <summary>
        /// Returns true only when MonsterAI holds the target afterwards. Each gate rejects: a dead
        /// target, a non-owned view, a dead mob, no guild or obedience, and the Stay or Follow
        /// stance. A player target must match alarmPlayerId and must not be a ghost, so with an id
        /// of 0 every player target is refused.
        /// </summary>
        private bool TryApplySwarmTarget(Character target, long alarmPlayerId, long alarmTicks, string source) {
            if (target == null || target.IsDead()) {
                return false;
            }
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) {
                return false;
            }
            if (MonsterAi == null || Character == null || Character.IsDead()) {
                return false;
            }
            if (string.IsNullOrEmpty(GuildName) || Obedience <= 0f) {
                return false;
            }
            if (Stance == GuildMobStance.Stay || Stance == GuildMobStance.Follow) {
                return false;
            }

            if (target.IsPlayer()) {
                Player player = target as Player;
                if (player == null || player.GetPlayerID() != alarmPlayerId || TargetingPatches.IsPlayerGhost(player)) {
                    return false;
                }

                // Each mob that accepts a player target copies the alarm, so later
                // UpdateAlarmState calls and guild mates' fallback swarm checks see it.
                AlarmPlayerId = alarmPlayerId;
                AlarmRaisedTicks = alarmTicks;
            }

            Character currentTarget = MonsterAi.GetTargetCreature();
            if (!ShouldPrioritizeSwarmTarget(currentTarget, target, alarmPlayerId)) {
                return false;
            }

            // The target is read back after forcing, because MonsterAI may reject it. The mob only
            // remembers and logs when the target actually changed.
            ForceCombatTarget(target);
            Character finalTarget = MonsterAi.GetTargetCreature();
            if (finalTarget == target && currentTarget != target) {
                RememberSwarmTarget(target);
                LogMobAction(source + ": targeting " + DescribeCharacter(target) + (currentTarget != null ? " instead of " + DescribeCharacter(currentTarget) : string.Empty));
            } else if (finalTarget != target) {
                LogMobAction(source + ": failed to hold target " + DescribeCharacter(target));
            }

            return finalTarget == target;
        }

        /// <summary>
        /// The remembered target expires after the configured alarm duration, but never less than 5
        /// seconds, measured on this peer's Time.time.
        /// </summary>
        private void RememberSwarmTarget(Character target) {
            if (target == null || target.IsDead()) {
                ClearRememberedSwarmTarget();
                return;
            }

            _rememberedSwarmTarget = target;
            _rememberedSwarmTargetLastKnownPos = target.transform.position;
            _rememberedSwarmTargetUntil = Time.time + Mathf.Max(5f, TameGuildWarsPlugin.ConfigAlarmDurationSeconds.Value);
        }

        /// <summary>
        /// m_targetCreature is written directly through Harmony Traverse and the alert flag is then
        /// set as requested. Swarm memory is always wiped, so the mob does not reacquire the target
        /// on the next maintain pass.
        /// </summary>
        private void ClearTargetAndAlert(bool alerted) {
            if (MonsterAi == null) {
                return;
            }

            Traverse.Create(MonsterAi).Field("m_targetCreature").SetValue(null);
            MonsterAi.SetAlerted(alerted);
            ClearRememberedSwarmTarget();
        }

        private void ClearRememberedSwarmTarget() {
            _rememberedSwarmTarget = null;
            _rememberedSwarmTargetLastKnownPos = Vector3.zero;
            _rememberedSwarmTargetUntil = 0f;
            _swarmTargetReassertTimer = 0f;
        }

        /// <summary>
        /// Drops the alarm, the target and swarm memory together, and leaves the mob unalerted.
        /// </summary>
        public void ClearGhostAggro() {
            ClearAlarm();
            ClearTargetAndAlert(false);
        }

        private bool HasRememberedSwarmTarget() {
            return _rememberedSwarmTarget != null && Time.time <= _rememberedSwarmTargetUntil;
        }

        private void RefreshRememberedSwarmTargetPosition() {
            if (_rememberedSwarmTarget != null && !_rememberedSwarmTarget.IsDead()) {
                _rememberedSwarmTargetLastKnownPos = _rememberedSwarmTarget.transform.position;
            }
        }

        /// <summary>
        /// Keeps MonsterAI alerted and pointed at the last known position, which is refreshed only
        /// while the target is alive. This lets the chase continue when the AI itself has no
        /// target.
        /// </summary>
        private void ApplyRememberedSwarmChaseState() {
            if (MonsterAi == null) {
                return;
            }

            RefreshRememberedSwarmTargetPosition();
            MonsterAi.SetAlerted(true);
            Traverse.Create(MonsterAi).Field("m_lastKnownTargetPos").SetValue(_rememberedSwarmTargetLastKnownPos);
            MonsterAi.SetPatrolPoint(_rememberedSwarmTargetLastKnownPos);
        }

        /// <summary>
        /// The checks run in order: a ghost player target is forgotten without a log line, then
        /// death or expiry ends memory with a log line, then losing obedience or switching to Stay
        /// or Follow ends it. Reassertion waits until 0.5 seconds of frames have accumulated
        /// without the AI holding the target; with dt 0.2 the third such frame (0.6) forces it
        /// again. The timer is zeroed only after a reassert or by ClearRememberedSwarmTarget.
        /// </summary>
        private void MaintainRememberedSwarmTarget(float dt) {
            if (_rememberedSwarmTarget == null) {
                return;
            }
            
            if (_rememberedSwarmTarget.IsPlayer() && TargetingPatches.IsPlayerGhost(_rememberedSwarmTarget as Player)) {
                ClearRememberedSwarmTarget();
                return;
            }

            if (_rememberedSwarmTarget.IsDead() || Time.time > _rememberedSwarmTargetUntil) {
                LogMobAction("forgot swarm target " + DescribeCharacter(_rememberedSwarmTarget));
                ClearRememberedSwarmTarget();
                return;
            }

            if (MonsterAi == null || Character == null || Character.IsDead() || Obedience <= 0f || Stance == GuildMobStance.Stay || Stance == GuildMobStance.Follow) {
                ClearRememberedSwarmTarget();
                return;
            }

            ApplyRememberedSwarmChaseState();
            if (MonsterAi.GetTargetCreature() == _rememberedSwarmTarget) {
                return;
            }

            _swarmTargetReassertTimer += dt;
            if (_swarmTargetReassertTimer < 0.5f) {
                return;
            }
            _swarmTargetReassertTimer = 0f;
            LogMobAction("reasserting swarm target " + DescribeCharacter(_rememberedSwarmTarget) + " after AI cleared target");
            ForceCombatTarget(_rememberedSwarmTarget);
            ApplyRememberedSwarmChaseState();
        }

        /// <summary>
        /// Needs non-null MonsterAi and target. It calls the public SetTarget and also writes the
        /// private target and last-known-position fields, so both ways the AI reads its target
        /// agree.
        /// </summary>
        private void ForceCombatTarget(Character target) {
            Traverse traverse = Traverse.Create(MonsterAi);
            MonsterAi.SetAlerted(true);
            MonsterAi.SetTarget(target);
            traverse.Field("m_targetCreature").SetValue(target);
            traverse.Field("m_lastKnownTargetPos").SetValue(target.transform.position);
        }

        /// <summary>
        /// Falls back to the GameObject name when Character is missing.
        /// </summary>
        private void LogMobAction(string action) {
            if (!MobActionLoggingEnabled) {
                return;
            }

            TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo("[GuildMob:" + (Character?.m_name ?? name) + "] " + action);
        }

        /// <summary>
        /// Returns an empty string unless mob-action logging is on. Otherwise it returns a newline
        /// followed by an orange "Debug:" rich-text label and parts joined by " | ", for example
        /// "Target: none | Stance: Guard | Follow: none (non-follow)".
        /// </summary>
        public string GetDebugHoverText() {
            if (!MobActionLoggingEnabled) {
                return string.Empty;
            }

            List<string> parts = new List<string>();
            Character target = MonsterAi != null ? MonsterAi.GetTargetCreature() : null;
            if (target != null && !target.IsDead()) {
                parts.Add("Target: " + DescribeCharacter(target));
            } else {
                parts.Add("Target: none");
            }

            if (AlarmPlayerId != 0L) {
                // Shows the player's name when that player is loaded and the raw id otherwise.
                Player alarmPlayer = Player.GetPlayer(AlarmPlayerId);
                parts.Add("Alarm: " + (alarmPlayer != null ? alarmPlayer.GetPlayerName() : AlarmPlayerId.ToString()));
            }

            parts.Add($"Stance: {Stance}");

            if (HasRememberedSwarmTarget()) {
                parts.Add("Remembered: " + DescribeCharacter(_rememberedSwarmTarget));
            }

            GameObject follow = MonsterAi != null ? MonsterAi.GetFollowTarget() : null;
            string followSuffix = Stance == GuildMobStance.Follow || Stance == GuildMobStance.FollowAttack
                ? string.Empty
                : " (non-follow)";
            parts.Add("Follow: " + (follow != null ? follow.name : "none") + followSuffix);

            return $"\n<color=orange>Debug:</color> {string.Join(" | ", parts)}";
        }

        private static string DescribeCharacter(Character character) {
            if (character == null) {
                return "none";
            }

            string name = !string.IsNullOrEmpty(character.m_name) ? character.m_name : character.name;
            if (!character.IsPlayer()) {
                return name;
            }

            return "player " + name;
        }

        /// <summary>
        /// Decides whether a swarm target replaces the current one. No live current target means
        /// yes. Otherwise a target that is the alarmed player beats one that is not. Failing that,
        /// the swarm target must be nearer by a margin of 16 in squared distance: with the current
        /// target 5 units away (25), a swarm target at 3 units (9 + 16 = 25) loses and one at 2.9
        /// units (8.41 + 16 = 24.41) wins.
        /// </summary>
        private bool ShouldPrioritizeSwarmTarget(Character currentTarget, Character swarmTarget, long swarmAlarmPlayerId) {
            if (swarmTarget == null || swarmTarget.IsDead()) {
                return false;
            }

            if (currentTarget == null || currentTarget.IsDead() || currentTarget == swarmTarget) {
                return true;
            }

            bool swarmAlarmMatchesPlayer = IsAlarmedPlayerTarget(swarmTarget, swarmAlarmPlayerId);
            bool currentAlarmMatchesPlayer = IsAlarmedPlayerTarget(currentTarget, AlarmPlayerId);
            if (swarmAlarmMatchesPlayer != currentAlarmMatchesPlayer) {
                return swarmAlarmMatchesPlayer;
            }

            float currentDistanceSqr = (currentTarget.transform.position - transform.position).sqrMagnitude;
            float swarmDistanceSqr = (swarmTarget.transform.position - transform.position).sqrMagnitude;
            return swarmDistanceSqr + 16f < currentDistanceSqr;
        }

        /// <summary>
        /// False for a zero id, a non-player or a null target, so an unset alarm never matches
        /// anyone.
        /// </summary>
        private static bool IsAlarmedPlayerTarget(Character target, long alarmPlayerId) {
            if (alarmPlayerId == 0L || target == null || !target.IsPlayer()) {
                return false;
            }

            Player player = target as Player;
            return player != null && player.GetPlayerID() == alarmPlayerId;
        }

        public void CycleStance(Player player) {
            // Steps to the next integer stance and wraps after 5 back to 0, and goes through
            // SetStance with the player so the obedience and lock checks apply.
            int nextVal = ((int)Stance + 1) % 6;
            SetStance((GuildMobStance)nextVal, player);
        }

        /// <summary>
        /// Flips the lock without any obedience or lock check, then claims ownership if another
        /// peer owns the view; the write happens before the claim.
        /// </summary>
        public void ToggleCommandLock(Player player) {
            CommandLocked = !CommandLocked;
            player.Message(MessageHud.MessageType.Center, $"{Character.m_name} command lock: {(CommandLocked ? "On" : "Off")}");
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) {
                m_nview.ClaimOwnership();
            }
        }

        public void ToggleSkipDecay(Player player) {
            SkipDecay = !SkipDecay;
            player.Message(MessageHud.MessageType.Center, $"{Character.m_name} skip obedience decay: {(SkipDecay ? "On" : "Off")}");
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) {
                m_nview.ClaimOwnership();
            }
        }

        /// <summary>
        /// The obedience and lock gates apply only when a player issues the order; a null player is
        /// logged as "system" and always succeeds. notifyPlayer only silences messages, not the
        /// gates. Ownership is claimed after the stance write, so this peer runs the per-stance
        /// setup that follows.
        /// </summary>
        public bool SetStance(GuildMobStance newStance, Player player = null, bool notifyPlayer = true) {
            if (player != null) {
                if (Obedience <= 0f) {
                    if (notifyPlayer) {
                        player.Message(MessageHud.MessageType.Center, $"{Character.m_name} will not obey new orders.");
                    }
                    return false;
                }
                if (CommandLocked) {
                    if (notifyPlayer) {
                        player.Message(MessageHud.MessageType.Center, $"{Character.m_name} command is locked!");
                    }
                    return false;
                }
            }

            Stance = newStance;

            if (player != null && notifyPlayer) {
                player.Message(MessageHud.MessageType.Center, $"{Character.m_name} order: {newStance}");
            }
            string source = player != null ? player.GetPlayerName() : "system";
            LogMobAction($"stance changed to {newStance} by {source}");
            
            if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) {
                m_nview.ClaimOwnership();
            }

            switch (newStance) {
                // GuardWard drops any follow and parks the patrol point where the mob stands.
                // Combat state stays, and UpdateStanceBehavior later moves the patrol onto the
                // ward circle.
                case GuildMobStance.GuardWard:
                    FollowTargetPlayerId = 0L;
                    ClearNonFollowOrders(transform.position, false);
                    break;
                
                case GuildMobStance.Guard:
                case GuildMobStance.Stay:
                case GuildMobStance.Static:
                    // Stay and Static also wipe alarm, memory and target through
                    // ClearNonFollowOrders; Guard keeps its combat state.
                    _stanceAnchorPoint = transform.position; // Anchor point to current location
                    FollowTargetPlayerId = 0L;
                    ClearNonFollowOrders(_stanceAnchorPoint, newStance == GuildMobStance.Stay || newStance == GuildMobStance.Static);
                    MonsterAi.SetPatrolPoint(_stanceAnchorPoint);
                    break;

                case GuildMobStance.Follow:
                case GuildMobStance.FollowAttack:
                    // The follow player is the issuer or, without one, the local player; when
                    // neither exists the stored id falls back to TamerID and the AI follow target
                    // becomes null.
                    Player followPlayer = player ?? Player.m_localPlayer;
                    FollowTargetPlayerId = followPlayer != null ? followPlayer.GetPlayerID() : TamerID;
                    SetVanillaTameableFollowState(followPlayer);
                    if (player != null)
                    {
                        MonsterAi.SetFollowTarget(player.gameObject);
                        MonsterAi.ResetPatrolPoint();
                    }
                    else
                    {
                        MonsterAi.SetFollowTarget(Player.m_localPlayer?.gameObject);
                        MonsterAi.ResetPatrolPoint();
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Vector3.zero doubles as "unset", so an anchor placed exactly at the world origin would
        /// be replaced by the current position.
        /// </summary>
        private void EnsureStanceAnchor() {
            if (_stanceAnchorPoint == Vector3.zero) {
                _stanceAnchorPoint = transform.position;
            }
        }

        /// <summary>
        /// Does nothing while the mob is within maxDistance of the anchor. With a 20-unit leash and
        /// the mob 25 units out, the patrol resets to the anchor, and when clearCombatTarget is set
        /// any target is dropped and the alert flag cleared.
        /// </summary>
        private void EnforceStanceLeash(float maxDistance, bool clearCombatTarget) {
            EnsureStanceAnchor();

            if (Vector3.Distance(transform.position, _stanceAnchorPoint) <= maxDistance) {
                return;
            }

            ClearNonFollowOrders(_stanceAnchorPoint, false);
            if (!clearCombatTarget || MonsterAi.GetTargetCreature() == null) {
                return;
            }

            Traverse.Create(MonsterAi).Field("m_targetCreature").SetValue(null);
            Traverse.Create(MonsterAi).Method("SetAlerted", new object[] { false }).GetValue();
        }

        /// <summary>
        /// Falls back to TamerID and stores it, so the fallback persists. When that player is not
        /// loaded only the AI follow is cleared; the stored id and the game's follow key stay, and
        /// following resumes on a later call once the player appears. The patrol resets only when
        /// the follow object actually changes.
        /// </summary>
        private void RefreshFollowTarget() {
            long followPlayerId = FollowTargetPlayerId;
            if (followPlayerId == 0L) {
                followPlayerId = TamerID;
                if (followPlayerId != 0L) {
                    FollowTargetPlayerId = followPlayerId;
                }
            }

            if (followPlayerId == 0L) {
                ClearVanillaTameableFollowState();
                MonsterAi.SetFollowTarget(null);
                return;
            }

            Player followPlayer = Player.GetPlayer(followPlayerId);
            if (followPlayer == null) {
                MonsterAi.SetFollowTarget(null);
                return;
            }

            SetVanillaTameableFollowState(followPlayer);
            if (MonsterAi.GetFollowTarget() != followPlayer.gameObject) {
                MonsterAi.SetFollowTarget(followPlayer.gameObject);
                MonsterAi.ResetPatrolPoint();
            }
        }

        /// <summary>
        /// Resets the patrol point and sets it again to the given point, and clears both the game's
        /// follow key and the AI follow target. With clearCombatState it also drops the alarm,
        /// swarm memory, target and alert.
        /// </summary>
        private void ClearNonFollowOrders(Vector3 patrolPoint, bool clearCombatState) {
            if (MonsterAi == null) {
                return;
            }

            GameObject staleFollow = MonsterAi.GetFollowTarget();
            if (staleFollow != null) {
                LogMobAction($"clearing stale follow target {staleFollow.name} for stance {Stance}");
            }

            ClearVanillaTameableFollowState();
            MonsterAi.SetFollowTarget(null);
            MonsterAi.ResetPatrolPoint();
            MonsterAi.SetPatrolPoint(patrolPoint);
            if (clearCombatState) {
                ClearAlarm();
                ClearRememberedSwarmTarget();
                ClearTargetAndAlert(false);
            }
        }

        private void ClearVanillaTameableFollowState() {
            SetVanillaTameableFollowState(null);
        }

        /// <summary>
        /// Writes the follow player's name, or an empty string, under the game's own
        /// ZDOVars.s_follow key so the game's follow handling agrees with this component.
        /// </summary>
        private void SetVanillaTameableFollowState(Player followPlayer) {
            if (m_nview == null || !m_nview.IsValid()) {
                return;
            }

            var zdo = m_nview.GetZDO();
            if (zdo == null) {
                return;
            }

            zdo.Set(ZDOVars.s_follow, followPlayer != null ? followPlayer.GetPlayerName() : string.Empty);
        }

        /// <summary>
        /// The flag is set only after the ownership, AI and tamed checks pass, so calls from
        /// UpdateStanceBehavior keep retrying until they do. The anchor lives only in this
        /// instance, not in the ZDO, so Guard keeps an existing anchor or takes the current
        /// position, while Stay and Static always re-anchor where the mob stands.
        /// </summary>
        private void RefreshOrdersForLoadedArea()
        {
            if (_ordersRefreshedForCurrentLoad)
            {
                return;
            }

            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || MonsterAi == null || Character == null || !Character.IsTamed())
            {
                return;
            }

            _ordersRefreshedForCurrentLoad = true;

            if (Obedience <= 0f)
            {
                ClearNonFollowOrders(transform.position, true);
                LogMobAction("refreshed loaded orders: no obedience");
                return;
            }

            switch (Stance)
            {
                case GuildMobStance.Guard:
                    EnsureStanceAnchor();
                    ClearRememberedSwarmTarget();
                    ClearNonFollowOrders(_stanceAnchorPoint, false);
                    break;
                case GuildMobStance.Stay:
                case GuildMobStance.Static:
                    _stanceAnchorPoint = transform.position;
                    ClearNonFollowOrders(_stanceAnchorPoint, true);
                    break;
                case GuildMobStance.GuardWard:
                    ClearRememberedSwarmTarget();
                    ClearNonFollowOrders(transform.position, false);
                    break;
                case GuildMobStance.Follow:
                case GuildMobStance.FollowAttack:
                    RefreshFollowTarget();
                    break;
            }

            LogMobAction($"refreshed loaded orders for stance {Stance}");
        }
        
        // --- Other Methods ---
        public bool TryClaim(Player player, string guildName)
        {
            // Claimable when there is no tamer, obedience is gone, or the same player claims
            // again; only the literal "No Guild" name is refused. A claim restores full obedience,
            // clears combat state and resets to Guard through a player-less SetStance that
            // bypasses the command lock.
            long playerId = player.GetPlayerID();
            if (TamerID == 0L || Obedience <= 0f || TamerID == playerId)
            {
                if (guildName != "No Guild")
                {
                    TamerID = playerId;
                    TamerName = player.GetPlayerName();
                    GuildName = guildName;
                    Obedience = MaxObedience;
                    ClearAlarm();
                    ClearTargetAndAlert(false);
                    
                    if (gameObject.GetComponent<MonsterAI>())
                    {
                        SetStance(GuildMobStance.Guard); // Defaults to command stance
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only an idle mob with zero obedience can change hands, and only to a different player.
        /// Guild and obedience are untouched, so the new tamer still has to claim it before it
        /// obeys.
        /// </summary>
        public bool TryChangeTamer(Player player)
        {
            long playerId = player.GetPlayerID();
            if (Obedience <= 0f && TamerID != playerId)
            {
                TamerID = playerId;
                TamerName = player.GetPlayerName();
                ClearAlarm();
                ClearTargetAndAlert(false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only the current tamer can move an obedient mob to another guild. Alarms and targets are
        /// cleared so it does not keep fighting for the old guild.
        /// </summary>
        public bool TryChangeGuild(Player player, string newGuildName) {
            long playerId = player.GetPlayerID();
            if (TamerID == playerId && Obedience > 0f) {
                GuildName = newGuildName;
                ClearAlarm();
                ClearTargetAndAlert(false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Either name being empty returns false, so two guildless parties never count as the same
        /// guild.
        /// </summary>
        public bool IsSameGuild(string otherGuildName) {
            string currentGuild = GuildName;
            
            if (string.IsNullOrEmpty(currentGuild) || string.IsNullOrEmpty(otherGuildName)) return false;
            return currentGuild == otherGuildName;
        }

		private void UpdateObedience() {
            // Runs every 10 seconds on the owner only. A wild mob with no obedience left is
            // skipped, but a wild mob with some obedience still decays.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
                return;

            if (SkipDecay) return;

            long currentTamerId = TamerID;
            bool isWild = currentTamerId == 0L; 
            float currentObedience = Obedience;
            if (isWild && currentObedience <= 0f) return;

            bool isNearTamer = false;
            Player currentTamer = null;
            string currentTamerGuildName = string.Empty;
            if (!isWild) {
                currentTamer = Player.GetPlayer(currentTamerId);
                if (currentTamer != null) {
                    currentTamerGuildName = GuildUtils.GetPlayerGuildName(currentTamer);
                    if (Vector3.Distance(transform.position, currentTamer.transform.position) <= TamerProximityRange) {
                        isNearTamer = true;
                    }
                }
            }

            // Near the tamer, obedience only recovers; bystanders and guild checks are skipped.
            if (isNearTamer)
            {
                if (currentObedience < MaxObedience)
                {
                    Obedience = currentObedience + ObedienceRecoverRate;
                }
            }
            else
            {
                // Away from the tamer, the base decay can be multiplied twice. With base 1, a
                // stranger multiplier of 2 and a no-guild multiplier of 3, a mob near only
                // outsiders whose tamer is guildless loses 1 × 2 × 3 = 6 per tick.
                float effectiveDecayRate = ObedienceDecayRate;

                bool ownerGuildMemberNearby = false;
                bool otherGuildMemberNearby = false;

                // Every player within 50 units counts as either a guild member or an outsider, and
                // guildless players count as outsiders. Any guild member nearby cancels the
                // outsider multiplier.
                if (!isWild) {
                    List<Player> allPlayers = Player.GetAllPlayers();
                    foreach (Player player in allPlayers) {
                        if (Vector3.Distance(transform.position, player.transform.position) <= TamerProximityRange) {
                            string pGuild = GuildUtils.GetPlayerGuildName(player);
                            if (!string.IsNullOrEmpty(pGuild) && pGuild == GuildName && pGuild != "No Guild") {
                                ownerGuildMemberNearby = true;
                            } else {
                                otherGuildMemberNearby = true;
                            }
                        }
                    }
                }

                if (otherGuildMemberNearby && !ownerGuildMemberNearby) {
                    effectiveDecayRate *= TameGuildWarsPlugin.ConfigNonGuildMemberDecayMultiplier.Value;
                }

                // An offline tamer leaves the guild name empty, so the no-guild multiplier also
                // applies while the tamer is not loaded.
                bool tamerHasNoGuild = string.IsNullOrEmpty(currentTamerGuildName) || currentTamerGuildName == "No Guild";
                bool guildMismatch = !tamerHasNoGuild && !string.IsNullOrEmpty(GuildName) && currentTamerGuildName != GuildName;
                if (tamerHasNoGuild || guildMismatch) {
                    effectiveDecayRate *= TameGuildWarsPlugin.ConfigNoGuildDecayMultiplier.Value;
                }

                float newObedience = currentObedience - effectiveDecayRate;
                // At zero the alarm is cleared but TamerID is kept, which lets TryClaim or
                // TryChangeTamer succeed afterwards.
                if (newObedience <= 0f) {
                    Obedience = 0f;
                    ClearAlarm();
                    TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo($"Mob {Character.m_name} lost obedience to tamer {currentTamerId} and reverted to neutral.");
                } else {
                    Obedience = newObedience;
                }
            }
		}

        /// <summary>
        /// Runs on the owner only, for guild mobs with obedience left; the sender id is not used.
        /// At 30 the result is 20; at 7 the value is first set to 0 and the subtraction then clamps
        /// it to 0.
        /// </summary>
        private void RPC_ObedienceDrop(long uid) {
            if (m_nview == null || !m_nview.IsValid()) return;
            if (!m_nview.IsOwner()) return;
            if (string.IsNullOrEmpty(GuildName) || Obedience <= 0f) return;

            if (Obedience <= ObedienceDrop) {
                Obedience = 0f;
            }
            Obedience -= ObedienceDrop;
        }

        /// <summary>
        /// Non-positive amounts are ignored, so the RPC can only raise confusion.
        /// </summary>
        private void RPC_AddConfusion(long uid, float amount) {
            if (m_nview == null || !m_nview.IsValid()) return;
            if (!m_nview.IsOwner()) return;
            if (amount <= 0f) return;
            Confusion = Mathf.Clamp(Confusion + amount, 0f, 100f);
        }

		private void UpdateConfusion() {
			if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;

			// Decay per call is twice the per-second rate because the timer runs every 2 seconds.
			// With a 20-second duration the rate is 5 per second, so a call removes 10 and full
			// confusion clears after 10 calls. A duration of zero or less is treated as 1 second.
			float currentConfusion = Confusion;
			if (currentConfusion > 0f) {
				float duration = TameGuildWarsPlugin.ConfigConfusionDurationSeconds.Value;
				if (duration <= 0f) duration = 1f;
				
				float decayRate = 100f / duration;
				Confusion = Mathf.Max(0f, currentConfusion - (decayRate * 2f));

				// Confusion Effect: If high confusion, target a random player or object
				if (Confusion > 50f) {
					ClearAlarm();

					// Attack Random Player/Object
					if (UnityEngine.Random.value < 0.3f) {
						List<Character> characters = Character.GetAllCharacters();
						List<Character> validTargets = characters.FindAll(IsValidConfusionTarget);
						if (validTargets.Count > 0) {
							Character target = validTargets[UnityEngine.Random.Range(0, validTargets.Count)];
							ForceCombatTarget(target);
							LogMobAction("confused: targeting " + DescribeCharacter(target));
						} else if (UnityEngine.Random.value < 0.5f) {
							ClearTargetAndAlert(true);
						}
					}

				} else if (MonsterAi != null && MonsterAi.GetTargetCreature() != null && AlarmPlayerId != 0L) {
                    ClearAlarm();
				}
			}
		}

        /// <summary>
        /// 900 is 30 squared, so candidates must be within 30 units. The mob itself, the dead and
        /// ghost players are excluded.
        /// </summary>
        private bool IsValidConfusionTarget(Character candidate) {
            if (candidate == null || candidate == Character || candidate.IsDead()) {
                return false;
            }
            if ((candidate.transform.position - transform.position).sqrMagnitude > 900f) {
                return false;
            }
            if (candidate.IsPlayer() && TargetingPatches.IsPlayerGhost(candidate as Player)) {
                return false;
            }
            return true;
        }

        // --- Swarm Logic ---
        public void UpdateSwarmAggro(float dt) {
            // Swarm memory is maintained before the guild and stance checks, so a remembered
            // target still expires or is dropped on schedule.
            MaintainRememberedSwarmTarget(dt);

            if (string.IsNullOrEmpty(GuildName) || Obedience <= 0f) {
                return; // Wild or unmanaged mobs don't join swarms
            }

            if (Stance == GuildMobStance.Stay || Stance == GuildMobStance.Follow) {
                return; // Defensive or neutral stances don't swarm
            }

            // Scanning the whole live-mob set happens only once per SwarmCheckInterval, not every
            // frame.
            _swarmCheckTimer += dt;
            if (_swarmCheckTimer < SwarmCheckInterval) {
                return;
            }
            _swarmCheckTimer = 0f;

            float radiusSqr = SwarmRadius * SwarmRadius;
            Vector3 currentPos = transform.position;

            // Find if any guild member is attacking someone
            foreach (TamedGuildMob other in ActiveGuildMobs) {
                // Set order is unspecified, so when several guild mates qualify, which one is
                // followed is arbitrary. The loop stops at the first qualifying target even when
                // TryApplySwarmTarget refuses it.
                if (other == null || other == this || other.Character == null || other.MonsterAi == null) continue;
                
                // Must be same guild
                if (!other.IsSameGuild(GuildName)) continue;

                // Must be within swarm radius
                if ((other.transform.position - currentPos).sqrMagnitude > radiusSqr) continue;

                // Check if they have a target
                Character otherTarget = other.MonsterAi.GetTargetCreature();
                if (otherTarget != null && !otherTarget.IsDead()) {
                    // Players are only swarmed if they are the guild member's alarmed player;
                    // any other target is swarmed as well.
                    bool shouldSwarm = false;
                    if (otherTarget.IsPlayer()) {
                        Player pTarget = otherTarget as Player;
                        if (pTarget != null && other.AlarmPlayerId == pTarget.GetPlayerID()) {
                            shouldSwarm = true;
                        }
                    } else {
                        // Attacking something else (like a Boar or Deer), swarm as well
                        shouldSwarm = true;
                    }

                    if (shouldSwarm) {
                        // Passes the neighbour's alarm values; for a player target the id is the
                        // one just matched, and for any other target TryApplySwarmTarget does not
                        // read it.
                        TryApplySwarmTarget(otherTarget, other.AlarmPlayerId, other.AlarmRaisedTicks, "fallback swarm");
                        break;
                    }
                }
            }
        }

        // --- Stance Behaviors ---
        private float _stanceUpdateTimer;
        /// <summary>
        /// Zero means unset; EnsureStanceAnchor replaces it with the current position.
        /// </summary>
        private Vector3 _stanceAnchorPoint = Vector3.zero;

        public void UpdateStanceBehavior(float dt) {
            // The refresh is cheap after its first success, so calling it every frame covers a
            // load whose delayed invoke ran before ownership was gained.
            RefreshOrdersForLoadedArea();
            _stanceUpdateTimer += dt;
            if (_stanceUpdateTimer < 2f) return;
            // The real elapsed time is kept because the ward patrol's stuck timer adds it each
            // pass, usually about 2 seconds.
            float elapsedSinceLastUpdate = _stanceUpdateTimer;
            _stanceUpdateTimer = 0f;

            // --- Disposition Enforcement ---
            UpdateAlarmState();
            Character curTarget = MonsterAi.GetTargetCreature();
            if (curTarget != null && !MonsterAi.IsEnemy(curTarget)) {
                ClearAlarm();
                ClearTargetAndAlert(false);
            }

            // Without obedience the mob has no orders and no combat, and no stance logic runs.
            if (Obedience <= 0f) {
                ClearNonFollowOrders(transform.position, true);
                if (MonsterAi.GetTargetCreature() != null) {
                    Traverse.Create(MonsterAi).Field("m_targetCreature").SetValue(null);
                    Traverse.Create(MonsterAi).Method("SetAlerted", new object[] { false }).GetValue();
                }
                return;
            }

            // A live swarm memory overrides every stance for this pass.
            if (HasRememberedSwarmTarget()) {
                ApplyRememberedSwarmChaseState();
                return;
            }

            
            // GuardWard re-parks each pass, but an existing target is left alone so the mob can
            // fight inside the ward.
            if (Stance == GuildMobStance.GuardWard) {
                ClearNonFollowOrders(transform.position, false);

                if (MonsterAi.GetTargetCreature() != null) {
                    return; // Let monster chase its target
                }

                PrivateArea nearestWard = null;
                float minDistance = float.MaxValue;

                // Picks the nearest enabled ward from every loaded private area, at any distance.
                foreach (PrivateArea ward in PrivateArea.m_allAreas) {
                    if (ward.IsEnabled()) {
                        float dist = Vector3.Distance(transform.position, ward.transform.position);
                        if (dist < minDistance) {
                            minDistance = dist;
                            nearestWard = ward;
                        }
                    }
                }

                if (nearestWard != null) {
                    // Calculate a point running in a circular path around the ward!
                    float radius = nearestWard.m_radius;
                    
                    // Check if we are overdue for a patrol point (not moving) or reached the old point
                    float distToOldPoint = Vector3.Distance(transform.position, _currentWardPatrolPoint);
                    _wardPatrolStuckTimer += elapsedSinceLastUpdate;

                    // A new patrol point is picked when none exists yet, when the mob is within 6
                    // units of the old one, or after about 20 seconds without reaching it.
                    if (_currentWardPatrolPoint == Vector3.zero || distToOldPoint < 6f || _wardPatrolStuckTimer > 20f) {
                        _wardPatrolStuckTimer = 0f;

                        // Adjust angle by 30-60 degrees each loop for 360-degree rotation
                        _wardPatrolAngle += UnityEngine.Random.Range(30f, 60f);
                        // One subtraction is enough because each step adds at most 60 degrees to
                        // an angle below 360.
                        if (_wardPatrolAngle >= 360f) _wardPatrolAngle -= 360f;

                        float rad = _wardPatrolAngle * Mathf.Deg2Rad;
                        _currentWardPatrolPoint = nearestWard.transform.position + new Vector3(
                            Mathf.Cos(rad) * radius,
                            0f,
                            Mathf.Sin(rad) * radius
                        );

                        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(_currentWardPatrolPoint, out float patrolHeight)) {
                            _currentWardPatrolPoint.y = patrolHeight;
                        }
                    }

                    MonsterAi.SetPatrolPoint(_currentWardPatrolPoint);
                } else {
                    MonsterAi.SetPatrolPoint(transform.position); // Stand still if no ward
                }
            }
            else if (Stance == GuildMobStance.Stay) {
                // Stay keeps wiping follow, alarm and target each pass, so it never fights.
                ClearNonFollowOrders(transform.position, true);
                if (MonsterAi.GetTargetCreature() != null) {
                    Traverse.Create(MonsterAi).Field("m_targetCreature").SetValue(null);
                    Traverse.Create(MonsterAi).Method("SetAlerted", new object[] { false }).GetValue();
                }
            }
            else if (Stance == GuildMobStance.Guard) {
                // As a vanilla command: stay near the anchored center point location
                EnforceStanceLeash(GuardMaxDistance, true);
                ClearNonFollowOrders(_stanceAnchorPoint == Vector3.zero ? transform.position : _stanceAnchorPoint, false);
            }
            else if (Stance == GuildMobStance.Follow || Stance == GuildMobStance.FollowAttack) {
                RefreshFollowTarget();
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt) {
            // A creature with a Tameable component gets the game's own interaction and none of the
            // guild handling below.
            Tameable tameable = GetComponent<Tameable>();
            if (tameable)
                return tameable.Interact(user, hold, alt);
            if (!m_nview.IsValid() || hold)
                return false;

            if (Character == null || !Character.IsTamed()) {
                return false;
            }

            Player player = user as Player;
            if (player == null || !Character.IsTamed()) {
                return true;
            }

            // GetComponent returns this same component here, so gmob is this mob.
            TamedGuildMob gmob = GetComponent<TamedGuildMob>();
            if (gmob != null) {
                long playerId = player.GetPlayerID();
                long currentTamerId = gmob.TamerID;
                float currentObedience = gmob.Obedience;
                string guildName = GuildUtils.GetPlayerGuildName(player);
                
                // Treat null/empty as "No Guild" for logic
                if (string.IsNullOrEmpty(guildName)) guildName = "No Guild";

                // Covers a wild or disobedient mob. Another player's lapsed mob only gets a
                // message. Claiming needs a held Alt key read from Input, not the alt argument,
                // and a real guild.
                if (currentTamerId == 0L || currentObedience <= 0f) {
                    // Wild or neutral mob
                    if (currentTamerId != 0L && currentTamerId != playerId) {
                        if (!hold) {
                            player.Message(MessageHud.MessageType.Center, "This beast is wild, but belongs to another.");
                        }
                        return false;
                    }

                    if ((Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) && guildName != "No Guild") {
                        if (gmob.TryClaim(player, guildName)) {
                            player.Message(MessageHud.MessageType.Center, "Mob claimed for guild: " + guildName);
                            return false;
                        }
                    }
                } else if (currentTamerId == playerId) {
                    if (guildName != gmob.GuildName && guildName != "No Guild") {
                        if (alt) return true; 

                        if (gmob.TryChangeGuild(player, guildName)) {
                            player.Message(MessageHud.MessageType.Center, "Mob updated to guild: " + guildName);
                            return false;
                        }
                    }
                }
            }
            return false; 
        }

        /// <summary>
        /// Items are never accepted.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
            return false; 
        }
        
        // --- Methods for Children and Setup (Tamable/EggGrow) ---
        private void UpdateAlarmState() {
            // Clears the alarm when the configured duration is zero, when the raise time is at
            // least that many seconds old (with 30 s, a raise 31 s ago is cleared), when the
            // player is a ghost, or when the player is beyond a positive leash distance. A player
            // who is not loaded keeps the alarm until the time limit.
            if (AlarmPlayerId == 0L) {
                return;
            }

            float duration = Mathf.Max(0f, TameGuildWarsPlugin.ConfigAlarmDurationSeconds.Value);
            if (duration == 0f) {
                ClearAlarm();
                return;
            }

            long raisedTicks = AlarmRaisedTicks;
            if (raisedTicks > 0L) {
                System.TimeSpan elapsedTime = new System.TimeSpan(System.DateTime.UtcNow.Ticks - raisedTicks);
                if (elapsedTime.TotalSeconds >= duration) {
                    ClearAlarm();
                    return;
                }
            }

            Player alarmPlayer = Player.GetPlayer(AlarmPlayerId);
            if (alarmPlayer == null) {
                return;
            }

            if (TargetingPatches.IsPlayerGhost(alarmPlayer)) {
                ClearAlarm();
                return;
            }

            float leashDistance = Mathf.Max(0f, TameGuildWarsPlugin.ConfigAlarmLeashDistance.Value);
            if (leashDistance > 0f) {
                float distance = Vector3.Distance(transform.position, alarmPlayer.transform.position);
                if (distance > leashDistance) {
                    ClearAlarm();
                }
            }
        }

        /// <summary>
        /// A negative obedience argument means the child starts at 20. With newTamer the child
        /// looks for a nearby guild member, a search that returns at once when TamerID is already
        /// set; otherwise it copies the parent's tamer.
        /// </summary>
        public void inheritGuild(TamedGuildMob fromTGM, float obedience = -1, bool newTamer = true) {
            if (fromTGM == null || fromTGM.GuildName == null)
                return;
            GuildName = fromTGM.GuildName;
            if (obedience >= 0)
                Obedience = obedience;
            else
                Obedience = childStartingObedience;
            if (newTamer)
                FindNearestTamer();
            else {
                TamerID = fromTGM.TamerID;
                TamerName = fromTGM.TamerName;
            }
        }

        /// <summary>
        /// Hatched creatures start at 20 obedience and then look for a nearby owner.
        /// </summary>
        public void EggStart(EggGrow growup) {
            if (growup == null)
                return;
            Obedience = childStartingObedience;
            FindNearestTamer();
        }
        /// <summary>
        /// grabs all the guild members in the area and sleect the nearest one to be its owner
        /// </summary>
        private bool FindNearestTamer() {
            // An existing tamer counts as success and skips the search.
            if (TamerID != 0) {
                return true;
            }
            TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo($"Creature:{this.name}, Guild:{GuildName}, loc:{this.transform.position}, obedience:{Obedience}");
            List<Player> allPlayers = Player.GetAllPlayers();
            Player nearestTamer = null;
            float closestGuildDistance = 999999f;
            // Candidates must be within 20 units. A guildless creature accepts any player; a guild
            // creature needs a player of the same guild.
            float maxDistance = 20f;
            Vector3 position = transform.position;
            bool creatureIsGuildless = string.IsNullOrEmpty(GuildName);
            foreach (Player player in allPlayers) {
                float distance = Vector3.Distance(player.transform.position, position);
                if (distance < closestGuildDistance) {
                    if (distance < maxDistance && (creatureIsGuildless || IsSameGuild(GuildUtils.GetPlayerGuildName(player)))) {
                        nearestTamer = player;
                        closestGuildDistance = distance;
                    }
                }
            }
            if (nearestTamer == null) {
                TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo("No guild member in range");
                // Only creatures with a Growup component retry after 10 seconds when nobody is in
                // range.
                if (GetComponent<Growup>() != null) {
                    Invoke(nameof(FindNearestTamer), 10);
                    return false;
                }
                return false;
            }
            TameGuildWarsPlugin.TameGuildWarsLogger.LogInfo($"Nearest tamer is {nearestTamer.m_name} and is {closestGuildDistance} away");
            float curObed = Obedience;
            // Obedience is zeroed around the claim and the saved value is restored afterwards, so
            // TryClaim's full-obedience write is replaced by the child's own value.
            Obedience = 0;
            if (TryClaim(nearestTamer, GuildUtils.GetPlayerGuildName(nearestTamer))) {
                Obedience = curObed;
                return true;
            }
            Obedience = curObed;
            
            // A refused claim, for example a player in "No Guild", retries every 10 seconds.
            Invoke(nameof(FindNearestTamer), 10);
            return false;
        }

        /// <summary>
        /// Colon-separated in the order obedience, guild, tamer name, tamer id and confusion, for
        /// example "20:GuildA:TamerA:12345:0"; stance and alarm state are not included.
        /// </summary>
        public string getGuildMobData() {
            return $"{Obedience}:{GuildName}:{TamerName}:{TamerID}:{Confusion}";
        }

        public void RestoreMobdata(string payload)
        {
          
          // Reads fields in the order getGuildMobData writes them. An unparsable or missing
          // obedience becomes 0, and the remaining fields are written only when present and, for
          // numbers, only when they parse.
          string[] fields = payload.Split(':');
          if (fields.Length > 0 && float.TryParse(fields[0],out var obedience))
              Obedience = obedience;
          else
              Obedience = 0.0f;
          if (fields.Length > 1)
              GuildName = fields[1];
          if (fields.Length > 2)
              TamerName = fields[2];
          if (fields.Length > 3 && long.TryParse(fields[3], out var tamerId))
              TamerID = tamerId;
          if (fields.Length > 4 && float.TryParse(fields[4], out var confusionVal))
              Confusion = confusionVal;
        }
    }

}
