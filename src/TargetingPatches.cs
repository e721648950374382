/*
 * Layers guild rules over the game's hostility and damage handling. Both BaseAI.IsEnemy overloads
 * and the RPC_Damage prefix and postfix defer to EvaluateGuildEnemy. It decides from guild
 * membership, alliances, tamed-only weapons, confusion, stances and ghost mode, and keeps the
 * vanilla answer when neither side is an active guild mob. Ghost mode is shared between clients
 * through a ZDO flag, which a GhostModeSync component on each Player refreshes for the local
 * player, and IsPlayerGhost reads it through a two-second per-player cache. Damage handling can
 * also break alliances when allies hit each other, and it raises alarms on the victim and on
 * nearby guild mobs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TameGuildWars
{
    [HarmonyPatch]
    public static class TargetingPatches
    {
        /// <summary>
        /// Stores a cached ghost flag with the UTC tick count at which it was read; its age is
        /// compared against PlayerGhostCacheSeconds.
        /// </summary>
        private struct GhostCacheEntry
        {
            public bool IsGhost;
            public long CachedAtTicks;
        }

        /// <summary>
        /// The Awake postfix attaches this to every Player, but only the instance on the local,
        /// owning player publishes anything.
        /// </summary>
        private sealed class GhostModeSync : MonoBehaviour
        {
            private Player _player;
            private ZNetView _nview;

            private void Awake()
            {
                _player = GetComponent<Player>();
                _nview = GetComponent<ZNetView>();
                // The first publish comes after 1 s and then every 5 s. Other clients can
                // therefore see a ghost-mode change up to about 5 s late, plus the two-second
                // cache on their side.
                InvokeRepeating(nameof(SyncGhostMode), 1f, 5f);
            }

            private void OnDestroy()
            {
                CancelInvoke(nameof(SyncGhostMode));
            }

            private void SyncGhostMode()
            {
                if (_player == null || _player != Player.m_localPlayer)
                    return;
                // Only the owning client writes the flag into the player's ZDO, and other clients
                // read it from there in IsPlayerGhost.
                if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                    return;

                bool isGhost = ReadGhostFlag(_player);
                _nview.GetZDO().Set(GhostModeZdoKey, isGhost);
                // Also refreshes the local cache, so IsPlayerGhost sees the new value at once.
                CachePlayerGhostState(_player.GetPlayerID(), DateTime.UtcNow.Ticks, isGhost);
            }
        }

        /// <summary>
        /// The method and field are looked up by name. Either may be null, and ReadGhostFlag then
        /// skips it.
        /// </summary>
        private static readonly MethodInfo PlayerInGhostModeMethod =
            AccessTools.Method(typeof(Player), "InGhostMode");

        private static readonly FieldInfo PlayerGhostModeField =
            AccessTools.Field(typeof(Player), "m_ghostMode");

        private static readonly Dictionary<long, GhostCacheEntry> PlayerGhostCache =
            new Dictionary<long, GhostCacheEntry>();

        /// <summary>
        /// Age in seconds after which a cached ghost flag is read again.
        /// </summary>
        private const double PlayerGhostCacheSeconds = 2d;
        /// <summary>
        /// ZDO key under which the owning client publishes its ghost flag.
        /// </summary>
        private const string GhostModeZdoKey = "TGW_GhostMode";

        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        [HarmonyPostfix]
        private static void PlayerAwakePostfix(Player __instance)
        {
            if (__instance == null)
                return;
            // Prevents a second sync component from being added if Awake runs again on the same
            // object.
            if (__instance.GetComponent<GhostModeSync>() == null)
                __instance.gameObject.AddComponent<GhostModeSync>();
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character) })]
        [HarmonyPostfix]
        public static void BaseAIIsEnemyPostfix(BaseAI __instance, Character other, ref bool __result)
        {
            if (__instance == null || __instance.m_character == null || other == null)
                return;
            // Both IsEnemy overloads pass the vanilla answer through EvaluateGuildEnemy, which may
            // keep it or replace it.
            __result = EvaluateGuildEnemy(__instance.m_character, other, __result);
        }

        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
        [HarmonyPostfix]
        public static void BaseAIIsEnemyStaticPostfix(Character a, Character b, ref bool __result)
        {
            if (a == null || b == null)
                return;
            __result = EvaluateGuildEnemy(a, b, __result);
        }

        private static bool EvaluateGuildEnemy(Character attacker, Character target, bool vanillaResult)
        {
            // "Active" below means tamed, with obedience above zero and a non-empty guild name.
            // Tamed guild mobs that are not active still count for the confusion checks.
            attacker.TryGetComponent<TamedGuildMob>(out TamedGuildMob attackerTgwModComp);
            TamedGuildMob targetTgwModComp;
            target.TryGetComponent<TamedGuildMob>(out targetTgwModComp);

            bool attackerIsTgw = attackerTgwModComp != null && attacker.IsTamed();
            bool targetIsTgw = targetTgwModComp != null && target.IsTamed();

            bool attackerIsActiveTgw = attackerIsTgw && attackerTgwModComp.Obedience > 0f && !string.IsNullOrEmpty(attackerTgwModComp.GuildName);
            bool targetIsActiveTgw = targetIsTgw && targetTgwModComp.Obedience > 0f && !string.IsNullOrEmpty(targetTgwModComp.GuildName);

            // Ghost-mode players are never enemies in either direction, and this check overrides
            // every later rule.
            if (target.IsPlayer() && IsPlayerGhost(target as Player)) return false;
            if (attacker.IsPlayer() && IsPlayerGhost(attacker as Player)) return false;

            // A confused mob (confusion above 50) is hostile to everything and everything is
            // hostile to it, except the mob itself.
            if (attackerIsTgw && attackerTgwModComp.Confusion > 50f && attacker != target) return true;
            if (targetIsTgw && targetTgwModComp.Confusion > 50f && attacker != target) return true;
            // Neither side takes part in guild rules, so the vanilla answer stands.
            if (!attackerIsActiveTgw && !targetIsActiveTgw) return vanillaResult;
            // An active mob under the Stay stance never treats anything as an enemy.
            if (attackerIsActiveTgw && attackerTgwModComp.Stance == GuildMobStance.Stay) return false;

            string attackerGuild = "";
            string targetGuild = "";
            bool weaponIsTamedOnly = false;

            if (attackerIsActiveTgw)
                attackerGuild = attackerTgwModComp.GuildName;
            else if (attacker.IsPlayer())
                attackerGuild = GuildUtils.GetPlayerGuildName((Player)attacker);

            // A tamed-only weapon in the attacker's hands reverses the friend-or-foe result below.
            var weapon = (attacker as Humanoid)?.GetCurrentWeapon();
            if (weapon != null && weapon.m_shared.m_tamedOnly)
                weaponIsTamedOnly = true;

            if (targetIsActiveTgw)
            {
                targetGuild = targetTgwModComp.GuildName;
                if (string.IsNullOrEmpty(targetGuild) && weaponIsTamedOnly)
                    return false;
            }
            else if (target.IsPlayer())
            {
                targetGuild = GuildUtils.GetPlayerGuildName((Player)target);
            }

            bool isEnemy = vanillaResult;

            // When both guilds are known, a same guild, a guild alliance in either direction, or
            // an alliance with the other side's player name gives "not enemy" unless the weapon is
            // tamed-only. Unrelated guilds give "enemy" unless the weapon is tamed-only. For
            // example, a guild A player holding a tamed-only weapon is hostile to a guild A mob
            // but not to a guild B mob.
            if (!string.IsNullOrEmpty(attackerGuild) && !string.IsNullOrEmpty(targetGuild))
            {
                if (attackerGuild == targetGuild)
                {
                    isEnemy = weaponIsTamedOnly;
                }
                else if (GuildUtils.IsAlly(attackerGuild, targetGuild) || GuildUtils.IsAlly(targetGuild, attackerGuild))
                {
                    isEnemy = weaponIsTamedOnly;
                }
                else if (target.IsPlayer() && GuildUtils.IsAlly(attackerGuild, ((Player)target).GetPlayerName()))
                {
                    isEnemy = weaponIsTamedOnly;
                }
                else if (attacker.IsPlayer() && GuildUtils.IsAlly(targetGuild, ((Player)attacker).GetPlayerName()))
                {
                    isEnemy = weaponIsTamedOnly;
                }
                else
                {
                    isEnemy = !weaponIsTamedOnly;
                }
            }
            else if (attackerIsActiveTgw && target.IsPlayer() && string.IsNullOrEmpty(targetGuild))
            {
                if (GuildUtils.IsAlly(attackerGuild, ((Player)target).GetPlayerName()))
                {
                    isEnemy = false;
                }
                else if (TameGuildWarsPlugin.ConfigHostileToNeutrals.Value == TameGuildWarsPlugin.Toggle.On)
                    isEnemy = true;
                else
                    isEnemy = false;
            }
            else if (attacker.IsPlayer() && targetIsActiveTgw && string.IsNullOrEmpty(attackerGuild))
            {
                if (GuildUtils.IsAlly(targetGuild, ((Player)attacker).GetPlayerName()))
                {
                    isEnemy = false;
                }
                else if (TameGuildWarsPlugin.ConfigHostileToNeutrals.Value == TameGuildWarsPlugin.Toggle.On)
                    isEnemy = true;
            }

            // A Follow mob only fights what it already targets, what targets it, or what targets
            // its follow target. It therefore defends the player it follows rather than starting
            // fights.
            if (isEnemy && attackerIsActiveTgw && attackerTgwModComp.Stance == GuildMobStance.Follow)
            {
                bool commanderAttacked = false;
                if (attackerTgwModComp.MonsterAi.GetTargetCreature() == target) commanderAttacked = true;
                else
                {
                    var targetAi = target.GetComponent<BaseAI>();
                    if (targetAi != null)
                    {
                        var targetsTarget = targetAi.GetTargetCreature();
                        if (targetsTarget != null)
                        {
                            if (targetsTarget == attacker) commanderAttacked = true;
                            else
                            {
                                var followTargetGo = attackerTgwModComp.MonsterAi.GetFollowTarget();
                                if (followTargetGo != null && targetsTarget.gameObject == followTargetGo) commanderAttacked = true;
                            }
                        }
                    }
                }
                if (!commanderAttacked) isEnemy = false;
            }

            return isEnemy;
        }

        /// <summary>
        /// Cached answers younger than two seconds are returned directly. For example, an entry
        /// cached 1.5 s ago is reused, while one cached 2.5 s ago is read again. Player ID 0 is
        /// never looked up or stored.
        /// </summary>
        public static bool IsPlayerGhost(Player player)
        {
            if (player == null)
                return false;

            long playerId = player.GetPlayerID();
            long nowTicks = DateTime.UtcNow.Ticks;
            if (playerId != 0 && PlayerGhostCache.TryGetValue(playerId, out GhostCacheEntry cached))
            {
                double ageSeconds = new TimeSpan(nowTicks - cached.CachedAtTicks).TotalSeconds;
                if (ageSeconds <= PlayerGhostCacheSeconds)
                    return cached.IsGhost;
            }

            bool isGhost = false;

            // The local client reads its own flag directly. Other players' flags come from the ZDO
            // key their own client publishes, and the reflected flag is used only when there is no
            // valid ZNetView.
            if (player == Player.m_localPlayer)
            {
                isGhost = ReadGhostFlag(player);
                CachePlayerGhostState(playerId, nowTicks, isGhost);
                return isGhost;
            }

            ZNetView nview = player.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                isGhost = nview.GetZDO().GetBool(GhostModeZdoKey, false);
                CachePlayerGhostState(playerId, nowTicks, isGhost);
                return isGhost;
            }

            isGhost = ReadGhostFlag(player);
            CachePlayerGhostState(playerId, nowTicks, isGhost);
            return isGhost;
        }

        /// <summary>
        /// Tries the method first and then the field. A missing member or any exception moves on to
        /// the next option, and false is the final default.
        /// </summary>
        private static bool ReadGhostFlag(Player player)
        {
            if (player == null)
                return false;

            if (PlayerInGhostModeMethod != null)
            {
                try
                {
                    return (bool)PlayerInGhostModeMethod.Invoke(player, null);
                }
                catch
                {
                }
            }

            if (PlayerGhostModeField != null)
            {
                try
                {
                    return (bool)PlayerGhostModeField.GetValue(player);
                }
                catch
                {
                }
            }

            return false;
        }

        private static void CachePlayerGhostState(long playerId, long nowTicks, bool isGhost)
        {
            // ID 0 is not cached, so such players are read fresh every time.
            if (playerId == 0)
                return;
            PlayerGhostCache[playerId] = new GhostCacheEntry
            {
                IsGhost = isGhost,
                CachedAtTicks = nowTicks
            };
        }

        /// <summary>
        /// __state tells the postfix whether m_tamed was cleared here and must be set back.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPrefix]
        public static bool RpcDamagePrefix(Character __instance, HitData hit, out bool __state)
        {
            __state = false;
            if (hit == null || hit.GetAttacker() == null || __instance == null)
                return true;

            // The hit is recorded on the victim's mob component before any check, so it is stored
            // even when the hit is later cancelled.
            __instance.TryGetComponent(out TamedGuildMob mod);
            if (mod != null)
                mod.m_lastHit = hit;

            Character attacker = hit.GetAttacker();

            // A player's hit on a confused tamed mob is processed with m_tamed cleared, so the
            // vanilla damage path treats the mob as untamed. The postfix sets it back afterwards.
            if (__instance.m_tamed && attacker.IsPlayer())
            {
                if (mod != null && mod.Confusion > 50f)
                {
                    __instance.m_tamed = false;
                    __state = true;
                }
            }

            string victimGuild = "";
            if (mod != null)
            {
                victimGuild = mod.GuildName;
            }
            else if (__instance.IsPlayer())
            {
                victimGuild = GuildUtils.GetPlayerGuildName((Player)__instance);
            }

            if (!string.IsNullOrEmpty(victimGuild))
            {
                string attackerGuild = "";
                attacker.TryGetComponent(out TamedGuildMob attackerMod);
                if (attackerMod != null)
                {
                    attackerGuild = attackerMod.GuildName;
                }
                else if (attacker.IsPlayer())
                {
                    attackerGuild = GuildUtils.GetPlayerGuildName((Player)attacker);
                }

                bool allianceBroken = false;

                // attackerGuild is only compared against string.Empty, and alliances are then
                // checked in both directions.
                if ((attackerGuild != string.Empty) &&
                    (GuildUtils.IsAlly(victimGuild, attackerGuild) || GuildUtils.IsAlly(attackerGuild, victimGuild)))
                {
                    // During an alliance-break grace period the hit is dropped: returning false
                    // skips the vanilla RPC_Damage, and no alliance changes.
                    if (GuildUtils.IsAllianceBreakGraceActive(victimGuild, attackerGuild) ||
                        GuildUtils.IsAllianceBreakGraceActive(attackerGuild, victimGuild))
                    {
                        return false;
                    }

                    // Both directions are cleared so that neither guild still lists the other.
                    GuildUtils.SetAlly(victimGuild, attackerGuild, false);
                    GuildUtils.SetAlly(attackerGuild, victimGuild, false);
                    allianceBroken = true;

                    if (attacker.IsPlayer())
                    {
                        Player player = (Player)attacker;
                        player.Message(MessageHud.MessageType.Center, "You have broken your guild's alliance with " + victimGuild + "!");
                        if (player == Player.m_localPlayer)
                        {
                            // Only the client whose local player made the hit sends the shout.
                            TameGuildWarsPlugin.SendShoutChatInput("Guild " + attackerGuild + " has broken their alliance with " + victimGuild + "!");
                        }
                    }
                }
                else if (attacker.IsPlayer())
                {
                    string attackerName = ((Player)attacker).GetPlayerName();
                    // Alliances can also be keyed by player name on the victim guild's side. Only
                    // that one direction is checked and cleared here.
                    if (GuildUtils.IsAlly(victimGuild, attackerName))
                    {
                        if (GuildUtils.IsAllianceBreakGraceActive(victimGuild, attackerName))
                            return false;

                        GuildUtils.SetAlly(victimGuild, attackerName, false);
                        allianceBroken = true;
                        Player player = (Player)attacker;
                        player.Message(MessageHud.MessageType.Center, "You have broken your alliance with " + victimGuild + "!");
                        if (player == Player.m_localPlayer)
                        {
                            TameGuildWarsPlugin.SendShoutChatInput("Player " + attackerName + " has broken their alliance with " + victimGuild + "!");
                        }
                    }
                }

                // A hit that just broke an alliance always goes through and skips the guild enemy
                // check below.
                if (allianceBroken)
                {
                    return true;
                }
            }

            // A default of true makes non-guild cases count as hostile, so damage only stops when
            // guild rules say friend. In that case the hit is zeroed and the vanilla handler is
            // skipped.
            if (!EvaluateGuildEnemy(attacker, __instance, true))
            {
                if (__state) __instance.m_tamed = true;
                hit.ApplyModifier(0f);
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        [HarmonyPostfix]
        public static void RpcDamagePostfix(Character __instance, HitData hit, ref bool __state)
        {
            // Restores the m_tamed value cleared by the prefix before any early return.
            if (__state) __instance.m_tamed = true;
            if (hit == null || hit.GetAttacker() == null || __instance == null)
                return;

            Character attacker = hit.GetAttacker();

            if (!__instance.IsDead())
            {
                var mod = __instance.GetComponent<TamedGuildMob>();
                // A surviving mob with obedience above zero raises an alarm against an attacker
                // that guild rules call hostile.
                if (mod != null && mod.Obedience > 0f && EvaluateGuildEnemy(attacker, __instance, true))
                {
                    mod.RaiseAlarm(attacker);
                }
            }

            // A surviving player hit by a hostile attacker calls nearby guild mobs to help.
            if (__instance.IsPlayer() && !__instance.IsDead() && EvaluateGuildEnemy(attacker, __instance, true))
            {
                RaiseNearbyGuildMobAlarms(__instance as Player, attacker);
            }
        }

        private static void RaiseNearbyGuildMobAlarms(Player victim, Character attacker)
        {
            if (victim == null || attacker == null)
                return;

            float swarmRadius = TameGuildWarsPlugin.ConfigSwarmRadius.Value;
            // Distances are compared as squares, so a 30 m radius gives 900.
            float maxDistSqr = swarmRadius * swarmRadius;
            Vector3 origin = victim.transform.position;

            var allCharacters = Character.GetAllCharacters();

            foreach (var c in allCharacters)
            {
                if (c == null)
                    continue;

                if ((c.transform.position - origin).sqrMagnitude > maxDistSqr)
                    continue;

                var mod = c.GetComponent<TamedGuildMob>();
                if (mod == null || mod.Obedience <= 0f)
                    continue;

                // Mobs hostile to the victim are skipped. The default is false here, so a mob
                // outside guild rules is not counted as hostile to the victim.
                if (EvaluateGuildEnemy(c, victim, false))
                    continue;

                // Only mobs that see the attacker as an enemy respond. The default is true here,
                // so cases outside guild rules count as hostile.
                if (!EvaluateGuildEnemy(c, attacker, true))
                    continue;

                mod.RaiseAlarm(attacker);
            }
        }
    }
}
