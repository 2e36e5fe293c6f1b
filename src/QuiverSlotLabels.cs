using System;
using System.Reflection;
using HarmonyLib;

namespace BelvoTec
{
    /// <summary>The quiver's slot and the arrow slots in Equipment and Quick Slots' panel show
    /// their labels in the player's language.</summary>
    [HarmonyPatch]
    internal static class QuiverSlotLabels
    {
        private static readonly Type         PanelType = AccessTools.TypeByName("EquipmentAndQuickSlots.EquipmentPanel");
        private static readonly Type         SlotType  = AccessTools.TypeByName("EquipmentAndQuickSlots.Slots+Slot");
        private static readonly PropertyInfo SlotId    = SlotType == null ? null : AccessTools.Property(SlotType, "ID");
        private static readonly PropertyInfo Label     = SlotType == null ? null : AccessTools.Property(SlotType, "LabelText");
        // The panel's IDs of the slots Quivers.Slots adds: the quiver's, and the arrows' followed by 1 to MostSlots.
        private const string QuiverSlot = "Custom" + Quivers.Slots.QuiverId;
        private const string ArrowSlot  = "Custom" + Quivers.Slots.ArrowId;

        /// <summary>
        /// With the add-on or any of its members missing, the patch isn't applied.
        /// </summary>
        private static bool Prepare() { return PanelType != null && SlotId != null && Label != null && AccessTools.Method(PanelType, "DrawSlotLabel") != null; }
        private static MethodBase TargetMethod() { return AccessTools.Method(PanelType, "DrawSlotLabel"); }

        private static void Postfix(object slot)
        {
            string id = slot == null ? null : SlotId.GetValue(slot) as string;
            // Other mods' slots keep the label the panel drew.
            if (id == QuiverSlot) Label.SetValue(slot, Localization.instance.Localize("$potato_quiver_slot"));
            else if (id != null && id.StartsWith(ArrowSlot, StringComparison.Ordinal)) Label.SetValue(slot, Localization.instance.Localize("$potato_quiver_arrows"));
        }
    }
}
