using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelvoTec
{
    internal static partial class Quivers
    {
        // ------------------------------------------------------------------ patches

        /// <summary>The quicker draw: the percentage the draw produces is scaled while it is under
        /// full, for the local player holding a bow-skill weapon with a quiver worn.</summary>
        [HarmonyPatch(typeof(Humanoid), "GetAttackDrawPercentage")]
        internal static class QuickerDraw
        {
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                // Only partial draws are scaled. Zero and a full draw pass through unchanged, and
                // only the local player is affected.
                if (__result <= 0f || __result >= 1f || __instance != Player.m_localPlayer) return;
                Tier t = Worn();
                // Only weapons that use the bow skill get the quicker draw.
                if (t == null || __instance.GetCurrentWeapon()?.m_shared.m_skillType is not Skills.SkillType.Bows) return;
                // With Draw 0.2, a raw 0.4 becomes 0.5 and a raw 0.8 becomes 1. Anything past that
                // is held at 1.
                __result = Mathf.Clamp01(__result / (1f - t.Draw));
            }
        }

        /// <summary>Seeker's quiver: less stamina drawn while holding, in the value that's drawn.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain")]
        internal static class HoldStamina
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (__result <= 0f || __instance.m_shared.m_skillType != Skills.SkillType.Bows) return;
                Tier t = Worn();
                // A cut of 0.25 turns a drain of 4 into 3.
                if (t != null && t.HoldStaminaCut > 0f) __result *= 1f - t.HoldStaminaCut;
            }
        }

        /// <summary>While the game fires a burst of projectiles: the quiver's bonus is added only
        /// then, and a crit rolled in it waits for the burst's projectile.</summary>
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        internal static class Burst
        {
            internal static bool Firing, PendingCrit;

            private static void Prefix()
            {
                Firing      = true;
                // Cleared so a crit rolled in an earlier burst that made no projectile doesn't
                // carry over.
                PendingCrit = false;
            }

            /// <summary>
            /// A finalizer runs even when the burst throws, so Firing never stays set.
            /// </summary>
            private static void Finalizer()
            {
                Firing      = false;
                PendingCrit = false;
            }
        }

        /// <summary>The quiver's bonus, on the hit the arrow carries: the element's damage, the
        /// slow, and a crit rolled here, the damage doubled.</summary>
        [HarmonyPatch(typeof(SEMan), "ModifyAttack")]
        internal static class ArrowBonus
        {
            private static readonly AccessTools.FieldRef<SEMan, Character> SemanCharacter = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

            private static void Postfix(SEMan __instance, Skills.SkillType skill, ref HitData hitData)
            {
                // The bonus applies only to the local player's bow hits, and only inside a burst.
                if (!Burst.Firing || skill != Skills.SkillType.Bows || hitData == null
                    || SemanCharacter.Invoke(__instance) != Player.m_localPlayer) return;
                Tier t = Worn();
                if (t == null) return;
                // A tier without an element matches no case and adds nothing.
                switch (t.Element)
                {
                    case HitData.DamageType.Poison:    hitData.m_damage.m_poison    += t.Damage; break;
                    case HitData.DamageType.Frost:     hitData.m_damage.m_frost     += t.Damage; break;
                    case HitData.DamageType.Lightning: hitData.m_damage.m_lightning += t.Damage; break;
                    case HitData.DamageType.Fire:      hitData.m_damage.m_fire      += t.Damage; break;
                }
                // An arrow that already carries an effect keeps it.
                if (t.LongSlow && hitData.m_statusEffectHash == 0)
                    hitData.m_statusEffectHash = SlowEffect.GetStableHashCode();
                if (t.CritChance > 0f && UnityEngine.Random.value < t.CritChance)
                {
                    // This doubles every damage type, the element just added included: the Charred
                    // Quiver's 16 fire becomes 32.
                    hitData.m_damage.Modify(2f);
                    Burst.PendingCrit = true;
                }
            }
        }

        internal class CritMark : MonoBehaviour { }

        /// <summary>The roll doesn't follow the arrow: the burst it was rolled in is still firing
        /// while the game makes the projectile, so the mark is set there.</summary>
        [HarmonyPatch(typeof(Projectile), "Setup")]
        internal static class MarkCrit
        {
            private static void Postfix(Projectile __instance)
            {
                // Cleared at the first projectile made after the roll, so one roll marks one
                // projectile.
                if (!Burst.PendingCrit) return;
                Burst.PendingCrit = false;
                __instance.gameObject.AddComponent<CritMark>();
            }
        }

        /// <summary>The flash, played where an arrow that wore the mark hits a creature: the
        /// creature's own critical hit effect.</summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        internal static class ShowCrit
        {
            private static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint)
            {
                if (!collider || !__instance.GetComponent<CritMark>()) return;
                Character c = collider.GetComponentInParent<Character>();
                // Players get no flash. The effect plays at the hit point, parented to the
                // creature.
                if (c && !c.IsPlayer())
                    c.m_critHitEffects.Create(hitPoint, Quaternion.identity, c.transform, 1f);
            }
        }

        // ------------------------------------------------------------------ equipping takes time, as the game's items do

        /// <summary>Using a quiver moves it into or out of the quiver slot through the game's
        /// action queue, with the pose, the sound and the bar the game's own equips use.</summary>
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        internal static class UseToWear
        {
            private static readonly AccessTools.FieldRef<Player, List<Player.MinorActionData>> ActionQueue = AccessTools.FieldRefAccess<Player, List<Player.MinorActionData>>("m_actionQueue");
            /// <summary>
            /// Quivers whose queued action is this mod's. EquipItem and UnequipItem hand these to
            /// Finish instead of the game's own equip.
            /// </summary>
            internal static readonly HashSet<ItemDrop.ItemData> Pending = new HashSet<ItemDrop.ItemData>();
            private const float WearSeconds = 1f;

            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                // Anything else, or any quiver used while the add-on's slot is absent, goes
                // through the game's own UseItem.
                if (__instance is not Player player || player != Player.m_localPlayer || Quivers.Of(item) == null || !Slots.Active) return true;

                Inventory own = player.GetInventory();
                if (inventory != null && inventory != own) return true;                       // not our grid
                if (!own.ContainsItem(item) || !Slots.QuiverCell(out Vector2i slot)) return true;

                // Using a quiver again while its action is queued cancels the action.
                if (player.IsEquipActionQueued(item))
                {
                    player.RemoveEquipAction(item);
                    Pending.Remove(item);
                    return false;
                }

                // A quiver already in the quiver slot is taken off; any other is put on.
                bool unwear = item.m_gridPos == slot;
                var queue = ActionQueue(player);
                if (queue == null) { Finish(player, item); return false; }                      // nothing to queue through: the instant way

                // When the bar runs out, the game calls EquipItem or UnequipItem with this item,
                // and the Pending entry routes that call to Finish.
                queue.Add(new Player.MinorActionData
                {
                    m_item        = item,
                    m_type        = unwear ? Player.MinorActionData.ActionType.Unequip : Player.MinorActionData.ActionType.Equip,
                    m_duration    = WearSeconds,
                    m_progressText = (unwear ? "$hud_unequipping " : "$hud_equipping ") + item.m_shared.m_name,
                    m_animation   = "equipping",
                    m_startEffect = unwear ? null : player.m_equipStartEffects,
                });
                Pending.Add(item);
                return false;
            }

            /// <summary>The queued move, done: a quiver in the slot goes back into the inventory,
            /// any other takes the slot, swapping places with what was there.</summary>
            internal static void Finish(Player player, ItemDrop.ItemData item)
            {
                // Removed first, so the early return below can't leave the item pending.
                Pending.Remove(item);
                Inventory inv = player.GetInventory();
                if (!inv.ContainsItem(item) || !Slots.QuiverCell(out Vector2i slot)) return;   // moved or wearing meanwhile

                if (item.m_gridPos == slot)
                {
                    inv.RemoveItem(item);
                    // Added back into a free cell of the grid. With no room left, the quiver goes
                    // back into the slot's cell.
                    if (!inv.AddItem(item))
                    {
                        item.m_gridPos = slot;
                        inv.AddItem(item, slot);
                        player.Message(MessageHud.MessageType.Center, "$inventory_full");
                    }
                    return;
                }

                ItemDrop.ItemData prev = inv.GetItemAt(slot.x, slot.y);
                // The item that held the slot takes the incoming quiver's old cell.
                if (prev != null && prev != item) prev.m_gridPos = item.m_gridPos;              // swap places
                item.m_gridPos = slot;
                // The Changed call lets listeners see the new positions. It is skipped when the
                // method wasn't found.
                InventoryChanged?.Invoke(inv, new object[] { false, false });
            }
        }
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        internal static class WearDone
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (item == null || !UseToWear.Pending.Contains(item) || __instance is not Player p || p != Player.m_localPlayer) return true;
                UseToWear.Finish(p, item);
                // Reported as done, so the caller treats the equip as successful without running
                // the game's equip.
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
        internal static class TakeOffDone
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (item == null || !UseToWear.Pending.Contains(item) || __instance is not Player p || p != Player.m_localPlayer) return true;
                UseToWear.Finish(p, item);
                return false;
            }
        }
        // ------------------------------------------------------------------ panel layout: the quiver slot sits near the chest

        /// <summary>The quiver's slot sits at its own offset from the equipment origin, and only
        /// its own.</summary>
        [HarmonyPatch]
        internal static class QuiverSlotPlace
        {
            private static readonly FieldInfo    Origin = PanelType == null ? null : AccessTools.Field(PanelType, "equipmentOrigin");
            private static readonly PropertyInfo Base   = PanelType == null ? null : AccessTools.Property(PanelType, "PanelBase");

            /// <summary>
            /// With the add-on or any of its members missing, the patch isn't applied.
            /// </summary>
            private static bool Prepare() { return PanelType != null && SlotId != null && Origin != null && Base != null && AccessTools.Method(PanelType, "GetSlotPosition") != null; }
            private static MethodBase TargetMethod() { return AccessTools.Method(PanelType, "GetSlotPosition"); }

            private static void Postfix(object slot, ref Vector2 __result)
            {
                if (!IsQuiverSlot(slot)) return;
                // The result is PanelBase + equipmentOrigin + (160, -40).
                __result = (Vector2)Base.GetValue(null) + (Vector2)Origin.GetValue(null) + QuiverOffset;
            }
        }

        /// <summary>The quiver slot is placed on its own, so it is left out of the panel's
        /// custom slots.</summary>
        [HarmonyPatch]
        internal static class QuiverNotInRows
        {
            private static bool Prepare() { return PanelType != null && SlotId != null && AccessTools.PropertyGetter(PanelType, "ActiveCustomSlots") != null; }
            private static MethodBase TargetMethod() { return AccessTools.PropertyGetter(PanelType, "ActiveCustomSlots"); }

            private static void Postfix(ref object __result)
            {
                // A result that isn't an array passes through unchanged.
                if (__result is not System.Array all) return;

                int quivers = 0;
                foreach (var s in all) if (IsQuiverSlot(s)) quivers++;
                // With no quiver slot present, the same array is returned.
                if (quivers == 0) return;

                // A new array of the same element type, shorter by the quiver slots found.
                var kept = Array.CreateInstance(all.GetType().GetElementType(), all.Length - quivers);
                int i = 0;
                foreach (var s in all) if (!IsQuiverSlot(s)) kept.SetValue(s, i++);
                __result = kept;
            }
        }

        /// <summary>The panel's extra utility column is made at least wide enough for the quiver's
        /// slots.</summary>
        [HarmonyPatch]
        internal static class QuiverColumn
        {
            private static bool Prepare() { return PanelType != null && AccessTools.PropertyGetter(PanelType, "ExtraUtilityColumnWidth") != null; }
            private static MethodBase TargetMethod() { return AccessTools.PropertyGetter(PanelType, "ExtraUtilityColumnWidth"); }

            private static void Postfix(ref float __result)
            {
                // The column is at least 80 wide, and only while the add-on's slots are active.
                if (Slots.Active && __result < 80f) __result = 80f;
            }
        }
    }
}
