// Stand-in for the game: items (ItemDrop with its ItemData and SharedData), the inventory grid, recipes and their requirements, crafting stations and ObjectDB.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Imitates the game's item types. Each ItemData keeps its own stack, quality, durability and
/// custom data, while its SharedData is shared by every copy of a prefab. A dropped ItemDrop clones
/// its data on waking and mirrors those per-copy fields into its ZDO through Save and Load, keyed
/// by ZDOVars hashes. Inventory keeps ItemData in a flat list and finds a cell by scanning for a
/// grid position. It merges stackable items of equal name and quality before taking a free cell.
/// ObjectDB registers item prefabs by the stable hash of their names, sets each one's drop prefab,
/// and finds recipes by item name.
/// </summary>
public struct Vector2i : System.IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public class ItemDrop : MonoBehaviour
{
    [System.Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Shoulder, Utility, Ammo, Trophy, TwoHandedWeapon, TwoHandedWeaponLeft, Torch, Tool, Misc }
        public enum AnimationState { Unarmed, OneHanded, TwoHanded, Bow, Crossbow, Shield, Torch, DualAxes }

        [System.Serializable]
        public class SharedData
        {
            public string m_name = "", m_description = "", m_ammoType = "";
            public ItemType m_itemType = ItemType.Misc, m_attachOverride;
            public AnimationState m_animationState;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value, m_toolTier;
            public float m_weight = 1f, m_equipDuration = 0.5f, m_maxDurability = 100f, m_durabilityPerLevel = 50f;
            public float m_blockPower, m_timedBlockBonus = 1.5f, m_attackForce = 30f, m_backstabBonus = 4f;
            public bool m_teleportable = true;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages, m_damagesPerLevel;
            public Attack m_attack = new(), m_secondaryAttack = new();
            public StatusEffect m_attackStatusEffect, m_equipStatusEffect;
            public EffectList m_hitEffect = new(), m_blockEffect = new(), m_triggerEffect = new(), m_trailStartEffect = new();
        }

        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new();
        public SharedData m_shared = new();

        // A copy with its own custom data; the shared data stays shared, as for every item of a prefab.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Torch;
        public bool IsTwoHanded() => m_shared.m_itemType is ItemType.TwoHandedWeapon or ItemType.TwoHandedWeaponLeft or ItemType.Bow;
        public bool IsHandItem() => IsWeapon() || m_shared.m_itemType is ItemType.Shield or ItemType.Tool;
        public bool IsEquipable() => IsHandItem() || m_shared.m_itemType is ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Utility or ItemType.Ammo;
        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1));
            return damage;
        }

        public float GetDrawStaminaDrain() => m_shared.m_attack.m_drawStaminaDrain;
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];
    }

    public ItemData m_itemData = new();
    public bool m_autoPickup = true;
    public ZNetView m_nview;
    public float m_spawnTime;

    // A drop in the world owns its item data (the prefab's shared data stays shared) and keeps it in its ZDO.
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        m_nview = GetComponent<ZNetView>();
        m_spawnTime = Time.time;
        string prefab = Utils.GetPrefabName(gameObject);
        if (!m_itemData.m_dropPrefab)
            m_itemData.m_dropPrefab = (ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null) ?? (ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null);
        if (!m_nview || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetBool(ZDOVars.s_itemSaved)) Load();
        else Save();
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    // A drop just made in the world: a fresh item, at full durability; without the pickup delay it can be taken at once.
    public static void OnCreateNew(GameObject go, bool pickupDelay)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop) return;
        drop.m_itemData.m_durability = drop.m_itemData.GetMaxDurability();
        if (!pickupDelay) drop.m_spawnTime = float.MinValue;
        drop.Save();
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return false;
        return !autoPickupDelay || Time.time - m_spawnTime > 0.5f;
    }

    public void RequestOwn()
    {
        if (m_nview && m_nview.IsValid()) m_nview.ClaimOwnership();
    }

    public bool Interact(Humanoid character, bool repeat, bool alt) => !repeat && character.Pickup(gameObject);

    public void Save()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_itemSaved, true);
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set(ZDOVars.s_durability, m_itemData.m_durability);
        zdo.Set(ZDOVars.s_dataCount, m_itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> pair in m_itemData.m_customData)
        {
            zdo.Set("data_" + i, pair.Key);
            zdo.Set("data__" + i++, pair.Value);
        }
    }

    public void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
        m_itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, m_itemData.m_durability);
        m_itemData.m_customData.Clear();
        for (int i = 0, n = zdo.GetInt(ZDOVars.s_dataCount); i < n; i++)
            m_itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }
}

// A grid of items: each item sits in its own cell (m_gridPos), stackable ones fill up stacks first.
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new();
    public System.Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name) { int n = 0; foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name) n += i.m_stack; return n; }
    public void Changed() => m_onChanged?.Invoke();
    public void Changed(bool a, bool b) => Changed();

    /// <summary>
    /// topFirst is ignored, so the scan always runs from the top row down. The game searches from
    /// the bottom row up when it is false.
    /// </summary>
    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool HaveEmptySlot() => FindEmptySlot().x >= 0;

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_maxStackSize > 1 && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Contains(item)) return false;
        // What fits merges into stacks of the same item; the rest takes a free cell, or stays with the item when none is left.
        foreach (ItemDrop.ItemData s in m_inventory)
        {
            if (item.m_stack == 0 || !Stacks(s, item)) continue;
            int move = Mathf.Min(item.m_stack, s.m_shared.m_maxStackSize - s.m_stack);
            s.m_stack += move;
            item.m_stack -= move;
        }
        bool placed = item.m_stack == 0 || HaveEmptySlot();
        if (item.m_stack > 0 && placed)
        {
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
        return placed;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || m_inventory.Contains(item) || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (!Stacks(there, item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0 || item.m_shared.m_name != name) continue;
            int take = Mathf.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true, m_upgraderResource;

        // Crafting (level 1) takes the amount, each upgrade to a level the amount per level times the levels gained.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    public List<StatusEffect> m_StatusEffects = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
        {
            if (!go) continue;
            m_itemByHash[go.name.GetStableHashCode()] = go;
            // Every item made from a prefab drops as that prefab.
            if (go.GetComponent<ItemDrop>() is { } drop) drop.m_itemData.m_dropPrefab = go;
        }
    }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    // Items added to m_items after the last register are found too.
    public GameObject GetItemPrefab(int hash)
    {
        if (hash == 0) return null;
        if (m_itemByHash.TryGetValue(hash, out GameObject go) && go) return go;
        UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out go) ? go : null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(r => r && r.m_item && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se && se.NameHash() == nameHash);
}
