/*
 * Recolors a tamed creature's displayed name by how it relates to the local player, as a postfix
 * on Character.GetHoverName. The game's name is first stripped of rich-text tags. When a
 * TamedGuildMob component is present, a guild tag is put in front of the name. The tag is colored
 * for same guild, allied guild or foreign guild. The name itself gets one color, picked by a
 * priority chain: heavy confusion, unclaimed, own tamer, same guild, broken obedience, ally, then
 * hostile or neutral. Characters that are not tamed keep the game's name untouched.
 */
using HarmonyLib;
using UnityEngine;

namespace TameGuildWars
{
    [HarmonyPatch(typeof(Character))]
    public static class CharacterNamePatchesTGW
    {
        [HarmonyPatch("GetHoverName")]
        [HarmonyPostfix]
        public static void GetHoverNamePostfix(Character __instance, ref string __result)
        {
            if (!__instance.IsTamed())
            {
                return;
            }

            // The name is stripped before it is wrapped so that earlier markup does not nest
            // inside the new color tags. A tamed creature without a TamedGuildMob still gets the
            // stripped name.
            __result = TamedMobPatches.SanitizeGuildText(__result);
            TamedGuildMob component = __instance.GetComponent<TamedGuildMob>();
            if (component != null)
            {
                string guildName = TamedMobPatches.SanitizeGuildText(component.GuildName);

                string prefix = "";
                if (!string.IsNullOrEmpty(guildName))
                {
                    // With no local player the local guild is an empty string, so the tag is never
                    // shown in the same-guild color.
                    string localGuild = (Player.m_localPlayer ? TamedMobPatches.SanitizeGuildText(GuildUtils.GetPlayerGuildName(Player.m_localPlayer)) : "");
                    string color = "orange";
                    if (guildName == localGuild)
                    {
                        color = "#00BFFF";
                    }
                    else if (GuildUtils.IsAlly(localGuild, guildName) || GuildUtils.IsAlly(guildName, localGuild))
                    {
                        color = "#FFC0CB";
                    }

                    prefix = "<color=" + color + ">" + guildName + "</color> ";
                }

                // Confusion above 50 overrides every relationship color, even on the local
                // player's own creature. At exactly 50 the relationship chain below decides
                // instead.
                if (component.Confusion > 50f)
                {
                    __result = "<color=#ff00ff>" + __result + "</color>";
                }
                else if (Player.m_localPlayer != null)
                {
                    long playerID = Player.m_localPlayer.GetPlayerID();
                    string localGuildName = TamedMobPatches.SanitizeGuildText(GuildUtils.GetPlayerGuildName(Player.m_localPlayer));
                    // The order matters because each branch is reached only when every earlier one
                    // failed. A TamerID of 0 means no tamer is recorded, so the unclaimed case is
                    // tested before ownership.
                    if (component.TamerID == 0L)
                    {
                        __result = "<color=#ADFF2F>" + __result + "</color>";
                    }
                    else if (component.TamerID != 0L && component.TamerID == playerID)
                    {
                        __result = "<color=green>" + __result + "</color>";
                    }
                    else if (!string.IsNullOrEmpty(guildName) && guildName == localGuildName)
                    {
                        __result = "<color=#00BFFF>" + __result + "</color>";
                    }
                    else if (component.Obedience <= 0f)
                    {
                        __result = "<color=yellow>" + __result + "</color>";
                    }
                    else if (!string.IsNullOrEmpty(guildName))
                    {
                        if (GuildUtils.IsAlly(localGuildName, guildName) || GuildUtils.IsAlly(guildName, localGuildName))
                        {
                            __result = "<color=#FFC0CB>" + __result + "</color>";
                        }
                        else
                        {
                            // A foreign, non-allied creature turns red only when its AI targets
                            // the local player or this player raised its alarm. Otherwise it stays
                            // orange.
                            bool isTargeted = component.MonsterAi != null && component.MonsterAi.GetTargetCreature() == Player.m_localPlayer;
                            bool raisedAlarm = component.AlarmPlayerId == playerID;
                            if (isTargeted || raisedAlarm)
                            {
                                __result = "<color=red>" + __result + "</color>";
                            }
                            else
                            {
                                __result = "<color=orange>" + __result + "</color>";
                            }
                        }
                    }
                }

                // The guild tag goes in front only after the name is colored, so it keeps its own
                // color outside the name's tag. For example, a foreign creature named Wolf shows
                // the orange guild tag followed by its colored name.
                __result = prefix + __result;
            }
        }
    }
}
