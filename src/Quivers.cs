/*
 * Turns eight data rows into craftable quiver items and decides which one's bonuses apply.
 * Register fills the prefab map and English text, then waits for the game's prefabs before Create
 * builds each item (mesh, material, collider, recipe) and copies the game's Frost effect into a
 * shorter slow. Worn() picks the bonus tier at most once per frame. If the Equipment and Quick
 * Slots API accepted the slots, the tier comes from the item in its quiver slot; otherwise it is
 * the highest-index quiver carried. Slots reaches that API only through reflection: it registers
 * one quiver slot and up to six arrow slots, and reads items and grid cells back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;

namespace BelvoTec
{
    /// <summary>Eight quivers, leather of a different sort each, one tier each. Carried anywhere in
    /// the inventory, or worn in Equipment and Quick Slots' quiver slot, they quicken bow draws and
    /// give arrows an element.</summary>
    internal static partial class Quivers
    {
        internal const bool Diag = false;
        /// <summary>
        /// The number of arrow slots Register asks for, and the bound EmptyClosedSlots walks to. It
        /// equals the largest Slots in Tiers (the Frost Quiver's 6), so every tier's slots can
        /// exist.
        /// </summary>
        internal const int    MostSlots       = 6;
        /// <summary>How long the Frost Quiver's slow lasts.</summary>
        internal const float  LongSlowSeconds = 2f;
        /// <summary>The slow's status effect: a copy of the game's Frost.</summary>
        internal const string SlowEffect      = "PotatoQuiverFrost";
        /// <summary>The quivers' model height.</summary>
        internal const float  ModelHeight     = 0.6f;

        /// <summary>
        /// One quiver. The data fields are set in Tiers; Mesh and Material are filled in during
        /// creation. Index ranks quivers for Worn's inventory fallback and scales the weight.
        /// </summary>
        internal sealed class Tier
        {
            internal int                        Index;
            internal string                     Key;
            internal string                     Name;
            internal string                     Look;
            /// <summary>
            /// The game item whose recipe, looked up as "Recipe_" plus this name, supplies the
            /// crafting station and minimum level.
            /// </summary>
            internal string                     RefItem;
            /// <summary>
            /// The fraction QuickerDraw divides by. For a draw at 0.4 with Draw 0.2, the result is
            /// 0.4 / 0.8 = 0.5. Values of 1 or more would divide by zero or flip the sign.
            /// </summary>
            internal float                      Draw;
            /// <summary>
            /// How many arrow slots open while this quiver sits in the quiver slot, and the count
            /// the description shows. Only MostSlots are ever registered.
            /// </summary>
            internal int                        Slots;
            /// <summary>The element the arrows arrive with, and its damage.</summary>
            internal HitData.DamageType         Element;
            /// <summary>
            /// Added flat to the matching damage field by ArrowBonus. Tiers that don't set Element
            /// leave it at zero; the switch there has no case for zero and Describe leaves the
            /// clause out.
            /// </summary>
            internal float                      Damage;
            /// <summary>Seeker: a cut off the stamina drained while holding a draw.</summary>
            internal float                      HoldStaminaCut;
            /// <summary>Asksvin: the chance per arrow of a critical: double damage, and the flash.</summary>
            internal float                      CritChance;
            /// <summary>Frostwood: every hit slows.</summary>
            internal bool                       LongSlow;
            /// <summary>
            /// Used only when the game has no recipe for RefItem or that recipe has no station.
            /// </summary>
            internal string                     FallbackStation;
            internal int                        FallbackLevel;
            /// <summary>
            /// Prefab names and amounts. A name the game lacks is dropped from the recipe with a
            /// warning instead of stopping the item.
            /// </summary>
            internal (string Item, int Amount)[] Cost;
            internal float                      Face;
            /// <summary>
            /// Cached once built. It stays null on a headless server, where Material() builds
            /// nothing.
            /// </summary>
            internal Material                   Material;
            internal Mesh                       Mesh;
            /// <summary>
            /// For Key "swamp" this is "PotatoQuiver_swamp". The same string names the prefab, keys
            /// byPrefab, and prefixes the mesh, texture and icon assets.
            /// </summary>
            internal string                     Prefab { get { return "PotatoQuiver_" + Key; } }
        }

        // Meadows needs no metals, and its workbench is where the first is made: a rawhide
        // quiver at the same bench would be hunters' coats all over again.
        internal static readonly Tier[] Tiers =
        {
            new Tier { Index = 0, Key = "meadows",     Name = "Hunter's Quiver",   Look = "Pale deer hide, sewn by hand.",                                                                            RefItem = "Bow",               Face =  90f, Draw = 0.05f, Slots = 3,
                FallbackStation = "piece_workbench", FallbackLevel = 1,
                Cost = new[] { ("DeerHide", 4), ("LeatherScraps", 4) } },
            new Tier { Index = 1, Key = "blackforest", Name = "Greywood Quiver",   Look = "Dark leather over a birch-bark lining, bound in bronze, with a greydwarf eye set in the band.",           RefItem = "BowFineWood",       Face = 180f, Draw = 0.0625f, Slots = 3,
                FallbackStation = "piece_workbench", FallbackLevel = 2,
                Cost = new[] { ("LeatherScraps", 6), ("Bronze", 2), ("GreydwarfEye", 2) } },
            new Tier { Index = 2, Key = "swamp",       Name = "Bog Quiver",        Look = "Troll leather bound in iron, with a strip of the swamp's ancient bark.",                                    RefItem = "BowHuntsman",       Face =   0f, Draw = 0.075f, Slots = 3,
                Element = HitData.DamageType.Poison, Damage = 8f,
                FallbackStation = "forge", FallbackLevel = 1,
                Cost = new[] { ("TrollHide", 4), ("Iron", 2), ("ElderBark", 4) } },
            new Tier { Index = 3, Key = "mountains",   Name = "Fang Quiver",       Look = "Wolf fur and carved silver, with a fang on a cord.",                                                       RefItem = "BowDraugrFang",     Face =  90f, Draw = 0.1f, Slots = 4,
                Element = HitData.DamageType.Frost, Damage = 10f,
                FallbackStation = "forge", FallbackLevel = 3,
                Cost = new[] { ("WolfPelt", 4), ("Silver", 4), ("WolfFang", 1) } },
            new Tier { Index = 4, Key = "plains",      Name = "Lox Quiver",        Look = "Lox hide under a flared black-metal collar, wrapped in linen cord.",                                       RefItem = "ArmorPaddedCuirass", Draw = 0.125f, Slots = 4,
                Element = HitData.DamageType.Fire, Damage = 12f,
                FallbackStation = "forge", FallbackLevel = 4,
                Cost = new[] { ("LoxPelt", 4), ("BlackMetal", 4), ("LinenThread", 6) } },
            new Tier { Index = 5, Key = "mistlands",   Name = "Carapace Quiver",   Look = "Seeker carapace laid like pine-cone scales, rimmed with Yggdrasil wood and copper.",                        RefItem = "BowSpineSnap",      Face =  90f, Draw = 0.15f, Slots = 5,
                Element = HitData.DamageType.Lightning, Damage = 14f, HoldStaminaCut = 0.25f,
                FallbackStation = "blackforge", FallbackLevel = 1,
                Cost = new[] { ("Carapace", 8), ("YggdrasilWood", 4), ("Copper", 2) } },
            new Tier { Index = 6, Key = "ashlands",    Name = "Charred Quiver",    Look = "Asksvin hide caged in charred bone, the embers still alive in its cracks.",                                 RefItem = "BowAshlands",       Draw = 0.175f, Slots = 5,
                Element = HitData.DamageType.Fire, Damage = 16f, CritChance = 0.1f,
                FallbackStation = "blackforge", FallbackLevel = 2,
                Cost = new[] { ("AskHide", 4), ("CharredBone", 6), ("FlametalNew", 4) } },
            new Tier { Index = 7, Key = "farnorth",    Name = "Frost Quiver",      Look = "Moose hide and frostwood under a band of carved gold, ice still clinging to its base.",              RefItem = "BowGold",           Draw = 0.2f, Slots = 6,
                Element = HitData.DamageType.Frost, Damage = 20f, LongSlow = true,
                FallbackStation = "blackforge", FallbackLevel = 3,
                Cost = new[] { ("MooseHide", 4), ("Frostwood", 4), ("Gold", 2) } },
        };

        /// <summary>The game's names for the elements: a quiver's tip reads like the game's
        /// own damage readouts.</summary>
        private static string ElementName(HitData.DamageType type)
        {
            if (type == HitData.DamageType.Fire)       return "fire";
            if (type == HitData.DamageType.Frost)      return "frost";
            if (type == HitData.DamageType.Lightning)  return "lightning";
            if (type == HitData.DamageType.Poison)     return "poison";
            // Any other element falls back to the enum's own name in lower case.
            return type.ToString().ToLowerInvariant();
        }

        // ------------------------------------------------------------------ registration

        internal static void Register()
        {
            // Keys carry no leading "$"; the item's shared data and ItemConfig refer to them as
            // "$item_potato_quiver_" plus Key, and the slot labels as "$potato_quiver_slot" and
            // "$potato_quiver_arrows".
            var overrides = new Dictionary<string, string>
            {
                { "potato_quiver_slot",   "Quiver" },
                { "potato_quiver_arrows", "Arrows" },
            };
            // Emptied first so a second Register rebuilds the map from Tiers alone.
            byPrefab.Clear();
            foreach (var t in Tiers)
            {
                byPrefab[t.Prefab] = t;
                // For Key "meadows" this yields "item_potato_quiver_meadows" mapped to "Hunter's
                // Quiver", plus a matching "_description" entry.
                overrides["item_potato_quiver_" + t.Key]               = t.Name;
                overrides["item_potato_quiver_" + t.Key + "_description"] = Describe(t);
            }

            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            string en = "English";
            // The language name is passed by ref as the API requires; only English text is given.
            loc.AddTranslation(ref en, overrides);

            // Items can only be cloned once the game's prefabs exist. Create unsubscribes itself,
            // so this runs once.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
            // Slot registration doesn't need prefabs, so it is done now rather than in Create.
            Slots.Register();
        }

        private static string Describe(Tier t)
        {
            // "0.#" keeps at most one decimal: Draw 0.05 prints "5", 0.125 prints "12.5".
            string text = t.Look + string.Format(" Worn: bow draws {0:0.#}% quicker", t.Draw * 100f);
            if (t.Element != 0)
                text += string.Format(", +{0:0} {1} damage on every arrow", t.Damage, ElementName(t.Element));
            if (t.HoldStaminaCut > 0f)
                text += string.Format(", {0:0}% less stamina while holding a draw", t.HoldStaminaCut * 100f);
            if (t.CritChance > 0f)
                text += string.Format(", a {0:0}% chance per arrow of a critical hit (double damage)", t.CritChance * 100f);
            if (t.LongSlow)
                text += string.Format(", and every hit slows for {0:0} s", LongSlowSeconds);
            // The Lox Quiver, for instance, gets its Look followed by " Worn: bow draws 12.5%
            // quicker, +12 fire damage on every arrow. Holds 4 stacks of arrows."
            return text + string.Format(". Holds {0} stacks of arrows.", t.Slots);
        }

        private static readonly Dictionary<string, Tier> byPrefab = new Dictionary<string, Tier>();

        internal static Tier Of(ItemDrop.ItemData item)
        {
            // Matching goes by the drop prefab's name, so every instance of a quiver maps to its
            // tier. Null items, items without a drop prefab and all other items give null.
            return item != null && item.m_dropPrefab != null && byPrefab.TryGetValue(item.m_dropPrefab.name, out var tier) ? tier : null;
        }

        internal static bool IsArrow(ItemDrop.ItemData item)
        {
            // The filter handed to the arrow slots: only ammo whose ammo type is the arrow token
            // passes.
            return item != null
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                && item.m_shared.m_ammoType == "$ammo_arrows";
        }

        // ------------------------------------------------------------------ creation

        private static void Create()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            foreach (var tier in Tiers)
            {
                // Each tier is made in its own try, so one failure is logged and the rest are
                // still created.
                try { CreateItem(tier); }
                catch (Exception ex) { Plugin.Log.LogError(string.Format("{0} couldn't be made: {1}", tier.Name, ex)); }
            }
            try { CreateSlowEffect(); }
            catch (Exception ex) { Plugin.Log.LogError("The Frost Quiver's slow couldn't be made: " + ex); }
        }

        private static void CreateItem(Tier tier)
        {
            tier.Mesh = Assets.LoadMesh(tier.Prefab);
            // Without the mesh asset the tier gets no item at all, and nothing is logged here.
            if (!tier.Mesh) return;

            string station = tier.FallbackStation;
            int    level   = tier.FallbackLevel;
            var    recipe  = PrefabManager.Cache.GetPrefab<Recipe>("Recipe_" + tier.RefItem);
            // The station is read from the reference item's own recipe. Mathf.Max keeps the level
            // at 1 or more even when that recipe asks for 0.
            if (recipe && recipe.m_craftingStation)
            {
                station = recipe.m_craftingStation.gameObject.name;
                level   = Mathf.Max(1, recipe.m_minStationLevel);
            }
            else
            {
                Plugin.Log.LogWarning(string.Format("{0}: no game recipe for {1}; made at {2} level {3}", tier.Name, tier.RefItem, station, level));
            }

            var config = new ItemConfig
            {
                Name               = "$item_potato_quiver_" + tier.Key,
                Description        = "$item_potato_quiver_" + tier.Key + "_description",
                CraftingStation    = station,
                MinStationLevel    = level,
            };
            foreach (var (item, amount) in tier.Cost)
            {
                // A requirement is kept only if the game knows the item. The 0 adds nothing per
                // upgrade level, since quality is capped at 1, and true lets the material be
                // recovered.
                if (PrefabManager.Cache.GetPrefab<GameObject>(item))
                    config.AddRequirement(new RequirementConfig(item, amount, 0, true));
                else
                    Plugin.Log.LogWarning(tier.Name + ": the game has no " + item + "; left out of its recipe");
            }

            // A clone of LeatherScraps. Setup rewrites it before AddItem, so the registered item
            // already has the quiver's mesh, collider and data.
            var custom = new CustomItem(tier.Prefab, "LeatherScraps", config);
            Setup(tier, custom.ItemPrefab);
            ItemManager.Instance.AddItem(custom);
        }

        private static void Setup(Tier tier, GameObject prefab)
        {
            // Strip whatever the clone carried. Dependents first.
            foreach (var child in prefab.transform.Cast<Transform>().ToList())
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            foreach (var col in prefab.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(col);

            // Swung into place: the mesh was modelled with its mouth up, its flap down, and its
            // strap running down the bowl's length: against the arm it would sit across the arm's
            // direction instead of along it.
            var attach = new GameObject("attach");
            // The hierarchy becomes prefab, then "attach", then "quiver" with the mesh. The turn
            // sits on "attach" so the mesh keeps its modelled axes.
            attach.transform.SetParent(prefab.transform, false);
            var vis = new GameObject("quiver");
            vis.transform.SetParent(attach.transform, false);
            vis.AddComponent<MeshFilter>().sharedMesh = tier.Mesh;
            vis.AddComponent<MeshRenderer>().sharedMaterial = Material(tier);
            // A +90° turn about Z sends a model point (x, y, z) to (-y, x, z). The box below
            // follows the same mapping.
            attach.transform.localRotation = Quaternion.Euler(0, 0, 90f);

            // The box's axes are the model's, turned: a lying quiver must not leave its body in the hand.
            Bounds b = tier.Mesh.bounds;
            var box = prefab.AddComponent<BoxCollider>();
            // Bounds sized (0.2, 0.6, 0.15) with centre (0, 0.3, 0) give a box of size (0.6, 0.2,
            // 0.15) centred at (-0.3, 0, 0), matching the turned mesh.
            box.center = new Vector3(-b.center.y, b.center.x, b.center.z);
            box.size   = new Vector3(b.size.y, b.size.x, b.size.z);

            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name        = "$item_potato_quiver_" + tier.Key;
            shared.m_description = "$item_potato_quiver_" + tier.Key + "_description";
            // Misc gives it no equip slot of the game's own. Moving it into the quiver slot is
            // done by the UseToWear patch instead.
            shared.m_itemType    = ItemDrop.ItemData.ItemType.Misc;
            // One per stack and one quality level, so every quiver is a single item that Of and
            // the slots treat alike.
            shared.m_maxStackSize = 1;
            shared.m_maxQuality   = 1;
            // Runs from 1 for Index 0 up to 2.75 for Index 7.
            shared.m_weight       = 1f + 0.25f * tier.Index;
            shared.m_value        = 0;
            shared.m_teleportable = true;          // it's gear: it rides the moving boxes with it

            var icon = Assets.LoadTexture(tier.Prefab + "_icon.png", false);
            if (icon)
            {
                icon.filterMode = FilterMode.Bilinear;
                // The sprite covers the whole texture with its pivot at the centre.
                shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f)) };
            }
        }

        internal static Material Material(Tier t)
        {
            // A tier's material is built on the first call and reused after that, both by Setup
            // and by any later caller.
            if (t.Material) return t.Material;
            // A headless server renders nothing, so no material or textures are made there.
            if (GUIManager.IsHeadless()) return null;

            // The bow's own surface, with the tier's own textures on it.
            var template = PrefabManager.Cache.GetPrefab<GameObject>("BowHuntsman")
                ?.transform.Find("attach")?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            // The material is copied, so changing its textures below leaves the bow's shared
            // material alone. Without the bow, the Standard shader is used.
            t.Material = template ? new Material(template) : new Material(Shader.Find("Standard"));
            t.Material.name = "potato_quiver_" + t.Key;
            // Set skips any texture that didn't load and any property the shader lacks, so a tier
            // with missing files still gets a material.
            Set(t.Material, "_MainTex",        Assets.LoadTexture(t.Prefab + "_d.png", false));
            Set(t.Material, "_BumpMap",        Assets.LoadTexture(t.Prefab + "_n.png", true));
            Set(t.Material, "_MetallicGlossMap", Assets.LoadTexture(t.Prefab + "_m.png", true));
            // White tint and black emission keep the bow material's colour and glow from showing
            // on the quiver.
            if (t.Material.HasProperty("_Color"))        t.Material.SetColor("_Color", Color.white);
            if (t.Material.HasProperty("_EmissionColor")) t.Material.SetColor("_EmissionColor", Color.black);
            t.Material.DisableKeyword("_EMISSION");
            return t.Material;
        }

        private static void Set(Material m, string property, Texture2D texture)
        {
            if (texture && m.HasProperty(property)) m.SetTexture(property, texture);
        }

        // ------------------------------------------------------------------ the slow

        /// <summary>The game's own Frost, copied onto a clock of its own: a hit slows for a while.</summary>
        private static void CreateSlowEffect()
        {
            // Without the game's Frost there is no slow to copy. ArrowBonus still works, but hits
            // get nothing from it.
            var frost = PrefabManager.Cache.GetPrefab<StatusEffect>("Frost");
            if (!frost) { Plugin.Log.LogWarning("The game's Frost effect wasn't found; the Frost Quiver doesn't slow"); return; }
            var slow = UnityEngine.Object.Instantiate(frost);
            // This name must match SlowEffect, because ArrowBonus sets the hit's status effect by
            // SlowEffect's stable hash.
            slow.name  = SlowEffect;
            slow.m_ttl = LongSlowSeconds;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(slow, false));
        }

        // ------------------------------------------------------------------ what's worn

        private static int wornFrame = -1;
        /// <summary>
        /// Cache for Worn, together with wornFrame. The -1 start never equals a frame count, so the
        /// first call always computes.
        /// </summary>
        private static Tier worn;

        /// <summary>The quiver that counts as worn: the one in the quiver slot, or else the best one
        /// you carry. Looked up once per frame.</summary>
        internal static Tier Worn()
        {
            int frame = Time.frameCount;
            // The draw, stamina and arrow patches can all ask in the same frame; the inventory is
            // scanned only once. A quiver moved mid-frame counts from the next frame on.
            if (wornFrame == frame) return worn;

            wornFrame = frame;
            worn = null;
            Player p = Player.m_localPlayer;
            // With no local player, null is returned and also cached for the rest of the frame.
            if (!p) return null;

            // With Equipment and Quick Slots, the quiver in its slot counts: wherever it sits in
            // the grid is the player's business.
            if (Slots.Active)
            {
                // In slot mode only the slot counts: quivers anywhere else in the grid give
                // nothing, and an empty slot gives null.
                worn = Of(Slots.QuiverItem());
                return worn;
            }

            foreach (var item in p.GetInventory().GetAllItems())
            {
                var q = Of(item);
                // The highest Index wins. Carrying the Hunter's (0) and Bog (2) quivers gives Bog;
                // with equal Index the first one found stays.
                if (q != null && (worn == null || q.Index > worn.Index)) worn = q;
            }
            return worn;
        }

        // ------------------------------------------------------------------ Equipment and Quick Slots' panel

        /// <summary>Whether a panel slot is the quiver's.</summary>
        private static bool IsQuiverSlot(object slot)
        {
            // The panel's slot ID is compared to this literal, not to QuiverId. When the ID
            // property wasn't found, SlotId is null and nothing matches.
            return slot != null && SlotId?.GetValue(slot) as string == "CustomPotatoQuiver";
        }

        /// <summary>
        /// Called by Finish after it rewrites grid positions, so the inventory reports a change. If
        /// the method isn't found this is null and the call is skipped.
        /// </summary>
        private static readonly MethodInfo     InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });
        /// <summary>
        /// These types are looked up by name and are null when that panel isn't loaded. The panel
        /// patches' Prepare then returns false and they aren't applied.
        /// </summary>
        private static readonly Type           PanelType = AccessTools.TypeByName("EquipmentAndQuickSlots.EquipmentPanel");
        private static readonly Type           SlotType  = AccessTools.TypeByName("EquipmentAndQuickSlots.Slots+Slot");
        private static readonly PropertyInfo   SlotId    = SlotType == null ? null : AccessTools.Property(SlotType, "ID");
        /// <summary>
        /// Added to the panel base and the equipment origin by QuiverSlotPlace to place the quiver
        /// slot.
        /// </summary>
        private static readonly Vector2        QuiverOffset = new Vector2(160f, -40f);

        // ------------------------------------------------------------------ the quiver slot

        internal static class Slots
        {
            internal const string QuiverId = "PotatoQuiver";
            /// <summary>
            /// The arrow slots are numbered from 1: "PotatoQuiverArrows1" up to
            /// "PotatoQuiverArrows6".
            /// </summary>
            internal const string ArrowId  = "PotatoQuiverArrows";
            /// <summary>Whether EaQs took the slots: the held-bow bonus falls back to the inventory.</summary>
            internal static bool Active;

            internal static void Register()
            {
                try
                {
                    // The API is found only by name. If either method is missing, Active stays
                    // false and Worn falls back to the inventory.
                    Type api = AccessTools.TypeByName("EquipmentAndQuickSlots.API");
                    MethodInfo add = api == null ? null : AccessTools.Method(api, "AddSlot");
                    tryGet = api == null ? null : AccessTools.Method(api, "TryGetSlotItem");
                    if (add == null || tryGet == null)
                    {
                        Plugin.Log.LogInfo("Equipment and Quick Slots isn't installed: the best quiver you carry counts as worn, with no arrow slots.");
                        return;
                    }

                    // Read by QuiverCell. If it is null there, QuiverCell returns false.
                    info = AccessTools.Method(api, "GetSlotInfoJson");
                    // The arguments are the slot ID, a group string, a label token, a filter that
                    // accepts only quivers, and a visibility check that is always true. A false
                    // return means there was no room.
                    if (!(bool)add.Invoke(null, new object[] { QuiverId, "potato.fighter", "$potato_quiver_slot",
                            (Func<ItemDrop.ItemData, bool>)(item => Quivers.Of(item) != null),
                            (Func<bool>)(() => true) }))
                    {
                        Plugin.Log.LogWarning("Equipment and Quick Slots had no free slot for the quiver: the best quiver you carry counts as worn, with no arrow slots.");
                        return;
                    }
                    // Set once the quiver slot exists. Arrow slots that fail later don't unset it.
                    Active = true;

                    // One arrow slot per stack the worn quiver holds: the rest stay closed.
                    int added = 0;
                    for (int n = 0; n < MostSlots; n++)
                    {
                        // A C# for loop shares one variable across all iterations. This copy gives
                        // each lambda its own index.
                        int slot = n;
                        bool ok = (bool)add.Invoke(null, new object[] { ArrowId + (n + 1).ToString(), "potato.fighter", "$potato_quiver_arrows",
                            (Func<ItemDrop.ItemData, bool>)IsArrow,
                            (Func<bool>)(() => { Tier t = Quivers.Of(Slots.QuiverItem()); return t != null && slot < t.Slots; }) });
                        // Stops at the first refusal, so the slots that exist are always the first
                        // ones in order.
                        if (!ok) break;
                        added++;
                    }
                    if (added < MostSlots)
                        Plugin.Log.LogWarning(string.Format(
                            "Equipment and Quick Slots had room for only {0} of the quiver's {1} arrow slots.", added, MostSlots));
                    Plugin.Log.LogInfo(string.Format("Quivers: the quiver slot and {0} arrow slots are in Equipment and Quick Slots' panel.", added));
                }
                catch (Exception ex)
                {
                    // Any exception leaves the inventory fallback in force.
                    Active = false;
                    Plugin.Log.LogWarning("Couldn't add the quiver slots to Equipment and Quick Slots: " + ex.GetBaseException().Message);
                }
            }

            private static MethodInfo tryGet;
            private static MethodInfo info;
            /// <summary>
            /// Reused on every call to avoid an allocation. Reflection writes the out parameter
            /// back into args[1].
            /// </summary>
            private static readonly object[] args = new object[2];
            private static readonly HashSet<string> asked = new HashSet<string>();

            internal static ItemDrop.ItemData Item(string id)
            {
                // Null until Register found the API, so this stays null without it.
                if (tryGet == null) return null;
                try
                {
                    args[0] = id;
                    args[1] = null;
                    // A false return or any exception both give null, so callers only ever see an
                    // item or null.
                    return (bool)tryGet.Invoke(null, args) ? args[1] as ItemDrop.ItemData : null;
                }
                catch { return null; }
            }

            internal static ItemDrop.ItemData QuiverItem() { return Item(QuiverId); }

            /// <summary>The grid's cell under the quiver slot, from Equipment and Quick Slots' slot info.</summary>
            internal static bool QuiverCell(out Vector2i cell)
            {
                // Starts invalid, so every failure path leaves a cell that callers never use.
                cell = new Vector2i(-1, -1);
                try
                {
                    var json = info?.Invoke(null, new object[] { QuiverId }) as string;
                    if (string.IsNullOrEmpty(json)) return false;
                    cell = new Vector2i(Number(json, "gridX"), Number(json, "gridY"));
                    // A missing key reads as -1, so both coordinates must be present and
                    // non-negative.
                    return cell.x >= 0 && cell.y >= 0;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Couldn't find the quiver slot: " + ex.GetBaseException().Message);
                    return false;
                }
            }

            /// <summary>
            /// A narrow scan rather than a JSON parser: it finds "key": and reads the digits and
            /// minus signs right after it. A space after the colon reads as nothing and gives -1.
            /// </summary>
            private static int Number(string json, string key)
            {
                int at = json.IndexOf("\"" + key + "\":", StringComparison.Ordinal);
                if (at < 0) return -1;
                // Skips the two quotes and the colon. In {"gridX":3,"gridY":-1}, key gridY reads
                // "-1" and gives -1; gridX gives 3.
                at += key.Length + 3;
                int end = at;
                while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
                return int.TryParse(json.Substring(at, end - at), out int n) ? n : -1;
            }

            /// <summary>The arrow slots the worn quiver's tier doesn't open give their arrows back
            /// to the inventory, or drop them when it is full.</summary>
            internal static void EmptyClosedSlots(Player player)
            {
                // Without the API no arrow slots exist, so there is nothing to empty.
                if (!Active) return;
                Tier tier = Quivers.Of(QuiverItem());
                // With no quiver worn, keep is 0 and all six slots are emptied. The Fang Quiver
                // (4) empties only slots 5 and 6.
                int keep = tier == null ? 0 : tier.Slots;
                var inv  = player.GetInventory();
                for (int i = keep; i < MostSlots; i++)
                {
                    ItemDrop.ItemData arrow = Item(ArrowId + (i + 1).ToString());
                    if (arrow == null) continue;
                    // The arrows are taken out of the slot and offered back to the grid. AddItem
                    // fails when they don't fit.
                    inv.RemoveItem(arrow);
                    if (!inv.AddItem(arrow))
                    {
                        // What the grid's stacks couldn't take is left on the item. The drop point
                        // is a metre in front of the player and a metre up.
                        Vector3 at = player.transform.position + player.transform.forward + Vector3.up;
                        // Drops the whole remaining stack at that point, then tells the player.
                        ItemDrop.DropItem(arrow, arrow.m_stack, at, Quaternion.identity);
                        player.Message(MessageHud.MessageType.Center, "Inventory full: arrows from the quiver dropped");
                    }
                }
            }
        }
    }
}
