// Stand-in for Epic Loot: its effect definitions (with the Throwable effect's excluded items) and the MultiShot
// effect, which fires extra projectiles from its own Harmony prefix on Attack.OnAttackTrigger.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace EpicLoot
{
    [BepInPlugin(Guid, "Epic Loot", "0.1.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        public const string Guid = "randyknapp.mods.epicloot";

        private void Awake()
        {
            MagicItemEffectDefinitions.Initialize();
            new Harmony(Guid).PatchAll(typeof(EpicLootPlugin).Assembly);
        }
    }

    public class MagicItemEffectRequirements
    {
        public List<string> ExcludedItemNames = new List<string>();
    }

    public class MagicItemEffectDefinition
    {
        public string Type;
        public MagicItemEffectRequirements Requirements = new MagicItemEffectRequirements();
    }

    public static class MagicItemEffectDefinitions
    {
        public static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions = new Dictionary<string, MagicItemEffectDefinition>();

        // Builds the definitions afresh each time.
        public static void Initialize()
        {
            AllDefinitions.Clear();
            foreach (string type in new[] { "MultiShot", "Throwable" })
                AllDefinitions[type] = new MagicItemEffectDefinition { Type = type };
        }
    }
}

namespace EpicLoot.MagicItemEffects
{
    // A weapon has the effect when its custom data holds Key; each triggered attack then fires Extra more bursts.
    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    public static class MultiShot
    {
        public const string Key = "EpicLoot.MultiShot";
        public const int Extra = 2;
        public static int ExtraShots;

        [HarmonyPrefix]
        public static void Attack_OnAttackTrigger_Prefix(Attack __instance)
        {
            var weapon = __instance.m_weapon;
            if (weapon?.m_customData == null || !weapon.m_customData.ContainsKey(Key) || __instance.m_attackType != Attack.AttackType.Projectile) return;
            for (int i = 0; i < Extra; i++)
            {
                __instance.FireProjectileBurst();
                ExtraShots++;
            }
        }
    }
}
