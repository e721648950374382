/*
 * Harmony transpilers that pass each newly instantiated creature through a hook so it picks up
 * guild data from the object that spawned it. Each transpiler finds the generic
 * Instantiate<GameObject>(prefab, Vector3, Quaternion) call and inserts, right after it, a load of
 * the patched instance and a call to the hook. The hook takes the spawned GameObject and that
 * instance and returns the same object, so the stack the original code expects is unchanged.
 * Offspring inherit the parent's guild, grown adults inherit guild and obedience from the young
 * form, and hatched creatures copy the egg's tamed flag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TameGuildWars;

public static class ProcreationPatches
{
	[HarmonyPatch(typeof(Procreation), "Procreate")]
	public static class InterceptProcreationAddGuild
	{
		/// <summary>
		/// Runs right after the offspring is instantiated; the child passes through unchanged when
		/// it has no Character or the parent has no TamedGuildMob.
		/// </summary>
		private static GameObject OnCreateChild(GameObject child, Procreation procreation)
		{
			Character character;
			if (!child.TryGetComponent<Character>(out character))
			{
				return child;
			}
			TamedGuildMob tameGuildMob;
			if (!procreation.gameObject.TryGetComponent<TamedGuildMob>(out tameGuildMob))
			{
				return child;
			}
			if (!child.TryGetComponent<TamedGuildMob>(out _))
			{
				child.AddComponent<TamedGuildMob>();
			}
			// Obedience is passed as -1 and the flag as true here, unlike the grow-up hook, which
			// forwards the young form's Obedience and false.
			child.GetComponent<TamedGuildMob>().inheritGuild(tameGuildMob, -1f, true);
			return child;
		}

		[HarmonyTranspiler]
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo procreationHook = AccessTools.DeclaredMethod(typeof(InterceptProcreationAddGuild), "OnCreateChild");
			// First throws if no generic three-argument Instantiate with Vector3 and Quaternion
			// exists; the match is closed over GameObject so OperandIs compares against the exact
			// call in the IL.
			MethodInfo instantiator = typeof(UnityEngine.Object).GetMethods().First(m => m.Name == "Instantiate" && m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType == typeof(Vector3) && m.GetParameters()[2].ParameterType == typeof(Quaternion) && m.ContainsGenericParameters)
				.MakeGenericMethod(typeof(GameObject));
			List<CodeInstruction> list = new List<CodeInstruction>(instructions);
			// Only the first matching Instantiate call in Procreate gets the hook.
			bool setProcHook = true;
			for (int i = 0; i < list.Count; i++)
			{
				if (setProcHook && list[i].opcode == OpCodes.Call && list[i].OperandIs(instantiator))
				{
					yield return list[i];
					yield return new CodeInstruction(OpCodes.Ldarg_0);
					yield return new CodeInstruction(OpCodes.Call, procreationHook);
					setProcHook = false;
					// Advances past the call so the yield below emits the following instruction
					// instead of repeating the call.
					i++;
				}
				yield return list[i];
			}
		}
	}

	[HarmonyPatch(typeof(Growup), "GrowUpdate")]
	public static class InterceptGrowup
	{
		private static GameObject OnGrowup(GameObject adult, Growup growup)
		{
			Character character;
			if (!adult.TryGetComponent<Character>(out character))
			{
				return adult;
			}
			TamedGuildMob tameGuildMob;
			if (!growup.gameObject.TryGetComponent<TamedGuildMob>(out tameGuildMob))
			{
				return adult;
			}
			if (!adult.TryGetComponent<TamedGuildMob>(out TamedGuildMob component))
			{
				component = adult.AddComponent<TamedGuildMob>();
			}
			// The adult takes both the guild and the young form's current Obedience.
			component.inheritGuild(tameGuildMob, tameGuildMob.Obedience, false);
			return adult;
		}

		[HarmonyTranspiler]
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo growupHook = AccessTools.DeclaredMethod(typeof(InterceptGrowup), "OnGrowup");
			MethodInfo instantiator = typeof(UnityEngine.Object).GetMethods().First(m => m.Name == "Instantiate" && m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType == typeof(Vector3) && m.GetParameters()[2].ParameterType == typeof(Quaternion) && m.ContainsGenericParameters)
				.MakeGenericMethod(typeof(GameObject));
			// Unlike the procreation transpiler, every matching Instantiate call here is followed
			// by the hook.
			foreach (CodeInstruction code in instructions)
			{
				yield return code;
				if (code.opcode != OpCodes.Call || !code.OperandIs(instantiator))
				{
					continue;
				}
				yield return new CodeInstruction(OpCodes.Ldarg_0);
				yield return new CodeInstruction(OpCodes.Call, growupHook);
			}
		}
	}

	[HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
	public static class InterceptEggGrowup
	{
		private static GameObject OnEggGrowup(GameObject adult, EggGrow growup)
		{
			Character character = adult.GetComponent<Character>();
			if (character == null)
			{
				return adult;
			}
			// Tamed state comes from the egg before the guild component is attached, so a creature
			// hatched untamed still gets a TamedGuildMob.
			character.SetTamed(growup.m_tamed);
			if (!adult.TryGetComponent<TamedGuildMob>(out TamedGuildMob tamedGuildMob))
			{
				tamedGuildMob = adult.AddComponent<TamedGuildMob>();
			}
			// A hatchling that still has to grow and has no tamer yet is started from the egg
			// through EggStart.
			if (adult.GetComponent<Growup>() != null && tamedGuildMob.TamerID == 0L)
			{
				tamedGuildMob.EggStart(growup);
			}
			return adult;
		}

		[HarmonyTranspiler]
		private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			MethodInfo growupHook = AccessTools.DeclaredMethod(typeof(InterceptEggGrowup), "OnEggGrowup");
			MethodInfo instantiator = typeof(UnityEngine.Object).GetMethods().First(m => m.Name == "Instantiate" && m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType == typeof(Vector3) && m.GetParameters()[2].ParameterType == typeof(Quaternion) && m.ContainsGenericParameters)
				.MakeGenericMethod(typeof(GameObject));
			foreach (CodeInstruction code in instructions)
			{
				yield return code;
				if (code.opcode != OpCodes.Call || !code.OperandIs(instantiator))
				{
					continue;
				}
				yield return new CodeInstruction(OpCodes.Ldarg_0);
				yield return new CodeInstruction(OpCodes.Call, growupHook);
			}
		}
	}
}
