// Stand-in for Potato Tweaks: only its upgrade glow settings, in its own potato.tweaks.cfg.
using BepInEx;
using BepInEx.Configuration;

namespace PotatoTweaks
{
    [BepInPlugin("potato.tweaks", "Potato Tweaks", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> UpgradeGlow;
        public static ConfigEntry<float> UpgradeGlowStrength;

        private void Awake()
        {
            UpgradeGlow = Config.Bind("2 - Visual effects", "Upgrade glow", true, "Upgraded items glow.");
            UpgradeGlowStrength = Config.Bind("2 - Visual effects", "Upgrade glow strength", 1f, "How strongly upgraded items glow (1: as made).");
        }
    }
}
