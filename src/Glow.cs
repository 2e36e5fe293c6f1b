/*
 * Finds the Tweaks plugin in BepInEx's table of loaded plugins, reads its glow toggle and strength
 * entries, and turns them into a single factor. Watch must run once to hook both entries. After
 * that, each setting change calls Apply, which pushes the factor to the axe's emission, to Changed
 * subscribers and to every live Lamp. Lamps add themselves to a shared set on Awake and remove
 * themselves on OnDestroy.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace BelvoTec
{
    /// <summary>
    /// The Tweaks pack's glow settings, read if that pack is loaded: one factor everything glowing
    /// multiplies by, 1.0 without it.
    /// </summary>
    internal static class Glow
    {
        private static readonly string[] Sections = {"2 - Visual effects", "7 - Visual effects"};
        private const string TweaksId = "potato.tweaks";

        /// <summary>
        /// Live Lamp components that Apply retunes; the lamps add and remove themselves.
        /// </summary>
        private static readonly HashSet<Lamp> lamps = new HashSet<Lamp>();

        internal static event Action<float> Changed;

        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<float> strength;

        /// <summary>
        /// Stays at 1 when the plugin or either entry is missing or the toggle is off; a negative
        /// strength is clamped to 0.
        /// </summary>
        internal static float Factor =>
            enabled == null || strength == null || !enabled.Value ? 1f : Mathf.Max(0f, strength.Value);

        internal static void Watch()
        {
            if (Chainloader.PluginInfos.TryGetValue(TweaksId, out var info) && info.Instance)
            {
                var config = info.Instance.Config;
                foreach (var section in Sections)
                {
                    // The first section that holds the toggle wins, and the strength is looked up
                    // in that same section only.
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

            // Runs even without the plugin, so listeners and lamps still receive the factor of 1.
            Apply();
        }

        /// <summary>Re-reads the value and tells every open listener, so live slider drags retune.</summary>
        internal static void Apply()
        {
            var factor = Factor;
            KrakenAxe.ApplyGlow(factor);
            Changed?.Invoke(factor);
            foreach (var lamp in lamps)
            {
                if (lamp)
                {
                    lamp.Set(factor);
                }
            }
        }

        /// <summary>
        /// A light whose intensity is <see cref="Base"/> times the glow factor, switched off at zero.
        /// </summary>
        internal sealed class Lamp : MonoBehaviour
        {
            public float Base = 0.6f;

            private Light light;

            private void Awake()
            {
                light = GetComponent<Light>();
                lamps.Add(this);
                // Takes the current factor at once instead of waiting for the next setting change.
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
                // A factor at or below 0.001 switches the light off instead of leaving it faintly
                // on.
                light.enabled = factor > 0.001f;
            }
        }
    }
}
