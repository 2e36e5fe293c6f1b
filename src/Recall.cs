using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BelvoTec;

internal sealed class Recall : MonoBehaviour
{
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
        public Skills.SkillType Skill = Skills.SkillType.Spears;
    }

    private enum Hand
    {
        Right,
        Left,
        Both
    }

    private const string SaveKey = "BelvoTec.Thrown";
    /// <summary>
    /// Seconds spent asking for ownership of a called drop before the call is dropped.
    /// </summary>
    private const float GiveUpAfter = 5f;
    /// <summary>
    /// Metres within which a missing drop with no ZDO counts as gone.
    /// </summary>
    private const float CheckGoneWithin = 40f;

    private static readonly List<Thrown> thrown = new();
    private static bool waitForRelease;
    private static ItemDrop.ItemData pendingEquip;
    private static Hand pendingHand;
    private static float pendingUntil;
    private static float pauseUntil;
    internal static float ReachWeight = 0.55f;
    private const float ThrowPause = 0.4f;
    /// <summary>
    /// Set only while Projectile.SpawnOnHit runs.
    /// </summary>
    private static Projectile landing;
    /// <summary>
    /// When the local player changes, the throws are loaded again.
    /// </summary>
    private static Player loadedFor;
    private static Material beamMaterial;

    private static void Trace(string text)
    {
    }

    /// <summary>
    /// Loads the saved throws once for the local player, then follows every thrown
    /// weapon each frame. Any error turns the feature off instead of failing every frame.
    /// </summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || !ZNetScene.instance || !ZNet.instance)
        {
            if (!player)
                loadedFor = null;
            return;
        }

        try
        {
            if (loadedFor != player)
                Load(player);
            Tick(player);
            EquipPending(player);
        }
        catch (Exception error)
        {
            Plugin.Log.LogError($"Weapon recall is disabled: {error}");
            Plugin.RecallEnabled.Value = false;
        }
    }

    internal static bool Recallable(ItemDrop.ItemData item)
    {
        // A null item or one without a drop prefab is never recallable.
        return (bool)item?.m_dropPrefab && Plugin.OwnWeapons.Contains(item.m_dropPrefab.name);
    }

    private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = HarmonyLib.AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
    private static readonly HarmonyLib.AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft = HarmonyLib.AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

    /// <summary>
    /// Anything that is not a bow, shield or two-handed weapon, including None, counts as
    /// right-handed.
    /// </summary>
    private static Hand HandOf(ItemDrop.ItemData.ItemType type) => type switch
    {
        ItemDrop.ItemData.ItemType.OneHandedWeapon => Hand.Right,
        ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Shield => Hand.Left,
        ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft => Hand.Both,
        _ => Hand.Right
    };

    private static Skills.SkillType SkillOf(string prefab)
    {
        GameObject itemPrefab = string.IsNullOrEmpty(prefab) || !ObjectDB.instance ? null : ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
        // Falls back to Spears when the prefab is unknown or ObjectDB is not ready.
        return drop?.m_itemData?.m_shared is { } shared ? shared.m_skillType : Skills.SkillType.Spears;
    }

    private static Hand HandOf(string prefab)
    {
        GameObject itemPrefab = string.IsNullOrEmpty(prefab) || !ObjectDB.instance ? null : ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop drop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
        return drop?.m_itemData?.m_shared is { } shared ? HandOf(shared.m_itemType) : Hand.Right;
    }

    // The hidden fields hold what the hands carried while they are hidden, so those
    // are checked whenever the getters report nothing.
    //
    // A two-handed weapon or a bow fills both hands, so neither hand is empty then.
    private static bool HandEmpty(Player player, Hand hand)
    {
        ItemDrop.ItemData right = player.RightItem ?? HiddenRight(player);
        ItemDrop.ItemData left = player.LeftItem ?? HiddenLeft(player);
        // One item that fills both hands makes both hands count as full, whichever getter holds
        // it.
        bool twoHanded = Fills(right) || Fills(left);
        bool rightEmpty = right == null && !twoHanded;
        bool leftEmpty = left == null && !twoHanded;

        // Hand.Both needs both hands free.
        return hand switch
        {
            Hand.Left => leftEmpty,
            Hand.Right => rightEmpty,
            _ => rightEmpty && leftEmpty
        };
    }

    private static bool Fills(ItemDrop.ItemData item)
    {
        // A bow counts as filling both hands, although HandOf maps it to the left hand.
        return HandOf(item?.m_shared?.m_itemType ?? ItemDrop.ItemData.ItemType.None) == Hand.Both || item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Bow;
    }

    private static bool CanCall(Player player, Thrown t)
    {
        return !t.Called && HandEmpty(player, t.Hand);
    }

    private static void CallAll(Player player)
    {
        int called = 0;
        foreach (Thrown t in thrown)
        {
            if (!CanCall(player, t))
                continue;

            // The higher the skill, the cheaper the call.
            float cost = Plugin.RecallStamina.Value ? 15f * (1f - Mathf.Clamp01(player.GetSkillLevel(t.Skill) / 100f)) : 0f;
            if (cost > 0f && !player.HaveStamina(cost))
            {
                // Flash only when nothing could be called.
                if (called == 0)
                    Hud.instance?.StaminaBarEmptyFlash();
                // Stops at the first weapon that cannot be paid for. Later entries stay uncalled
                // even if they would be cheaper.
                break;
            }

            if (cost > 0f)
                player.UseStamina(cost);
            t.Called = true;
            t.CalledAt = Time.time;
            called++;
        }
    }

    private static void Tick(Player player)
    {
        bool changed = false;
        // Runs backwards because Forget removes entries at the current index.
        for (int index = thrown.Count - 1; index >= 0; index--)
        {
            Thrown t = thrown[index];

            GameObject go = t.Drop.IsNone() ? null : ZNetScene.instance.FindInstance(t.Drop);
            if (go)
                t.Where = go.transform.position;

            // Still in flight: the throw has an item but no drop yet, as Landed has not tied it to
            // one.
            if (t.FlyingItem != null && t.Drop.IsNone())
            {
                if (t.Flying)
                    t.Where = t.Flying.transform.position;

                Returning returning = Returning.Get(t.Prefab);
                // A MaxFlightSeconds of 0 or less means the weapon is never turned round by time
                // alone.
                if (t.Flying && returning != null
                    && (t.Called || returning.MaxFlightSeconds > 0f && Time.time - t.ThrownAt > returning.MaxFlightSeconds))
                {
                    // Called or flown too long: the projectile is removed and the weapon
                    // turns round in the air and flies back from where it is.
                    Trace($"{t.Name}: turns round in the air ({(t.Called ? "called" : "out of range")}) at {Vector3.Distance(player.transform.position, t.Flying.transform.position):0.#} m");
                    Vector3 there = t.Flying.transform.position;
                    ItemDrop.ItemData carrying = t.FlyingItem;
                    Thrown slot = new() { Name = t.Name, Prefab = t.Prefab, Slot = t.Slot, Hand = t.Hand };

                    // Only the owner can remove the networked object for everyone. Otherwise just
                    // the local copy is removed.
                    ZNetView view = t.Flying.GetComponent<ZNetView>();
                    if (view && view.IsValid() && view.IsOwner())
                        ZNetScene.instance.Destroy(t.Flying.gameObject);
                    else
                        Destroy(t.Flying.gameObject);

                    // The entry is removed before the flight starts. The flight keeps its own
                    // copy, with only name, prefab, slot and hand set.
                    Forget(index);
                    changed = true;
                    ReturnFlight.Begin(player, carrying, slot, there);
                    continue;
                }

                // The projectile is gone without having landed.
                if (!t.Flying)
                {
                    // If the weapon was not called, the entry stays until a later press calls it.
                    if (t.Called && returning != null)
                    {
                        // Fly back from where it was last seen.
                        Trace($"{t.Name}: vanished in flight, flies back from where it was last seen");
                        Thrown slot = new() { Name = t.Name, Prefab = t.Prefab, Slot = t.Slot, Hand = t.Hand };
                        ItemDrop.ItemData carrying = t.FlyingItem;
                        Vector3 there = t.Where;
                        Forget(index);
                        changed = true;
                        ReturnFlight.Begin(player, carrying, slot, there);
                    }
                    else if (t.Called)
                    {
                        // No flight for this weapon, so it goes straight back.
                        Trace($"{t.Name}: vanished in flight, handed back");
                        // The projectile's item is cloned. If there is no room, GiveBack clears
                        // Called and the entry stays, so the next call retries. Entries without a
                        // drop are never saved, so nothing needs marking changed.
                        if (GiveBack(player, t.FlyingItem.Clone(), t))
                            Forget(index);
                    }
                }
                continue;
            }

            // The drop exists but is not loaded here.
            if (!go)
            {
                // Close by and with no ZDO left, the drop no longer exists anywhere.
                if (Vector3.Distance(player.transform.position, t.Where) < CheckGoneWithin && ZDOMan.instance.GetZDO(t.Drop) == null)
                {
                    Forget(index);
                    changed = true;
                    continue;
                }

                if (t.Called)
                {
                    player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(t.Name) + " is too far away to call back");
                    // Cleared so a later press can try again once the weapon is closer.
                    t.Called = false;
                }
                // Without a loaded drop the beam is removed, and the pin stays at the last known
                // position.
                ShowMarkers(t, null);
                continue;
            }

            ShowMarkers(t, go);

            if (t.Called)
            {
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (!drop)
                {
                    Forget(index);
                    changed = true;
                    continue;
                }

                // Another client owns the drop. Keep asking for ownership for a few
                // seconds rather than giving up at once.
                if (!drop.CanPickup(false))
                {
                    if (Time.time - t.CalledAt < GiveUpAfter)
                        drop.RequestOwn();
                    else
                        t.Called = false;
                    continue;
                }

                // Reads the item data from the ZDO so that m_itemData reflects the drop, not the
                // prefab defaults.
                drop.Load();

                // A weapon with a flight flies back to the hand from where it lies,
                // instead of going straight into the inventory.
                if (Returning.Get(t.Prefab) != null)
                {
                    Trace($"{t.Name}: flies back from the ground, {Vector3.Distance(player.transform.position, go.transform.position):0.#} m away");
                    ItemDrop.ItemData item = drop.m_itemData;
                    Vector3 there = go.transform.position;
                    // The drop is removed before the flight starts, so the weapon is never on the
                    // ground and in flight at once.
                    ZNetScene.instance.Destroy(go);
                    Thrown slot = new() { Name = t.Name, Prefab = t.Prefab, Slot = t.Slot, Hand = t.Hand };
                    Forget(index);
                    changed = true;
                    ReturnFlight.Begin(player, item, slot, there);
                    continue;
                }

                // The drop is destroyed only once the item is in the inventory. Otherwise it stays
                // on the ground and Called is cleared by GiveBack.
                if (GiveBack(player, drop.m_itemData, t))
                {
                    ZNetScene.instance.Destroy(go);
                    Forget(index);
                    changed = true;
                }
            }
        }

        if (changed)
            Save(player);
    }

    private static bool GiveBack(Player player, ItemDrop.ItemData item, Thrown t)
    {
        Inventory inventory = player.GetInventory();

        // The slot it was thrown from, when that is still free.
        bool restore = t.Slot.x >= 0 && t.Slot.y >= 0 && t.Slot.x < inventory.GetWidth() && t.Slot.y < inventory.GetHeight() && inventory.GetItemAt(t.Slot.x, t.Slot.y) == null;
        bool added = restore ? inventory.AddItem(item, t.Slot) : inventory.AddItem(item);
        if (!added)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            t.Called = false;
            return false;
        }

        // Look the item up in the inventory, falling back to the slot it was thrown from.
        ItemDrop.ItemData back = inventory.GetAllItems().FirstOrDefault(x => x == item) ?? inventory.GetItemAt(t.Slot.x, t.Slot.y);

        // If the hand is still empty, put it back in the hand.
        // Otherwise it stays in the inventory.
        string where = "in the inventory (hand not empty)";
        if (back != null && back.IsWeapon() && HandEmpty(player, t.Hand))
        {
            // An attack in progress blocks equipping, so the item is queued for up to 3 seconds.
            if (!player.InAttack() && player.EquipItem(back))
                where = "in hand";
            else
            {
                pendingEquip = back;
                pendingHand = t.Hand;
                pendingUntil = Time.time + 3f;
                where = "in hand once the current attack ends";
            }
        }

        Trace($"{t.Name}: back {where}, slot {(restore ? "its own" : "another")}");

        player.m_pickupEffects.Create(player.transform.position, Quaternion.identity);
        // The press that called the weapon must not fire again once the weapon is in hand. A 0.4 s
        // pause is added on top.
        waitForRelease = true;
        pauseUntil = Time.time + ThrowPause;
        return true;
    }

    /// <summary>
    /// Equips an item handed back during an attack once the attack has ended, as long
    /// as the hand is still empty and the wait has not run out.
    /// </summary>
    private static void EquipPending(Player player)
    {
        if (pendingEquip == null)
            return;

        // The pending equip is dropped if the wait ran out, the item left the inventory or is
        // already equipped, or the hand was filled meanwhile.
        if (Time.time > pendingUntil || !player.GetInventory().ContainsItem(pendingEquip) || player.IsItemEquiped(pendingEquip) || !HandEmpty(player, pendingHand))
        {
            pendingEquip = null;
            return;
        }

        // The wait simply goes on while an attack runs.
        if (player.InAttack())
            return;

        if (player.EquipItem(pendingEquip))
            Trace($"{pendingEquip.m_shared.m_name}: equipped after the attack ended");
        // Cleared even if equipping fails, so it is tried only once.
        pendingEquip = null;
    }

    private static void Forget(int index)
    {
        Thrown t = thrown[index];
        if (t.Pin != null && Minimap.instance)
            Minimap.instance.RemovePin(t.Pin);
        if (t.Beam)
            Destroy(t.Beam);
        thrown.RemoveAt(index);
    }

    /// <summary>
    /// Keeps the map pin and the beam over the drop in line with the settings and
    /// with where the weapon is. The beam is only shown while the drop is loaded.
    /// </summary>
    private static void ShowMarkers(Thrown t, GameObject go)
    {
        if (Minimap.instance)
        {
            if (Plugin.RecallPin.Value && t.Pin == null)
                t.Pin = Minimap.instance.AddPin(t.Where, Minimap.PinType.Icon3, Localization.instance.Localize(t.Name), false, false);
            else if (!Plugin.RecallPin.Value && t.Pin != null)
            {
                Minimap.instance.RemovePin(t.Pin);
                t.Pin = null;
            }

            if (t.Pin != null)
                t.Pin.m_pos = t.Where;
        }

        if (!go || !Plugin.Beam.Value)
        {
            if (t.Beam)
                Destroy(t.Beam);
            return;
        }

        // The beam is rebuilt only when the drop's object changed, such as after it was loaded
        // again.
        if (t.Beam && t.Beam.transform.parent == go.transform)
            return;

        if (t.Beam)
            Destroy(t.Beam);
        // MakeBeam returns null when no shader is found. The next frame then tries again.
        t.Beam = MakeBeam(go.transform);
    }

    private sealed class BeamFollow : MonoBehaviour
    {
        private LineRenderer line;

        private void Awake()
        {
            line = GetComponent<LineRenderer>();
        }

        /// <summary>
        /// Follows the drop and picks up colour changes made in the settings at runtime.
        /// </summary>
        private void LateUpdate()
        {
            Color color = Plugin.BeamColor.Value;
            line.startColor = color;
            // The top end is fully transparent, so the beam fades upwards.
            line.endColor = new Color(color.r, color.g, color.b, 0f);

            Vector3 anchor = transform.parent ? transform.parent.position : transform.position;
            line.SetPosition(0, anchor);
            // 14 m, the same height MakeBeam uses.
            line.SetPosition(1, anchor + Vector3.up * 14f);
        }
    }

    /// <summary>
    /// A vertical line over the drop that fades out upwards. The material is made once
    /// and shared by every beam.
    /// </summary>
    private static GameObject MakeBeam(Transform parent)
    {
        if (!beamMaterial)
        {
            // A second shader is tried when the first is not found.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Additive");
            if (!shader)
                return null;

            beamMaterial = new Material(shader) { name = "potato_recall_beam" };
        }

        GameObject gameObject = new("PotatoRecallBeam");
        gameObject.transform.SetParent(parent, false);

        LineRenderer line = gameObject.AddComponent<LineRenderer>();
        // World space, so the points follow the drop's position without its rotation.
        line.useWorldSpace = true;
        line.positionCount = 2;
        line.SetPosition(0, parent.position);
        line.SetPosition(1, parent.position + Vector3.up * 14f);
        line.startWidth = 0.07f;
        line.endWidth = 0.02f;
        Color color = Plugin.BeamColor.Value;
        line.startColor = color;
        line.endColor = new Color(color.r, color.g, color.b, 0f);
        line.sharedMaterial = beamMaterial;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;

        gameObject.AddComponent<BeamFollow>();
        return gameObject;
    }

    private static void Save(Player player)
    {
        // Only landed throws are saved. A weapon still in flight is not restored after reloading.
        IEnumerable<string> entries = thrown.Where(t => !t.Drop.IsNone()).Select(t =>
            string.Join(":",
                t.Drop.UserID.ToString(CultureInfo.InvariantCulture),
                t.Drop.ID.ToString(CultureInfo.InvariantCulture),
                t.Slot.x.ToString(CultureInfo.InvariantCulture),
                t.Slot.y.ToString(CultureInfo.InvariantCulture),
                t.Where.x.ToString("0.##", CultureInfo.InvariantCulture),
                t.Where.y.ToString("0.##", CultureInfo.InvariantCulture),
                t.Where.z.ToString("0.##", CultureInfo.InvariantCulture),
                t.Name.Replace(":", string.Empty).Replace("|", string.Empty),
                (t.Prefab ?? string.Empty).Replace(":", string.Empty).Replace("|", string.Empty)));

        string value = string.Join("|", entries);
        // With nothing saved, the key is removed rather than left empty.
        if (value.Length == 0)
            player.m_customData.Remove(SaveKey);
        else
            player.m_customData[SaveKey] = value;
    }

    /// <summary>
    /// Restores the weapons lying on the ground that were recorded on the character.
    /// Records that cannot be read are skipped.
    /// </summary>
    private static void Load(Player player)
    {
        // Clears the entries of any earlier player, including their pins and beams, before
        // reading.
        for (int i = thrown.Count - 1; i >= 0; i--)
            Forget(i);
        loadedFor = player;

        if (!player.m_customData.TryGetValue(SaveKey, out string value) || string.IsNullOrEmpty(value))
            return;

        foreach (string record in value.Split('|'))
        {
            string[] part = record.Split(':');
            // At least eight fields are needed. The ninth, the prefab, may be missing; hand and
            // skill then fall back to the right hand and Spears.
            if (part.Length < 8)
                continue;
            if (!long.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long userId))
                continue;
            if (!uint.TryParse(part[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
                continue;
            if (!int.TryParse(part[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                || !int.TryParse(part[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y))
                continue;
            if (!float.TryParse(part[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float px)
                || !float.TryParse(part[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float py)
                || !float.TryParse(part[6], NumberStyles.Float, CultureInfo.InvariantCulture, out float pz))
                continue;

            string prefab = part.Length > 8 ? part[8] : null;
            thrown.Add(new Thrown { Drop = new ZDOID(userId, id), Slot = new Vector2i(x, y), Where = new Vector3(px, py, pz), Name = part[7], Prefab = prefab, Hand = HandOf(prefab), Skill = SkillOf(prefab) });
        }
    }

    /// <summary>
    /// Turns the secondary attack into a call back while thrown weapons can be called,
    /// and holds the button back until it has been released after a call or a return.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static class ThrowButton
    {
        private static void Prefix(Player __instance, ref bool secondaryAttack, ref bool secondaryAttackHold)
        {
            // While a weapon is flying back the button is never a throw.
            if (__instance == Player.m_localPlayer && ReturnFlight.Active > 0)
            {
                if (secondaryAttack || secondaryAttackHold)
                    waitForRelease = true;
                secondaryAttack = false;
                secondaryAttackHold = false;
                return;
            }

            // After a call or a return the button has to be released, and a short pause
            // has to pass, before the next press counts.
            if (__instance == Player.m_localPlayer && (waitForRelease || Time.time < pauseUntil))
            {
                // Releasing the button ends the wait, but the pause must still pass.
                if (!secondaryAttack && !secondaryAttackHold)
                    waitForRelease = false;
                if (waitForRelease || Time.time < pauseUntil)
                {
                    secondaryAttack = false;
                    secondaryAttackHold = false;
                    return;
                }
            }

            if (!secondaryAttack || __instance != Player.m_localPlayer || !Plugin.RecallEnabled.Value || __instance.IsDead())
                return;

            // With nothing that can be called, the game handles the button as usual.
            if (!thrown.Any(t => CanCall(__instance, t)))
                return;

            CallAll(__instance);
            waitForRelease = true;

            secondaryAttack = false;
            secondaryAttackHold = false;
        }
    }

    /// <summary>
    /// Plays a weapon's catch state on the player on every client and blends back to
    /// movement afterwards. Each player registers the RPC when it wakes.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class Catch
    {
        internal const float Hold = 0.1f;
        private const float BlendIn = 0.1f;
        private const float BlendBack = 0.15f;

        private const string Rpc = "BelvoTec_Catch";
        private static readonly int Movement = Animator.StringToHash("Base Layer.Movement");
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, Animator> CharacterAnimator = HarmonyLib.AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        /// <summary>Asks every client to play the catch state on this player.</summary>
        internal static void Send(Player player, string state, float offset, float back)
        {
            ZNetView zview = player ? player.GetComponent<ZNetView>() : null;
            // Everybody includes the sender, so the local player plays it through the same RPC.
            if (zview && zview.IsValid())
                zview.InvokeRPC(ZNetView.Everybody, Rpc, state, offset, back);
        }

        private static void Play(Player player, string state, float offset, float back)
        {
            Animator animator = player ? CharacterAnimator(player) : null;
            if (!animator || player.IsDead())
                return;

            int hash = Animator.StringToHash("Base Layer." + state);
            if (!animator.HasState(0, hash))
            {
                Recall.Trace("catch: no state " + state);
                return;
            }

            // The offset is a fixed time in seconds into the state. It lets a late catch skip
            // ahead.
            animator.CrossFadeInFixedTime(hash, BlendIn, 0, offset);

            // A negative back leaves the state playing with no blend back.
            if (back >= 0f)
                player.StartCoroutine(Back(player, animator, hash, back));
        }

        /// <summary>
        /// Blends back to movement after the given time, unless something else has
        /// taken over the animator in the meantime.
        /// </summary>
        private static IEnumerator Back(Player player, Animator animator, int hash, float back)
        {
            yield return new WaitForSeconds(back);
            if (!player || !animator)
                yield break;

            // During a transition the incoming state is checked. Another state taking over cancels
            // the blend back.
            bool current = animator.IsInTransition(0) ? animator.GetNextAnimatorStateInfo(0).fullPathHash == hash : animator.GetCurrentAnimatorStateInfo(0).fullPathHash == hash;
            if (current)
                animator.CrossFadeInFixedTime(Movement, BlendBack, 0);
        }

        private static void Postfix(Player __instance)
        {
            // Registered on every player so a catch sent by any client plays on that character.
            if (__instance.GetComponent<ZNetView>() is { } view)
                view.Register<string, float, float>(Rpc, (_, state, offset, back) => Play(__instance, state, offset, back));
        }
    }

    /// <summary>
    /// Records a recallable weapon the local player throws, together with its projectile.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class Throw
    {
        private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
        {
            // Only throws that respawn their item on hit leave a drop that can be followed.
            if (!Plugin.RecallEnabled.Value || item?.m_shared == null || !__instance.m_respawnItemOnHit || owner == null || owner != Player.m_localPlayer || !Recallable(item))
                return;

            // The slot is the grid position at throw time. It is reused on return if still free.
            thrown.Add(new Thrown { Hand = HandOf(item.m_shared.m_itemType), Skill = item.m_shared.m_skillType, Name = item.m_shared.m_name, Prefab = item.m_dropPrefab ? item.m_dropPrefab.name : null, Slot = item.m_gridPos, Flying = __instance, FlyingItem = item, Where = owner.transform.position, ThrownAt = Time.time });
        }
    }

    private sealed class ReturnFlight : MonoBehaviour
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<VisEquipment, GameObject> RightItem = HarmonyLib.AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, ZSyncAnimation> Anim = HarmonyLib.AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        private static readonly HarmonyLib.AccessTools.FieldRef<Character, Animator> CharacterAnimator = HarmonyLib.AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        private const float Speed = 25f;
        private const float MinTime = 0.35f;
        private const float MaxTime = 1.2f;
        private const float Spin = 792f;
        private const float ReturnDamage = 0.75f;
        private const float HitRadius = 0.45f;

        private Player player;
        private ItemDrop.ItemData item;
        private Thrown slot;
        private Vector3 from;
        private float time;
        private float duration;
        private Transform pivot;
        private float spin;
        private float roll;
        private string catchState;
        private float lead;
        private bool align;
        private bool pointFirst;
        private Vector3 away;
        private const float TurnSeconds = 0.25f;
        private float rollAngle;
        private Quaternion baseLocal = Quaternion.identity;
        private Quaternion modelOffset = Quaternion.identity;
        private bool delivered;
        private bool reached;
        private bool carrySet;
        private Quaternion carryRel = Quaternion.identity;
        private const float ReachLead = 0.3f;
        private const float LockHold = 0.12f;
        private const float LockEase = 0.3f;
        private const float HandoverWait = 0.25f;
        private float handedAt = -1f;
        private Vector3 last;

        /// <summary>How many return flights are still running; ThrowButton refuses a throw while any is.</summary>
        internal static int Active;
        private bool counted;

        /// <remarks>
        /// Flies a model of the weapon from where it is back to the player's hand, spinning
        /// and rolling as the weapon's settings ask, and hands the item back when it arrives.
        /// </remarks>
        internal static void Begin(Player player, ItemDrop.ItemData item, Thrown slot, Vector3 from)
        {
            GameObject gameObject = new("BelvoTec return");
            gameObject.transform.position = from;

            ReturnFlight flight = gameObject.AddComponent<ReturnFlight>();
            flight.player = player;
            flight.item = item;
            flight.slot = slot;
            flight.from = from;

            // Flight time is distance / 25, kept between 0.35 and 1.2 s. 5 m gives 0.35 s, 20 m
            // gives 0.8 s and 40 m gives 1.2 s.
            flight.duration = Mathf.Clamp(Vector3.Distance(from, Hand(player)) / Speed, MinTime, MaxTime);
            Returning config = Returning.Get(slot.Prefab);
            flight.spin = config != null ? config.SpinPerSecond : Spin;
            flight.roll = config != null ? config.RollPerSecond : 0f;
            flight.catchState = config != null ? config.CatchState : null;
            // lead is how long before landing the catch begins. With a catch state it comes from
            // CatchPeak, otherwise 0.3 s.
            flight.lead = flight.catchState != null ? config.CatchPeak : ReachLead;
            System.Func<Transform, string, GameObject> model = config != null ? config.Model : null;
            model ??= KrakenAxe.SpinningModel;

            flight.pivot = model(gameObject.transform, "spin").transform;

            flight.pointFirst = config != null && config.PointFirst;

            // A weapon that neither spins nor flies point first is turned round.
            if (flight.spin <= 0f && !flight.pointFirst)
                flight.pivot.localRotation = Quaternion.Euler(0f, 180f, 0f) * flight.pivot.localRotation;

            // The direction it starts facing, turned from toward the hand at the start.
            flight.away = from - Hand(player);
            flight.align = config != null && config.AlignToHand;
            // Taken after the turn, so rolling and aligning start from the turned pose.
            flight.baseLocal = flight.pivot.localRotation;

            // The offset of the mesh from the pivot, so the mesh lines up with the hand.
            MeshFilter mesh = flight.pivot.GetComponentInChildren<MeshFilter>();
            if (mesh)
                flight.modelOffset = Quaternion.Inverse(flight.pivot.rotation) * mesh.transform.rotation;

            // Counted here and released once in Deliver, so ThrowButton is blocked exactly while
            // flights run.
            flight.counted = true;
            ++Active;

            flight.last = from;
            // The mask is built once and shared by all flights.
            if (characterMask == 0)
                characterMask = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
        }

        /// <summary>
        /// Lowers the weight of the second animator layer for a moment so the arm reaches
        /// out, then eases it back to full.
        /// </summary>
        private static IEnumerator SmallReach(Player player)
        {
            Animator animator = player ? CharacterAnimator(player) : null;

            if (!animator || animator.layerCount < 2)
                yield break;

            float time = 0f;
            while (time < ReachHold)
            {
                if (!animator)
                    yield break;
                // Weight is pinned every frame for 0.6 s, then eased back to 1 over 0.2 s.
                animator.SetLayerWeight(1, ReachWeight);
                yield return null;
                time += Time.deltaTime;
            }

            time = 0f;
            while (time < ReachBack)
            {
                if (!animator)
                    yield break;
                animator.SetLayerWeight(1, Mathf.Lerp(ReachWeight, 1f, time / ReachBack));
                yield return null;
                time += Time.deltaTime;
            }

            if (animator)
                animator.SetLayerWeight(1, 1f);
        }

        /// <summary>The right hand joint the equipment hangs the weapon from.</summary>
        private static Transform HandJoint(Player p)
        {
            VisEquipment equipment = p ? p.GetComponent<VisEquipment>() : null;
            return equipment ? equipment.m_rightHand : null;
        }

        private static Vector3 Hand(Player p)
        {
            VisEquipment equipment = p ? p.GetComponent<VisEquipment>() : null;
            if (equipment && equipment.m_rightHand)
                return equipment.m_rightHand.position;

            // Without a hand joint, aim a little above the player's position.
            return p ? p.transform.position + Vector3.up * 1.2f : Vector3.zero;
        }

        private void Update()
        {
            if (!player)
            {
                Destroy(gameObject);
                return;
            }

            time += Time.deltaTime;
            float phase = Mathf.Clamp01(time / duration);

            // Eased, so it starts and ends gently.
            float eased = phase * phase * (3f - 2f * phase);

            // Chasing the hand rather than the point it was at when the flight began.
            Vector3 grip = Hand(player);

            // A small arc over the flight.
            Vector3 position = Vector3.Lerp(from, grip, eased) + Vector3.up * Mathf.Sin(phase * Mathf.PI) * 1.2f;

            // Facing the grip, turning round from where it came from at the start when it
            // flies point first.
            Vector3 delta = grip - position;
            // Guards LookRotation against a zero-length direction when the weapon is on the grip.
            if (delta.sqrMagnitude > 0.0001f)
            {
                Quaternion toward = Quaternion.LookRotation(delta);
                if (pointFirst && time < TurnSeconds && away.sqrMagnitude > 0.0001f)
                {
                    float turn = time / TurnSeconds;
                    turn = turn * turn * (3f - 2f * turn);
                    transform.rotation = Quaternion.Slerp(Quaternion.LookRotation(away), toward, turn);
                }
                else
                    transform.rotation = toward;
            }

            transform.position = position;

            // Sweeps from the last frame's position, so fast frames do not skip targets.
            Strike(last, position);
            last = position;

            // Start the catch when the weapon is within the lead of landing.
            if (!reached && duration - time <= lead)
            {
                reached = true;

                Transform joint = HandJoint(player);
                if (joint)
                {
                    // Kept relative to the player, so the carried angle turns with the player
                    // afterwards.
                    carryRel = Quaternion.Inverse(player.transform.rotation) * joint.rotation;
                    carrySet = true;
                }

                if (!player.InAttack() && !player.InEmote() && !player.IsDead())
                {
                    // Times the catch to the landing and blends back a little after it.
                    float until = Mathf.Max(0f, duration - time);
                    if (catchState != null)
                        Recall.Catch.Send(player, catchState, Mathf.Max(0f, lead - until), until + Catch.Hold);
                    else
                    {
                        Anim(player)?.SetTrigger("interact");

                        if (align)
                            player.StartCoroutine(SmallReach(player));
                    }
                }
            }

            if (pivot && spin > 0f)
                pivot.Rotate(spin * Time.deltaTime, 0f, 0f, Space.Self);

            // Rolling while in the air and turning to the hand joint over the last part
            // of the flight.
            if (pivot && align)
            {
                // blend is 0 until lead seconds before landing and 1 at landing. With lead 0.3 s
                // and 0.15 s left it is 0.5.
                float blend = lead > 0f ? Mathf.Clamp01(1f - (duration - time) / lead) : 1f;
                blend = blend * blend * (3f - 2f * blend);

                // Rolling slows to a stop as the weapon lines up with the hand.
                rollAngle += roll * Time.deltaTime * (1f - blend);

                Quaternion axis = transform.rotation * baseLocal * Quaternion.Euler(0f, 0f, rollAngle);

                // Without a joint to turn to, it only rolls.
                Transform joint = HandJoint(player);
                // Prefers the angle captured at the start of the catch. The live joint is used
                // only when none was captured.
                Quaternion? carried = carrySet ? player.transform.rotation * carryRel : joint ? joint.rotation : default(Quaternion?);
                pivot.rotation = carried.HasValue ? Quaternion.Slerp(axis, carried.Value * Quaternion.Inverse(modelOffset), blend) : axis;
            }
            else if (pivot && roll != 0f)
                pivot.Rotate(0f, 0f, roll * Time.deltaTime, Space.Self);

            // delivered keeps this from firing again while the model lingers for alignment.
            if (phase >= 1f && !delivered)
            {
                Deliver();

                // Without aligning to the hand there is nothing left to show.
                if (!align)
                {
                    if (pivot)
                        pivot.gameObject.SetActive(false);
                    Destroy(gameObject);
                }
                else
                    handedAt = Time.time;
            }
        }

        /// <summary>
        /// After the handover the model stays on the hand joint until the equipped item
        /// shows up, then hides, and the equipped item eases from the carried angle into
        /// its own.
        /// </summary>
        private void LateUpdate()
        {
            // Negative until the handover, so LateUpdate does nothing during the flight.
            if (handedAt < 0f)
                return;

            VisEquipment equipment = player ? player.GetComponent<VisEquipment>() : null;
            GameObject model = equipment ? RightItem(equipment) : null;
            Transform joint = HandJoint(player);

            if (!player || !joint)
            {
                Destroy(gameObject);
                return;
            }

            // Relative to the player, so it follows the player turning.
            Quaternion carried = player.transform.rotation * carryRel;

            if (pivot && pivot.gameObject.activeSelf)
            {
                // Given a little while for the equipped item to appear.
                if (!model && Time.time - handedAt < HandoverWait)
                {
                    pivot.position = joint.position;
                    pivot.rotation = (carrySet ? carried : joint.rotation) * Quaternion.Inverse(modelOffset);
                    return;
                }

                pivot.gameObject.SetActive(false);
                // Restarts the clock, so the easing below counts from when the model hides.
                handedAt = Time.time;
            }

            if (!model || !carrySet)
            {
                Destroy(gameObject);
                return;
            }

            // Held for 0.12 s, then eased over 0.3 s. 0.27 s after hiding gives 0.5 before
            // smoothing.
            float hold = Mathf.Clamp01((Time.time - handedAt - LockHold) / LockEase);
            hold = hold * hold * (3f - 2f * hold);
            model.transform.localRotation = Quaternion.Slerp(Quaternion.Inverse(joint.rotation) * carried, Quaternion.identity, hold);

            if (hold >= 1f)
                Destroy(gameObject);
        }

        /// <summary>
        /// Any way the flight ends, including the player going away, still hands the item back.
        /// </summary>
        private void OnDestroy()
        {
            Deliver();
        }

        private readonly HashSet<Character> struck = new();

        /// <summary>
        /// Damages enemies the weapon passes through between two frames, each of them
        /// once per flight.
        /// </summary>
        private void Strike(Vector3 a, Vector3 b)
        {
            Vector3 delta = b - a;
            float length = delta.magnitude;
            if (length < 0.0001f || item?.m_shared == null)
                return;

            // Sweeps a 0.45 m sphere along the frame's path.
            foreach (RaycastHit hit in Physics.SphereCastAll(a, HitRadius, delta / length, length, characterMask, QueryTriggerInteraction.Ignore))
            {
                Character target = hit.collider ? hit.collider.GetComponentInParent<Character>() : null;
                // The struck set keeps each target to one hit per flight. Only enemies of the
                // player count.
                if (!target || target == player || target.IsDead() || struck.Contains(target) || !BaseAI.IsEnemy(player, target))
                    continue;

                struck.Add(target);

                HitData hitData = new();
                hitData.m_damage = item.GetDamage();
                // 75% of the weapon's damage, scaled by the random skill factor.
                hitData.m_damage.Modify(ReturnDamage * player.GetRandomSkillFactor(item.m_shared.m_skillType));
                // A zero point means the collider overlapped at the start of the sweep. The
                // target's centre is used then.
                hitData.m_point = hit.point == Vector3.zero ? target.GetCenterPoint() : hit.point;
                hitData.m_dir = delta / length;
                hitData.m_pushForce = item.m_shared.m_attackForce * 0.5f;
                hitData.m_skill = item.m_shared.m_skillType;
                hitData.m_toolTier = (short)item.m_shared.m_toolTier;
                hitData.m_hitType = HitData.HitType.PlayerHit;
                hitData.m_ranged = true;
                hitData.SetAttacker(player);
                target.Damage(hitData);

                item.m_shared.m_hitEffect.Create(hitData.m_point, Quaternion.identity, null);
                // Each hit raises the weapon's skill once.
                player.RaiseSkill(item.m_shared.m_skillType, 1f);
            }
        }

        /// <summary>Given back exactly once, because the flight can end in more than one way.</summary>
        private void Deliver()
        {
            // Active is released on the first call, whether or not the item is handed over. Max
            // keeps it from going below zero.
            if (counted)
            {
                counted = false;
                Active = Mathf.Max(0, Active - 1);
            }

            if (delivered)
                return;
            delivered = true;

            Player target = player ? player : Player.m_localPlayer;
            // Deliver also runs from OnDestroy, so the owner may already be gone; the local player
            // takes the item then. Without room, the item is dropped just ahead of the player at
            // chest height so it is never lost.
            if (target && !GiveBack(target, item, slot))
                ItemDrop.DropItem(item, item.m_stack, target.transform.position + target.transform.forward + Vector3.up, Quaternion.identity);
        }

        private static int characterMask;
        private const float ReachHold = 0.6f;
        private const float ReachBack = 0.2f;
    }

    /// <summary>
    /// Remembers which projectile is spawning its item on hit, so the drop it creates
    /// can be tied back to the throw.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
    private static class Landing
    {
        private static void Prefix(Projectile __instance)
        {
            // Read by Landed while DropItem runs inside SpawnOnHit.
            landing = __instance;
        }

        /// <summary>
        /// A finalizer runs even when SpawnOnHit throws, so landing never stays set into a later,
        /// unrelated DropItem.
        /// </summary>
        private static void Finalizer()
        {
            landing = null;
        }
    }

    /// <summary>Once the thrown weapon lands, the throw follows the drop instead of the projectile.</summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
    private static class Landed
    {
        private static void Postfix(ItemDrop.ItemData item, ItemDrop __result)
        {
            if (!landing || !__result)
                return;

            // The projectile and the exact item reference must both match the throw. Other drops
            // made during the same SpawnOnHit are ignored.
            Thrown t = thrown.FirstOrDefault(x => ReferenceEquals(x.Flying, landing) && ReferenceEquals(x.FlyingItem, item));
            ZNetView view = __result.GetComponent<ZNetView>();
            if (t == null || !view || view.GetZDO() == null)
                return;

            t.Drop = view.GetZDO().m_uid;
            t.Where = __result.transform.position;
            t.Flying = null;
            t.FlyingItem = null;

            if (Player.m_localPlayer)
                Save(Player.m_localPlayer);
        }
    }

    /// <summary>
    /// Picking a thrown weapon up by hand ends its throw. A weapon that flies back is
    /// also put back in the hand when that is empty.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    private static class PickedUp
    {
        /// <summary>
        /// The ZDOID is taken before Pickup runs, because the drop may be destroyed by the time the
        /// postfix sees it.
        /// </summary>
        private static void Prefix(Humanoid __instance, GameObject go, out ZDOID __state)
        {
            __state = ZDOID.None;
            ZNetView view = go ? go.GetComponent<ZNetView>() : null;
            if (__instance == Player.m_localPlayer && view && view.GetZDO() is { } zdo)
                __state = zdo.m_uid;
        }

        private static void Postfix(Humanoid __instance, bool __result, ZDOID __state)
        {
            if (!__result || __state.IsNone())
                return;

            int index = thrown.FindIndex(x => x.Drop == __state);
            if (index < 0)
                return;
            Thrown t = thrown[index];
            Forget(index);
            Trace($"{t.Name}: picked up by walking over it or E");

            Player player = Player.m_localPlayer;
            if (!player)
                return;
            Save(player);

            if (Returning.Get(t.Prefab) == null || !HandEmpty(player, t.Hand))
                return;

            // Equips the first unequipped item with the same prefab, which is not necessarily the
            // exact copy that was thrown.
            ItemDrop.ItemData item = player.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab && x.m_dropPrefab.name == t.Prefab && !player.IsItemEquiped(x));
            if (item != null)
                player.EquipItem(item);
        }
    }
}
