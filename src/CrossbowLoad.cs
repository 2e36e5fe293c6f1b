/*
 * The local player's crossbow keeps its bolt across being put away and taken out. Unequipping the
 * reload weapon that is currently loaded writes a marker into its custom data. A successful equip
 * consumes that marker and marks the weapon loaded again. The check runs as a prefix, while the
 * loaded field still names the item being put away.
 */
using System;
using HarmonyLib;

namespace BelvoTec
{
    /// <summary>
    /// Putting a crossbow away normally drops its loaded bolt, so the next draw asks for
    /// another reload. The local player's loaded crossbow is marked when it is unequipped
    /// and loaded again when it is equipped.
    /// </summary>
    internal static class CrossbowLoad
    {
        private static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> Loaded =
            AccessTools.FieldRefAccess<Player, ItemDrop.ItemData>("m_weaponLoaded");
        private static readonly System.Reflection.MethodInfo SetLoaded =
            AccessTools.Method(typeof(Player), "SetWeaponLoaded");
        private static bool Reloads(ItemDrop.ItemData item) =>
            item?.m_shared?.m_attack != null && item.m_shared.m_attack.m_requiresReload;

        private const string Key = "BelvoTec_Loaded";
        internal const bool Diagnostics = false;

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        internal static class PutAway
        {
            private static void Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                try
                {
                    if (!Plugin.CrossbowsStayLoaded.Value || !(__instance is Player player) || player != Player.m_localPlayer || !Reloads(item)) return;
                    // Only the item the player has actually loaded is marked, so an empty crossbow
                    // comes back empty.
                    if (item.m_customData == null || Loaded(player) != item) return;
                    item.m_customData[Key] = "1";
                }
                catch (Exception e) { Plugin.Log.LogWarning("Crossbows stay loaded: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        internal static class TakeOut
        {
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                try
                {
                    // The marker is removed on every successful equip by the local player, even
                    // with the setting off, so a stale marker cannot reload the weapon on a later
                    // draw.
                    if (!__result || !(__instance is Player player) || player != Player.m_localPlayer || item?.m_customData == null || !item.m_customData.Remove(Key)) return;
                    if (!Plugin.CrossbowsStayLoaded.Value || !Reloads(item) || SetLoaded == null) return;
                    // The private setter is called with the item, as the game itself would after a
                    // reload.
                    SetLoaded.Invoke(player, new object[] { item });
                }
                catch (Exception e) { Plugin.Log.LogWarning("Crossbows stay loaded: " + e.Message); }
            }
        }
    }
}
