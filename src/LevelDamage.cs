/*
 * Scales weapon damage by a factor tied to item quality for three items, matched by their shared
 * name token. Factor looks the item up and indexes its array by quality. The Harmony postfix on
 * GetDamage multiplies the returned damage by that factor, and the axe's ice burst uses the same
 * Factor.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BelvoTec
{
    /// <summary>
    /// A damage factor per upgrade level for the listed items, applied to GetDamage's result.
    /// </summary>
    internal static class LevelDamage
    {
        private static readonly Dictionary<string, float[]> Factors = new Dictionary<string, float[]>
        {
            {"$item_potato_rage_of_hanaq", new[] {1f, 1f, 1f, 1f, 1.5f}},
            {"$item_potato_kraken_axe", new[] {1f, 1f, 1f, 1.25f, 1.5f}},
            {"$item_potato_thryms_pair", new[] {1f, 1f, 1f, 1.25f, 1.5f}}
        };

        internal static float Factor(ItemDrop.ItemData item, int quality)
        {
            // Quality is clamped into the array: for the Kraken Axe, quality 3 gives 1.25, quality
            // 4 gives 1.5, and 9 clamps to index 4, giving 1.5. Unlisted or null items get 1.
            return item?.m_shared == null || !Factors.TryGetValue(item.m_shared.m_name, out var factors)
                ? 1f
                : factors[Mathf.Clamp(quality, 0, factors.Length - 1)];
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new[] {typeof(int), typeof(float)})]
        internal static class ByLevel
        {
            private static void Postfix(ItemDrop.ItemData __instance, int quality,
                ref HitData.DamageTypes __result)
            {
                var factor = Factor(__instance, quality);
                // A factor of exactly 1 leaves the result untouched.
                if (factor != 1f)
                {
                    __result.Modify(factor);
                }
            }
        }
    }
}
