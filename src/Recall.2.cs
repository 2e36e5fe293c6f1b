namespace BelvoTec;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Any weapon thrown from own hands can be called back: press RMB to summon one
/// sitting on the ground, or one already flying. Weapons lying in the world are
/// remembered with the character, and marked by a pin and a beam.
/// </summary>
internal sealed class Recall : MonoBehaviour
{
    /// <summary>
    /// The hand a weapon is held in.
    /// </summary>
    private enum Hand
    {
        Right,
        Left,
        Both
    }

    /// <summary>
    /// Where a weapon of this type sits in your hands: left for bows and
    /// shields, both for two-handed weapons, right for the rest.
    /// </summary>
    private static Hand HandOf(ItemDrop.ItemData.ItemType type) => type switch
    {
        ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            => Hand.Both,
        ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Shield
            => Hand.Left,
        _ => Hand.Right,
    };

    /// <summary>
    /// The skill of the weapon prefab, spears when it cannot be read.
    /// </summary>
    private static Skills.SkillType SkillOf(string prefab)
    {
        GameObject prefab2 = string.IsNullOrEmpty(prefab) || !ObjectDB.instance ? null : ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = prefab2 ? prefab2.GetComponent<ItemDrop>() : null;
        return drop?.m_itemData?.m_shared == null ? Skills.SkillType.Spears : drop.m_itemData.m_shared.m_skillType;
    }

    private static Hand HandOf(string prefab)
    {
        GameObject prefab2 = string.IsNullOrEmpty(prefab) || !ObjectDB.instance ? null : ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = prefab2 ? prefab2.GetComponent<ItemDrop>() : null;
        return drop?.m_itemData?.m_shared == null ? Hand.Right : HandOf(drop.m_itemData.m_shared.m_itemType);
    }

    /// <summary>
    /// Whether the hand a weapon would go into is free, counting bows and
    /// two-handed weapons as taking both.
    /// </summary>
    private static bool HandEmpty(Player player, Hand hand)
    {
        /// <c>m_hiddenRightItem</c> is what you actually hold in the right hand
        /// while it is hidden, so it counts as held here.
        ItemDrop.ItemData right = player.RightItem ?? HiddenRight(player);
        ItemDrop.ItemData left = player.LeftItem ?? HiddenLeft(player);
        bool hasBoth = Fills(right) || Fills(left);
        bool rightEmpty = right == null && !hasBoth;
        bool leftEmpty = left == null && !hasBoth;
        return hand switch
        {
            Hand.Left => leftEmpty,
            Hand.Right => rightEmpty,
            _ => rightEmpty && leftEmpty,
        };
    }

    private static bool Fills(ItemDrop.ItemData item) => item?.m_shared != null
        && (HandOf(item.m_shared.m_itemType) == Hand.Both || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);

    private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
    private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

    /// <summary>
    /// A weapon can be called when it is not called already and the hand it
    /// ends in is free.
    /// </summary>
    private static bool CanCall(Player player, Thrown t) => !t.Called && HandEmpty(player, t.Hand);

    internal static bool Recallable(ItemDrop.ItemData item)
    {
        GameObject prefab = item?.m_dropPrefab;
        return prefab && Plugin.OwnWeapons.Contains(prefab.name);
    }

    private static void Trace(string text)
    {
    }

    private sealed class Thrown
    {
        public ZDOID Drop = ZDOID.None;
        public Hand Hand;
        public string Name;
        public string Prefab;
        public Vector2i Slot;
        public Projectile Flying;
        public ItemDrop.ItemData FlyingItem;
        public Vector3 Where;
        public bool Called;
        public float CalledAt;
        public float ThrownAt;
        public Minimap.PinData Pin;
        public GameObject Beam;

        /// <summary>
        /// The skill of the weapon, read at the throw; it lowers the stamina
        /// a call costs.
        /// </summary>
        public Skills.SkillType Skill = Skills.SkillType.Spears;
    }

    private const string SaveKey = "BelvoTec.Thrown";
    private const float GiveUpAfter = 5f;
    private const float CheckGoneWithin = 40f;
    private const float ThrowPause = 0.4f;

    private static readonly List<Thrown> thrown = [];

    /// <summary>
    /// A called-back weapon that could not be equipped at once because an
    /// attack was underway: it is equipped once the attack has ended.
    /// </summary>
    private static ItemDrop.ItemData pendingEquip;
    private static Hand pendingHand;
    private static float pendingUntil;

    /// <summary>Until when the throw button stays ignored after a weapon came back</summary>
    private static float pauseUntil;

    /// <summary>
    /// While this is set the throw button is ignored, so the press that called
    /// the weapon back does not throw it: a throw only begins on a fresh press.
    /// </summary>
    private static bool waitForRelease;

    /// <summary>The weapon as it is landing, good only for the frame of that landing</summary>
    private static Projectile landing;

    private static Player loadedFor;
    private static Material beamMaterial;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || !ZNetScene.instance || !ZNet.instance)
        {
            if (!player)
            {
                loadedFor = null;
            }
            return;
        }
        try
        {
            if (loadedFor != player)
            {
                Load(player);
            }
            Tick(player);
            EquipPending(player);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Weapon recall is disabled: {ex}");
            Plugin.RecallEnabled.Value = false;
        }
    }

    /// <summary>
    /// Follows every thrown weapon, flying or lying on the ground, and brings
    /// back those that were called.
    /// </summary>
    private static void Tick(Player player)
    {
        bool changed = false;
        for (int i = thrown.Count - 1; i >= 0; i--)
        {
            Thrown t = thrown[i];
            GameObject go = t.Drop.IsNone() ? null : ZNetScene.instance.FindInstance(t.Drop);
            if (go != null)
            {
                t.Where = go.transform.position;
            }

            if (t.FlyingItem != null && t.Drop.IsNone())
            {
                /// Still in the air: follow it.
                if (t.Flying)
                {
                    t.Where = t.Flying.transform.position;
                }
                /// The axe turns round in the air when it is called back or has
                /// been flying long enough, then flies home. Anything else
                /// stays in flight until it lands.
                if (t.Flying && t.Prefab == "potato_kraken_axe" && (t.Called || Time.time - t.ThrownAt > 1.7f))
                {
                    Trace($"{t.Name}: turns round in the air ({(t.Called ? "called" : "out of range")}) at {Vector3.Distance(player.transform.position, t.Flying.transform.position):0.#} m");
                    /// The projectile is removed and the axe comes back as a
                    /// return flight from where it was.
                    Vector3 from = t.Flying.transform.position;
                    ItemDrop.ItemData carrying = t.FlyingItem;
                    Thrown back = new()
                    {
                        Name = t.Name,
                        Prefab = t.Prefab,
                        Slot = t.Slot,
                        Hand = t.Hand,
                    };
                    ZNetView netView = t.Flying.GetComponent<ZNetView>();
                    // Only the owner of the network object may destroy it through the scene;
                    // otherwise only the local copy is removed.
                    if (netView && netView.IsValid() && netView.IsOwner())
                    {
                        ZNetScene.instance.Destroy(t.Flying.gameObject);
                    }
                    else
                    {
                        Destroy(t.Flying.gameObject);
                    }
                    // Forget removes index i, which is safe because the loop runs from the end
                    // towards the start.
                    Forget(i);
                    changed = true;
                    ReturnFlight.Begin(player, carrying, back, from);
                    continue;
                }
                if (!t.Flying)
                {
                    // Only a called axe is flown home here; an uncalled weapon that vanished in
                    // flight stays in the list with no projectile until it is called.
                    if (t.Called && t.Prefab == "potato_kraken_axe")
                    {
                        /// The flying axe is gone without landing: it flies back
                        /// from where it was last seen.
                        Trace(t.Name + ": vanished in flight, flies back from where it was last seen");
                        Thrown back = new()
                        {
                            Name = t.Name,
                            Prefab = t.Prefab,
                            Slot = t.Slot,
                            Hand = t.Hand,
                        };
                        ItemDrop.ItemData carrying = t.FlyingItem;
                        Vector3 from = t.Where;
                        Forget(i);
                        changed = true;
                        ReturnFlight.Begin(player, carrying, back, from);
                    }
                    else if (t.Called)
                    {
                        /// Out of the air without landing: hand back what is
                        /// carried rather than lose it.
                        Trace(t.Name + ": vanished in flight, handed back");
                        // A clone is handed back so the item the projectile carried is not placed
                        // in the inventory; when there is no room the entry stays and Called is
                        // cleared inside GiveBack.
                        if (GiveBack(player, t.FlyingItem.Clone(), t))
                        {
                            Forget(i);
                        }
                    }
                }
            }
            else if (go == null)
            {
                /// The drop is not loaded: once the player is close and it no
                /// longer exists, it is forgotten.
                if (Vector3.Distance(player.transform.position, t.Where) < CheckGoneWithin
                    && ZDOMan.instance.GetZDO(t.Drop) == null)
                {
                    Forget(i);
                    changed = true;
                }
                else
                {
                    // A call on a weapon whose drop is not loaded is cancelled at once rather than
                    // waiting for it to load.
                    if (t.Called)
                    {
                        player.Message(MessageHud.MessageType.Center,
                            Localization.instance.Localize(t.Name) + " is too far away to call back");
                        t.Called = false;
                    }
                    ShowMarkers(t, null);
                }
            }
            else
            {
                ShowMarkers(t, go);
                /// Called back lying on the ground: ownership is requested until
                /// it can be picked up, giving up after a while.
                if (t.Called)
                {
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    if (!drop)
                    {
                        Forget(i);
                        changed = true;
                    }
                    else if (!drop.CanPickup())
                    {
                        // Ownership is requested each frame for up to GiveUpAfter seconds after
                        // the call; then Called is cleared and the weapon stays where it lies.
                        if (Time.time - t.CalledAt < GiveUpAfter)
                        {
                            drop.RequestOwn();
                        }
                        else
                        {
                            t.Called = false;
                        }
                    }
                    else
                    {
                        // Load fills in the drop's item data from the network object, so the
                        // weapon handed back carries its saved state.
                        drop.Load();
                        if (t.Prefab == "potato_kraken_axe")
                        {
                            /// The axe flies back from where it lies.
                            Trace($"{t.Name}: flies back from the ground, {Vector3.Distance(player.transform.position, go.transform.position):0.#} m away");
                            ItemDrop.ItemData carrying = drop.m_itemData;
                            Vector3 from = go.transform.position;
                            // The ground drop is destroyed before the flight starts, so the axe
                            // exists only as the carried item until it is delivered.
                            ZNetScene.instance.Destroy(go);
                            Thrown back = new()
                            {
                                Name = t.Name,
                                Prefab = t.Prefab,
                                Slot = t.Slot,
                                Hand = t.Hand,
                            };
                            Forget(i);
                            changed = true;
                            ReturnFlight.Begin(player, carrying, back, from);
                        }
                        else if (GiveBack(player, drop.m_itemData, t))
                        {
                            // The drop is only destroyed once the item is in the inventory; on
                            // failure both stay and the entry is kept.
                            ZNetScene.instance.Destroy(go);
                            Forget(i);
                            changed = true;
                        }
                    }
                }
            }
        }
        if (changed)
        {
            Save(player);
        }
    }

    /// <summary>
    /// Equips a called-back weapon once the current attack has ended, as long
    /// as it is still in the inventory, its hand is free and the wait is short.
    /// </summary>
    private static void EquipPending(Player player)
    {
        if (pendingEquip == null)
        {
            return;
        }
        // The pending equip is dropped when its 3 second window has passed, the item left the
        // inventory, is already equipped, or its hand has since been filled.
        if (Time.time > pendingUntil
            || !player.GetInventory().ContainsItem(pendingEquip)
            || player.IsItemEquiped(pendingEquip)
            || !HandEmpty(player, pendingHand))
        {
            pendingEquip = null;
            return;
        }
        // While attacking, the equip waits for the next frame instead of being given up.
        if (player.InAttack())
        {
            return;
        }
        if (player.EquipItem(pendingEquip))
        {
            Trace($"{pendingEquip.m_shared.m_name}: equipped after the attack ended");
        }
        pendingEquip = null;
    }

    /// <summary>
    /// Puts a called-back weapon back in its own inventory slot when that is
    /// free, otherwise anywhere, and equips it when its hand is free - at once,
    /// or once the current attack ends. The throw button is then held off
    /// until it is released.
    /// </summary>
    private static bool GiveBack(Player player, ItemDrop.ItemData item, Thrown t)
    {
        Inventory inventory = player.GetInventory();
        // The saved slot is used only when it lies inside the grid and is empty; otherwise AddItem
        // picks any free place.
        bool own = t.Slot.x >= 0 && t.Slot.y >= 0 && t.Slot.x < inventory.GetWidth() && t.Slot.y < inventory.GetHeight()
            && inventory.GetItemAt(t.Slot.x, t.Slot.y) == null;
        bool back = own ? inventory.AddItem(item, t.Slot) : inventory.AddItem(item);
        if (!back)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            t.Called = false;
            return false;
        }
        // The added item is looked up by reference, falling back to the item at the saved slot.
        ItemDrop.ItemData inSlot = inventory.GetAllItems().FirstOrDefault(x => x == item)
            ?? inventory.GetItemAt(t.Slot.x, t.Slot.y);
        string where = "in the inventory (hand not empty)";
        if (inSlot != null && inSlot.IsWeapon() && HandEmpty(player, t.Hand))
        {
            /// Straight in the hand unless an attack is in progress.
            if (!player.InAttack() && player.EquipItem(inSlot))
            {
                where = "in hand";
            }
            else
            {
                /// Equipped once that attack has ended.
                pendingEquip = inSlot;
                pendingHand = t.Hand;
                pendingUntil = Time.time + 3f;
                where = "in hand once the current attack ends";
            }
        }
        Trace($"{t.Name}: back {where}, slot {(own ? "its own" : "another")}");
        player.m_pickupEffects.Create(player.transform.position, Quaternion.identity);
        // The press that called the weapon back must be released, and ThrowPause (0.4 s) must
        // pass, before the throw button works again.
        waitForRelease = true;
        pauseUntil = Time.time + ThrowPause;
        return true;
    }

    /// <summary>
    /// Removes the entry at index together with its pin and beam; callers walking the list must go
    /// from the end.
    /// </summary>
    private static void Forget(int index)
    {
        Thrown t = thrown[index];
        if (t.Pin != null && Minimap.instance)
        {
            Minimap.instance.RemovePin(t.Pin);
        }
        if (t.Beam)
        {
            Destroy(t.Beam);
        }
        thrown.RemoveAt(index);
    }

    /// <summary>
    /// Keeps a minimap pin at the weapon's last known spot when pins are on,
    /// and a beam above a weapon lying in the loaded world when beams are on.
    /// </summary>
    private static void ShowMarkers(Thrown t, GameObject go)
    {
        if (Minimap.instance)
        {
            if (Plugin.RecallPin.Value && t.Pin == null)
            {
                t.Pin = Minimap.instance.AddPin(t.Where, Minimap.PinType.Icon3,
                    Localization.instance.Localize(t.Name), false, false);
            }
            else if (!Plugin.RecallPin.Value && t.Pin != null)
            {
                Minimap.instance.RemovePin(t.Pin);
                t.Pin = null;
            }
            if (t.Pin != null)
            {
                t.Pin.m_pos = t.Where;
            }
        }

        // A beam exists only over a loaded drop and while beams are on; a weapon out of range
        // keeps just its pin.
        if (!go || !Plugin.Beam.Value)
        {
            if (t.Beam)
            {
                Destroy(t.Beam);
            }
            return;
        }
        // A beam already attached to this very drop is kept; a new drop object gets a new beam.
        if (t.Beam && t.Beam.transform.parent == go.transform)
        {
            return;
        }
        if (t.Beam)
        {
            Destroy(t.Beam);
        }
        t.Beam = MakeBeam(go.transform);
    }

    /// <summary>A vertical line above the weapon, fading out upwards, in the configured colour.</summary>
    private static GameObject MakeBeam(Transform parent)
    {
        if (!beamMaterial)
        {
            // Without either shader no beam is made and null is returned, so the next ShowMarkers
            // call tries again.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            if (!shader)
            {
                return null;
            }
            beamMaterial = new Material(shader)
            {
                name = "potato_recall_beam",
            };
        }
        GameObject beam = new("PotatoRecallBeam");
        beam.transform.SetParent(parent, false);
        LineRenderer line = beam.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.SetPosition(0, parent.position);
        line.SetPosition(1, parent.position + Vector3.up * 14f);
        line.startWidth = 0.07f;
        line.endWidth = 0.02f;
        Color c = Plugin.BeamColor.Value;
        line.startColor = c;
        // The top end has zero alpha, which gives the fade upwards.
        line.endColor = new Color(c.r, c.g, c.b, 0f);
        line.sharedMaterial = beamMaterial;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        beam.AddComponent<BeamFollow>();
        return beam;
    }

    /// <summary>Stores the weapons lying in the world with the character.</summary>
    private static void Save(Player player)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Only weapons lying on the ground are saved; those in flight have no drop id and are lost
        // across sessions. Each entry is user:id:x:y:wx:wy:wz:name:prefab, for example
        // "12:345:2:0:10.5:31:-4.25:$item_axe:potato_kraken_axe".
        IEnumerable<string> entries = thrown
            .Where(t => !t.Drop.IsNone())
            .Select(t => string.Join(":",
            [
                t.Drop.UserID.ToString(inv),
                t.Drop.ID.ToString(inv),
                t.Slot.x.ToString(inv),
                t.Slot.y.ToString(inv),
                t.Where.x.ToString("0.##", inv),
                t.Where.y.ToString("0.##", inv),
                t.Where.z.ToString("0.##", inv),
                t.Name.Replace(":", "").Replace("|", ""),
                (t.Prefab ?? "").Replace(":", "").Replace("|", ""),
            ]));
        string value = string.Join("|", entries);
        // An empty list removes the key rather than storing an empty string.
        if (value.Length == 0)
        {
            player.m_customData.Remove(SaveKey);
            return;
        }
        player.m_customData[SaveKey] = value;
    }

    /// <summary>Reads back the weapons stored with the character.</summary>
    private static void Load(Player player)
    {
        // Entries from a previous character are forgotten first, taking their pins and beams with
        // them.
        for (int i = thrown.Count - 1; i >= 0; i--)
        {
            Forget(i);
        }
        loadedFor = player;
        if (!player.m_customData.TryGetValue(SaveKey, out string value) || string.IsNullOrEmpty(value))
        {
            return;
        }
        foreach (string entry in value.Split('|'))
        {
            string[] parts = entry.Split(':');
            // Entries with fewer than eight fields are skipped; the prefab field is optional and,
            // when absent, the hand defaults to right and the skill to spears.
            if (parts.Length < 8)
            {
                continue;
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (long.TryParse(parts[0], NumberStyles.Integer, inv, out long user)
                && uint.TryParse(parts[1], NumberStyles.Integer, inv, out uint id)
                && int.TryParse(parts[2], NumberStyles.Integer, inv, out int x)
                && int.TryParse(parts[3], NumberStyles.Integer, inv, out int y)
                && float.TryParse(parts[4], NumberStyles.Float, inv, out float wx)
                && float.TryParse(parts[5], NumberStyles.Float, inv, out float wy)
                && float.TryParse(parts[6], NumberStyles.Float, inv, out float wz))
            {
                string prefab = parts.Length > 8 ? parts[8] : null;
                thrown.Add(new Thrown
                {
                    Drop = new ZDOID(user, id),
                    Slot = new Vector2i(x, y),
                    Where = new Vector3(wx, wy, wz),
                    Name = parts[7],
                    Prefab = prefab,
                    Hand = HandOf(prefab),
                    Skill = SkillOf(prefab),
                });
            }
        }
    }

    /// <summary>
    /// Carries a weapon home through the air, spinning and striking enemies on
    /// the way, and hands it back on arrival.
    /// </summary>
    private sealed class ReturnFlight : MonoBehaviour
    {
        private const float Speed = 25f; // m/s
        private const float MinTime = 0.35f;
        private const float MaxTime = 1.2f;
        private const float Spin = 792f; // degrees per second
        private Player player;
        private ItemDrop.ItemData item;
        private Thrown slot;
        private Vector3 from;
        private float time;
        private float duration;
        private Transform pivot;
        private bool delivered;
        private bool reached;
        private const float ReachLead = 0.3f; // seconds before the hand - the swing starts at once
        private Vector3 last; // where the axe was on the previous frame, for the path of the strike
        private const float ReturnDamage = 0.75f;
        private const float HitRadius = 0.45f;
        private static int characterMask;

        /// <summary>The return flights that have not landed in a hand yet - <see cref="ThrowButton"/> waits on this.</summary>
        internal static int Active;
        private readonly HashSet<Character> struck = []; // everything this flight has already hit - one hit per flight
        private bool counted;

        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Anim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        internal static void Begin(Player player, ItemDrop.ItemData item, Thrown slot, Vector3 from)
        {
            GameObject go = new("BelvoTec return");
            go.transform.position = from;
            ReturnFlight flight = go.AddComponent<ReturnFlight>();
            flight.player = player;
            flight.item = item;
            flight.slot = slot;
            flight.from = from;
            // Flight time is distance over 25 m/s, kept between 0.35 and 1.2 s: 10 m gives 0.4 s,
            // 50 m gives 1.2 s.
            flight.duration = Mathf.Clamp(Vector3.Distance(from, Hand(player)) / Speed, MinTime, MaxTime);
            flight.pivot = KrakenAxe.SpinningModel(go.transform, "spin").transform;
            flight.counted = true;
            Active++;
            flight.last = from;
            if (characterMask == 0)
            {
                characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
            }
        }

        /// <summary>Where the axe ends: the right hand, the weapon's own place.</summary>
        private static Vector3 Hand(Player p)
        {
            VisEquipment eq = p ? p.GetComponent<VisEquipment>() : null;
            if (!eq || !eq.m_rightHand)
            {
                // Without a right hand bone the target is the player's position raised by MaxTime,
                // that is 1.2 m.
                return p ? p.transform.position + Vector3.up * MaxTime : Vector3.zero;
            }
            return eq.m_rightHand.position;
        }

        private void Update()
        {
            if (!player)
            {
                Destroy(gameObject);
                return;
            }
            time += Time.deltaTime;
            float fraction = Mathf.Clamp01(time / duration);
            // Smoothstep easing: at fraction 0.5 the axe is halfway, starting and ending slowly.
            float eased = fraction * fraction * (3f - 2f * fraction);
            Vector3 target = Hand(player);
            /// A small bend so it reads as an object travelling, not a straight line.
            Vector3 at = Vector3.Lerp(from, target, eased) + Vector3.up * Mathf.Sin(fraction * Mathf.PI) * 0.6f;
            Vector3 step = target - at;
            if (step.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(step);
            }
            transform.position = at;
            // The strike sweeps from the previous position to this one so fast frames do not skip
            // enemies.
            Strike(last, at);
            last = at;
            /// The hand reaches for the incoming weapon a moment before it lands,
            /// the way a catch is made - only when the player is free.
            if (!reached && duration - time <= ReachLead)
            {
                reached = true;
                if (!player.InAttack() && !player.InEmote() && !player.IsDead())
                {
                    ZSyncAnimation anim = Anim(player);
                    anim?.SetTrigger("interact");
                }
            }
            if (pivot)
            {
                pivot.Rotate(Spin * Time.deltaTime, 0f, 0f, Space.Self);
            }
            if (fraction >= 1f && !delivered)
            {
                Deliver();
                if (pivot)
                {
                    pivot.gameObject.SetActive(false);
                }
                // Destroying calls OnDestroy, which calls Deliver again; the delivered flag makes
                // that second call do nothing.
                Destroy(gameObject);
            }
        }

        private void OnDestroy()
        {
            // Delivers also when the flight is destroyed early, so the weapon is not lost; a
            // flight destroyed because the player is gone still tries the local player.
            Deliver();
        }

        /// <summary>
        /// Hits every living enemy the axe passes through along the way, once
        /// per flight, with part of the weapon's damage, and raises its skill.
        /// </summary>
        private void Strike(Vector3 from, Vector3 to)
        {
            Vector3 path = to - from;
            float length = path.magnitude;
            if (length < 0.0001f || item?.m_shared == null)
            {
                return;
            }
            Vector3 direction = path / length;
            RaycastHit[] hits = Physics.SphereCastAll(from, HitRadius, direction, length, characterMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                Character c = hit.collider ? hit.collider.GetComponentInParent<Character>() : null;
                // Each character is hit at most once per flight, and only enemies of the player.
                if (!c || c == player || c.IsDead() || struck.Contains(c) || !BaseAI.IsEnemy(player, c))
                {
                    continue;
                }
                struck.Add(c);
                HitData hit2 = new();
                hit2.m_damage = item.GetDamage();
                // Damage is 75% of the weapon's, scaled by the random skill factor of its skill.
                hit2.m_damage.Modify(ReturnDamage * player.GetRandomSkillFactor(item.m_shared.m_skillType));
                // Sphere casts that start overlapping a collider report a zero point, so the
                // character's centre is used instead.
                hit2.m_point = hit.point == Vector3.zero ? c.GetCenterPoint() : hit.point;
                hit2.m_dir = direction;
                hit2.m_pushForce = item.m_shared.m_attackForce * 0.5f;
                hit2.m_skill = item.m_shared.m_skillType;
                hit2.m_toolTier = (short)item.m_shared.m_toolTier;
                hit2.m_hitType = HitData.HitType.PlayerHit;
                hit2.m_ranged = true;
                hit2.SetAttacker(player);
                c.Damage(hit2);
                item.m_shared.m_hitEffect.Create(hit2.m_point, Quaternion.identity);
                player.RaiseSkill(item.m_shared.m_skillType);
            }
        }

        /// <summary>The weapon arrives: it is handed back, or dropped before the player when there is no room.</summary>
        private void Deliver()
        {
            // Active is decremented only once per flight and never below zero, since ThrowButton
            // blocks throws while it is above zero.
            if (counted)
            {
                counted = false;
                Active = Mathf.Max(0, Active - 1);
            }
            if (delivered)
            {
                return;
            }
            delivered = true;
            Player p = player ? player : Player.m_localPlayer;
            if (p && !GiveBack(p, item, slot))
            {
                // When the inventory is full the weapon is dropped about a metre in front of the
                // player and one metre up.
                ItemDrop.DropItem(item, item.m_stack, p.transform.position + p.transform.forward + Vector3.up, Quaternion.identity);
            }
        }
    }

    /// <summary>
    /// The beam follows its weapon. LateUpdate runs after the weapon has been
    /// moved for the frame.
    /// </summary>
    private sealed class BeamFollow : MonoBehaviour
    {
        private LineRenderer line;

        private void Awake()
        {
            line = GetComponent<LineRenderer>();
        }

        private void LateUpdate()
        {
            /// Recolour at once when the setting changes.
            Color c = Plugin.BeamColor.Value;
            line.startColor = c;
            line.endColor = new Color(c.r, c.g, c.b, 0f);
            Vector3 at = transform.parent ? transform.parent.position : transform.position;
            line.SetPosition(0, at);
            line.SetPosition(1, at + Vector3.up * 14f);
        }
    }

    /// <summary>Tracks a weapon of one's own as it is thrown</summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    private static class Throw
    {
        private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            // Only projectiles that respawn their item on hit are tracked, and only when thrown by
            // the local player with a weapon from the own-weapons list.
            if (!Plugin.RecallEnabled.Value || item?.m_shared == null || !__instance.m_respawnItemOnHit
                || owner == null || owner != Player.m_localPlayer || !Recallable(item))
            {
                return;
            }
            thrown.Add(new Thrown
            {
                Hand = HandOf(item.m_shared.m_itemType),
                Skill = item.m_shared.m_skillType,
                Name = item.m_shared.m_name,
                Prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null,
                Slot = item.m_gridPos,
                Flying = __instance,
                FlyingItem = item,
                Where = owner.transform.position,
                ThrownAt = Time.time,
            });
        }
    }

    /// <summary>Knows which weapon a collision is about, because nothing else says so</summary>
    [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
    private static class Landing
    {
        private static void Prefix(Projectile __instance)
        {
            // Set for the duration of SpawnOnHit so the DropItem patch can tell which projectile
            // spawned the drop; the finalizer clears it even when the call throws.
            landing = __instance;
        }

        private static void Finalizer()
        {
            landing = null;
        }
    }

    /// <summary>Connects the landed drop to the thrown weapon it was spawned from</summary>
    [HarmonyPatch(typeof(ItemDrop), "DropItem")]
    private static class Landed
    {
        private static void Postfix(ItemDrop.ItemData item, ItemDrop __result)
        {
            if (!landing || !__result)
            {
                return;
            }
            // The drop is linked only when both the projectile and its item match a tracked throw;
            // any other drop made during the landing is ignored.
            Thrown t = thrown.FirstOrDefault(x => x.Flying == landing && x.FlyingItem == item);
            ZNetView netView = __result.GetComponent<ZNetView>();
            if (t == null || !netView || netView.GetZDO() == null)
            {
                return;
            }
            t.Drop = netView.GetZDO().m_uid;
            t.Where = __result.transform.position;
            t.Flying = null;
            t.FlyingItem = null;
            if (Player.m_localPlayer)
            {
                Save(Player.m_localPlayer);
            }
        }
    }

    /// <summary>
    /// Calls back every weapon that can be called, each for stamina that
    /// shrinks with its skill. When stamina runs out, what was called so far
    /// stays called; if nothing was, the stamina bar flashes.
    /// </summary>
    private static void CallAll(Player player)
    {
        int called = 0;
        foreach (Thrown t in thrown)
        {
            if (!CanCall(player, t))
            {
                continue;
            }
            // Cost is 15 stamina reduced by skill level: skill 40 costs 9, skill 100 costs
            // nothing.
            float cost = Plugin.RecallStamina.Value
                ? 15f * (1f - Mathf.Clamp01(player.GetSkillLevel(t.Skill) / 100f))
                : 0f;
            // When stamina runs out after at least one call, the rest stay uncalled; if none was
            // called, the bar flashes and nothing happens.
            if (cost > 0f && !t.Called && !player.HaveStamina(cost))
            {
                if (called > 0)
                {
                    break;
                }
                if (Hud.instance != null)
                {
                    Hud.instance.StaminaBarEmptyFlash();
                }
                return;
            }
            if (cost > 0f)
            {
                player.UseStamina(cost);
            }
            t.Called = true;
            t.CalledAt = Time.time;
            called++;
        }
    }

    /// <summary>
    /// Forgets a thrown weapon that is picked up by hand, and equips the axe
    /// when its hand is free.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    private static class PickedUp
    {
        /// <summary>
        /// The drop's id is captured before Pickup runs, since the picked-up object may be gone by
        /// the postfix.
        /// </summary>
        private static void Prefix(Humanoid __instance, GameObject go, out ZDOID __state)
        {
            __state = ZDOID.None;
            ZNetView netView = go ? go.GetComponent<ZNetView>() : null;
            if (__instance == Player.m_localPlayer && netView && netView.GetZDO() != null)
            {
                __state = netView.GetZDO().m_uid;
            }
        }

        private static void Postfix(Humanoid __instance, bool __result, ZDOID __state)
        {
            if (!__result || __state.IsNone())
            {
                return;
            }
            /// Walking over a weapon or pressing E both end up here.
            int found = thrown.FindIndex(x => x.Drop == __state);
            if (found < 0)
            {
                return;
            }
            Thrown t = thrown[found];
            Forget(found);
            Trace(t.Name + ": picked up by walking over it or E");
            Player player = Player.m_localPlayer;
            if (!player)
            {
                return;
            }
            Save(player);
            if (t.Prefab != "potato_kraken_axe" || !HandEmpty(player, t.Hand))
            {
                return;
            }
            // The axe equipped is the first unequipped one in the inventory, which need not be the
            // very one picked up.
            ItemDrop.ItemData axe = player.GetInventory().GetAllItems()
                .FirstOrDefault(x => KrakenAxe.Is(x) && !player.IsItemEquiped(x));
            if (axe != null)
            {
                player.EquipItem(axe);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    private static class ThrowButton
    {
        private static void Prefix(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // While any return flight is active, all throw input is swallowed.
            if (__instance == Player.m_localPlayer && ReturnFlight.Active > 0)
            {
                /// A weapon is still flying home: the throw button is ignored,
                /// and a press made now waits for its release.
                if (secondaryAttack || secondaryAttackHold)
                {
                    waitForRelease = true;
                }
                secondaryAttack = false;
                secondaryAttackHold = false;
                return;
            }
            if (__instance == Player.m_localPlayer && (waitForRelease || Time.time < pauseUntil))
            {
                // waitForRelease clears only on a frame with neither press nor hold, so a held
                // button never throws.
                if (!secondaryAttack && !secondaryAttackHold)
                {
                    waitForRelease = false;
                }
                if (waitForRelease || Time.time < pauseUntil)
                {
                    secondaryAttack = false;
                    secondaryAttackHold = false;
                    return;
                }
            }
            // A press calls weapons back only when at least one can be called; otherwise the throw
            // goes through normally.
            if (!secondaryAttack || __instance != Player.m_localPlayer || !Plugin.RecallEnabled.Value || __instance.IsDead()
                || !thrown.Any(t => CanCall(__instance, t)))
            {
                return;
            }
            /// Everything at once: more than one weapon can be active, and all
            /// of them come back on this one press.
            CallAll(__instance);
            /// Let the press go without the throw firing.
            waitForRelease = true;
            secondaryAttack = false;
            secondaryAttackHold = false;
        }
    }
}
