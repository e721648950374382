/*
 * Harmony patches that attach guild behaviour to tamed creature AI and drive it each tick where
 * this instance owns the network view. The Awake postfix gives a character that is tamed when it
 * wakes a TamedGuildMob, which the per-tick prefixes then read. The BaseAI prefix halts a Static
 * mob, and the MonsterAI prefix drops ghost-player targets and advances swarm aggro and stance
 * logic.
 */
using HarmonyLib;
using UnityEngine;

namespace TameGuildWars;

[HarmonyPatch(typeof(MonsterAI))]
public static class MonsterAIPatches
{
	[HarmonyPostfix]
	[HarmonyPatch(typeof(BaseAI), "Awake")]
	public static void AwakePostfix(BaseAI __instance)
	{
		if (__instance.GetComponent<Character>().IsTamed())
		{
			TamedGuildMob tameGuildMob;
			if (!__instance.TryGetComponent<TamedGuildMob>(out tameGuildMob))
			{
				tameGuildMob = __instance.gameObject.AddComponent<TamedGuildMob>();
			}
			// Young that will still grow and have no tamer recorded get a delayed search for the
			// nearest tamer.
			if (__instance.GetComponent<Growup>() && tameGuildMob.TamerID == 0L)
			{
				tameGuildMob.Invoke("FindNearestTamer", 3f);
			}
		}
	}

	[HarmonyPrefix]
	[HarmonyPatch(typeof(BaseAI), "UpdateAI")]
	public static bool UpdateAIPrefix(BaseAI __instance)
	{
		if (!__instance.m_nview.IsValid())
		{
			return true;
		}
		if (!__instance.m_nview.IsOwner())
		{
			return true;
		}
		TamedGuildMob component = __instance.GetComponent<TamedGuildMob>();
		if (component != null && component.Stance == GuildMobStance.Static)
		{
			__instance.StopMoving();
			// Returning false skips the original UpdateAI, so a Static mob neither moves nor runs
			// its normal AI.
			return false;
		}
		return true;
	}

	[HarmonyPrefix]
	[HarmonyPatch("UpdateAI")]
	public static bool UpdateAIPrefix(MonsterAI __instance, float dt)
	{
		if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner() || !__instance.m_character.m_tamed)
		{
			return true;
		}
		Character targetCreature = __instance.GetTargetCreature();
		if (targetCreature != null && targetCreature.IsPlayer() && TargetingPatches.IsPlayerGhost(targetCreature as Player))
		{
			TamedGuildMob component = __instance.GetComponent<TamedGuildMob>();
			if (component != null)
			{
				component.ClearGhostAggro();
			}
			else
			{
				// Without the component, the private target field and alert state are reset
				// through reflection instead.
				Traverse traverse = Traverse.Create(__instance);
				traverse.Field("m_targetCreature").SetValue(null);
				traverse.Method("SetAlerted", new object[] { false }).GetValue();
			}
		}
		TamedGuildMob tamedGuildMob = __instance.GetComponent<TamedGuildMob>();
		if (tamedGuildMob != null)
		{
			tamedGuildMob.UpdateSwarmAggro(dt);
			tamedGuildMob.UpdateStanceBehavior(dt);
		}
		// Always true, so the original MonsterAI update still runs after the guild logic.
		return true;
	}
}
