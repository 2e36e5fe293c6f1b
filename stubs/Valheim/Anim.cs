// Stand-in for the game: a character's animation (ZSyncAnimation, which keeps what it was told and passes it to the Animator), its animation events, and what it shows in its hands and on its body (VisEquipment).
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;
    public Dictionary<int, bool> m_bools = new();
    public Dictionary<int, float> m_floats = new();
    public List<string> m_triggers = new();
    public float m_speed = 1f;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_bools = new Dictionary<int, bool>();
        m_floats = new Dictionary<int, float>();
        m_triggers = new List<string>();
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    /// <summary>
    /// The values stay only on this client and in the Animator. The game's ZSyncAnimation also
    /// writes them to the ZDO so that other clients play them.
    /// </summary>
    public void SetTrigger(string name)
    {
        m_triggers.Add(name);
        if (m_animator) m_animator.SetTrigger(name);
    }

    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);

    public void SetBool(int hash, bool value)
    {
        m_bools[hash] = value;
        if (m_animator) m_animator.SetBool(hash, value);
    }

    public void SetFloat(string name, float value) => SetFloat(GetHash(name), value);

    public void SetFloat(int hash, float value)
    {
        m_floats[hash] = value;
        if (m_animator) m_animator.SetFloat(hash, value);
    }

    public bool GetBool(int hash) => m_bools.TryGetValue(hash, out bool value) && value;
    public bool GetBool(string name) => GetBool(GetHash(name));

    public void SetSpeed(float speed)
    {
        m_speed = speed;
        if (m_animator) m_animator.speed = speed;
    }

    public float GetSpeed() => m_speed;
}

// Sits on the animated model: events from the clips reach the character through it.
public class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    /// <summary>
    /// Speed is the only clip event this stub handles. The game's class also answers others, such
    /// as the attack trigger.
    /// </summary>
    public void Speed(float speedScale) { if (m_animator) m_animator.speed = speedScale; }
}

// Shows the items by prefab name: a hand item's "attach" child on the hand joint (with its "equiped" part switched on), a sheathed one on the back, armor's "attach_skin" parts on the body.
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand, m_backMelee, m_backTwohandedMelee, m_backShield, m_backBow;
    public SkinnedMeshRenderer m_bodyModel;
    public string m_rightItem = "", m_leftItem = "", m_rightBackItem = "", m_leftBackItem = "", m_chestItem = "", m_legItem = "", m_utilityItem = "";
    public int m_leftItemVariant;
    public GameObject m_rightItemInstance, m_leftItemInstance, m_rightBackItemInstance, m_leftBackItemInstance;
    public List<GameObject> m_chestItemInstances = new(), m_legItemInstances = new(), m_utilityItemInstances = new();
    public int m_currentRightItemHash, m_currentLeftItemHash, m_currentRightBackItemHash, m_currentLeftBackItemHash;
    public int m_currentChestItemHash, m_currentLegItemHash, m_currentUtilityItemHash;

    // Each body keeps its own armor parts, not the prefab's lists.
    private void Awake()
    {
        m_chestItemInstances = new List<GameObject>();
        m_legItemInstances = new List<GameObject>();
        m_utilityItemInstances = new List<GameObject>();
    }

    /// <summary>
    /// The setters only store the name in this stub. In the game the owner also writes the item to
    /// the ZDO so that other clients show it.
    /// </summary>
    public void SetRightItem(string name) => m_rightItem = name;
    public void SetLeftItem(string name, int variant) { m_leftItem = name; m_leftItemVariant = variant; }
    public void SetRightBackItem(string name) => m_rightBackItem = name;
    public void SetLeftBackItem(string name) => m_leftBackItem = name;
    public void SetChestItem(string name) => m_chestItem = name;
    public void SetLegItem(string name) => m_legItem = name;
    public void SetUtilityItem(string name) => m_utilityItem = name;

    private void LateUpdate() => UpdateEquipmentVisuals();

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    public void UpdateEquipmentVisuals()
    {
        SetRightHandEquipped(Hash(m_rightItem));
        SetLeftHandEquipped(Hash(m_leftItem), m_leftItemVariant);
        SetBackEquipped(Hash(m_leftBackItem), Hash(m_rightBackItem));
        SetArmor(ref m_currentChestItemHash, m_chestItemInstances, Hash(m_chestItem));
        SetArmor(ref m_currentLegItemHash, m_legItemInstances, Hash(m_legItem));
        SetArmor(ref m_currentUtilityItemHash, m_utilityItemInstances, Hash(m_utilityItem));
    }

    public bool SetRightHandEquipped(int hash)
    {
        if (m_currentRightItemHash == hash) return false;
        if (m_rightItemInstance) Destroy(m_rightItemInstance);
        m_currentRightItemHash = hash;
        m_rightItemInstance = hash != 0 ? AttachItem(hash, m_rightHand, true) : null;
        return true;
    }

    public bool SetLeftHandEquipped(int hash, int variant)
    {
        if (m_currentLeftItemHash == hash) return false;
        if (m_leftItemInstance) Destroy(m_leftItemInstance);
        m_currentLeftItemHash = hash;
        // The variant is ignored here, while the game applies it to the item's visual style.
        m_leftItemInstance = hash != 0 ? AttachItem(hash, m_leftHand, true) : null;
        return true;
    }

    public bool SetBackEquipped(int leftItem, int rightItem)
    {
        if (m_currentLeftBackItemHash == leftItem && m_currentRightBackItemHash == rightItem) return false;
        if (m_currentRightBackItemHash != rightItem)
        {
            if (m_rightBackItemInstance) Destroy(m_rightBackItemInstance);
            m_currentRightBackItemHash = rightItem;
            m_rightBackItemInstance = rightItem != 0 ? AttachItem(rightItem, BackJoint(rightItem), false) : null;
        }
        if (m_currentLeftBackItemHash != leftItem)
        {
            if (m_leftBackItemInstance) Destroy(m_leftBackItemInstance);
            m_currentLeftBackItemHash = leftItem;
            m_leftBackItemInstance = leftItem != 0 ? AttachItem(leftItem, BackJoint(leftItem), false) : null;
        }
        return true;
    }

    private Transform BackJoint(int hash)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        Transform joint = (prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_itemType : null) switch
        {
            ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => m_backTwohandedMelee,
            ItemDrop.ItemData.ItemType.Bow => m_backBow,
            ItemDrop.ItemData.ItemType.Shield => m_backShield,
            _ => m_backMelee,
        };
        return joint ? joint : m_backMelee ? m_backMelee : transform;
    }

    private GameObject AttachItem(int hash, Transform joint, bool inHand)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        Transform attach = prefab ? prefab.transform.Find("attach") : null;
        if (!attach || !joint) return null;
        GameObject instance = Instantiate(attach.gameObject, joint);
        instance.SetActive(true);
        if (inHand && instance.transform.Find("equiped") is { } equiped) equiped.gameObject.SetActive(true);
        return instance;
    }

    private void SetArmor(ref int current, List<GameObject> instances, int hash)
    {
        if (current == hash) return;
        current = hash;
        foreach (GameObject old in instances)
            if (old) Destroy(old);
        instances.Clear();
        GameObject prefab = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (!prefab) return;
        // The parts are placed under the body as they are. The game also binds their skinned
        // meshes to the body model's root bone and bones, so they follow the animation.
        foreach (Transform part in prefab.transform)
            if (part.name.StartsWith("attach_skin")) instances.Add(Instantiate(part.gameObject, transform));
    }

    public void SetWeaponTrails(bool enabled)
    {
        foreach (GameObject item in new[] { m_rightItemInstance, m_leftItemInstance })
            if (item)
                foreach (MeleeWeaponTrail trail in item.GetComponentsInChildren<MeleeWeaponTrail>(true)) trail.Emit = enabled;
    }
}
