using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace BelvoTec
{
	/// <summary>
	/// Diagnostics for projectile flight. Its patches are disabled.
	/// </summary>
	internal static class Flight
	{
		internal const bool Diagnostics =
#if FASTSWAP_DIAG
			true;
#else
			false;
#endif

		private sealed class Track
		{
			public Vector3 Start;
			public float Time;
			public string Name;
			public float Peak;
		}

		private static readonly Dictionary<Projectile, Track> tracks = new();

		private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
			AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

		private static readonly AccessTools.FieldRef<Projectile, Vector3> Velocity =
			AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");

		/// <summary>Formats a number for the log.</summary>
		private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

		[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
		private static class Launched
		{
			private static bool Prepare() => false;

			private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item, Vector3 velocity)
			{
			}
		}

		[HarmonyPatch(typeof(Projectile), nameof(Projectile.FixedUpdate))]
		private static class Flying
		{
			private static bool Prepare() => false;

			private static void Postfix(Projectile __instance)
			{
			}
		}

		[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
		private static class Landed
		{
			private static bool Prepare() => false;

			private static void Prefix(Projectile __instance, Collider collider)
			{
			}
		}
	}
}
