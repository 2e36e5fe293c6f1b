/*
 * Harmony patches on the game's input, attack, projectile, crafting, animation and camera methods
 * change how the local player's bow behaves, and nested static classes hold the state those
 * patches share between frames. Field refs and method delegates, resolved once when the class
 * initializes, read and write private game members. Register has to run first: it defers the
 * wooden-arrow recipe until vanilla prefabs exist, and the crafting-list and craft-time patches
 * find that recipe by its name. Projectile setup tags some arrows with an ArrowReturn that the hit
 * patch consumes. Player Update and LateUpdate drive the crouch overlay and the nocked arrow, and
 * the crosshair update feeds Zoom, which the camera and control patches read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Audio;

namespace BelvoTec
{
    // Archery changes on the local player's bow:
    //   - arrows fly out of the bow hand along the aim, at a set speed and with their own drop
    //   - a chance to get the arrow back where it lands
    //   - wooden arrows crafted without a station
    //   - attack 2 with a bow runs the fist's secondary attack
    //   - a held key zooms in while drawing, with a breathing sound; another key cancels the draw
    //   - the arrow shows nocked while drawing
    //   - drawing while crouched keeps the crouch and plays an aim pose
    internal static class Archery
    {
        /// <summary>
        /// The recipe's name is also the key that WoodList and WoodTime use to find it in the
        /// crafting list and on the craft button.
        /// </summary>
        internal const string WoodRecipe = "Recipe_PotatoArrowWoodAnywhere";
        /// <summary>
        /// The craft duration that WoodTime swaps in while this recipe is the selected one.
        /// </summary>
        private const float WoodCraftSeconds = 7f;
        /// <summary>
        /// The setting string that Chances last parsed. It starts null and Chances never sees a
        /// null setting, so the first call always parses.
        /// </summary>
        private static string parsedList;

        private static void AddRecipe()
        {
            // The handler unsubscribes before doing any work, so later raises of the event can't
            // add a second copy, and it stays unsubscribed even if the code below throws.
            PrefabManager.OnVanillaPrefabsAvailable -= AddRecipe;
            try
            {
                // One craft yields 20 wooden arrows. The config names no crafting station.
                var config = new RecipeConfig
                {
                    Name = WoodRecipe,
                    Item = "ArrowWood",
                    Amount = 20
                };
                // Eight Wood per craft, with no extra amount per level. The last argument marks
                // the requirement recoverable.
                config.AddRequirement(new RequirementConfig("Wood", 8, 0, true));
                ItemManager.Instance.AddRecipe(new CustomRecipe(config));
            }
            catch (Exception ex)
            {
                // The failure is only logged, so the rest of the plugin's setup still goes ahead
                // without the recipe.
                Plugin.Log.LogError("Wooden arrows anywhere couldn't be added: " + ex.Message);
            }
        }

        /// <summary>
        /// Each ref's Invoke returns a reference to the private field, so it can be read or
        /// assigned, as CancelDraw does with DrawTime.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> DrawTime =
            AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Zanim =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        private static readonly AccessTools.FieldRef<Character, Animator> Anim =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        private static readonly AccessTools.FieldRef<Character, bool> AttackPressed =
            AccessTools.FieldRefAccess<Character, bool>("m_attack");
        private static readonly AccessTools.FieldRef<Character, bool> SecondaryPressed =
            AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttack");
        private static readonly AccessTools.FieldRef<Character, bool> SecondaryHeld =
            AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");
        private static readonly AccessTools.FieldRef<Humanoid, bool> CurrentIsSecondary =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> Vis =
            AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly AccessTools.FieldRef<Player, bool> CrouchToggled =
            AccessTools.FieldRefAccess<Player, bool>("m_crouchToggled");
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
            AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        /// <summary>
        /// Delegates bound to private instance methods. The instance is passed as the first
        /// argument.
        /// </summary>
        private static readonly Func<Character, int> AnimHash = AccessTools.MethodDelegate<Func<Character, int>>(
            AccessTools.Method(typeof(Character), "GetNextOrCurrentAnimHash"));
        private static readonly Func<Character, bool> TakesInput = AccessTools.MethodDelegate<Func<Character, bool>>(
            AccessTools.Method(typeof(Character), "TakeInput"));
        private static readonly Func<Attack, Transform> AttackOrigin = AccessTools.MethodDelegate<Func<Attack, Transform>>(
            AccessTools.Method(typeof(Attack), "GetAttackOrigin"));
        private static readonly Func<Projectile, IDestructible, bool> ValidTarget =
            AccessTools.MethodDelegate<Func<Projectile, IDestructible, bool>>(
                AccessTools.Method(typeof(Projectile), "IsValidTarget"));
        /// <summary>
        /// Static animator hashes read from the game's Player class. CrouchStays sets Crouching as
        /// a bool, and KeepCrouch compares CrouchTag with the player's next-or-current animation
        /// hash.
        /// </summary>
        private static readonly int Crouching =
            (int)AccessTools.Field(typeof(Player), "s_crouching").GetValue(null);
        private static readonly int CrouchTag =
            (int)AccessTools.Field(typeof(Player), "s_animatorTagCrouch").GetValue(null);

        /// <summary>
        /// Matches by skill, so only weapons trained with the Bows skill pass. IsBowOrCrossbow
        /// below matches by item type instead, which is the wider test used for the nocked arrow,
        /// the kick and the projectile setup.
        /// </summary>
        private static bool IsBow(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared.m_skillType == Skills.SkillType.Bows;
        }

        private static bool IsBowOrCrossbow(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;
        }

        /// <summary>
        /// Unity's bool conversion makes a null or destroyed Character false, so a stale reference
        /// fails this test too.
        /// </summary>
        private static bool Local(Character c)
        {
            return c && c == Player.m_localPlayer;
        }

        /// <summary>
        /// The parsed pickup table. Chances replaces it with a case-insensitive dictionary on every
        /// reparse instead of clearing it.
        /// </summary>
        private static Dictionary<string, Chance> chances = new Dictionary<string, Chance>();
        /// <summary>
        /// Spawn names already reported as missing from ObjectDB, so each missing name is warned
        /// about only once per session.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// Feature names that have already logged an exception through Once.
        /// </summary>
        private static readonly HashSet<string> failed = new HashSet<string>();

        /// <summary>
        /// This only subscribes to the event. The recipe is built in AddRecipe when Jotunn raises
        /// it.
        /// </summary>
        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddRecipe;
        }

        // cancel the draw without attacking: clear the draw time and drop the draw animation
        private static void CancelDraw(Player player, ItemDrop.ItemData weapon)
        {
            // This acts only on a draw-type attack whose draw is under way. A draw time of zero or
            // less means there is nothing to cancel.
            if (weapon.m_shared.m_attack.m_bowDraw && DrawTime.Invoke(player) > 0f)
            {
                // Minus one fails the "greater than zero" test above, so a second cancel in the
                // same draw does nothing.
                DrawTime.Invoke(player) = -1f;
                // The draw animation's bool is cleared through the player's ZSyncAnimation rather
                // than the raw Animator. A weapon with no draw state name skips this step.
                string state = weapon.m_shared.m_attack.m_drawAnimationState;
                if (!string.IsNullOrEmpty(state))
                {
                    Zanim.Invoke(player).SetBool(state, false);
                }
            }
        }

        // the pickup list, "Arrow=0.5;Other=0.2>SpawnedItem", parsed again only when it changes
        private static Dictionary<string, Chance> Chances()
        {
            // A null setting reads as empty, so the string comparison below always has a value to
            // compare.
            string list = Plugin.ArrowPickupChances.Value ?? "";
            if (list == parsedList)
            {
                return chances;
            }
            parsedList = list;
            chances = new Dictionary<string, Chance>(StringComparer.OrdinalIgnoreCase);
            // For example, "Arrow=0.5;Other=0.2>SpawnedItem" gives Arrow with odds 0.5 that drops
            // Arrow, and Other with odds 0.2 that drops SpawnedItem. An empty segment, such as one
            // after a trailing semicolon, splits into one part and is skipped silently.
            foreach (string entry in list.Split(';'))
            {
                string[] parts = entry.Split('=');
                // An entry with no "=", or with more than one, or with a blank arrow name, is
                // dropped without a warning.
                if (parts.Length != 2 || parts[0].Trim().Length == 0)
                {
                    continue;
                }
                // Everything after a second ">" is ignored. Only odds[0] and odds[1] are read.
                string[] odds = parts[1].Split('>');
                float value;
                // The number is parsed with the invariant culture, so a decimal point works
                // whatever the system locale is. The warning repeats only when the setting changes
                // and is parsed again.
                if (!float.TryParse(odds[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    Plugin.Log.LogWarning("Arrow pickup chances: \"" + entry + "\" has no number after =; left out.");
                    continue;
                }
                string arrow = parts[0].Trim();
                // Odds are clamped to the range 0 to 1, so "1.5" acts as 1 and "-0.2" as 0. A name
                // listed twice, even in different case, keeps its last entry. A blank spawn name
                // after ">" falls back to the arrow itself.
                chances[arrow] = new Chance
                {
                    Odds = Mathf.Clamp01(value),
                    Spawn = odds.Length > 1 && odds[1].Trim().Length > 0 ? odds[1].Trim() : arrow
                };
            }
            return chances;
        }

        /// <summary>
        /// HashSet.Add returns false for a name already present, so each feature logs only its
        /// first exception and later ones are dropped. Several callers share "crouch draw", and
        /// Update and Place share "nocked arrow".
        /// </summary>
        private static void Once(string what, Exception e)
        {
            if (failed.Add(what))
            {
                Plugin.Log.LogError(string.Format("Archery: {0} failed (shown once per session): {1}", what, e));
            }
        }

        // the cancel key calls the draw off; the zoom key (or being zoomed in) keeps attack 2 from blocking
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class Controls
        {
            /// <summary>
            /// This runs before the game applies the frame's controls. Because block and blockHold
            /// are passed by ref, clearing them here means the game never sees the block input for
            /// that frame.
            /// </summary>
            private static void Prefix(Player __instance, bool attackHold, ref bool block, ref bool blockHold)
            {
                if (!Local(__instance))
                {
                    return;
                }
                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                if (!IsBow(weapon))
                {
                    return;
                }
                // Cancelling needs attack held, the cancel key down and the player taking input.
                // It returns early, so the zoom handling below is skipped on a cancelled frame.
                if (attackHold && Plugin.BowDrawCancel.Value && Input.GetKey(Plugin.BowDrawCancelKey.Value)
                    && TakesInput.Invoke(__instance))
                {
                    CancelDraw(__instance, weapon);
                    return;
                }
                // The && binds tighter than the ||. Being zoomed in is enough by itself, while the
                // key on its own counts only while attack is held.
                if (Plugin.BowZoom.Value && (attackHold && Input.GetKey(Plugin.BowZoomKey.Value)
                    || Zoom.In))
                {
                    block = false;
                    blockHold = false;
                }
            }
        }

        // the arrow's speed, and no spread
        [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
        private static class ArrowSpeed
        {
            /// <summary>
            /// A speed of zero or less turns off both this patch and ArrowStart, so the game's own
            /// projectile speed and spawn point are used.
            /// </summary>
            private static void Prefix(Attack __instance)
            {
                if (Plugin.ArrowSpeed.Value <= 0)
                {
                    return;
                }
                if (!Local(AttackOwner.Invoke(__instance)) || !IsBow(AttackWeapon.Invoke(__instance)))
                {
                    return;
                }
                // This overwrites the attack's projectile speed for every burst the local player
                // fires with a bow.
                __instance.m_projectileVel = Plugin.ArrowSpeed.Value;
                // Zero accuracy spread means every arrow leaves along the exact aim direction that
                // ArrowStart produces.
                __instance.m_projectileAccuracy = 0f;
            }
        }

        // shoot from the bow hand along the aim
        [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
        private static class ArrowStart
        {
            /// <summary>
            /// As a postfix it overwrites the spawn point and direction the game has already
            /// computed. Arrows from other characters, and from weapons outside the Bows skill,
            /// keep the game's values.
            /// </summary>
            private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
            {
                if (Plugin.ArrowSpeed.Value <= 0)
                {
                    return;
                }
                Humanoid owner = AttackOwner.Invoke(__instance);
                if (!Local(owner) || !IsBow(AttackWeapon.Invoke(__instance)))
                {
                    return;
                }
                // The left hand counts as the bow hand. Without visual equipment or a left-hand
                // transform, the game's spawn point is kept unchanged.
                Transform lhand = Vis.Invoke(owner) ? Vis.Invoke(owner).m_leftHand : null;
                if (!lhand)
                {
                    return;
                }
                Transform me = owner.transform;
                spawnPoint = lhand.position;
                aimDir = owner.GetAimDir(spawnPoint);
                // The aim direction is a unit vector, so a y of -0.8 or lower means pointing more
                // than about 53 degrees below horizontal. There the hand position gives a poor
                // start, so the spawn point moves to the torso origin.
                if (aimDir.y <= -0.8f)
                {
                    // looking nearly straight down: fall back to the attack origin
                    Transform torso = AttackOrigin.Invoke(__instance);
                    // The fallback sits the attack's height above the origin, 0.7 metres in front
                    // and the attack offset to the side, all in the player's own axes.
                    spawnPoint = torso.position + me.up * __instance.m_attackHeight
                        + me.forward * 0.7f + me.right * __instance.m_attackOffset;
                    aimDir = owner.GetAimDir(spawnPoint);
                }
                // For attacks that follow the character's facing, the direction becomes the body's
                // forward. The aim's y is kept only when the attack asks for it.
                if (__instance.m_useCharacterFacing)
                {
                    Vector3 fwd = Vector3.forward;
                    if (__instance.m_useCharacterFacingYAim)
                    {
                        fwd.y = aimDir.y;
                    }
                    aimDir = me.TransformDirection(fwd);
                }
                // a hair above dead-on
                aimDir = aimDir + new Vector3(0f, 0.05f, 0f);
            }
        }

        /// <summary>
        /// A marker added by ArrowSetup to an arrow that will be returned. It carries the item
        /// prefab to drop, and ArrowLands reads it and then removes it.
        /// </summary>
        internal class ArrowReturn : MonoBehaviour
        {
            internal GameObject Item;
        }

        // the arrow's drop, and the chance of getting it back where it lands
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class ArrowSetup
        {
            /// <summary>
            /// This runs before the game's projectile setup, and only for the local player's bows
            /// and crossbows. The gravity step below applies only to Bows-skill weapons.
            /// </summary>
            private static void Prefix(Projectile __instance, Character owner, ItemDrop.ItemData item,
                ItemDrop.ItemData ammo)
            {
                if (!__instance || !Local(owner) || !IsBowOrCrossbow(item))
                {
                    return;
                }
                // gravity only for the bow's own projectiles
                if (IsBow(item) && Plugin.ArrowDrop.Value > 0 && __instance.name.Contains("bow_projectile"))
                {
                    // The clone's name contains its prefab name, so only projectiles spawned from
                    // bow_projectile prefabs get the configured drop.
                    __instance.m_gravity = Plugin.ArrowDrop.Value;
                }
                if (!Plugin.ArrowPickup.Value)
                {
                    return;
                }
                // When no ammo is passed in, the owner's current ammo item stands in. The table is
                // keyed by the ammo's drop prefab name, compared without regard to case.
                ItemDrop.ItemData shot = ammo ?? owner.GetAmmoItem();
                string arrow = shot != null && shot.m_dropPrefab ? shot.m_dropPrefab.name : null;
                Chance chance;
                if (arrow == null || !Chances().TryGetValue(arrow, out chance))
                {
                    return;
                }
                // Random.value is drawn from 0 to 1. With odds 0.3, roughly three shots in ten are
                // tagged for return, and odds of 0 never tag one.
                if (UnityEngine.Random.value < chance.Odds)
                {
                    // The arrow's own item comes back under its own name, however the list wrote it.
                    GameObject drop = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(
                        string.Equals(chance.Spawn, arrow, StringComparison.OrdinalIgnoreCase) ? arrow : chance.Spawn) : null;
                    // A spawn name that ObjectDB doesn't know produces no drop. The arrow is then
                    // neither returned nor blackened.
                    if (!drop)
                    {
                        if (warned.Add(chance.Spawn))
                        {
                            Plugin.Log.LogWarning("Arrow pickup chances: the game has no item " + chance.Spawn + ".");
                        }
                        return;
                    }
                    // Tagging only marks the arrow here. The item is spawned later in ArrowLands,
                    // at the point where the arrow hits.
                    __instance.gameObject.AddComponent<ArrowReturn>().Item = drop;
                }
                else
                {
                    // a lost arrow: stays a while, blackened
                    __instance.m_stayTTL = 60f;
                    // An arrow that won't come back stays for 60 seconds after landing and is
                    // tinted black so it reads as lost.
                    MeshRenderer body = __instance.GetComponentInChildren<MeshRenderer>();
                    if (body)
                    {
                        // Reading material gives this renderer its own copy, so the prefab's
                        // shared material isn't blackened. The copy goes once the arrow can no
                        // longer be there: its flight and its stay.
                        Material copy = body.material;
                        copy.color = Color.black;
                        UnityEngine.Object.Destroy(copy, __instance.m_ttl + __instance.m_stayTTL);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class ArrowLands
        {
            private static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, Vector3 normal)
            {
                // Only arrows that ArrowSetup tagged, and whose item hasn't been handed out yet,
                // go on.
                ArrowReturn ret = __instance.GetComponent<ArrowReturn>();
                if (!ret || !ret.Item)
                {
                    return;
                }
                // the drop comes only on a hit that counts
                GameObject target = collider ? Projectile.FindHitObject(collider) : null;
                // A hit on something without IDestructible, such as terrain, always counts. A
                // destructible target counts only if the projectile's own IsValidTarget accepts
                // it. Otherwise the tag stays and a later hit can still drop the item.
                IDestructible dest = target ? target.GetComponent<IDestructible>() : null;
                if (dest != null && !ValidTarget.Invoke(__instance, dest))
                {
                    return;
                }
                // The item appears 0.3 metres out from the surface along the hit normal, turned to
                // the arrow's yaw.
                ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(ret.Item,
                    hitPoint + normal * 0.3f,
                    Quaternion.Euler(0f, __instance.transform.eulerAngles.y, 0f)), false);
                // Destroy takes effect only at the end of the frame. Clearing Item first makes any
                // further OnHit in the same frame fail the check above, so only one item drops.
                ret.Item = null;
                UnityEngine.Object.Destroy(ret);
                // the arrow itself is gone: the item dropped in its place
                __instance.m_hideOnHit = __instance.gameObject;
                // The arrow is hidden on hit and given no stay time, so the dropped item is all
                // that remains.
                __instance.m_stayTTL = 0f;
            }
        }

        // the anywhere recipe is listed only away from a crafting station, and only when allowed
        [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
        private static class WoodList
        {
            /// <summary>
            /// This prefix edits the list before the inventory GUI shows it.
            /// </summary>
            private static void Prefix(List<Recipe> recipes)
            {
                Player player = Player.m_localPlayer;
                if (recipes == null || !player)
                {
                    return;
                }
                // The recipe stays in the list only when the setting is on and no crafting station
                // is in use. Otherwise every copy of it is removed.
                if (Plugin.WoodenArrowsAnywhere.Value && !player.GetCurrentCraftingStation())
                {
                    return;
                }
                // Unity's bool conversion skips null recipes, so the name check never reads a
                // missing entry.
                recipes.RemoveAll(delegate(Recipe r) { return r && r.name == WoodRecipe; });
            }
        }

        // wooden arrows craft in their own time; the previous time goes back on the next craft
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        private static class WoodTime
        {
            /// <summary>
            /// The duration the game had before this recipe was last crafted, and whether that
            /// value still needs to go back.
            /// </summary>
            private static float before;
            private static bool changed;

            /// <summary>
            /// This runs before the game handles a press. If the last press swapped in the
            /// wooden-arrow time, the saved duration is restored first.
            /// </summary>
            private static void Prefix(InventoryGui __instance)
            {
                if (!changed)
                {
                    return;
                }
                __instance.m_craftDuration = before;
                changed = false;
            }

            /// <summary>
            /// This runs after the game has handled the press. For example, with a game duration of
            /// 2, pressing the wooden recipe saves 2 and sets 7. Pressing another recipe then
            /// restores 2, and pressing the wooden one twice saves 2 again rather than 7, because
            /// the prefix ran first.
            /// </summary>
            private static void Postfix(InventoryGui __instance)
            {
                Recipe recipe = CraftRecipe.Invoke(__instance);
                if (!recipe || recipe.name != WoodRecipe)
                {
                    return;
                }
                before = __instance.m_craftDuration;
                __instance.m_craftDuration = WoodCraftSeconds;
                changed = true;
            }
        }

        // ---------- attack 2 with a bow: the fist's secondary attack ----------

        private static class Kick
        {
            // true while the local player's UNARMED attack is what should run on attack-2 input
            internal static bool Unarmed;
            /// <summary>
            /// The time of the last input pass that chose the fist's attack. Kicking uses it to cap
            /// how long a kick counts.
            /// </summary>
            internal static float Started;

            /// <summary>
            /// This is called from KickInput's prefix while Unarmed is still false after the
            /// previous Finalizer, so GetCurrentWeapon below still returns the real bow.
            /// </summary>
            internal static bool Should(Player player)
            {
                if (!Plugin.BowKick.Value || !Local(player))
                {
                    return false;
                }
                // Either a fresh attack-2 press or attack 2 being held can start the kick.
                bool pressed = SecondaryPressed.Invoke(player) || SecondaryHeld.Invoke(player);
                if (!pressed)
                {
                    return false;
                }
                // the kick starts only from a free hand
                if (AttackPressed.Invoke(player) || Bows.AttackHold.Invoke(player) || player.IsDrawingBow())
                {
                    return false;
                }
                // The fist must have a secondary attack of its own, and the bow or crossbow must
                // lack one. This keeps the weapon's own secondary from being replaced.
                ItemDrop fist = player.m_unarmedWeapon;
                if (!fist || fist.m_itemData == null || !fist.m_itemData.HaveSecondaryAttack())
                {
                    return false;
                }
                ItemDrop.ItemData bow = player.GetCurrentWeapon();
                return IsBowOrCrossbow(bow) && !bow.HaveSecondaryAttack();
            }

            /// <summary>
            /// A kick counts only while the current attack is a secondary one, isn't done, uses the
            /// fist's item and is no more than 2 seconds past the last Started. For example, with
            /// Started at 10.0, the check fails from 12.0 onwards even if the attack is still
            /// running.
            /// </summary>
            internal static bool Kicking(Player player)
            {
                Attack attack = Bows.CurrentAttack.Invoke(player);
                if (attack == null || !CurrentIsSecondary.Invoke(player) || attack.IsDone()
                    || Time.time - Started > 2f)
                {
                    return false;
                }
                ItemDrop fist = player.m_unarmedWeapon;
                return fist && attack.GetWeapon() == fist.m_itemData;
            }
        }

        // while Kick.Unarmed is set, the local player's equipped item reads as the fist for the
        // whole input pass (attack, draw and block checks), so attack 2 runs the fist's own attack
        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        private static class KickInput
        {
            /// <summary>
            /// The decision is made once per input pass. Started is refreshed on every pass where
            /// the kick applies, so holding attack 2 keeps extending the two-second window.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                Kick.Unarmed = Kick.Should(__instance);
                if (Kick.Unarmed)
                {
                    Kick.Started = Time.time;
                }
            }

            /// <summary>
            /// A Harmony finalizer runs even when the original method throws, so the flag can't
            /// leak past the input pass and make later weapon lookups return the fist.
            /// </summary>
            private static void Finalizer()
            {
                Kick.Unarmed = false;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "GetCurrentWeapon")]
        private static class KickWeapon
        {
            /// <summary>
            /// This swaps the fist into the result only for the local player and only while the
            /// flag is set, so other characters and other callers outside the pass see their real
            /// weapons.
            /// </summary>
            private static void Postfix(Humanoid __instance, ref ItemDrop.ItemData __result)
            {
                if (Kick.Unarmed && __instance == Player.m_localPlayer && __instance.m_unarmedWeapon)
                {
                    __result = __instance.m_unarmedWeapon.m_itemData;
                }
            }
        }

        // no bow draw while the kick runs
        [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
        private static class KickNoDraw
        {
            /// <summary>
            /// Returning false skips the game's bow-draw update for the local player while Kicking
            /// holds. Otherwise the original runs.
            /// </summary>
            private static bool Prefix(Player __instance)
            {
                return !Plugin.BowKick.Value || __instance != Player.m_localPlayer
                    || !Kick.Kicking(__instance);
            }
        }

        // the crouch draw and the nocked arrow, local player only
        [HarmonyPatch(typeof(Player), "Update")]
        private static class LocalUpdate
        {
            /// <summary>
            /// Each feature has its own try block, so a failure in the crouch draw doesn't stop the
            /// nocked arrow, and the reverse. Once limits each one to a single logged error.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                try { Crouched.Update(__instance); }
                catch (Exception e) { Once("crouch draw", e); }
                try { Nocked.Update(__instance); }
                catch (Exception e) { Once("nocked arrow", e); }
            }
        }

        // after the animation has posed the hands: place the nocked arrow
        [HarmonyPatch(typeof(Player), "LateUpdate")]
        private static class LocalLateUpdate
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                try { Nocked.Place(__instance); }
                catch (Exception e) { Once("nocked arrow", e); }
            }
        }

        private static class Nocked
        {
            private static GameObject shown;
            private static ItemDrop.ItemData shownAmmo;

            /// <summary>
            /// This decides each frame whether an arrow should be shown, and rebuilds it only when
            /// none exists or the ammo item changes. Place then keeps it posed each LateUpdate.
            /// </summary>
            internal static void Update(Player player)
            {
                VisEquipment vis = Vis.Invoke(player);
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                ItemDrop.ItemData ammo = player.GetAmmoItem();
                // All of these must hold: the setting is on, both hand transforms exist, the
                // player is drawing, and the weapon is a draw-type bow or crossbow with ammo.
                bool wanted = Plugin.NockedArrow.Value && vis && vis.m_leftHand && vis.m_rightHand
                    && player.IsDrawingBow() && IsBowOrCrossbow(weapon)
                    && weapon.m_shared.m_attack.m_bowDraw && ammo != null;
                if (!wanted)
                {
                    Clear();
                    return;
                }
                // The ammo is compared by item reference, so switching to a different stack or
                // kind of arrow rebuilds the model.
                if (shown && shownAmmo == ammo)
                {
                    return;
                }
                Clear();
                shown = Build(ammo);
                if (!shown)
                {
                    return;
                }
                // The model is parented to the drawing hand, so it follows that hand between
                // placements. The false keeps its local pose instead of its world pose.
                shown.transform.SetParent(vis.m_rightHand, false);
                shownAmmo = ammo;
                // It is placed at once so that it doesn't show for a frame at the hand's origin.
                Place(player);
            }

            // along the line from the drawing hand to the bow hand, turned a little off it
            internal static void Place(Player player)
            {
                if (!shown)
                {
                    return;
                }
                VisEquipment vis = Vis.Invoke(player);
                if (!vis || !vis.m_leftHand || !vis.m_rightHand || !player.IsDrawingBow())
                {
                    return;
                }
                // The vector runs from the drawing hand to the bow hand. Below 1e-4 squared, the
                // hands are under one centimetre apart and give no usable direction, so the last
                // pose is kept.
                Vector3 along = vis.m_leftHand.position - vis.m_rightHand.position;
                if (along.sqrMagnitude < 1e-4f)
                {
                    return;
                }
                // Along that line, the arrow is turned 6 degrees of yaw and 1 degree of pitch,
                // then shifted one centimetre to its own left.
                Quaternion aim = Quaternion.LookRotation(along) * Quaternion.Euler(0f, 6f, 0f)
                    * Quaternion.Euler(-1f, 0f, 0f);
                shown.transform.SetPositionAndRotation(
                    vis.m_rightHand.position + aim * new Vector3(-0.01f, 0f, 0f), aim);
            }

            private static void Clear()
            {
                if (shown)
                {
                    UnityEngine.Object.Destroy(shown);
                }
                // Destroy is deferred to the end of the frame, so the references are cleared right
                // away to keep Update from treating the model as still present.
                shown = null;
                shownAmmo = null;
            }

            // a looks-only copy of the ammo's projectile (carapace ammo turned around), moved so
            // its nock sits at the root
            private static GameObject Build(ItemDrop.ItemData ammo)
            {
                // The ammo's attack projectile is preferred because that is what flies. The ammo's
                // drop prefab is the fallback, and with neither no arrow is shown.
                GameObject prefab = ammo.m_shared.m_attack.m_attackProjectile ? ammo.m_shared.m_attack.m_attackProjectile
                    : ammo.m_dropPrefab;
                if (!prefab)
                {
                    return null;
                }
                // The root is what gets parented and placed. The inner object carries the flip and
                // the nock offset, so Place can set the root's pose freely.
                GameObject root = new GameObject("BelvoTec nocked arrow");
                GameObject inner = new GameObject("arrow");
                inner.transform.SetParent(root.transform, false);
                string drop = ammo.m_dropPrefab ? ammo.m_dropPrefab.name : "";
                if (drop == "ArrowCarapace" || drop == "BoltCarapace")
                {
                    inner.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                }
                // Only the prefab's children are copied, never its root, so components on the
                // prefab's root object aren't copied.
                foreach (Transform child in prefab.transform)
                {
                    LooksOnly(UnityEngine.Object.Instantiate(child.gameObject, inner.transform, false));
                }
                // Nock measures after the carapace flip, so the offset fits the model as it will
                // be shown. Moving inner by the negative of the nock puts the nock at the root's
                // origin.
                inner.transform.localPosition -= Nock(root);
                return root;
            }

            // appearance only: colliders, rigidbodies and behaviours go, particles play
            private static void LooksOnly(GameObject go)
            {
                // Copied children may be inactive in the prefab, so they are switched on before
                // their particles are played.
                go.SetActive(true);
                // The search includes inactive objects, so parts that are inactive inside the copy
                // are stripped too.
                foreach (Component c in go.GetComponentsInChildren<Component>(true))
                {
                    if (c is Transform || c is MeshFilter || c is MeshRenderer || c is SkinnedMeshRenderer
                        || c is ParticleSystemRenderer || c is Light)
                    {
                        continue;
                    }
                    // Particle systems are kept and restarted, including their children, so
                    // effects on the arrow still show.
                    if (c is ParticleSystem particles)
                    {
                        particles.Play(true);
                    }
                    else if (c is Collider collider)
                    {
                        // Destroy is deferred to the end of the frame, so the collider is disabled
                        // first to stop it taking part in collisions until then.
                        collider.enabled = false;
                        UnityEngine.Object.Destroy(collider);
                    }
                    else if (c is Rigidbody body)
                    {
                        // The rigidbody is likewise made kinematic and non-colliding until its
                        // deferred destruction.
                        body.detectCollisions = false;
                        body.isKinematic = true;
                        UnityEngine.Object.Destroy(body);
                    }
                    else
                    {
                        // Every other component goes. Behaviours are disabled first so their
                        // updates don't run in the frame before they are destroyed.
                        if (c is Behaviour behaviour)
                        {
                            behaviour.enabled = false;
                        }
                        UnityEngine.Object.Destroy(c);
                    }
                }
            }

            // the back end of the meshes' bounds, centred across, in the root's own space
            private static Vector3 Nock(GameObject root)
            {
                // The result is the bounding box of every mesh in the root's space. Renderers
                // without a mesh, such as particle renderers, add nothing.
                bool any = false;
                Vector3 min = Vector3.zero, max = Vector3.zero;
                Matrix4x4 toRoot = root.transform.worldToLocalMatrix;
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    Mesh mesh = r is MeshRenderer ? r.GetComponent<MeshFilter>()?.sharedMesh
                        : (r as SkinnedMeshRenderer)?.sharedMesh;
                    if (!mesh)
                    {
                        continue;
                    }
                    Bounds b = mesh.bounds;
                    Matrix4x4 local = toRoot * r.transform.localToWorldMatrix;
                    // Bits 0, 1 and 2 of i choose min or max for x, y and z. For example, i = 5
                    // (binary 101) gives max x, min y and max z, so the eight values of i cover
                    // all eight corners.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = local.MultiplyPoint3x4(new Vector3(
                            (i & 1) == 0 ? b.min.x : b.max.x,
                            (i & 2) == 0 ? b.min.y : b.max.y,
                            (i & 4) == 0 ? b.min.z : b.max.z));
                        if (!any)
                        {
                            min = max = corner;
                            any = true;
                        }
                        else
                        {
                            min = Vector3.Min(min, corner);
                            max = Vector3.Max(max, corner);
                        }
                    }
                }
                if (!any)
                {
                    return Vector3.zero;
                }
                // The nock is the box's rear face (minimum z) at its centre across x and y. For a
                // box from (-0.02, -0.01, -0.1) to (0.02, 0.01, 0.7), that is (0, 0, -0.1).
                Vector3 middle = (min + max) * 0.5f;
                return new Vector3(middle.x, middle.y, min.z);
            }
        }

        // ---------- crouch while drawing: aim holds where you point ----------
        private static class Crouched
        {
            // the clip whose slot plays the overlay, and the two clips put into it
            private const string SourceClip = "Charge Staff Loop";
            private const string AimClipName = "Bow Aim Idle 01";
            private const string RecoilClipName = "Bow Aim Recoil";
            /// <summary>
            /// Hashes of the state names played or crossfaded: Crouch on layer 0, and the overlay
            /// state and None on the overlay layer.
            /// </summary>
            private static readonly int CrouchState = Animator.StringToHash("Crouch");
            private static readonly int OverlayState = Animator.StringToHash("staff_charge_loop");
            private static readonly int NoneState = Animator.StringToHash("None");
            // how long the recoil plays before the aim or the stop, and how soon a new draw may take over
            private const float ReleaseSeconds = 0.60f;
            /// <summary>
            /// Minimum recoil time before a new draw may switch back to the aim clip.
            /// </summary>
            private const float MinReleaseSeconds = 0.20f;

            /// <summary>
            /// Off means no overlay, Drawing means the aim clip is playing, and Releasing means the
            /// recoil is playing after a shot.
            /// </summary>
            private enum Phase { Off, Drawing, Releasing }

            /// <summary>
            /// The player the overlay is set up for. Changing player or turning the setting off
            /// runs Teardown first.
            /// </summary>
            private static Player installed;
            /// <summary>
            /// The override controller whose source slot gets swapped. It is either the animator's
            /// own override controller or owned.
            /// </summary>
            private static AnimatorOverrideController overrides;
            /// <summary>
            /// A wrapper made by EnsureController and kept across teardowns, so the same base
            /// controller gets the same wrapper again.
            /// </summary>
            private static AnimatorOverrideController owned;
            private static RuntimeAnimatorController original;
            private static RuntimeAnimatorController scanned; // last controller scanned for clips
            private static bool ownsController;      // we created `overrides` (not the game's own copy)
            private static bool slotOverridden;       // `source` currently maps to something else
            private static bool pendingRestore;       // put `source` back once the overlay is gone
            private static bool warnedClips;
            /// <summary>
            /// The phase and the time the recoil started together decide, in Update, when a release
            /// hands back to aim or stops.
            /// </summary>
            private static Phase phase;
            private static float releaseStart;
            private static AnimationClip source;      // the Charge Staff Loop clip
            private static AnimationClip aim;
            private static AnimationClip recoil;
            private static int layer;                 // the overlay's animation layer

            // whether the overlay is running for this player
            internal static bool ActiveFor(Player player)
            {
                // The phase is checked first, and installed must be live and be this same player.
                return phase != Phase.Off && installed && installed == player;
            }

            internal static bool HoldingBow(Player player)
            {
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                return IsBowOrCrossbow(weapon) && weapon.m_shared.m_attack.m_bowDraw;
            }

            // the bow's fire trigger while drawing crouched: the recoil plays instead
            internal static bool OnFire(ZSyncAnimation zanim, string name)
            {
                // This is called from the SetTrigger prefix, and returning true swallows the
                // trigger. Only the local player's bow_fire qualifies, with the crouch toggled, a
                // draw bow held and an override controller in place.
                if (name != "bow_fire" || !Plugin.CrouchDraw.Value)
                {
                    return false;
                }
                Player player = Player.m_localPlayer;
                // The zanim check ties the trigger to the local player, since SetTrigger is
                // patched for every ZSyncAnimation.
                if (!player || Zanim.Invoke(player) != zanim || !CrouchToggled.Invoke(player)
                    || !HoldingBow(player) || !overrides)
                {
                    return false;
                }
                // From here Update counts the release time and decides when the recoil gives way
                // to aim or stop.
                phase = Phase.Releasing;
                releaseStart = Time.time;
                PlayClip(player, recoil);
                return true;
            }

            internal static void Update(Player player)
            {
                // Without the setting or an animator, any earlier setup is undone and nothing else
                // runs.
                Animator animator = Anim.Invoke(player);
                if (!Plugin.CrouchDraw.Value || !animator)
                {
                    if (installed)
                    {
                        Teardown();
                    }
                    return;
                }
                // A different player object means the old one's controller must be handed back
                // before tracking the new one.
                if (installed != player)
                {
                    if (installed)
                    {
                        Teardown();
                    }
                    installed = player;
                }
                // a release still running unwinds even if nothing else asks about it
                if (phase == Phase.Off && !pendingRestore && !CrouchToggled.Invoke(player))
                {
                    // With no overlay, nothing left to restore and no crouch toggled, this returns
                    // before any animator work.
                    return;
                }
                // A controller swap is caught first, so the steps below don't write to an override
                // controller that is no longer on the animator.
                DetectSwap(animator);
                if (pendingRestore)
                {
                    TryRestore(animator);
                }

                // Drawing counts only with the crouch toggled, the bow drawn and a draw-type bow
                // or crossbow held. The override controller is put in place only at that moment.
                bool drawing = CrouchToggled.Invoke(player) && player.IsDrawingBow() && HoldingBow(player);
                if (drawing)
                {
                    EnsureController(animator);
                }

                // While releasing, a missing override controller ends the overlay straight away.
                if (phase == Phase.Releasing)
                {
                    if (!overrides)
                    {
                        phase = Phase.Off;
                        return;
                    }
                    float age = Time.time - releaseStart;
                    // With the values above, at 0.1 seconds a new draw only keeps the crouch, and
                    // at 0.3 seconds it starts the aim again. From 0.6 seconds, the overlay aims
                    // if the player is drawing and stops if not.
                    if (age < ReleaseSeconds)
                    {
                        // the recoil is still playing: keep the crouch, unless a new draw has
                        // waited long enough to take the aim back
                        if (drawing && age >= MinReleaseSeconds)
                        {
                            StartAim(player);
                        }
                        else
                        {
                            KeepCrouch(player);
                        }
                        return;
                    }
                    if (drawing)
                    {
                        StartAim(player);
                    }
                    else
                    {
                        Stop();
                    }
                    return;
                }

                // Drawing
                if (!drawing)
                {
                    // Stop returns at once when the phase is already Off, so calling it every idle
                    // frame is harmless.
                    Stop();
                }
                else if (overrides)
                {
                    StartAim(player);
                }
            }

            // someone put a different controller on the animator: the overlay is gone
            private static void DetectSwap(Animator animator)
            {
                // When the override controller is still on the animator, or there never was one,
                // nothing has changed.
                if (!overrides || animator.runtimeAnimatorController == overrides)
                {
                    return;
                }
                // The source clip is put back into the override controller that was replaced, so a
                // controller belonging to the game doesn't keep the bow clip in its slot.
                RestoreSource();
                phase = Phase.Off;
                pendingRestore = false;
                // Clearing these makes the next draw run EnsureController again against whatever
                // controller is now on the animator.
                overrides = null;   // let EnsureController re-check
                original = null;
                ownsController = false;
            }

            private static void StartAim(Player player)
            {
                // The clip starts only when the phase changes to Drawing, so it isn't restarted
                // from its first frame on every Update.
                if (phase != Phase.Drawing)
                {
                    phase = Phase.Drawing;
                    PlayClip(player, aim);
                }
                KeepCrouch(player);
                // eased in with the draw
                Anim.Invoke(player).SetLayerWeight(layer, Mathf.Clamp01(player.GetAttackDrawPercentage() * 1.5f));
            }

            private static void KeepCrouch(Player player)
            {
                // When the base layer is neither in nor heading into the crouch-tagged state, it
                // crossfades into Crouch over 0.15 seconds.
                if (AnimHash.Invoke(player) != CrouchTag)
                {
                    Anim.Invoke(player).CrossFadeInFixedTime(CrouchState, 0.15f, 0);
                }
            }

            private static void PlayClip(Player player, AnimationClip clip)
            {
                pendingRestore = false;
                // The override is indexed by the source clip's name, which puts the aim or recoil
                // clip into the overlay state's slot.
                overrides[source.name] = clip;
                slotOverridden = true;
                Animator animator = Anim.Invoke(player);
                // The overlay state restarts from time zero at full weight. StartAim then scales
                // the weight by the draw in the same frame.
                animator.Play(OverlayState, layer, 0f);
                animator.SetLayerWeight(layer, 1f);
            }

            // put the staff pose back once the overlay state has been left
            private static void TryRestore(Animator animator)
            {
                // Without an override controller or source clip, there is nothing to put back.
                if (!overrides || !source)
                {
                    pendingRestore = false;
                    return;
                }
                // The restore waits until the layer has left the overlay state and finished any
                // transition, so the slot doesn't change while its pose is still fading out.
                if (animator.IsInTransition(layer) || animator.GetCurrentAnimatorStateInfo(layer).shortNameHash == OverlayState)
                {
                    return;
                }
                RestoreSource();
                pendingRestore = false;
            }

            /// <summary>
            /// Only a slot that is actually overridden is written back to its own clip.
            /// </summary>
            private static void RestoreSource()
            {
                if (!slotOverridden || !overrides || !source)
                {
                    return;
                }
                // An exception from the override assignment is logged as a warning rather than
                // passed on to Update.
                try
                {
                    overrides[source.name] = source;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Crouch draw couldn't put the staff pose back: " + e.Message);
                }
                // The slot is marked clean even when the write failed, so the restore isn't tried
                // again every frame.
                slotOverridden = false;
            }

            private static void Stop()
            {
                // The fade runs only when leaving a phase, and pendingRestore makes Update put the
                // source clip back once the fade is over.
                if (phase == Phase.Off)
                {
                    return;
                }
                phase = Phase.Off;
                pendingRestore = true;
                // cross into None rather than cut
                Animator animator = installed ? Anim.Invoke(installed) : null;
                // The fade is played only while this override controller is still on the animator.
                // Full weight makes the fade into None run at full strength instead of at the
                // draw's partial weight.
                if (animator && animator.runtimeAnimatorController == overrides)
                {
                    animator.CrossFadeInFixedTime(NoneState, 0.10f, layer);
                    animator.SetLayerWeight(layer, 1f);
                }
            }

            private static void Teardown()
            {
                Stop();
                // The original controller goes back only if this code installed its own wrapper
                // and that wrapper is still on the animator. A controller someone else put there
                // is left alone.
                if (overrides)
                {
                    RestoreSource();
                    Animator animator = installed ? Anim.Invoke(installed) : null;
                    if (ownsController && animator && original
                        && animator.runtimeAnimatorController == overrides)
                    {
                        animator.runtimeAnimatorController = original;
                    }
                    overrides = null;
                    original = null;
                    ownsController = false;
                }
                installed = null;
                phase = Phase.Off;
                pendingRestore = false;
            }

            // an override controller already on the animator is used as-is; otherwise one is
            // made over the animator's controller
            private static void EnsureController(Animator animator)
            {
                // Once an override controller is in place, this returns at once, so it is cheap to
                // call every drawing frame.
                if (overrides)
                {
                    return;
                }
                // The three clips must be found first. Without them the setup stops, and Update
                // never goes past Stop and KeepCrouch.
                RuntimeAnimatorController current = animator.runtimeAnimatorController;
                if (!current || !Scan(current, animator))
                {
                    return;
                }
                try
                {
                    // The animator's own override controller is used directly, so the slot swaps
                    // land in it. RestoreSource and Teardown put its source clip back but don't
                    // replace the controller.
                    if (current is AnimatorOverrideController reused)
                    {
                        overrides = reused;
                        original = null;
                        ownsController = false;
                        return;
                    }
                    // one wrapper per base controller
                    if (!owned || owned.runtimeAnimatorController != current)
                    {
                        // A wrapper made for an earlier base controller is replaced. A matching
                        // one is reused, so repeated teardowns don't allocate a new controller
                        // each time.
                        owned = new AnimatorOverrideController(current);
                    }
                    // The base controller is kept so Teardown can put it back.
                    original = current;
                    overrides = owned;
                    ownsController = true;
                    animator.runtimeAnimatorController = owned;
                }
                catch (Exception e)
                {
                    overrides = null;
                    original = null;
                    ownsController = false;
                    Once("crouch draw", e);
                }
            }

            /// <summary>
            /// The clips are looked up again only when the controller differs from the last one
            /// scanned. A controller that lacks them is still remembered, so later calls return
            /// false without rescanning.
            /// </summary>
            private static bool Scan(RuntimeAnimatorController controller, Animator animator)
            {
                if (controller != scanned)
                {
                    scanned = controller;
                    recoil = null;
                    aim = null;
                    source = null;
                    // The overlay plays on layer 1, or on layer 0 when the animator has a single
                    // layer.
                    layer = Mathf.Clamp(1, 0, animator.layerCount - 1);
                    foreach (AnimationClip clip in controller.animationClips)
                    {
                        if (!clip)
                        {
                            continue;
                        }
                        // For each of the three names, the first clip with that name wins, and
                        // later duplicates are ignored.
                        if (!source && clip.name == SourceClip)
                        {
                            source = clip;
                        }
                        else if (!aim && clip.name == AimClipName)
                        {
                            aim = clip;
                        }
                        else if (!recoil && clip.name == RecoilClipName)
                        {
                            recoil = clip;
                        }
                    }
                }
                if (source && aim && recoil)
                {
                    return true;
                }
                // missing clips get one warning, not one per attack
                if (!warnedClips)
                {
                    // warnedClips is never reset, so this warning appears only once per session
                    // even across different controllers.
                    Plugin.Log.LogWarning("Crouch draw is off: the game has no animation named Charge Staff Loop, Bow Aim Idle 01 or Bow Aim Recoil.");
                    warnedClips = true;
                }
                return false;
            }
        }

        // keep crouching while drawing (or attacking) crouched
        [HarmonyPatch(typeof(Player), "UpdateCrouch")]
        private static class CrouchStays
        {
            /// <summary>
            /// Only the local player counts, with the setting on, the crouch toggled and a
            /// draw-type bow or crossbow held.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (!Plugin.CrouchDraw.Value || __instance != Player.m_localPlayer || !CrouchToggled.Invoke(__instance)
                    || !Crouched.HoldingBow(__instance))
                {
                    return;
                }
                if (__instance.IsDrawingBow() || __instance.InAttack())
                {
                    // This runs after the game's own crouch update, so whatever that update set,
                    // the Crouching parameter ends the frame true while drawing or attacking.
                    Zanim.Invoke(__instance).SetBool(Crouching, true);
                }
            }
        }

        // a crouched draw under the overlay doesn't count as attacking
        [HarmonyPatch(typeof(Player), "InAttack")]
        private static class CrouchNotAttacking
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                // Only a true result is changed, and only while the overlay is running for this
                // player and the bow is drawn.
                if (__result && Crouched.ActiveFor(__instance) && __instance.IsDrawingBow())
                {
                    __result = false;
                }
            }
        }

        // the bow's fire trigger goes to the crouch overlay while it runs
        [HarmonyPatch(typeof(ZSyncAnimation), "SetTrigger")]
        private static class CrouchShot
        {
            private static bool Prefix(ZSyncAnimation __instance, string name)
            {
                try
                {
                    // A true from OnFire means the overlay took the trigger, so returning false
                    // skips the game's SetTrigger.
                    return !Crouched.OnFire(__instance, name);
                }
                catch (Exception e)
                {
                    Once("crouch draw", e);
                    // On failure the trigger goes through unchanged, so the shot animation still
                    // plays.
                    return true;
                }
            }
        }

        // ----------------------------- zoom ------------------------------------------------------

        private static class Zoom
        {
            /// <summary>
            /// The zoom amount, from 0 for none to 1 for full. ZoomCamera reads it, and Track alone
            /// changes it apart from the reset in ZoomTrack.
            /// </summary>
            internal static float Amount;
            /// <summary>
            /// True while zoomed or holding the zoom after a shot. Controls also reads it to keep
            /// attack 2 from blocking.
            /// </summary>
            internal static bool In;
            /// <summary>
            /// Seconds spent zooming in, time held after the draw ended, and progress of the
            /// zoom-out from outFrom.
            /// </summary>
            private static float inTimer;
            private static float stayTimer;
            private static float outTimer;
            private static float outFrom;
            private const float StaySeconds = 2f;
            private const float OutSeconds = 0.3f;

            internal static void Track(Player player, float draw)
            {
                float dt = Time.deltaTime;
                ItemDrop.ItemData weapon = player ? player.GetCurrentWeapon() : null;
                // Any one of these failing (setting off, not the local player, not a Bows weapon,
                // or dead) makes held false, so the zoom winds down.
                bool allowed = Plugin.BowZoom.Value && Local(player) && IsBow(weapon) && !player.IsDead();
                bool held = allowed && Input.GetKey(Plugin.BowZoomKey.Value) && TakesInput.Invoke(player);
                // the better the skill, the sooner the zoom is all the way in
                float full = allowed ? Mathf.Max(0.1f, 2f * (1f - player.GetSkillFactor(weapon.m_shared.m_skillType))) : 1f;
                // The time to full zoom falls with the skill factor: a factor of 0 gives 2
                // seconds, 0.5 gives 1 second, and 0.95 or more gives the 0.1-second floor.
                // Zooming in also needs more than 10 percent of the draw.
                if (held && draw > 0.1f)
                {
                    if (!In)
                    {
                        In = true;
                        // On entry, the timer is set by the inverse of the mapping below, so
                        // zooming again during a zoom-out carries on from the current amount. For
                        // example, with full at 2 and Amount 0.5, the timer is 1.025, which maps
                        // back to 0.5. From zero, nothing shows for the first 0.05 seconds.
                        inTimer = Amount > 0f ? Mathf.Lerp(0.05f, full, Amount) : 0f;
                        Breath.Play(true);
                    }
                    stayTimer = 0f;
                    inTimer += dt;
                    // The amount is linear from 0.05 seconds to full, then clamped at 1.
                    Amount = Mathf.InverseLerp(0.05f, full, inTimer);
                    return;
                }
                // key still held after the shot: stay zoomed a while
                if (In && held)
                {
                    // The zoom stays at its current amount for up to two seconds while the key
                    // stays held after the draw ends. Releasing the key, or losing allowed, skips
                    // this wait.
                    stayTimer += dt;
                    if (stayTimer <= StaySeconds)
                    {
                        return;
                    }
                }
                // The frame that leaves the zoom only records where to fade from. The amount
                // starts falling on the following frames.
                if (In)
                {
                    In = false;
                    outFrom = Amount;
                    outTimer = 0f;
                    Breath.Play(false);
                }
                else if (Amount > 0f)
                {
                    outTimer += dt;
                    // The fade is linear over 0.3 seconds. For example, from 1, after 0.15 seconds
                    // the amount is 0.5.
                    Amount = outTimer >= OutSeconds ? 0f : Mathf.Lerp(outFrom, 0f, outTimer / OutSeconds);
                }
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static class ZoomTrack
        {
            /// <summary>
            /// The HUD passes in its player and draw percentage. This postfix uses them to drive
            /// Zoom.
            /// </summary>
            private static void Postfix(Player player, float bowDrawPercentage)
            {
                try
                {
                    Zoom.Track(player, bowDrawPercentage);
                }
                catch (Exception e)
                {
                    // After an exception the zoom is forced out, so the camera isn't left
                    // narrowed.
                    Zoom.Amount = 0f;
                    Zoom.In = false;
                    Once("zoom", e);
                }
            }
        }

        // narrows the field of view for the camera update only
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class ZoomCamera
        {
            /// <summary>
            /// The configured field of view is saved in the Harmony state and narrowed just for
            /// this call. For example, 65 with strength 2 gives 32.5 at full zoom and 48.75 at
            /// half. A strength below 1 acts as 1, which means no zoom.
            /// </summary>
            private static void Prefix(GameCamera __instance, out float __state)
            {
                __state = __instance.m_fov;
                if (Zoom.Amount > 0f)
                {
                    __instance.m_fov = Mathf.Lerp(__state, __state / Mathf.Max(1f, Plugin.BowZoomStrength.Value), Zoom.Amount);
                }
            }

            /// <summary>
            /// Putting the saved value back keeps the next frame from narrowing an already narrowed
            /// field of view.
            /// </summary>
            private static void Postfix(GameCamera __instance, float __state)
            {
                if (Zoom.Amount > 0f)
                {
                    __instance.m_fov = __state;
                }
            }
        }

        // a breath in as the zoom comes in, out as it goes
        private static class Breath
        {
            /// <summary>
            /// One shared non-spatial source that both clips play through. It and the clips are
            /// made on first use.
            /// </summary>
            private static AudioSource source;
            private static AudioClip inhale;
            private static AudioClip exhale;

            /// <summary>
            /// With the setting off this does nothing. Errors are logged once under "breath" and
            /// never passed to the zoom code.
            /// </summary>
            internal static void Play(bool breathingIn)
            {
                if (!Plugin.BowZoomBreath.Value)
                {
                    return;
                }
                try
                {
                    if (!source)
                    {
                        Make();
                    }
                    // The current sound is stopped before the clip changes, so a quick zoom in and
                    // out cuts the inhale short instead of layering the two.
                    source.Stop();
                    source.clip = breathingIn ? inhale : exhale;
                    source.volume = breathingIn ? 0.22f : 0.18f;
                    // The pitch varies by up to six percent either way, so repeated breaths don't
                    // sound identical.
                    source.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
                    source.Play();
                }
                catch (Exception e)
                {
                    Once("breath", e);
                }
            }

            private static void Make()
            {
                GameObject go = new GameObject("BelvoTec breath");
                // The source's object is kept across scene loads, so the static reference stays
                // valid.
                UnityEngine.Object.DontDestroyOnLoad(go);
                source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // A spatial blend of 0 plays the sound as plain 2D audio, not positioned in the
                // world.
                source.spatialBlend = 0f;
                source.outputAudioMixerGroup = SoundGroup();
                // A readable breath_in.wav replaces the generated inhale. The exhale is always
                // generated.
                inhale = Wav("breath_in.wav") ?? Clip("potato_breath_in", 0.85f, true);
                exhale = Clip("potato_breath_out", 1.05f, false);
            }

            // a 16-bit PCM .wav from the mod's folder, or null
            private static AudioClip Wav(string file)
            {
                // A null Assets.Dir reads as empty, so Path.Combine still gets a string. A missing
                // file throws inside the try and lands in the warning below.
                string path = Path.Combine(Assets.Dir ?? "", file);
                try
                {
                    byte[] bytes = File.ReadAllBytes(path);
                    int channels = 0;
                    int rate = 0;
                    int bits = 0;
                    // The 12-byte RIFF header is skipped. Each chunk after it starts with a 4-byte
                    // id and a 4-byte little-endian size.
                    int pos = 12;
                    while (pos + 8 <= bytes.Length)
                    {
                        string id = Encoding.ASCII.GetString(bytes, pos, 4);
                        int size = BitConverter.ToInt32(bytes, pos + 4);
                        if (id == "fmt ")
                        {
                            // Inside "fmt ", whose data starts eight bytes into the chunk,
                            // channels are 2 bytes in, the sample rate 4 bytes in and the bit
                            // depth 14 bytes in. A data chunk that comes before fmt finds bits at
                            // 0 and is passed over.
                            channels = BitConverter.ToInt16(bytes, pos + 10);
                            rate = BitConverter.ToInt32(bytes, pos + 12);
                            bits = BitConverter.ToInt16(bytes, pos + 22);
                        }
                        else if (id == "data" && bits == 16 && channels > 0)
                        {
                            // The count is capped by the bytes actually present, so a truncated
                            // file still loads what it has. For example, 1000 bytes of stereo give
                            // 500 samples and 250 frames.
                            int count = Math.Min(size, bytes.Length - pos - 8) / 2;
                            float[] samples = new float[count];
                            for (int i = 0; i < count; i++)
                            {
                                // Signed 16-bit values divided by 32768 fall between -1 and just
                                // under 1.
                                samples[i] = BitConverter.ToInt16(bytes, pos + 8 + i * 2) / 32768f;
                            }
                            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(file), count / channels,
                                channels, rate, false);
                            clip.SetData(samples, 0);
                            return clip;
                        }
                        // Chunks are padded to an even length, so a chunk of size 3 advances the
                        // position by 12 bytes.
                        pos += 8 + size + (size & 1);
                    }
                    Plugin.Log.LogWarning(file + " isn't a 16-bit .wav; using the breath made in code.");
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't read " + file + " (" + e.Message + "); using the breath made in code.");
                }
                return null;
            }

            // the mixer group the game's own sound effects play through
            private static AudioMixerGroup SoundGroup()
            {
                // The first sfx_ prefab whose AudioSource has a mixer group supplies it. Without
                // one, the ambient mixer is used, and with no AudioMan the group is null.
                ZNetScene scene = ZNetScene.instance;
                if (scene)
                {
                    foreach (GameObject prefab in scene.m_prefabs)
                    {
                        if (prefab && prefab.name.StartsWith("sfx_"))
                        {
                            AudioSource audio = prefab.GetComponentInChildren<AudioSource>(true);
                            if (audio && audio.outputAudioMixerGroup)
                            {
                                return audio.outputAudioMixerGroup;
                            }
                        }
                    }
                }
                if (!AudioMan.instance)
                {
                    return null;
                }
                return AudioMan.instance.m_ambientMixer;
            }

            // filtered noise under a swell, normalized
            internal static AudioClip Clip(string name, float seconds, bool breathingIn)
            {
                // Mono at 44100 Hz, so 0.85 seconds makes 37485 samples.
                int length = (int)(44100f * seconds);
                float[] samples = new float[length];
                // Fixed seeds make each clip sound the same every time it is generated.
                System.Random noise = new System.Random(breathingIn ? 7 : 11);
                float low = 0f;
                float lower = 0f;
                float peak = 0f;
                for (int i = 0; i < length; i++)
                {
                    float t = (float)i / length;
                    float white = (float)(noise.NextDouble() * 2d - 1d);
                    // The inhale's smoothing cutoff rises from 0.16 to 0.32 over the clip, and the
                    // exhale's falls from 0.3 to 0.14.
                    float cutoff = breathingIn ? Mathf.Lerp(0.16f, 0.32f, t) : Mathf.Lerp(0.3f, 0.14f, t);
                    // A one-pole low-pass over white noise. A larger cutoff follows the noise more
                    // closely and sounds brighter.
                    low += cutoff * (white - low);
                    // A much slower pass over the first one. Subtracting it leaves a band that
                    // drops the lowest rumble.
                    lower += 0.035f * (low - lower);
                    // sin(pi times t raised to p) peaks where t to the power p is 0.5. That is
                    // about 40 percent in for the inhale (p 0.75) and about 21 percent in for the
                    // exhale (p 0.45), so the exhale swells earlier.
                    float envelope = breathingIn
                        ? Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.75f)), 1.3f)
                        : Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.45f)), 1.6f);
                    samples[i] = (low - lower) * envelope;
                    peak = Mathf.Max(peak, Mathf.Abs(samples[i]));
                }
                // The loudest sample is scaled to 0.9. An all-silent result is left as it is,
                // which avoids dividing by zero.
                if (peak > 0f)
                {
                    for (int i = 0; i < length; i++)
                    {
                        samples[i] *= 0.9f / peak;
                    }
                }
                AudioClip clip = AudioClip.Create(name, length, 1, 44100, false);
                clip.SetData(samples, 0);
                return clip;
            }
        }

        /// <summary>
        /// One parsed pickup entry: Odds is the chance of return, from 0 to 1, and Spawn is the
        /// item prefab name to drop.
        /// </summary>
        private struct Chance
        {
            internal float Odds;
            internal string Spawn;
        }
    }
}
