// Stand-in for the game: Humanoid, a character with an inventory, hands that hold items, and attacks made from its weapon's shared data.
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    [System.Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_pickupEffects = new(), m_equipStartEffects = new();

    public Inventory m_inventory;
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem;
    public ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;
    public Attack m_currentAttack, m_previousAttack;
    public bool m_currentAttackIsSecondary;
    public float m_attackDrawTime, m_timeSinceLastAttack;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    // A creature the local machine owns gets its default items on its first frame.
    protected virtual void Start()
    {
        if (!IsPlayer() && m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_inventory.NrOfItems() == 0) GiveDefaultItems();
    }

    protected override void Update()
    {
        base.Update();
        UpdateAttack(Time.deltaTime);
    }

    public Inventory GetInventory() => m_inventory;

    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomSets.Length > 0)
            foreach (GameObject prefab in m_randomSets[Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item) && item.IsEquipable()) EquipItem(item);
    }

    // Using an item from the inventory puts it on or takes it off.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        // In this stub, using an item can only equip or unequip it, and any other item is ignored.
        // In the game, using an item also covers eating food and drinking meads.
        if (item == null || !item.IsEquipable()) return;
        ToggleEquipped(item);
    }

    public virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null &&
        (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem || item == m_ammoItem);

    // Puts the item in its place: hand items by type (two-handed ones fill both hands), armor in its slot.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_leftItem != null && m_leftItem.IsTwoHanded()) UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.IsTwoHanded()) UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Ammo: UnequipItem(m_ammoItem, false); m_ammoItem = item; break;
        }
        if (item.IsHandItem()) m_hiddenRightItem = m_hiddenLeftItem = null;
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !IsItemEquiped(item)) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        if (item == m_ammoItem) m_ammoItem = null;
        item.m_equipped = false;
        // Putting a weapon away drops the load it had.
        if (this is Player player && player.m_weaponLoaded == item) player.m_weaponLoaded = null;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_ammoItem })
            UnequipItem(item, false);
        m_hiddenRightItem = m_hiddenLeftItem = null;
        SetupEquipment();
    }

    // Sheathing keeps the hand items aside (shown on the back) until they are drawn again.
    public void HideHandItems(bool onlyRightHand = false, bool animation = false)
    {
        if (m_rightItem == null && m_leftItem == null) return;
        ItemDrop.ItemData right = m_rightItem, left = onlyRightHand ? null : m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
        if (animation && m_zanim) m_zanim.SetTrigger("equip_hip");
        SetupEquipment();
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = false)
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = onlyRightHand ? null : m_hiddenLeftItem;
        if (right == null && left == null) return;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        if (right != null) EquipItem(right, false);
        if (left != null) EquipItem(left, false);
        if (animation && m_zanim) m_zanim.SetTrigger("equip_hip");
    }

    public void SetupEquipment()
    {
        if (!m_visEquipment) return;
        m_visEquipment.SetRightItem(PrefabName(m_rightItem));
        m_visEquipment.SetLeftItem(PrefabName(m_leftItem), m_leftItem?.m_variant ?? 0);
        m_visEquipment.SetRightBackItem(PrefabName(m_hiddenRightItem));
        m_visEquipment.SetLeftBackItem(PrefabName(m_hiddenLeftItem));
        m_visEquipment.SetChestItem(PrefabName(m_chestItem));
        m_visEquipment.SetLegItem(PrefabName(m_legItem));
        m_visEquipment.SetUtilityItem(PrefabName(m_utilityItem));
        m_visEquipment.UpdateEquipmentVisuals();
    }

    private static string PrefabName(ItemDrop.ItemData item) => item?.m_dropPrefab ? item.m_dropPrefab.name : "";

    // The weapon in hand: the right hand's, else the left hand's, else the bare fist.
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    // The ammo the current weapon shoots: the equipped ammo if it fits, else the first fitting stack carried.
    public override ItemDrop.ItemData GetAmmoItem()
    {
        string type = GetCurrentWeapon()?.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(type)) return m_ammoItem;
        if (m_ammoItem != null && m_ammoItem.m_shared.m_ammoType == type && m_inventory.ContainsItem(m_ammoItem)) return m_ammoItem;
        return m_inventory.GetAllItems().Find(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == type);
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        // The autoequip argument is ignored in this stub, so a picked-up item always lands in the
        // inventory unequipped. In the game, a player picking up a weapon with empty hands may
        // have it equipped at once.
        if (!drop || !drop.CanPickup(autoPickupDelay) || IsDead()) return false;
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.AddItem(item))
        {
            if (this is Player player) player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return false;
        }
        ZNetScene.instance.Destroy(go);
        m_pickupEffects.Create(transform.position, Quaternion.identity);
        return true;
    }

    public virtual void ClearActionQueue() { }

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
    public bool IsDrawingBow() => m_attackDrawTime > 0f;
    public virtual bool IsWeaponLoaded() => true;
    public virtual void ResetLoadedWeapon() { }

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        return Mathf.Clamp01(m_attackDrawTime / Mathf.Max(0.01f, weapon.m_shared.m_attack.m_drawDuration));
    }

    // Starts the weapon's primary or secondary attack, a fresh copy of the one in its shared data.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || InMinorAction()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || (secondaryAttack && !weapon.HaveSecondaryAttack())) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, m_zanim, m_visEquipment, weapon, m_previousAttack, m_timeSinceLastAttack, GetAttackDrawPercentage())) return false;
        if (m_currentAttack != null) m_previousAttack = m_currentAttack;
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        return true;
    }

    public void UpdateAttack(float dt)
    {
        m_timeSinceLastAttack += dt;
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (!m_currentAttack.IsDone()) return;
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
        m_timeSinceLastAttack = 0f;
    }

    // A raised guard takes the hit on the shield's (or weapon's) block power, for stamina.
    public override bool BlockAttack(HitData hit, Character attacker)
    {
        // This stub checks only that a guard is raised and the hit can be blocked. The game also
        // needs the blocker to face the hit, gives a bonus to a block timed just after raising the
        // guard (a parry), and can stagger either side.
        if (!IsBlocking() || !hit.m_blockable) return false;
        ItemDrop.ItemData blocker = m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();
        if (blocker == null) return false;
        float total = hit.GetTotalDamage(), power = blocker.m_shared.m_blockPower;
        UseStamina(Mathf.Min(total, power));
        if (total <= power) return true;
        hit.ApplyModifier((total - power) / total);
        return false;
    }
}
