using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BelvoTec
{
    /// <summary>
    /// Creatures roll extra stars and an affix, with odds that rise the further the
    /// player has got past the creature's own biome. The owner rolls, the result lives in
    /// the creature's ZDO, and every client applies the same numbers. Off when
    /// StarLevelSystem or CreatureLevelControl is loaded.
    /// </summary>
    internal static class Creatures
    {
        // StringExtensionMethods.GetStableHashCode is Valheim's own hash: the values here are
        // already saved on live worlds, so they must never change.
        internal static readonly int ModKey = "BelvoTec_Modifier".GetStableHashCode();
        /// <summary>
        /// Set once a creature has had its roll, or was made by a split, a birth or a growup, so it
        /// is not rolled again.
        /// </summary>
        private static readonly int RolledKey = "BelvoTec_Rolled".GetStableHashCode();
        // Which generation of roll a creature has had; creatures rolled under older rules
        // get one reroll under the current ones.
        private static readonly int VersionKey = "BelvoTec_RollVersion".GetStableHashCode();
        /// <summary>
        /// Raising this gives every creature stored with a lower version one reroll.
        /// </summary>
        private const int RollVersion = 2;
        /// <summary>
        /// A creature with a non-empty BountyID string is never rolled.
        /// </summary>
        private static readonly int BountyKey = "BountyID".GetStableHashCode();
        internal const string SlsId = "MidnightsFX.StarLevelSystem";
        internal const string CllcId = "org.bepinex.plugins.creaturelevelcontrol";
        internal const bool Diagnostics = false;
        /// <summary>
        /// A creature spawned less than 15 s ago counts as fresh.
        /// </summary>
        private const float FreshSeconds = 15f;
        /// <summary>
        /// Seconds a non-owning client keeps a creature queued.
        /// </summary>
        private const float OwnerWait = 10f;
        /// <summary>
        /// This is indexed by Modifier, so the order must match the enum. None has the empty name.
        /// </summary>
        internal static readonly string[] Names = { "", "Armored", "Quick", "Fierce", "Regenerating", "Splitting" };

        // Armored cuts the damage taken by 35%, so it only goes to creatures below this base health.
        private const float ArmoredMaxBaseHealth = 800f;
        internal static readonly AccessTools.FieldRef<Character, ZNetView> View =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        /// <summary>
        /// Each entry pairs a creature with the Time.time after which a non-owner drops it.
        /// </summary>
        private static readonly List<KeyValuePair<Character, float>> waiting = new List<KeyValuePair<Character, float>>();

        // Progression: the global key of each boss in the order they are meant to be beaten.
        private static readonly string[] BiomeBoss = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader", "" };

        // Chances by how far the creature's biome is behind the player: the first star,
        // then each one after it, and the most stars it can roll.
        private static readonly float[] FirstStar = { 0.12f, 0.22f, 0.32f, 0.4f };
        /// <summary>
        /// Chances clamps its index to FirstStar's last entry, so these arrays need at least as
        /// many entries as FirstStar.
        /// </summary>
        private static readonly float[] NextStar = { 0.25f, 0.3f, 0.35f, 0.4f };
        private static readonly int[] MostStars = { 2, 3, 4, 5 };

        // Creatures the game never gives stars; they only roll once the player is well past their biome.
        private static readonly HashSet<string> NoStarsInVanilla = new HashSet<string> { "Lox", "Deathsquito", "Serpent", "Hatchling", "Wraith" };

        // The affix whose speed change each creature currently carries, by instance id.
        private static readonly Dictionary<int, Modifier> applied = new Dictionary<int, Modifier>();

        // Set just before Procreation or Growup sets the level: the parent, and whether the
        // carry is unconditional (a grown-up creature is the same creature).
        private static Character carryFrom;
        private static bool carryAlways;

        /// <summary>
        /// This is stored in the ZDO as an int and also indexes Names and ModifierColors, so
        /// existing values must keep their order.
        /// </summary>
        internal enum Modifier { None, Armored, Quick, Fierce, Regenerating, Splitting }

        // Another mod that owns creature stars is loaded: leave levels to it.
        internal static bool StandAside => Chainloader.PluginInfos.ContainsKey(SlsId) || Chainloader.PluginInfos.ContainsKey(CllcId);
        internal static bool On => Plugin.CreatureLevels.Value && !StandAside;
        /// <summary>
        /// A config of 5 stars gives a maximum level of 6.
        /// </summary>
        internal static int MaxLevel => 1 + Plugin.CreatureMaxStars.Value;

        internal static ZDO Zdo(Character c)
        {
            // Returns null for a destroyed creature or one without a view.
            return c && View.Invoke(c) is ZNetView view ? view.GetZDO() : null;
        }

        internal static Modifier Get(Character c)
        {
            ZDO zdo = Zdo(c);
            // An absent key reads as 0, which is None.
            return zdo == null ? Modifier.None : (Modifier)zdo.GetInt(ModKey, 0);
        }

        /// <summary>
        /// New creatures wait here until their owner can roll them; on a client that does
        /// not own one, it is dropped once OwnerWait has run out. At most 20 are rolled
        /// per call.
        /// </summary>
        private static void CheckWaiting()
        {
            // Walking backwards keeps RemoveAt from skipping entries. Only actual rolls count
            // toward the 20, so drops do not.
            for (int i = waiting.Count - 1, done = 0; i >= 0 && done < 20; i--)
            {
                Character c = waiting[i].Key;
                ZNetView view = c ? View.Invoke(c) : null;
                // An invalid view, a destroyed creature or the feature being off drops the entry
                // without a roll.
                if (view == null || !view.IsValid() || !On) { waiting.RemoveAt(i); continue; }
                if (!view.IsOwner())
                {
                    if (Time.time > waiting[i].Value) waiting.RemoveAt(i);
                    continue;
                }
                // The entry is removed before Check, so it is rolled only once.
                waiting.RemoveAt(i);
                done++;
                Check(c, view.GetZDO());
            }
        }

        private static void Check(Character c, ZDO zdo)
        {
            // Tamed creatures, bosses, the players' faction and bounty targets are left alone.
            if (c.IsTamed() || c.IsBoss() || c.m_faction == Character.Faction.Players || zdo.GetString(BountyKey, "").Length > 0) return;
            bool rolled = zdo.GetBool(RolledKey, false);
            // A creature already rolled under the current version is left alone.
            if (rolled && zdo.GetInt(VersionKey, 0) >= RollVersion) return;
            BaseAI ai = c.GetComponent<BaseAI>();
            int level = c.GetLevel();
            // A creature without BaseAI is never fresh.
            bool fresh = ai && ai.GetTimeSinceSpawned().TotalSeconds < FreshSeconds;
            // An older creature that was never rolled and is within the cap stays as it is.
            if (!fresh && !rolled && level <= MaxLevel) return;

            // A fresh creature keeps its own level unless the roll lands higher, capped at
            // MaxLevel; an older one takes the roll.
            int lucky = 1 + RollStars(c);                 // odds depend on this creature's own biome
            // A fresh level 2 with lucky 4 and MaxLevel 6 becomes 4. An older level-8 creature
            // over a cap of 6 takes lucky, for example 3. Lucky never exceeds MaxLevel, because
            // RollStars is capped by CreatureMaxStars.
            int stars = fresh ? Mathf.Min(Mathf.Max(level, lucky), MaxLevel) : lucky;
            if (stars != level) c.SetLevel(stars);
            zdo.Set(RolledKey, true);
            zdo.Set(VersionKey, RollVersion);
            // Fresh creatures skip the Apply below, because Assign applies speeds itself.
            if (fresh)
            {
                // Only a creature without an affix yet gets one rolled.
                if (zdo.GetInt(ModKey, 0) == 0)
                    Assign(c, RollModifier(c, stars - 1));
                float first, next;
                int max, behind;
                // Only `max` is used here: the star cap for the creature's biome.
                Chances(c, out first, out next, out max, out behind);
                Champions.TryMake(c, max);
                return;
            }
            // An older creature rerolls its affix along with its stars.
            zdo.Set(ModKey, 0);
            Assign(c, RollModifier(c, stars - 1));
            // This is needed when the reroll gives None, so the old affix's speed change is still
            // undone.
            Apply(c);
        }

        /// <summary>Name tag for a star count: "1 star" / "2 stars" / "11 stars".</summary>
        private static string Stars(int level)
        {
            return level - 1 == 1 ? "1 star" : (level - 1) + " stars";
        }

        /// <summary>Progression tier of a biome, 0 (Meadows) to 7 (Deep North).</summary>
        private static int Tier(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: return 0;
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
                // Swamp is tier 2.
                default: return 2; // Swamp, and anything else
            }
        }

        /// <summary>
        /// The empty last entry never counts as beaten, and nothing counts before ZoneSystem
        /// exists.
        /// </summary>
        private static bool Beaten(string key) => key.Length > 0 && ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(key);

        /// <summary>How far the player has got: 0 (nothing beaten) up to the number of the
        /// furthest boss beaten in BiomeBoss.</summary>
        internal static int Progress()
        {
            // The scan runs from the end, so the furthest key beaten counts even if earlier ones
            // are missing. Only defeated_bonemass gives 3.
            for (int i = BiomeBoss.Length - 1; i >= 0; i--)
                if (Beaten(BiomeBoss[i])) return i + 1;
            return 0;
        }

        /// <summary>How many tiers a biome is behind the player, never below 0.</summary>
        internal static int Behind(Heightmap.Biome biome) => Mathf.Max(0, Progress() - Tier(biome));

        /// <summary>Star odds for a creature, from how far its own biome is behind the player.</summary>
        internal static void Chances(Character c, out float first, out float next, out int most, out int behind)
        {
            // This uses the biome at the creature's current position.
            Chances(Heightmap.FindBiome(c.transform.position), CanHaveStars(c), out first, out next, out most, out behind);
        }

        /// <summary>Star odds for a biome. A creature the game never gives stars only rolls
        /// once the player is two tiers further; below that every chance is zero.</summary>
        internal static void Chances(Heightmap.Biome biome, bool canHaveStars, out float first, out float next, out int most, out int behind)
        {
            behind = Behind(biome);
            // For creatures the game never gives stars, d is two tiers lower. At progress 5, a
            // Mountain tier-3 creature gets d = 0.
            int d = canHaveStars ? behind : Progress() - Tier(biome) - 2;
            // With most at 0, RollStars returns 0.
            if (d < 0) { first = next = 0; most = 0; return; }
            // Three or more tiers behind all use the last column.
            d = Mathf.Min(d, FirstStar.Length - 1);
            next = NextStar[d];
            // Only the first-star chance follows the config: at d=1 and 150%, 0.22 × 1.5 = 0.33,
            // capped at 0.95.
            first = Mathf.Min(0.95f, FirstStar[d] * Plugin.CreatureStarChance.Value / 100f);
            // Most is also capped by the configured maximum stars.
            most = Mathf.Min(MostStars[d], Plugin.CreatureMaxStars.Value);
        }

        /// <summary>Multiplier for a creature's base health at a level: the level itself up
        /// to 3, 3.5x at level 4, and +0.5x for each level beyond.</summary>
        internal static float HealthFactor(int level)
        {
            int stars = level - 1;
            // Level 2 gives 2, level 4 gives 3.5 and level 6 gives 4.5. Level 0 or below gives 1.
            return stars > 2 ? 3f + 0.5f * (stars - 2) : Mathf.Max(1, level);
        }

        /// <summary>Damage multiplier at a star count: +0.5 per star up to 2 stars, then
        /// +0.25 for each star beyond.</summary>
        internal static float DamageFactor(int stars)
        {
            // 2 stars give 2, 4 stars give 2.5, and 0 or fewer give 1.
            return stars > 2 ? 2f + 0.25f * (stars - 2) : 1f + 0.5f * Mathf.Max(0, stars);
        }

        /// <summary>Stars a creature rolls (see Chances).</summary>
        private static int RollStars(Character c)
        {
            float first, next;
            int cap, behind;
            Chances(c, out first, out next, out cap, out behind);
            int stars = 0;
            while (stars < cap && Random.value < (stars == 0 ? first : next)) stars++;
            return stars;
        }

        private static bool CanHaveStars(Character c)
        {
            // Matched by prefab name against NoStarsInVanilla.
            return !NoStarsInVanilla.Contains(Utils.GetPrefabName(c.gameObject));
        }

        /// <summary>Chance of an affix: none below 2 stars, then 20% plus 10% per further star,
        /// scaled by the config and capped at 95%.</summary>
        internal static float ModifierChance(int stars)
        {
            // At 4 stars and 100%, the chance is 0.4.
            return stars >= 2 ? Mathf.Min(0.95f, (0.2f + 0.1f * (stars - 2)) * Plugin.CreatureModifierChance.Value / 100f) : 0f;
        }

        private static Modifier RollModifier(Character c, int stars)
        {
            // `stars` is a star count, so level minus 1.
            return Random.value < ModifierChance(stars) ? PickModifier(c, true) : Modifier.None;
        }

        internal static Modifier PickModifier(Character c, bool allowSplitting)
        {
            List<Modifier> pool = new List<Modifier> { Modifier.Quick, Modifier.Fierce, Modifier.Regenerating };
            if (allowSplitting) pool.Add(Modifier.Splitting);
            // This compares the m_health field, not current health.
            if (c.m_health < ArmoredMaxBaseHealth) pool.Add(Modifier.Armored);
            // The int Range excludes its maximum, so every entry in the pool is equally likely.
            return pool[Random.Range(0, pool.Count)];
        }

        internal static void Assign(Character c, Modifier modifier)
        {
            ZDO zdo = Zdo(c);
            // None is never written, so Assign never clears an affix.
            if (zdo == null || modifier == Modifier.None) return;
            zdo.Set(ModKey, (int)modifier);
            Apply(c);
        }

        private static float SpeedOf(Modifier modifier)
        {
            switch (modifier)
            {
                case Modifier.Quick: return 1.35f;
                case Modifier.Armored: return 0.75f;
                default: return 1f;
            }
        }

        /// <summary>Brings a creature's speeds in line with its current affix, undoing the
        /// one it had before.</summary>
        private static void Apply(Character c)
        {
            Modifier modifier = Get(c);
            int id = c.GetInstanceID();
            Modifier before;
            // With no record, `before` stays None, whose speed factor is 1. An unrecorded creature
            // with no affix is skipped.
            if (applied.TryGetValue(id, out before) ? before == modifier : modifier == Modifier.None) return;
            applied[id] = modifier;
            // This undoes the old affix and applies the new one in one multiply: Quick to Armored
            // gives 0.75 / 1.35 ≈ 0.556.
            float factor = SpeedOf(modifier) / SpeedOf(before);
            // Switching between affixes without a speed change still updates `applied`.
            if (factor == 1f) return;
            c.m_speed *= factor;
            c.m_walkSpeed *= factor;
            c.m_runSpeed *= factor;
            c.m_crouchSpeed *= factor;
            c.m_swimSpeed *= factor;
            c.m_flySlowSpeed *= factor;
            c.m_flyFastSpeed *= factor;
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        internal static class Loaded
        {
            private static void Postfix(Character __instance)
            {
                // Players and creatures without BaseAI are never queued.
                if (__instance.IsPlayer() || !__instance.GetComponent<BaseAI>()) return;
                waiting.Add(new KeyValuePair<Character, float>(__instance, Time.time + OwnerWait));
                Champions.Attach(__instance, "loaded");
            }
        }

        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        internal static class Health
        {
            private static void Postfix(Character __instance)
            {
                // Levels up to 3 keep the game's health.
                if (!On || __instance.IsPlayer() || __instance.GetLevel() <= 3) return;
                // Base 200 at level 5 gives 200 × 4 = 800.
                __instance.SetMaxHealth(__instance.GetMaxHealthBase() * HealthFactor(__instance.GetLevel()));
            }
        }

        [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
        internal static class Damage3Up
        {
            private static void Postfix(ref float __result)
            {
                if (!On) return;
                // This recovers the star count from the game's 1 + 0.5-per-star factor: 2.5 means
                // 3 stars, which becomes 2.25.
                int stars = Mathf.RoundToInt((__result - 1f) / 0.5f);
                if (stars > 2) __result = DamageFactor(stars);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        internal static class Damage
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (!On || hit == null) return;
                Champions.OnHit(hit);
                // Armored takes ×0.65 and a Fierce attacker deals ×1.3. When both apply, they
                // multiply to ×0.845.
                if (Get(__instance) == Modifier.Armored) hit.ApplyModifier(0.65f);
                Character attacker = hit.GetAttacker();
                if (attacker && Get(attacker) == Modifier.Fierce) hit.ApplyModifier(1.3f);
            }
        }

        // A Splitting creature leaves two copies of about half its stars when it dies.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        internal static class Split
        {
            private static void Prefix(Character __instance)
            {
                // Only the owner splits, so copies spawn once. Level 1 never splits.
                if (!On || Get(__instance) != Modifier.Splitting || __instance.GetLevel() < 2 || !View.Invoke(__instance).IsOwner()) return;
                GameObject prefab = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(__instance.gameObject));
                if (!prefab) return;
                // Level 5 (4 stars) gives level 3. Level 2 gives level 1.
                int level = 1 + (__instance.GetLevel() - 1) / 2;
                bool tamed = __instance.IsTamed();
                for (int i = 0; i < 2; i++)
                {
                    // The copies land on opposite sides, 0° and 180° give or take 40°, 0.8 m out
                    // and 0.3 m up.
                    Vector3 offset = Quaternion.Euler(0f, i * 180f + Random.Range(-40f, 40f), 0f) * Vector3.forward * 0.8f;
                    Character child = Object.Instantiate(prefab, __instance.transform.position + offset + Vector3.up * 0.3f, __instance.transform.rotation).GetComponent<Character>();
                    if (!child) continue;
                    // Marked as rolled, so Check leaves the copies as they are and they get no
                    // affix. Splitting does not chain.
                    Zdo(child)?.Set(RolledKey, true);
                    Zdo(child)?.Set(VersionKey, RollVersion);
                    if (tamed) child.SetTamed(true);
                    child.SetLevel(level);
                }
            }
        }

        // The game multiplies drops by 2 to the power of the stars. With more stars that
        // runs away, so the factor becomes 1 + 0.5 per star, its fraction rolled.
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        internal static class Loot
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                System.Reflection.MethodInfo pow = AccessTools.Method(typeof(Mathf), "Pow");
                List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
                int found = 0;
                foreach (CodeInstruction code in codes)
                {
                    if (!code.Calls(pow)) continue;
                    // The replacement must take two floats and return one, like Mathf.Pow.
                    code.operand = AccessTools.Method(typeof(Loot), nameof(Factor));
                    found++;
                }
                // If the game method changes, this throws so the patch fails instead of swapping
                // the wrong call.
                if (found != 1)
                    throw new System.InvalidOperationException($"expected one Mathf.Pow in CharacterDrop.GenerateDropList, found {found}");
                return codes;
            }

            private static float Factor(float two, float stars)
            {
                if (!On) return Mathf.Pow(two, stars);
                float expected = 1f + 0.5f * stars;
                float whole = Mathf.Floor(expected);
                // At 3 stars the expected factor is 2.5: always 2, plus 1 half the time, where the
                // game gives 8.
                return whole + (Random.value < expected - whole ? 1f : 0f);
            }
        }

        [HarmonyPatch(typeof(Procreation), "Procreate")]
        internal static class Birth
        {
            private static readonly AccessTools.FieldRef<Procreation, Character> Parent =
                AccessTools.FieldRefAccess<Procreation, Character>("m_character");

            private static void Prefix(Procreation __instance)
            {
                carryFrom = Parent.Invoke(__instance);
                carryAlways = false;
            }

            /// <summary>
            /// A finalizer runs even when Procreate throws, so carryFrom is never left set.
            /// </summary>
            private static void Finalizer()
            {
                carryFrom = null;
            }
        }

        [HarmonyPatch(typeof(Growup), "GrowUpdate")]
        internal static class GrowUp
        {
            private static void Prefix(Growup __instance)
            {
                carryFrom = __instance.GetComponent<Character>();
                carryAlways = true;
            }

            private static void Finalizer()
            {
                carryFrom = null;
            }
        }

        // Offspring and grown-up creatures take their level as given and may inherit the
        // parent's affix: always when growing up, by the config's chance when born.
        [HarmonyPatch(typeof(Character), "SetLevel")]
        internal static class Carry
        {
            private static void Postfix(Character __instance)
            {
                // The parent's own SetLevel is ignored.
                if (!On || carryFrom == null || __instance == carryFrom) return;
                Character parent = carryFrom;
                // Cleared so only the first SetLevel afterwards takes the carry.
                carryFrom = null;
                // Marked as rolled, so the queued roll leaves the offspring's level and affix
                // alone.
                Zdo(__instance)?.Set(RolledKey, true);
                Zdo(__instance)?.Set(VersionKey, RollVersion);
                Modifier modifier = Get(parent);
                bool carry = modifier != Modifier.None
                    && (modifier != Modifier.Armored || __instance.m_health < ArmoredMaxBaseHealth)
                    && (carryAlways || Random.value * 100f < Plugin.OffspringModifierChance.Value);
                if (carry) Assign(__instance, modifier);
            }
        }

        internal class Ticker : MonoBehaviour
        {
            private float nextSecond;

            private void Update() => UpdateNow();

            private void UpdateNow()
            {
                // The waiting queue is checked every frame, and the rest once a second.
                if (waiting.Count > 0) CheckWaiting();
                if (!On) return;
                if (Time.time < nextSecond) return;
                nextSecond = Time.time + 1f;
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (!c || c.IsPlayer()) continue;
                    Apply(c);
                    Champions.Attach(c, "sweep");
                    Bands.Tick(c);
                    // Regenerating heals 1% of its maximum health a second.
                    if (Get(c) == Modifier.Regenerating && !c.IsDead() && View.Invoke(c).IsOwner() && c.GetHealth() < c.GetMaxHealth())
                        c.Heal(Mathf.Max(1f, c.GetMaxHealth() * 0.01f), false);
                }
            }
        }
    }
}
