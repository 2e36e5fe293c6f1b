using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BelvoTec
{
    /// <summary>A returning throwable weapon and its flight and catch settings, registered by prefab name.</summary>
    internal sealed class Returning
    {
        internal string Prefab;
        internal float MaxFlightSeconds;
        internal float SpinPerSecond;
        internal float RollPerSecond;
        internal Func<Transform, string, GameObject> Model;
        internal string CatchState;
        internal float CatchPeak;
        internal bool AlignToHand;
        internal bool PointFirst;

        private static readonly Dictionary<string, Returning> all = new Dictionary<string, Returning>();

        internal static void Register(Returning weapon)
        {
            // Registering a prefab name again replaces the earlier entry, so lookups see the last
            // one.
            all[weapon.Prefab] = weapon;
            Plugin.OwnWeapons.Add(weapon.Prefab);
        }

        /// <summary>Behavior by prefab name.</summary>
        internal static Returning Get(string prefab)
        {
            // Dictionary.TryGetValue throws on a null key, hence the check; null or unknown names
            // return null.
            return prefab != null && all.TryGetValue(prefab, out Returning w) ? w : null;
        }

        /// <summary>The weapon a held item belongs to, if it is one of ours.</summary>
        internal static Returning Of(ItemDrop.ItemData item)
        {
            // Matched by drop prefab name; a null item or one without a drop prefab returns null.
            return item?.m_dropPrefab != null ? Get(item.m_dropPrefab.name) : null;
        }
    }
}
