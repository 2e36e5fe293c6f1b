// Stand-in for Equipment and Quick Slots: the plugin, the API other mods add slots through, and the slots, which are cells of a row under the local player's inventory grid.
using System;
using System.Collections.Generic;
using BepInEx;

namespace EquipmentAndQuickSlots
{
    [BepInPlugin(Guid, "Equipment and Quick Slots", "1.0.0")]
    public class EquipmentAndQuickSlotsPlugin : BaseUnityPlugin
    {
        public const string Guid = "randyknapp.mods.equipmentandquickslots";

        private void Update() => EquipmentPanel.Refresh();
    }

    public static class Slots
    {
        // One row of the grid: no more custom slots than that.
        public const int Room = 8;
        public static readonly List<Slot> All = new();

        public static Slot Find(string id) => All.Find(s => s.ID == Slot.Prefix + id);

        public class Slot
        {
            // Custom slots' IDs carry this in front of the id they were added with.
            public const string Prefix = "Custom";
            public string ID { get; }
            public string Owner { get; }
            public string Label { get; }
            public int GridX { get; }
            public Func<ItemDrop.ItemData, bool> ItemTest;
            public Func<bool> ActiveTest;
            // The text the panel last drew for this slot, and where it placed it.
            public string LabelText { get; set; }
            public UnityEngine.Vector2 Position;

            public Slot(string id, string owner, string label, int gridX, Func<ItemDrop.ItemData, bool> itemTest, Func<bool> activeTest)
            {
                ID = Prefix + id;
                Owner = owner;
                Label = label;
                GridX = gridX;
                ItemTest = itemTest;
                ActiveTest = activeTest;
            }

            public bool IsActive => ActiveTest == null || ActiveTest();

            // The row just under the local player's grid.
            public int GridY => Inventory() is Inventory inv ? inv.GetHeight() : 4;

            private static Inventory Inventory() => Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;

            // The one item the slot holds: the local player's item in its cell.
            public ItemDrop.ItemData Item => Inventory()?.GetAllItems().Find(i => i.m_gridPos.x == GridX && i.m_gridPos.y == GridY);

            // Puts an item the slot accepts into it (into the inventory first, if it isn't there); an item already
            // in the slot takes the incoming one's cell.
            public bool Put(ItemDrop.ItemData item)
            {
                var inv = Inventory();
                if (inv == null || item == null || (ItemTest != null && !ItemTest(item))) return false;
                if (!inv.ContainsItem(item) && (!inv.AddItem(item) || !inv.ContainsItem(item))) return false;
                var had = Item;
                if (had != null && had != item) had.m_gridPos = item.m_gridPos;
                item.m_gridPos = new Vector2i(GridX, GridY);
                return true;
            }
        }
    }

    public static class API
    {
        // False when the id is taken or the row is full.
        public static bool AddSlot(string id, string owner, string label, Func<ItemDrop.ItemData, bool> itemTest, Func<bool> isActive)
        {
            if (string.IsNullOrEmpty(id) || Slots.Find(id) != null || Slots.All.Count >= Slots.Room) return false;
            Slots.All.Add(new Slots.Slot(id, owner, label, Slots.All.Count, itemTest, isActive));
            return true;
        }

        public static bool TryGetSlotItem(string id, out ItemDrop.ItemData item)
        {
            item = Slots.Find(id)?.Item;
            return item != null;
        }

        // {"id":...,"owner":...,"label":...,"gridX":n,"gridY":n,"active":true|false}, or null for an unknown id.
        public static string GetSlotInfoJson(string id)
        {
            var s = Slots.Find(id);
            return s == null ? null : string.Format("{{\"id\":\"{0}\",\"owner\":\"{1}\",\"label\":\"{2}\",\"gridX\":{3},\"gridY\":{4},\"active\":{5}}}",
                id, s.Owner, s.Label, s.GridX, s.GridY, s.IsActive ? "true" : "false");
        }
    }
}
