/*
 * Lets guild ownership of tamed creatures survive being stored in and released from a pal stone,
 * and stops players capturing another guild's creatures. TryPatch looks up the pal API type and
 * its methods by name at runtime and attaches postfixes only when that type is loaded.
 * SaveDataPostfix writes the creature's guild data into the stone's custom data under one key, and
 * ReleaseCreaturePostfix reads it back from the same key. CanCaptureGuild can only turn an allowed
 * capture into a refused one.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TameGuildWars.Compatibility
{
    [HarmonyPatch]
    public static class PortablePalsPatches
    {
        const string ZdoItemDropGuild = "TGW_Guild";
        const string ZdoItemDropTamer = "TGW_Tamer";
        const string ZdoItemDropObedience = "TGW_Obedience";
        /// <summary>
        /// Key under which the serialized guild data is stored in the pal stone's custom data
        /// dictionary; saving and restoring must use the same key.
        /// </summary>
        const string ZdoTamedGuildMob = "TGW_TamedGuildMob";

        public static void TryPatch(Harmony harmony)
        {
            // AccessTools.TypeByName returns null when no loaded assembly defines the type, so
            // nothing is patched when the pal mod is absent.
            var apiType = AccessTools.TypeByName("PortablePals.API");
            if (apiType == null)
            {
                return;
            }

            var saveDataMethod = AccessTools.Method(apiType, "SaveDataToPalStone",
                new Type[] { typeof(Character), typeof(Dictionary<string, string>) });
            var releaseCreatureMethod = AccessTools.Method(apiType, "ReleaseCreature_PostAwake",
                new Type[] { typeof(Character), typeof(Dictionary<string, string>) });
            var canCaptureMethod = AccessTools.Method(apiType, "CanCapture",
                new Type[] { typeof(Character), typeof(Player) });

            // Both the save and the release hooks must be present, so guild data is not written
            // unless it can also be read back.
            if (saveDataMethod == null || releaseCreatureMethod == null)
            {
                return;
            }

            // As a postfix this runs after the original method, so the dictionary already holds
            // the original's data and the guild entry is added alongside it.
            harmony.Patch(
                original: saveDataMethod,
                postfix: new HarmonyMethod(typeof(PortablePalsPatches), nameof(SaveDataPostfix)));

            harmony.Patch(
                original: releaseCreatureMethod,
                postfix: new HarmonyMethod(typeof(PortablePalsPatches), nameof(ReleaseCreaturePostfix)));
            harmony.Patch(
                original: canCaptureMethod,
                postfix: new HarmonyMethod(typeof(PortablePalsPatches), nameof(CanCaptureGuild)));


        }

        /// <summary>
        /// Creatures without a TamedGuildMob component leave the dictionary untouched. An existing
        /// value under the key is overwritten.
        /// </summary>
        public static void SaveDataPostfix(Character character, Dictionary<string, string> customData)
        {
            if (!character.TryGetComponent<TamedGuildMob>(out var component))
            {
                return;
            }
            string guildMobData = component.getGuildMobData();
            customData[ZdoTamedGuildMob] = guildMobData;
        }

        /// <summary>
        /// Returns early when the creature has no guild component or the capture was already
        /// refused, so this can only change true to false.
        /// </summary>
        public static void CanCaptureGuild(Character character, Player player, ref bool __result)
        {
            if (!character.TryGetComponent<TamedGuildMob>(out var component) || !__result)
            {
                return;
            }

            if (!component.IsSameGuild(GuildUtils.GetPlayerGuildName(player)))
            {
                __result = false;
                player.Message(type: MessageHud.MessageType.Center,
                    msg: "Cannot capture another guilds creatures.");
            }
        }

        /// <summary>
        /// Runs after the released creature has awoken. If the stone holds no guild entry, the
        /// creature keeps whatever guild state it already has.
        /// </summary>
        public static void ReleaseCreaturePostfix(Character character, Dictionary<string, string> customData)
        {
            if (!character.TryGetComponent<TamedGuildMob>(out var mob))
            {
                return;
            }
            ZNetView nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return;
            }
            // Ownership is checked again after the claim, and the restore is skipped unless this
            // instance owns the network view, so only the owner writes the data.
            if (!nview.IsOwner())
            {
                nview.ClaimOwnership();
            }
            if (!nview.IsOwner())
            {
                return;
            }

            if (customData.TryGetValue(ZdoTamedGuildMob, out string serializedGuildMobData))
            {
                mob.RestoreMobdata(serializedGuildMobData);
            }
        }
    }
}
