using HarmonyLib;
using UnityEngine;

namespace BelvoTec;

// Field accessors shared by the bow patches.
internal static class Bows
{
	internal static readonly AccessTools.FieldRef<Character, bool> AttackHold = AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
	internal static readonly AccessTools.FieldRef<Character, bool> Blocking = AccessTools.FieldRefAccess<Character, bool>("m_blocking");
	internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
}

// Holds a bow's release back while an attack is still running or the next one is held off,
// for up to MaxWait seconds, so a fast shot isn't lost; a release that goes through after
// waiting is tracked until its shot triggers.
[HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
internal static class BowRelease
{
	private static readonly AccessTools.FieldRef<Humanoid, float> DrawTime = AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");
	private const float MaxWait = 1f;
	private static float releaseBy = -1f;

	/// <summary>
	/// Records the button as the game saw it, so the Postfix can put it back.
	/// </summary>
	private static void Prefix(Player __instance, out DrawState __state)
	{
		__state = new DrawState
		{
			AttackHeld = Bows.AttackHold.Invoke(__instance)
		};
		if (__instance != Player.m_localPlayer)
		{
			return;
		}
		// Off, and nothing left over from before the setting was turned off.
		if (!Plugin.KeepFastShots.Value)
		{
			releaseBy = -1f;
			return;
		}
		// Not drawn: nothing to release.
		if (DrawTime.Invoke(__instance) <= 0f)
		{
			releaseBy = -1f;
			return;
		}
		// releaseBy is -1 when no release waits; otherwise it is the time by which the release
		// goes through.
		bool queued = releaseBy >= 0f;
		// Still drawing, and no release waiting.
		if (!queued && __state.AttackHeld)
		{
			return;
		}
		// Wait while an attack runs or the next one is held off.
		if (__instance.InAttack() || Time.time < AttackCancel.AttackAllowedAt)
		{
			// A release at 5.0 s is held until 6.0 s, then goes through even if the attack still
			// runs.
			if (!queued || Time.time < releaseBy)
			{
				if (!queued)
				{
					releaseBy = Time.time + MaxWait;
				}
				// The game keeps seeing the button held meanwhile.
				Bows.AttackHold.Invoke(__instance) = true;
				return;
			}
		}
		releaseBy = -1f;
		// The button is shown as let go so the game fires. The current attack is noted so a new
		// one can be told apart afterwards.
		Bows.AttackHold.Invoke(__instance) = false;
		__state.QueuedRelease = queued;
		__state.PreviousAttack = Bows.CurrentAttack.Invoke(__instance);
	}

	private struct DrawState
	{
		internal bool AttackHeld;
		internal bool QueuedRelease;
		internal Attack PreviousAttack;
	}

	// Puts the button back the way the game saw it, and tracks the bow attack a release that
	// had waited started.
	private static void Postfix(Player __instance, DrawState __state)
	{
		Bows.AttackHold.Invoke(__instance) = __state.AttackHeld;
		if (!__state.QueuedRelease)
		{
			return;
		}
		Attack attack = Bows.CurrentAttack.Invoke(__instance);
		// Only a new bow attack started by this release is tracked.
		if (attack != null && attack != __state.PreviousAttack && attack.GetWeapon()?.m_shared.m_skillType == Skills.SkillType.Bows)
		{
			QueuedBowRelease.Track(__instance, attack);
		}
	}
}

// A tracked release is taken back if, before its shot triggers, the player's attack or weapon
// changes, the player blocks or dies, or the world is left.
[HarmonyPatch]
internal static class QueuedBowRelease
{
	private static Player queuedPlayer;
	private static Attack queuedAttack;

	/// <summary>
	/// One release is tracked at a time; a later one replaces it.
	/// </summary>
	internal static void Track(Player player, Attack attack)
	{
		queuedPlayer = player;
		queuedAttack = attack;
	}

	// An attack cancelled elsewhere is no longer tracked.
	internal static void Forget(Attack attack)
	{
		if (attack == queuedAttack)
		{
			Clear();
		}
	}

	private static void Clear()
	{
		queuedPlayer = null;
		queuedAttack = null;
	}

	private static void Check()
	{
		if (queuedAttack == null)
		{
			return;
		}
		// Still the local player's swing with the same weapon, and not blocking.
		if (queuedPlayer && queuedPlayer == Player.m_localPlayer && !queuedPlayer.IsDead() && Bows.CurrentAttack.Invoke(queuedPlayer) == queuedAttack && queuedPlayer.GetCurrentWeapon() == queuedAttack.GetWeapon() && !Bows.Blocking.Invoke(queuedPlayer))
		{
			return;
		}
		CancelPending();
	}

	private static void CancelPending()
	{
		if (queuedAttack == null)
		{
			return;
		}
		// Marked first so its trigger is skipped, then aborted and stopped.
		AttackCancel.MarkCancelled(queuedAttack);
		queuedAttack.Abort();
		queuedAttack.Stop();
		Clear();
	}

	// Checked once more right before an attack triggers; the tracked one is done with then.
	internal static void BeforeTrigger(Attack attack)
	{
		Check();
		// Check may already have cleared it. Otherwise the attack about to trigger stops being
		// tracked here.
		if (attack == queuedAttack)
		{
			Clear();
		}
	}

	// Leaving the world drops a pending shot.
	[HarmonyPatch(typeof(ZNet), "Shutdown")]
	[HarmonyPrefix]
	private static void Leaving()
	{
		CancelPending();
	}

	// Checked each time the controls are set.
	[HarmonyPatch(typeof(Player), "SetControls")]
	[HarmonyPostfix]
	private static void ControlsUpdated(Player __instance)
	{
		// Also checked when the tracked player is no longer the local one, so a stale release is
		// dropped on any player's call.
		if (__instance == queuedPlayer || queuedPlayer != Player.m_localPlayer)
		{
			Check();
		}
	}
}
