/*
 * Ties the axe's glow to another plugin's settings: Watch looks up the two entries and subscribes
 * Apply to both, Apply pushes the current Factor to the axe's emission and to each registered
 * Lamp, and Lamps join the set on Awake and leave it on OnDestroy.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTec
{
    /// <summary>
    /// Follows the tweaks plugin's "Upgrade glow" settings, when that plugin is loaded: the
    /// axe's edge glow and its lamps take the glow strength while the glow is on, and full
    /// strength otherwise.
    /// </summary>
    internal static class Glow
    {
        private const string TweaksId = "potato.tweaks";
        /// <summary>
        /// Tried in order; the first section holding an "Upgrade glow" entry is used, and the
        /// strength is read from that same section.
        /// </summary>
        private static readonly string[] Sections = { "2 - Visual effects", "7 - Visual effects" };
        /// <summary>
        /// Null while the plugin or entry is missing, which makes Factor 1; once enabled, a
        /// strength of -0.5 gives 0 and 1.4 gives 1.4.
        /// </summary>
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> strength;
        private static readonly HashSet<Lamp> lamps = new HashSet<Lamp>();

        /// <summary>The multiplier for the axe's edge glow and its lamps.</summary>
        internal static float Factor =>
            enabled != null && strength != null && enabled.Value ? Mathf.Max(0f, strength.Value) : 1f;

        internal static void Watch()
        {
            // Without the plugin, or with its instance gone, nothing is subscribed, yet Apply
            // still runs once below.
            if (Chainloader.PluginInfos.TryGetValue(TweaksId, out PluginInfo info) && info.Instance)
            {
                ConfigFile config = info.Instance.Config;
                foreach (string section in Sections)
                {
                    if (enabled == null && config.TryGetEntry(section, "Upgrade glow", out enabled))
                    {
                        config.TryGetEntry(section, "Upgrade glow strength", out strength);
                    }
                }
                if (enabled != null)
                {
                    enabled.SettingChanged += (_, __) => Apply();
                }
                if (strength != null)
                {
                    strength.SettingChanged += (_, __) => Apply();
                }
            }
            Apply();
        }

        internal static void Apply()
        {
            float factor = Factor;
            KrakenAxe.ApplyGlow(factor);
            foreach (Lamp lamp in lamps)
            {
                // Skips lamps Unity has destroyed that are still in the set.
                if (lamp)
                {
                    lamp.Set(factor);
                }
            }
        }

        internal sealed class Lamp : MonoBehaviour
        {
            public float Base = 0.6f;
            private Light light;

            private void Awake()
            {
                light = GetComponent<Light>();
                lamps.Add(this);
                // Applies the current factor at once, so a lamp spawned after a change matches the
                // rest.
                Set(Factor);
            }

            private void OnDestroy()
            {
                lamps.Remove(this);
            }

            internal void Set(float factor)
            {
                if (!light)
                {
                    return;
                }
                light.intensity = Base * factor;
                // A factor of 0 turns the light off; with Base 0.6 and factor 1.4 the intensity is
                // 0.84.
                light.enabled = factor > 0.001f;
            }
        }
    }
}
