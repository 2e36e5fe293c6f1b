using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BelvoTec;

// Lets the block button cut a running attack off, and tells the other clients to blend the
// character out of its attack animation.
internal static class AttackCancel
{
	private const float BlendSeconds = 0.1f;

	private const float WindupWait = 0.2f;

	private const string Rpc = "BelvoTec_AttackCancel";

	private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");
	private static readonly int Movement = Animator.StringToHash("Base Layer.Movement");
	private static readonly int UpperBodyIdle = Animator.StringToHash("upperbody.None");
	private static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimator = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
	private static readonly AccessTools.FieldRef<Character, bool> Blocking = AccessTools.FieldRefAccess<Character, bool>("m_blocking");
	private static readonly AccessTools.FieldRef<Character, bool> AttackHold = AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
	private static readonly AccessTools.FieldRef<Character, bool> SecondaryAttackHold = AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");
	private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
	private static readonly AccessTools.FieldRef<Humanoid, Attack> PreviousAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_previousAttack");
	private static readonly AccessTools.FieldRef<Player, float> QueuedAttack = AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
	private static readonly AccessTools.FieldRef<Player, float> QueuedSecondAttack = AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");

	private static readonly AccessTools.FieldRef<Attack, float> AttackTime = AccessTools.FieldRefAccess<Attack, float>("m_time");
	/// <summary>
	/// Attacks whose trigger has run. They are held weakly, so finished attacks are not kept alive.
	/// </summary>
	private static readonly ConditionalWeakTable<Attack, object> Landed = new ConditionalWeakTable<Attack, object>();

	// Attacks that were cut off; their trigger is skipped.
	private static readonly ConditionalWeakTable<Attack, object> Cancelled = new ConditionalWeakTable<Attack, object>();
	private static readonly object Marker = new object();

	// The local player's next attack is held off until then.
	internal static float AttackAllowedAt;
	private static bool holdIgnored;

	internal static bool IsCancelled(Attack attack)
	{
		return attack != null && Cancelled.TryGetValue(attack, out _);
	}

	internal static void MarkCancelled(Attack attack)
	{
		// ConditionalWeakTable.Add throws on a key already present.
		if (attack != null && !Cancelled.TryGetValue(attack, out _))
		{
			Cancelled.Add(attack, Marker);
		}
	}

	private static bool CanCancel(Player player)
	{
		return CurrentAttack.Invoke(player) != null
			&& player.InAttack() && !player.IsDead() && !player.InDodge() && !player.InPlaceMode()
			&& !player.IsEncumbered() && !player.InMinorAction() && !player.IsStaggering();
	}

	private static void Cancel(Player player)
	{
		Attack attack = CurrentAttack.Invoke(player);
		attack.Stop();
		MarkCancelled(attack);
		QueuedBowRelease.Forget(attack);
		// Queued presses are cleared too, so a buffered press can't start a new attack right after
		// the cut.
		PreviousAttack.Invoke(player) = null;
		CurrentAttack.Invoke(player) = null;
		QueuedAttack.Invoke(player) = 0f;
		QueuedSecondAttack.Invoke(player) = 0f;
		// An attack whose trigger ran waits out the rest of its animation. One cut during its
		// windup waits WindupWait.
		AttackAllowedAt = Time.time + (Landed.TryGetValue(attack, out _) ? Remaining(CharacterAnimator.Invoke(player), AttackTime.Invoke(attack)) : WindupWait);
		// An attack with no animation name sends an empty string, and Interrupt then resets no
		// triggers.
		player.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, Rpc, attack.m_attackAnimation ?? "");
	}

	// How much longer the attack animation would run, judged from the time spent in it and
	// how far through it each layer is; never less than WindupWait.
	private static float Remaining(Animator animator, float elapsed)
	{
		float remaining = WindupWait;
		if (!animator)
		{
			return remaining;
		}
		for (int layer = 0; layer < animator.layerCount; layer++)
		{
			AnimatorStateInfo info = State(animator, layer);
			float time = Mathf.Clamp01(info.normalizedTime);
			// The time > 0 check keeps the division below from dividing by zero.
			if (info.tagHash == AttackTag && time > 0f)
			{
				// elapsed / time is the animation's full length. For example, 0.3 s in at 25%
				// gives 0.75 * 0.3 / 0.25 = 0.9 s left.
				remaining = Mathf.Max(remaining, (1f - time) * elapsed / time);
			}
		}
		return remaining;
	}

	private static AnimatorStateInfo State(Animator animator, int layer)
	{
		// During a transition the state being entered is the one that counts.
		return animator.IsInTransition(layer) ? animator.GetNextAnimatorStateInfo(layer) : animator.GetCurrentAnimatorStateInfo(layer);
	}

	private static void Interrupt(Player player, string animation)
	{
		Animator animator = CharacterAnimator.Invoke(player);
		if (!animator)
		{
			return;
		}
		if (!string.IsNullOrEmpty(animation))
		{
			// The cut attack's pending triggers are reset so they can't start it again.
			foreach (AnimatorControllerParameter parameter in animator.parameters.Where(parameter => parameter.type == AnimatorControllerParameterType.Trigger && parameter.name.StartsWith(animation)))
			{
				animator.ResetTrigger(parameter.nameHash);
			}
		}
		Blend(animator, 0, Movement);
		int body = animator.GetLayerIndex("upperbody");
		// Layer 0 is already handled above, and -1 means there is no such layer.
		if (body > 0)
		{
			Blend(animator, body, UpperBodyIdle);
		}
	}

	// Leaves the attack states rather than jumping to them; a hard cut reads as stutter.
	private static void Blend(Animator animator, int layer, int state)
	{
		if (State(animator, layer).tagHash == AttackTag && animator.HasState(layer, state))
		{
			animator.CrossFadeInFixedTime(state, BlendSeconds, layer);
		}
	}

	// Other clients are told to blend the character out of its attack animation.
	[HarmonyPatch(typeof(Player), "Awake")]
	internal static class Register
	{
		private static void Postfix(Player __instance)
		{
			ZNetView view = __instance.GetComponent<ZNetView>();
			if (view != null)
			{
				view.Register<string>(Rpc, (long sender, string animation) => { Interrupt(__instance, animation); });
			}
		}
	}

	// Starting to block during an attack cancels it; the attack buttons are then ignored
	// until both are let go.
	[HarmonyPatch(typeof(Player), "SetControls")]
	internal static class Controls
	{
		private static void Prefix(Player __instance, out bool __state)
		{
			// Blocking as it was before this update, so only the moment blocking starts cancels an
			// attack.
			__state = Blocking.Invoke(__instance);
		}

		private static void Postfix(Player __instance, bool __state)
		{
			if (__instance != Player.m_localPlayer)
			{
				return;
			}
			if (Plugin.AttackCancelEnabled.Value && !__state && Blocking.Invoke(__instance) && CanCancel(__instance))
			{
				Cancel(__instance);
				holdIgnored = true;
			}
			if (!holdIgnored)
			{
				return;
			}
			// Release is checked before the holds are forced off below; otherwise it would always
			// read as released.
			if (!AttackHold.Invoke(__instance) && !SecondaryAttackHold.Invoke(__instance))
			{
				holdIgnored = false;
			}
			AttackHold.Invoke(__instance) = false;
			SecondaryAttackHold.Invoke(__instance) = false;
		}
	}

	// Holds the local player's next attack off until AttackAllowedAt.
	[HarmonyPatch(typeof(Humanoid), "StartAttack")]
	internal static class Waiting
	{
		private static bool Prefix(Humanoid __instance, ref bool __result)
		{
			// Only the local player is held off. A false result reports that no attack started.
			if (__instance != Player.m_localPlayer || Time.time >= AttackAllowedAt)
			{
				return true;
			}
			__result = false;
			return false;
		}
	}

	[HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
	internal static class SkipCancelled
	{
		// A pending bow release is checked before the trigger, and cancelled attacks don't
		// trigger at all.
		[HarmonyPriority(Priority.VeryHigh)]
		private static bool Prefix(Attack __instance)
		{
			// BeforeTrigger runs first, so an attack it cancels is skipped by the check on the
			// next line in the same call.
			QueuedBowRelease.BeforeTrigger(__instance);
			return !IsCancelled(__instance);
		}

		private static void Postfix(Attack __instance, bool __runOriginal)
		{
			// __runOriginal is false when a prefix skipped the trigger, so only triggers that ran
			// mark an attack as landed.
			if (__runOriginal && !Landed.TryGetValue(__instance, out _))
			{
				Landed.Add(__instance, Marker);
			}
		}
	}
}
