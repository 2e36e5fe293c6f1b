using System.Reflection;
using HarmonyLib;

namespace BelvoTec;

[HarmonyPatch]
internal static class TripleShotCancel
{
	/// <summary>
	/// Filled by Prepare, which Harmony calls before TargetMethod.
	/// </summary>
	private static MethodBase target;

	// Epic Loot's MultiShot dispatches its extra shots from
	// MultiShot.Attack_OnAttackTrigger_Prefix. Skip it when the
	// attack has been cancelled. Bundles without EpicLoot simply
	// never load this patch.
	private static bool Prepare()
	{
		var t = AccessTools.TypeByName("EpicLoot.MagicItemEffects.MultiShot");
		target = t == null
			? null
			: AccessTools.Method(t, "Attack_OnAttackTrigger_Prefix");
		// False tells Harmony to skip this patch, so TargetMethod never returns null.
		return target != null;
	}

	private static MethodBase TargetMethod() => target;

	// High priority skips the multi-shot dispatch outright.
	[HarmonyPriority(Priority.First)]
	private static bool Prefix(Attack __0)
		=> !AttackCancel.IsCancelled(__0);
}
