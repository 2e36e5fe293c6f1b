using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BelvoTec
{
	/// <summary>
	/// Makes weapon and shield swaps of the local player instant. The minor-action slowdown is
	/// lifted while a swap runs, sprinting no longer clears a queue of swaps, and an attack can
	/// cut a running swap short. Stays out of the way when the other fast-swap mod is loaded.
	/// </summary>
	internal static class FastSwap
	{
		internal const string OtherModId = "com.skarif.fastswap";

		private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> Queue =
			AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");

		private static readonly AccessTools.FieldRef<Player, string> ActionAnimation =
			AccessTools.FieldRefAccess<Player, string>("m_actionAnimation");

		private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
			AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

		/// <summary>
		/// Longest time, in seconds, a swap counts as running once it has started.
		/// </summary>
		private const float SwapCap = 2.5f;

		/// <summary>
		/// How long after a swap was cut short the local player is not treated as being in a
		/// minor action, so the attack that cut it can start.
		/// </summary>
		private const float InterruptSeconds = 1f;

		private static float swapStarted = -1f;
		private static float lastSlowdown = -1f;
		private static float interruptUntil = -1f;
		private static float swapEnded = -1f;
		private static bool swapActive;
		private static bool sawSlowdown;

		/// <summary>
		/// How long, after its last slowdown, a swap stays open before being declared done.
		/// </summary>
		private const float SettledSeconds = 0.25f;

		/// <summary>True only in diagnostics builds.</summary>
		internal const bool Diagnostics =
#if FASTSWAP_DIAG
			true;
#else
			false;
#endif

		/// <summary>Frames slowed during a swap, for the log.</summary>
		private static int slowFrames;

		/// <summary>Frames the slowdown was lifted, for the log.</summary>
		private static int liftedFrames;

		/// <summary>Frames slowed outside any swap, and when that began.</summary>
		private static int outsideFrames;

		private static float outsideStarted = -1f;
		private static string outsideClips;

		private static void OutsideSlowdown(Player player)
		{
			if (outsideFrames++ > 0)
			{
				return;
			}

			outsideStarted = Time.time;
			outsideClips = Clips(player);
		}

		private static void EndOutsideSlowdown()
		{
			if (outsideFrames == 0)
			{
				return;
			}

			string since = swapEnded < 0f
				? "no switch yet"
				: $"{outsideStarted - swapEnded:0.00} s after the last switch ended";
			Plugin.Log.LogInfo($"[Swap] slowed outside a switch for {Time.time - outsideStarted:0.00} s ({outsideFrames} frames), {since}; layer 1: {outsideClips}");
			outsideFrames = 0;
		}

		private static string Clips(Player player)
		{
			string Names(AnimatorClipInfo[] infos) =>
				infos == null || infos.Length == 0
					? "-"
					: string.Join("+", System.Array.ConvertAll(infos, i => i.clip ? i.clip.name : "?"));

			Animator animator = player.GetComponentInChildren<Animator>();
			if (!animator)
			{
				return "no animator";
			}

			string now = Names(animator.GetCurrentAnimatorClipInfo(1));
			if (!animator.IsInTransition(1))
			{
				return now;
			}

			string next = Names(animator.GetNextAnimatorClipInfo(1));
			return now + " -> " + next;
		}

		private static void StartSwap()
		{
			slowFrames = 0;
			liftedFrames = 0;
			swapActive = true;
			sawSlowdown = false;
			swapStarted = Time.time;
		}

		private static bool On(Character character) =>
			Plugin.FastSwapEnabled.Value && character &&
			character == Player.m_localPlayer &&
			!Chainloader.PluginInfos.ContainsKey(OtherModId);

		internal static bool HandItem(ItemDrop.ItemData item) =>
			item?.m_shared != null &&
			item.m_shared.m_itemType is
				ItemDrop.ItemData.ItemType.OneHandedWeapon or
				ItemDrop.ItemData.ItemType.TwoHandedWeapon or
				ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or
				ItemDrop.ItemData.ItemType.Bow or
				ItemDrop.ItemData.ItemType.Shield or
				ItemDrop.ItemData.ItemType.Torch or
				ItemDrop.ItemData.ItemType.Tool;

		private static bool HandAction(Player.MinorActionData action) =>
			action != null && action.m_type != Player.MinorActionData.ActionType.Reload && HandItem(action.m_item);

		private static bool Swapping(Player player)
		{
			List<Player.MinorActionData> queue = Queue(player);
			if (queue is { Count: > 0 })
			{
				return HandAction(queue[0]);
			}

			return swapActive && Time.time - swapStarted < SwapCap;
		}

		/// <summary>
		/// Charges the configured stamina for a swap made while sprinting on the ground.
		/// Returns false when the player lacks the stamina.
		/// </summary>
		private static bool PaySprint(Player player)
		{
			if (!player.IsRunning() || !player.IsOnGround())
			{
				return true;
			}

			float drain = Plugin.FastSwapStamina.Value;
			if (drain <= 0f)
			{
				return true;
			}

			if (!player.HaveStamina(drain))
			{
				Hud.instance?.StaminaBarEmptyFlash();
				return false;
			}

			player.UseStamina(drain);
			return true;
		}

		/// <summary>
		/// Cuts a running swap short: the queued hand action is carried out at once, its
		/// animation is stopped, and for a moment the player no longer counts as being in a
		/// minor action, so the attack that asked for this can start.
		/// </summary>
		internal static void Interrupt(Player player)
		{
			if (!On(player) || !Plugin.FastSwapAttack.Value || !Swapping(player))
			{
				return;
			}

			List<Player.MinorActionData> queue = Queue(player);
			if (queue is { Count: > 0 } && HandAction(queue[0]))
			{
				Player.MinorActionData data = queue[0];
				queue.RemoveAt(0);
				if (data.m_type == Player.MinorActionData.ActionType.Equip)
				{
					player.EquipItem(data.m_item);
				}
				else
				{
					player.UnequipItem(data.m_item);
				}
			}

			string name = ActionAnimation(player);
			if (name != null)
			{
				Zanim(player)?.SetBool(name, false);
				ActionAnimation(player) = null;
			}

			swapActive = false;
			interruptUntil = Time.time + InterruptSeconds;
		}

		/// <summary>
		/// Tracks when a swap of the local player settles, and lifts the minor-action
		/// slowdown while the swap runs.
		/// </summary>
		[HarmonyPatch(typeof(Player), nameof(Player.InMinorActionSlowdown))]
		internal static class NoSlowdown
		{
			private static void Postfix(Player __instance, ref bool __result)
			{
				if (__instance != Player.m_localPlayer)
				{
					return;
				}

				// Diagnostics builds log slowdowns that happen outside any swap.
				if (Diagnostics)
				{
					if (__result && !swapActive)
					{
						OutsideSlowdown(__instance);
					}
					else
					{
						EndOutsideSlowdown();
					}
				}

				if (swapActive)
				{
					if (__result)
					{
						sawSlowdown = true;
						slowFrames++;
						lastSlowdown = Time.time;
					}
					else if (sawSlowdown
						? Time.time - lastSlowdown > SettledSeconds
						: Time.time - swapStarted > 0.5f)
					{
						swapActive = false;
						swapEnded = Time.time;
					}
				}

				if (!__result || !On(__instance) || !Swapping(__instance))
				{
					return;
				}

				__result = false;
				liftedFrames++;
			}
		}

		/// <summary>
		/// Keeps sprinting from clearing a queue that holds only hand swaps. The single
		/// action-queue clear in <c>CheckRun</c> is routed through <see cref="ClearForRun"/>.
		/// </summary>
		[HarmonyPatch(typeof(Player), nameof(Player.CheckRun))]
		internal static class KeepOnRun
		{
			private static readonly MethodInfo ClearMethod =
				AccessTools.Method(typeof(Humanoid), nameof(Humanoid.ClearActionQueue));

			private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
			{
				List<CodeInstruction> list = new(instructions);
				int replaced = 0;
				for (int i = 0; i < list.Count; i++)
				{
					if (!list[i].Calls(ClearMethod))
					{
						continue;
					}
					list[i].opcode = OpCodes.Call;
					list[i].operand = AccessTools.Method(typeof(KeepOnRun), nameof(ClearForRun));
					replaced++;
				}

				if (replaced != 1)
				{
					throw new System.InvalidOperationException(
						$"expected one action-queue clear in Player.CheckRun, found {replaced}");
				}

				return list;
			}

			private static void ClearForRun(Humanoid humanoid)
			{
				if (!(humanoid is Player { } player) || !On(player) || !Plugin.FastSwapSprint.Value)
				{
					Clear(humanoid);
					return;
				}

				List<Player.MinorActionData> queue = Queue(player);
				if (queue == null || queue.TrueForAll(HandAction))
				{
					return;
				}

				Clear(humanoid);
			}

			private static void Clear(Humanoid humanoid) => ClearMethod.Invoke(humanoid, null);
		}

		/// <summary>
		/// Starts timing a swap when a hand item is queued for equipping or unequipping, and
		/// charges sprint stamina for it. Without the stamina the queued swap is dropped.
		/// </summary>
		[HarmonyPatch]
		internal static class SprintCost
		{
			private static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(Player), nameof(Player.QueueEquipAction));
				yield return AccessTools.Method(typeof(Player), nameof(Player.QueueUnequipAction));
			}

			private static void Postfix(Player __instance, ItemDrop.ItemData item)
			{
				if (!On(__instance) || !HandItem(item))
				{
					return;
				}

				StartSwap();

				if (!Plugin.FastSwapSprint.Value || !__instance.IsRunning())
				{
					return;
				}

				List<Player.MinorActionData> queue = Queue(__instance);
				if (queue is not { Count: > 0 })
				{
					return;
				}

				Player.MinorActionData action = queue[queue.Count - 1];
				if (!ReferenceEquals(action.m_item, item))
				{
					return;
				}

				if (PaySprint(__instance))
				{
					return;
				}

				// No stamina: the swap does not happen.
				queue.Remove(action);
			}
		}

		/// <summary>
		/// Hiding and showing the hand items counts as a swap too, and costs sprint stamina
		/// while running.
		/// </summary>
		[HarmonyPatch]
		internal static class Sheath
		{
			private static IEnumerable<MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.HideHandItems));
				yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.ShowHandItems));
			}

			private static void Postfix(Humanoid __instance)
			{
				if (__instance is not Player { } player || !On(player))
				{
					return;
				}

				StartSwap();

				if (player.IsRunning() && Plugin.FastSwapSprint.Value)
				{
					PaySprint(player);
				}
			}
		}

		/// <summary>
		/// Cuts a running swap short when an attack is started.
		/// </summary>
		[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
		internal static class AttackInterrupts
		{
			private static void Prefix(Humanoid __instance)
			{
				if (__instance is Player player)
				{
					Interrupt(player);
				}
			}

			private static void Postfix(Humanoid __instance, bool __result)
			{
				// The local player's attack started, so the grace period ends.
				if (__result && __instance == Player.m_localPlayer)
				{
					interruptUntil = -1;
				}
			}
		}

		/// <summary>
		/// Cuts a running swap short when a bow draw is held.
		/// </summary>
		[HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
		internal static class BowInterrupts
		{
			private static void Prefix(Player __instance)
			{
				if (On(__instance) && Plugin.FastSwapAttack.Value && Bows.AttackHold(__instance) && Swapping(__instance))
				{
					Interrupt(__instance);
				}
			}
		}

		/// <summary>
		/// While the grace period after a cut swap lasts, the local player is not in a minor
		/// action.
		/// </summary>
		[HarmonyPatch(typeof(Player), nameof(Player.InMinorAction))]
		internal static class NotInAction
		{
			private static bool Prefix(Player __instance, ref bool __result)
			{
				if (Time.time >= interruptUntil || !On(__instance))
				{
					return true;
				}

				__result = false;
				return false;
			}
		}
	}
}
