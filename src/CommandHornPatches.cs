/*
 * Turns a successful attack by the local player with a command-horn item into a group order. The
 * Humanoid.StartAttack postfix picks out that case, turns off the weapon's durability use and
 * effects, then calls ActivateCommandHorn. ActivateCommandHorn plays a configured sound and
 * applies the next stance from a fixed five-step cycle to nearby tamed mobs of the player's guild.
 * Each player's place in that cycle is kept in a static dictionary keyed by player ID, and every
 * horn use moves it forward by one.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TameGuildWars
{
    [HarmonyPatch(typeof(Humanoid))]
    public static class CommandHornPatches
    {
        /// <summary>
        /// Successive horn uses step through the stances in this order. Static is not in the cycle,
        /// so it can only be set some other way, such as the guild_order console command.
        /// </summary>
        private static readonly GuildMobStance[] HornCycle = new GuildMobStance[]
        {
            GuildMobStance.Guard,
            GuildMobStance.Stay,
            GuildMobStance.GuardWard,
            GuildMobStance.Follow,
            GuildMobStance.FollowAttack
        };

        /// <summary>
        /// Holds the last cycle index used for each player ID. A missing key means that player's
        /// next use starts at index 0.
        /// </summary>
        private static readonly Dictionary<long, int> HornCycleIndexByPlayer = new Dictionary<long, int>();

        [HarmonyPostfix]
        [HarmonyPatch("StartAttack", new[] { typeof(Character), typeof(bool) })]
        private static void StartAttackPostfix(Humanoid __instance, Character target, bool secondaryAttack, bool __result)
        {
            // __result is the vanilla StartAttack outcome, so only attacks the game actually
            // started count as a horn blow.
            if (!__result)
                return;

            var player = __instance as Player;
            // This postfix also runs for other Humanoids on this client, so the check keeps the
            // order tied to the player who owns this client.
            if (player == null || player != Player.m_localPlayer)
                return;

            var weapon = player.GetCurrentWeapon();
            if (weapon == null)
                return;

            if (!IsCommandHornItem(weapon))
                return;

            // These changes are written to the item's shared data, so they stay in place for later
            // swings. No durability is used, and the hit, start, hold-start, trigger and trail
            // effects get empty lists, which leaves the horn sound as the only feedback.
            if (weapon.m_shared != null)
            {
                weapon.m_shared.m_useDurability = false;
                if (weapon.m_shared.m_attack != null && weapon.m_shared.m_attack.m_hitEffect != null)
                    weapon.m_shared.m_attack.m_hitEffect.m_effectPrefabs = new EffectList.EffectData[0];

                if (weapon.m_shared.m_startEffect != null)
                    weapon.m_shared.m_startEffect.m_effectPrefabs = new EffectList.EffectData[0];
                if (weapon.m_shared.m_holdStartEffect != null)
                    weapon.m_shared.m_holdStartEffect.m_effectPrefabs = new EffectList.EffectData[0];
                if (weapon.m_shared.m_triggerEffect != null)
                    weapon.m_shared.m_triggerEffect.m_effectPrefabs = new EffectList.EffectData[0];
                if (weapon.m_shared.m_trailStartEffect != null)
                    weapon.m_shared.m_trailStartEffect.m_effectPrefabs = new EffectList.EffectData[0];
            }

            ActivateCommandHorn(player);
        }

        private static bool IsCommandHornItem(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null)
                return false;

            // The match is a case-insensitive substring test on the drop prefab name, so any
            // prefab whose name contains the marker counts as a horn.
            string prefabName = item.m_dropPrefab.name.ToLowerInvariant();
            return prefabName.Contains("tgw_command");
        }

        private static void ActivateCommandHorn(Player player)
        {
            // The sound plays before the guild check, so a player without a guild still hears the
            // horn.
            PlayHornSound(player);

            string guildName = GuildUtils.GetPlayerGuildName(player);
            if (string.IsNullOrEmpty(guildName))
            {
                player.Message(MessageHud.MessageType.Center, "You are not in a guild.");
                return;
            }

            // The cycle advances even when no mob is in range, so repeated blows keep moving
            // through the stances.
            var stance = GetNextHornStance(player.GetPlayerID());
            // The radius is clamped so that a zero or negative config value still reaches mobs
            // within 1 m.
            float radius = Mathf.Max(1f, TameGuildWarsPlugin.ConfigCommandHornRadius.Value);
            int updated = 0;

            foreach (var character in Character.GetAllCharacters())
            {
                if (!character.IsTamed())
                    continue;

                var mob = character.GetComponent<TamedGuildMob>();
                if (mob == null || !mob.IsSameGuild(guildName))
                    continue;

                if (Vector3.Distance(player.transform.position, character.transform.position) > radius)
                    continue;

                // Only calls where SetStance returns true are counted in the message.
                if (mob.SetStance(stance, player, false))
                    updated++;
            }

            player.Message(MessageHud.MessageType.Center, $"Horn order: {stance} ({updated} mobs)");
        }

        private static GuildMobStance GetNextHornStance(long playerId)
        {
            // The first use returns Guard at index 0. Later uses wrap around: after FollowAttack
            // at index 4, the next index is (4 + 1) % 5 = 0, which is Guard again.
            if (!HornCycleIndexByPlayer.TryGetValue(playerId, out int index))
                index = 0;
            else
                index = (index + 1) % HornCycle.Length;

            HornCycleIndexByPlayer[playerId] = index;
            return HornCycle[index];
        }

        private static void PlayHornSound(Player player)
        {
            // An empty config value turns the sound off. ZNetScene must exist because the prefab
            // is looked up in it.
            string soundName = TameGuildWarsPlugin.ConfigCommandHornSound.Value;
            if (string.IsNullOrEmpty(soundName) || ZNetScene.instance == null)
                return;

            GameObject prefab = ResolveSfxPrefab(soundName);
            if (prefab == null)
            {
                TameGuildWarsPlugin.TameGuildWarsLogger.LogWarning($"Command horn SFX prefab not found: '{soundName}'");
                return;
            }

            // The spawned object is placed at the player's position and is not tracked afterwards.
            var instance = UnityEngine.Object.Instantiate(prefab, player.transform.position, Quaternion.identity);
            if (instance != null)
                instance.SetActive(true);
        }

        private static GameObject ResolveSfxPrefab(string soundName)
        {
            // Looks up the prefab by exact name in the scene's registry. A miss returns null, and
            // the caller logs a warning.
            GameObject prefab = ZNetScene.instance.GetPrefab(soundName);
            if (prefab != null)
                return prefab;
            return null;
        }
    }
}
