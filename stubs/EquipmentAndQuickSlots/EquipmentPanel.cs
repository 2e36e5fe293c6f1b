// Stand-in for Equipment and Quick Slots' equipment panel: lays out the active slots and draws their labels; nothing is shown, the results are kept on each slot.
using System;
using System.Linq;
using UnityEngine;

namespace EquipmentAndQuickSlots
{
    public static class EquipmentPanel
    {
        public const float SlotSize = 70f;
        public static Vector2 equipmentOrigin = new(20f, -20f);
        public static Vector2 PanelBase => new(0f, -300f);

        // The custom slots shown in the rows under the equipment, in the order they were added.
        public static Slots.Slot[] ActiveCustomSlots => Slots.All.Where(s => s.IsActive).ToArray();

        public static float ExtraUtilityColumnWidth => ActiveCustomSlots.Length > 0 ? SlotSize : 0f;

        public static Vector2 GetSlotPosition(Slots.Slot slot)
        {
            int row = Array.IndexOf(ActiveCustomSlots, slot);
            return PanelBase + equipmentOrigin + new Vector2(0f, -SlotSize * (row + 1));
        }

        // The label as the slot was given it.
        public static void DrawSlotLabel(Slots.Slot slot) => slot.LabelText = slot.Label;

        public static void Refresh()
        {
            foreach (var slot in Slots.All)
            {
                if (!slot.IsActive) continue;
                slot.Position = GetSlotPosition(slot);
                DrawSlotLabel(slot);
            }
        }
    }
}
