/*
 * When the local player puts away a weapon that needs reloading while it is the one they hold
 * loaded, a marker is written into the item's custom data. When the player equips that same item
 * again and the equip succeeds, the marker is removed and the game's private loaded-weapon setter
 * is called through reflection, so the weapon is ready to fire. The marker lives on the item, so
 * the state follows it wherever it is stored. Both patches log any exception as a warning instead
 * of letting it propagate.
 */
using HarmonyLib;

namespace BelvoTec
{
    /// <summary>
    /// Putting a loaded crossbow away keeps its bolt; taking it out again finds it loaded.
    /// </summary>
    internal static class CrossbowLoad
    {
        private const string Key = "BelvoTec_Loaded";
        internal const bool Diagnostics = false;
        private static bool Reloads(ItemDrop.ItemData item) => item?.m_shared?.m_attack != null && item.m_shared.m_attack.m_requiresReload;

        private static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> Loaded = AccessTools.FieldRefAccess<Player, ItemDrop.ItemData>("m_weaponLoaded");
        private static readonly System.Reflection.MethodInfo SetLoaded = AccessTools.Method(typeof(Player), "SetWeaponLoaded", null, null);

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        internal static class PutAway
        {
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                try
                {
                    // Only the local player's own weapons count; other humanoids and remote
                    // players are skipped.
                    if (!Plugin.CrossbowsStayLoaded.Value || __instance is not Player player || player != Player.m_localPlayer || !Reloads(item)) return;
                    // The marker is written only when this exact item is the player's loaded
                    // weapon, so a crossbow put away unloaded leaves nothing behind.
                    if (item.m_customData == null || Loaded(player) != item) return;
                    item.m_customData[Key] = "1";
                }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Crossbows stay loaded: {e.Message}"); }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        internal static class TakeOut
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                try
                {
                    if (!__result || __instance is not Player player || player != Player.m_localPlayer) return;
                    // Remove both tests for the marker and consumes it, so it is cleared even if
                    // the setting is now off, and later equips do not load the weapon again.
                    if (item?.m_customData == null || !item.m_customData.Remove(Key)) return;
                    if (!Plugin.CrossbowsStayLoaded.Value || !Reloads(item) || SetLoaded == null) return;
                    SetLoaded.Invoke(player, new object[] { item });
                }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Crossbows stay loaded: {e.Message}"); }
            }
        }

    }
}
