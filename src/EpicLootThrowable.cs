using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace BelvoTec
{
    /// <summary>
    /// Keeps the mod's own throwing weapons out of Epic Loot's "Throwable" enchantment by
    /// adding their names to the effect's excluded items once Epic Loot has built its
    /// definitions. Without Epic Loot the Prepare gate skips the patch.
    /// </summary>
    internal static class EpicLootThrowable
    {
        /// <summary>
        /// Whether Epic Loot is loaded, found by its plugin id.
        /// </summary>
        private static bool EpicLoot => Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot");

        /// <summary>
        /// A set, so each name is added at most once per run.
        /// </summary>
        internal static readonly HashSet<string> ThrowingWeapons = new HashSet<string>();

        [HarmonyPatch]
        internal static class NoThrowableRoll
        {
            /// <summary>
            /// Found by name, so the mod loads without Epic Loot present.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod() =>
                AccessTools.Method(AccessTools.TypeByName("EpicLoot.MagicItemEffectDefinitions"), "Initialize");
            private static bool Prepare() => EpicLoot && TargetMethod() != null;
            private static void Postfix() => Exclude();

            internal static void Exclude()
            {
                // Checked again because Exclude is internal and can run outside the patch.
                if (!EpicLoot) return;
                IDictionary all = (AccessTools.Field(AccessTools.TypeByName("EpicLoot.MagicItemEffectDefinitions"), "AllDefinitions")
                    ?.GetValue(null)) as IDictionary;
                // Without a Throwable effect there is nothing to exclude from.
                if (all == null || !all.Contains("Throwable")) return;
                object throwable = all["Throwable"];
                object requirements = AccessTools.Field(throwable.GetType(), "Requirements")?.GetValue(throwable);
                if (requirements == null) return;
                FieldInfo excluded = AccessTools.Field(requirements.GetType(), "ExcludedItemNames");
                if (!(excluded?.GetValue(requirements) is IList list))
                {
                    // Create the list with the field's own type, falling back to a string list.
                    list = (IList)System.Activator.CreateInstance(excluded?.FieldType ?? typeof(List<string>));
                    // When the field holds no list, a new empty one is made and stored before
                    // names are added.
                    excluded?.SetValue(requirements, list);
                }
                int added = 0;
                foreach (string name in ThrowingWeapons)
                {
                    // The Contains check means repeated Initialize runs never add a name twice.
                    if (list.Contains(name)) continue;
                    list.Add(name);
                    added++;
                }
                if (added > 0) Plugin.Log.LogInfo($"{added} BelvoTec throwing weapon(s) kept out of Epic Loot's Throwable enchantment.");
            }
        }
    }
}
