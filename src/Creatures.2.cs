using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BelvoTec
{
    /// <summary>
    /// Star levels for wild creatures, rolled by region, with an optional modifier per starred
    /// creature (armored, quick, fierce, regenerating or splitting). Owners with Star Level
    /// System or Creature Level and Loot Control installed stand aside.
    /// </summary>
    internal static class Creatures
    {
        internal const string SlsId = "MidnightsFX.StarLevelSystem";
        internal const string CllcId = "org.bepinex.plugins.creaturelevelcontrol";
        internal const bool Diagnostics = false;
        internal static readonly int ModKey = "BelvoTec_Modifier".GetStableHashCode();
        internal static bool StandAside => Chainloader.PluginInfos.ContainsKey(SlsId) || Chainloader.PluginInfos.ContainsKey(CllcId);
        internal static bool On => Plugin.CreatureLevels.Value && !StandAside;
        internal static int MaxLevel => 1 + Plugin.CreatureMaxStars.Value;
        private static readonly int RolledKey = "BelvoTec_Rolled".GetStableHashCode();
        internal static ZDO Zdo(Character c)
        {
            if (c == null) return null;
            ZNetView view = View(c);
            return view == null ? null : view.GetZDO();
        }

        private const float FreshSeconds = 15f;
        private static readonly int BountyKey = "BountyID".GetStableHashCode();
        internal enum Modifier { None, Armored, Quick, Fierce, Regenerating, Splitting }
        // The most a woken body waits for its owner before it is dropped.
        private const float OwnerWait = 10f;

        private static readonly AccessTools.FieldRef<Character, ZNetView> View = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        internal static readonly string[] Names = new[] { "", "Armored", "Quick", "Fierce", "Regenerating", "Splitting" };

        // ---- per-creature state, on the ZDO ---------------------------------
        internal static Modifier Get(Character c)
        {
            ZDO zdo = Zdo(c);
            return zdo == null ? Modifier.None : (Modifier)zdo.GetInt(ModKey, 0);
        }

        private static readonly List<KeyValuePair<Character, float>> waiting = new List<KeyValuePair<Character, float>>();

        /// <summary>
        /// Walks from the end so RemoveAt keeps the earlier indices valid, and checks at most 20
        /// creatures a frame; the rest wait for the next Update.
        /// </summary>
        private static void CheckWaiting()
        {
            for (int i = waiting.Count - 1, n = 0; i >= 0 && n < 20; i--)
            {
                Character c = waiting[i].Key;
                ZNetView view = c ? View(c) : null;
                // A destroyed creature, a view without a ZDO, or the feature turned off drops the
                // entry for good.
                if (view == null || !view.IsValid() || !On) { waiting.RemoveAt(i); continue; }
                // Not the owner yet: keep waiting until the deadline set on Awake, then drop it
                // unchecked.
                if (!view.IsOwner()) { if (Time.time > waiting[i].Value) waiting.RemoveAt(i); continue; }
                waiting.RemoveAt(i);
                n++;
                Check(c, view.GetZDO());
            }
        }

        private static void Check(Character c, ZDO zdo)
        {
            // The rolled flag lives on the ZDO, so a creature is counted once across reloads and
            // owners.
            if (zdo.GetBool(RolledKey, false)) return;       // this spawn is counted
            if (c.IsTamed() || c.IsBoss() || c.m_faction == Character.Faction.Players) return;  // a field mob's levels only
            // A creature with a bounty id keeps the level it was given.
            if (zdo.GetString(BountyKey, "").Length > 0) return;
            BaseAI ai = c.GetComponent<BaseAI>();
            int level = c.GetLevel();
            // Fresh means spawned under 15 seconds ago; older creatures are loaded from the world
            // and keep their level.
            bool fresh = ai && ai.GetTimeSinceSpawned().TotalSeconds < FreshSeconds;
            // An old creature is only rerolled when its level is above the configured cap.
            if (!fresh && level <= MaxLevel) return;
            int roll = 1 + RollStars(c);
            // A fresh spawn keeps the higher of its own level and the roll, capped; with a cap of
            // 3 stars (level 4), level 2 and a roll of 5 give 4.
            int set = fresh ? Mathf.Min(Mathf.Max(level, roll), MaxLevel) : roll;
            if (set != level) c.SetLevel(set);
            zdo.Set(RolledKey, true);
            // Only fresh spawns with a star and no modifier yet roll one; old and carried
            // modifiers are left alone.
            if (!fresh || set <= 1 || zdo.GetInt(ModKey, 0) != 0) return;
            // A fresh spawn's stars roll a modifier of their own.
            Assign(c, RollModifier(c, set - 1));
        }

        // ---- what a star is --------------------------------------------------
        /// <summary>The star count is the level less one; what to say about it.</summary>
        private static string Stars(int level)
        {
            return level - 1 == 1 ? "1 star" : $"{level - 1} stars";
        }

        // ---- the ladder ------------------------------------------------------
        /// <summary>Where the roll starts: the region's row in the tables below.</summary>
        private static int Tier(Heightmap.Biome biome)
        {
            // Regions not listed, such as the ocean, fall to row 2.
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return 0;
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
            }
            return 2;
        }

        /// <summary>
        /// Indexed by tier; the last row has no boss key, so it is never boosted.
        /// </summary>
        private static readonly string[] BiomeBoss = new[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "" };
        /// <summary>
        /// All four tables share the tier index, rows 0 to 7.
        /// </summary>
        private static readonly float[] FirstStar = new[] { 0.15f, 0.27f, 0.38f, 0.48f, 0.6f, 0.68f, 0.68f, 0.68f };
        private static readonly float[] NextStar = new[] { 0.3f, 0.38f, 0.45f, 0.53f, 0.6f, 0.68f, 0.68f, 0.68f };
        private static readonly int[] BiomeMaxStars = new[] { 2, 3, 4, 5, 5, 5, 5, 5 };
        private const float BossBump = 0.06f;

        /// <summary>A killed boss's global key, or unique key for this player.</summary>
        private static bool Beaten(string key)
        {
            // A boss counts as beaten by either the world's global key or the local player's
            // unique key.
            return key.Length > 0 && ((bool)ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(key) || (bool)Player.m_localPlayer && Player.m_localPlayer.HaveUniqueKey(key));
        }

        /// <summary>The star chances for a creature where it stands.</summary>
        internal static void Chances(Character c, out float first, out float next, out int most)
        {
            int tier = Tier(Heightmap.FindBiome(c.transform.position));
            // The region's boss beaten: a higher chance of the first star.
            bool boosted = Beaten(BiomeBoss[tier]);
            // Two rows lower can go below zero in Meadows or Black Forest, which means no stars.
            if (!CanHaveStars(c)) tier -= 2;
            if (tier < 0) { first = 0f; next = 0f; most = 0; return; }
            next = NextStar[tier];
            // The first-star chance is scaled by the config percentage and capped at 95%, so it is
            // never certain; the next-star chance is not scaled.
            first = Mathf.Min(0.95f, (FirstStar[tier] + (boosted ? BossBump : 0f)) * Plugin.CreatureStarChance.Value / 100f);
            // Both the region's most and the config cap limit the count.
            most = Mathf.Min(BiomeMaxStars[tier], Plugin.CreatureMaxStars.Value);
        }

        /// <summary>The natural roll: one star after another, up to the region's most.</summary>
        private static int RollStars(Character c)
        {
            Chances(c, out float first, out float next, out int most);
            int count = 0;
            while (count < most && UnityEngine.Random.value < (count == 0 ? first : next)) count++;
            return count;
        }

        // ---- modifiers -------------------------------------------------------
        /// <summary>Creatures whose roll starts two regions lower.</summary>
        private static readonly HashSet<string> NoStarsInVanilla = new HashSet<string> { "Lox", "Deathsquito", "Serpent", "Hatchling", "Wraith" };

        private static bool CanHaveStars(Character c) => !NoStarsInVanilla.Contains(Utils.GetPrefabName(c.gameObject));

        /// <summary>Only creatures with less base health than this can be armored.</summary>
        private const float ArmoredMaxBaseHealth = 800f;

        /// <summary>One roll for a starred creature: 35%, plus 10% for every star beyond the first; then one modifier at random.</summary>
        private static Modifier RollModifier(Character c, int stars)
        {
            // Two stars give (0.35 + 0.1) = 45% at a config of 100; the 95% cap keeps it from
            // being certain.
            float chance = Mathf.Min(0.95f, (0.35f + 0.1f * (stars - 1)) * Plugin.CreatureModifierChance.Value / 100f);
            if (UnityEngine.Random.value >= chance) return Modifier.None;
            var pool = new List<Modifier> { Modifier.Quick, Modifier.Fierce, Modifier.Regenerating, Modifier.Splitting };
            // Base health here is the prefab's m_health, not the current health.
            if (c.m_health < ArmoredMaxBaseHealth) pool.Add(Modifier.Armored);
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        internal static void Assign(Character c, Modifier modifier)
        {
            ZDO zdo = Zdo(c);
            // None writes nothing, so an existing modifier is never cleared here.
            if (zdo == null || modifier == Modifier.None) return;
            zdo.Set(ModKey, (int)modifier);
            Apply(c);
        }

        /// <summary>A modifier's speed change, once per creature: quick ones move faster,
        /// armored ones slower.</summary>
        private static readonly HashSet<int> applied = new HashSet<int>();

        private static void Apply(Character c)
        {
            Modifier m = Get(c);
            if (m == Modifier.None) return;
            int id = c.GetInstanceID();
            // Keyed by instance id so the multipliers compound only once per object; the set is
            // never trimmed.
            if (!applied.Add(id)) return;
            // Quick moves at 135% speed, Armored at 75%; other modifiers leave speed as it is.
            float mult = m == Modifier.Quick ? 1.35f : m == Modifier.Armored ? 0.75f : 1f;
            if (mult == 1f) return;
            c.m_speed *= mult;
            c.m_walkSpeed *= mult;
            c.m_runSpeed *= mult;
            c.m_crouchSpeed *= mult;
            c.m_swimSpeed *= mult;
            c.m_flySlowSpeed *= mult;
            c.m_flyFastSpeed *= mult;
        }

        // ---- the effects -----------------------------------------------------

        /// <summary>Every creature with an AI that wakes waits to be checked by its owner.</summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        internal static class Loaded
        {
            private static void Postfix(Character __instance)
            {
                // Players and creatures without an AI are never leveled; the deadline is now plus
                // ten seconds.
                if (!__instance.IsPlayer() && __instance.GetComponent<BaseAI>())
                    waiting.Add(new KeyValuePair<Character, float>(__instance, Time.time + OwnerWait));
            }
        }

        /// <summary>An <see cref="Modifier.Armored"/> creature takes half damage; a
        /// <see cref="Modifier.Fierce"/> one hits for 30% more.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        internal static class Damage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (!On || hit == null) return;
                // Runs before the game applies the hit, so the scaling reaches every damage type.
                if (Get(__instance) == Modifier.Armored) hit.ApplyModifier(0.5f);
                Character attacker = hit.GetAttacker();
                if (attacker && Get(attacker) == Modifier.Fierce) hit.ApplyModifier(1.3f);
            }
        }

        /// <summary>Splitting: a starred creature dies into two of half its stars, each
        /// splitting again; tamed parents pass their taming on.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        internal static class Split
        {
            private static void Prefix(Character __instance)
            {
                // Only the owner spawns the pieces, so other clients do not duplicate them; a
                // level-1 creature does not split.
                if (!On || Get(__instance) != Modifier.Splitting || __instance.GetLevel() < 2
                    || !View(__instance).IsOwner()) return;
                GameObject prefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(__instance.gameObject));
                if (!prefab) return;
                // Stars halve, rounding down: level 6 (5 stars) gives two pieces of level 3 (2
                // stars).
                int half = 1 + (__instance.GetLevel() - 1) / 2;
                bool tamed = __instance.IsTamed();
                for (int i = 0; i < 2; i++)
                {
                    Vector3 offset = Quaternion.Euler(0f, i * 180f + UnityEngine.Random.Range(-40f, 40f), 0f) * Vector3.forward * 0.8f;
                    Character piece = UnityEngine.Object.Instantiate(prefab, __instance.transform.position + offset + Vector3.up * 0.3f, __instance.transform.rotation).GetComponent<Character>();
                    if (!piece) continue;
                    // Marked rolled before SetLevel so the spawn check never rerolls the pieces.
                    Zdo(piece)?.Set(RolledKey, true);
                    if (tamed) piece.SetTamed(true);
                    piece.SetLevel(half);
                    // Each piece splits again until it reaches level 1.
                    Assign(piece, Modifier.Splitting);
                }
            }
        }

        // ---- loot factor -----------------------------------------------------
        /// <summary>Replaces the game's per-level loot multiplier with <see cref="Factor"/>.</summary>
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        internal static class Loot
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo pow = AccessTools.Method(typeof(Mathf), nameof(Mathf.Pow));
                var il = new List<CodeInstruction>(instructions);
                int found = 0;
                foreach (CodeInstruction ins in il)
                    if (ins.Calls(pow)) { ins.operand = AccessTools.Method(typeof(Loot), nameof(Factor)); found++; }
                // Throws, failing the patch, if the game's loot code no longer has exactly one Pow
                // to replace.
                if (found != 1)
                    throw new InvalidOperationException($"expected one Mathf.Pow in CharacterDrop.GenerateDropList, found {found}");
                return il;
            }

            // Stars hand over 50% more loot per star; the fraction is a chance of one more.
            private static float Factor(float two, float stars)
            {
                if (!On) return Mathf.Pow(two, stars);
                // Two stars give 2.0, whole; one star gives 1.5, so 1 plus a 50% chance of 2.
                float extra = 1f + 0.5f * stars;
                float whole = Mathf.Floor(extra);
                return whole + (UnityEngine.Random.value < extra - whole ? 1f : 0f);
            }
        }

        // ---- offspring -------------------------------------------------------

        /// <summary>A birth may carry its parent's modifier, at the configured chance.</summary>
        [HarmonyPatch(typeof(Procreation), "Procreate")]
        internal static class Birth
        {
            private static readonly AccessTools.FieldRef<Procreation, Character> Parent = AccessTools.FieldRefAccess<Procreation, Character>("m_character");

            /// <summary>
            /// The parent is held only while Procreate runs; the finalizer clears it even if the
            /// call throws.
            /// </summary>
            private static void Prefix(Procreation __instance) { carryFrom = Parent(__instance); carryAlways = false; }
            private static void Finalizer() { carryFrom = null; }
        }

        /// <summary>A creature growing up always carries its modifier.</summary>
        [HarmonyPatch(typeof(Growup), "GrowUpdate")]
        internal static class GrowUp
        {
            private static void Prefix(Growup __instance) { carryFrom = __instance.GetComponent<Character>(); carryAlways = true; }
            private static void Finalizer() { carryFrom = null; }
        }

        private static Character carryFrom;
        private static bool carryAlways;

        [HarmonyPatch(typeof(Character), "SetLevel")]
        internal static class Carry
        {
            private static void Postfix(Character __instance)
            {
                // The first SetLevel on another creature during Procreate or GrowUpdate is taken
                // as the offspring.
                if (!On || carryFrom == null || __instance == carryFrom) return;
                Character parent = carryFrom;
                // Cleared at once so only one creature takes the modifier per call.
                carryFrom = null;
                // The offspring is marked rolled so the spawn check does not give it fresh stars.
                Zdo(__instance)?.Set(RolledKey, true);    // already rolled
                Modifier modifier = Get(parent);
                bool carry = modifier != Modifier.None
                    && !(modifier == Modifier.Armored && __instance.m_health >= ArmoredMaxBaseHealth)
                    && (carryAlways || UnityEngine.Random.value * 100f < Plugin.OffspringModifierChance.Value);
                if (carry) Assign(__instance, modifier);
            }
        }

        /// <summary>Checks waiting spawns, and once a second applies modifiers to loaded
        /// creatures and heals regenerating ones.</summary>
        internal class Ticker : MonoBehaviour
        {
            private float nextSecond;

            private void Update()
            {
                // Waiting spawns are checked every frame, even while off, so they are dropped;
                // modifiers and healing only once a second.
                if (waiting.Count > 0) CheckWaiting();
                if (!On) return;
                if (Time.time < nextSecond) return;
                nextSecond = Time.time + 1f;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c && !c.IsPlayer())
                    {
                        Modifier m = Get(c);
                        if (m != Modifier.None)
                        {
                            // Reapplies speed to creatures loaded with a modifier already on their
                            // ZDO; once per object.
                            Apply(c);
                            // Only the owner heals, so the health change is not made twice.
                            if (m == Modifier.Regenerating && !c.IsDead() && View(c).IsOwner() && c.GetHealth() < c.GetMaxHealth())
                                // 1% of max health a second, at least 1.
                                c.Heal(Mathf.Max(1f, c.GetMaxHealth() * 0.01f), false);
                        }
                    }
                }
            }
        }
    }

}
