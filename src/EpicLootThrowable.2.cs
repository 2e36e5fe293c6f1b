/*
 * When Epic Loot is installed, a postfix on its effect definitions' Initialize walks by reflection
 * to the "Throwable" definition's requirements and appends every name in ThrowingWeapons to its
 * ExcludedItemNames list. Names must already be in ThrowingWeapons when Exclude runs to be
 * excluded.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace BelvoTec
{
    /// <summary>
    /// Keeps BelvoTec's throwing weapons out of Epic Loot's "Throwable" enchantment
    /// by adding their prefab names to its ExcludedItemNames once its definitions are
    /// initialized.
    /// </summary>
    internal static class EpicLootThrowable
    {
        private static bool EpicLoot => Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot");

        internal static readonly HashSet<string> ThrowingWeapons = new HashSet<string>();

        [HarmonyPatch]
        internal static class NoThrowableRoll
        {
            private static System.Reflection.MethodBase TargetMethod()
                => AccessTools.Method(AccessTools.TypeByName("EpicLoot.MagicItemEffectDefinitions"), "Initialize");
            /// <summary>
            /// Returning false skips the patch entirely when Epic Loot is absent or its Initialize
            /// method cannot be found.
            /// </summary>
            private static bool Prepare() => EpicLoot && TargetMethod() != null;

            private static void Postfix() { Exclude(); }

            internal static void Exclude()
            {
                if (!EpicLoot) return;
                var defsType = AccessTools.TypeByName("EpicLoot.MagicItemEffectDefinitions");
                // AllDefinitions is read as a static field; if any link in the chain below is
                // missing, the method returns without changes.
                var all = AccessTools.Field(defsType, "AllDefinitions")?.GetValue(null) as System.Collections.IDictionary;
                if (all == null || !all.Contains("Throwable")) return;
                var reqs = AccessTools.Field(all["Throwable"].GetType(), "Requirements")?.GetValue(all["Throwable"]);
                if (reqs == null) return;
                var field = AccessTools.Field(reqs.GetType(), "ExcludedItemNames");
                var list = field?.GetValue(reqs) as System.Collections.IList;
                if (list == null)
                {
                    // A null list is replaced by a new instance of the field's declared type, then
                    // stored back on the requirements.
                    list = (System.Collections.IList)System.Activator.CreateInstance(field?.FieldType ?? typeof(List<string>));
                    field?.SetValue(reqs, list);
                }

                int added = 0;
                foreach (string n in ThrowingWeapons)
                {
                    // Skipping names already present keeps repeated calls from adding duplicates,
                    // and added counts only new names, so the log line appears only when something
                    // changed.
                    if (list.Contains(n)) continue;
                    list.Add(n);
                    added++;
                }
                if (added > 0) Plugin.Log.LogInfo($"{added} BelvoTec throwing weapon(s) kept out of Epic Loot's Throwable enchantment.");
            }
        }
    }
}
