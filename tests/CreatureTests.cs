// Creature levels, modifiers and offspring, the creature HUD and standing aside (jobs 16 to 19).
// Draugr, Wolf and Seeker Brute can't become champions; the Greydwarf used here is loaded, which is never rolled.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using M = BelvoTec.Creatures.Modifier;
using Random = UnityEngine.Random;

namespace BelvoTec.Tests;

[Collection("Game")]
public class CreatureTests
{
    /// <summary>
    /// ZDO keys, stored as stable hashes of their names, for a creature's modifier, whether it has
    /// been rolled, and the version that rolled it; the tests write and read them directly.
    /// </summary>
    private static readonly int Mod = "BelvoTec_Modifier".GetStableHashCode(), Rolled = "BelvoTec_Rolled".GetStableHashCode(), Version = "BelvoTec_RollVersion".GetStableHashCode();
    /// <summary>
    /// Away is far from the player at the origin, and Near is close enough for the creature HUD to
    /// show.
    /// </summary>
    private static readonly Vector3 Away = new(200f, 0f, 200f), Near = new(0f, 0f, 5f);

    /// <summary>Runs body with a global key and settings set, and puts them back after.</summary>
    private static void With(Action body, string key, params (ConfigEntryBase entry, object value)[] settings)
    {
        // The old values are read before anything changes, so finally can put them back in order
        // even if the body throws.
        object[] old = settings.Select(s => s.entry.BoxedValue).ToArray();
        try
        {
            if (key != null) ZoneSystem.instance.SetGlobalKey(key);
            foreach ((ConfigEntryBase entry, object value) in settings) entry.BoxedValue = value;
            body();
        }
        finally
        {
            if (key != null) ZoneSystem.instance.RemoveGlobalKey(key);
            for (int i = 0; i < settings.Length; i++) settings[i].entry.BoxedValue = old[i];
        }
    }

    /// <summary>Spawns creatures 20 at a time (the most the plugin rolls a frame), runs a frame, reads each and takes them away.</summary>
    private static List<T> Spawned<T>(string prefab, int count, Func<Character, T> read, Action<Character> before = null, Vector3? at = null)
    {
        List<T> results = new();
        // Works in batches of 20, the most the plugin rolls in a frame, so the single frame after
        // each batch spawns rolls all of it before it is read. For example, 50 spawns as 20, 20
        // and 10.
        for (int done = 0; done < count; done += 20)
        {
            // Spread 2 m apart along x from at, or from Away when at is null.
            Character[] batch = Enumerable.Range(0, Math.Min(20, count - done)).Select(i => GameHost.Spawn(prefab, (at ?? Away) + new Vector3(i * 2f, 0f, 0f)).GetComponent<Character>()).ToArray();
            // before runs ahead of the roll frame, for example to give the game's own level first.
            foreach (Character c in batch) before?.Invoke(c);
            Host.Frame();
            results.AddRange(batch.Select(read));
            // Each batch is removed before the next, so creatures don't pile up in one place.
            Remove(batch);
        }
        return results;
    }

    /// <summary>Spawns one creature at a level and with a modifier; a loaded one was spawned long ago, as one read from the world.</summary>
    private static Character Make(string prefab, Vector3 at, int level, M modifier = M.None, bool loaded = true)
    {
        Character c = GameHost.Spawn(prefab, at).GetComponent<Character>();
        ZDO zdo = c.m_nview.GetZDO();
        // A spawn time far in the past makes the creature read as loaded from the world rather
        // than newly spawned.
        if (loaded) zdo.Set(ZDOVars.s_spawnTime, new DateTime(1999, 1, 1).Ticks);
        if (level > 1) c.SetLevel(level);
        // The modifier is written straight into the ZDO as its int value.
        if (modifier != M.None) zdo.Set(Mod, (int)modifier);
        return c;
    }

    private static void Remove(params Character[] creatures)
    {
        foreach (Character c in creatures)
            if (c) ZNetScene.instance.Destroy(c.gameObject);
        Host.Frame();
    }

    /// <summary>
    /// Takes the last live character of that prefab in the game's list.
    /// </summary>
    private static Character Newest(string prefab) => Character.GetAllCharacters().Last(c => c && Utils.GetPrefabName(c.gameObject) == prefab);

    private static float Hit(Humanoid attacker, Character target)
    {
        float before = target.GetHealth();
        Assert.True(attacker.StartAttack(null, false));
        // 1.2 s gives the swing time to land before health is read again.
        Host.Run(1.2f);
        return before - target.GetHealth();
    }

    /// <summary>
    /// Rolls the wolf's drops 300 times and keeps the stack size of every WolfPelt entry.
    /// </summary>
    private static List<int> Pelts(Character wolf) => Enumerable.Range(0, 300).SelectMany(_ => wolf.GetComponent<CharacterDrop>().GenerateDropList())
        .Where(d => d.Key.name == "WolfPelt").Select(d => d.Value).ToList();

    [Fact]
    public void StarsGrowWithHowFarTheBiomeLiesBehindTheFurthestBossBeaten()
    {
        // A fixed seed keeps the star rolls the same on every run.
        Random.InitState(16);
        // A Mountain heightmap 500 m past Away, 200 m wide, so creatures spawned at its centre
        // count as standing in the Mountain.
        GameObject mountain = new("Mountain");
        mountain.transform.position = Away + new Vector3(0f, 0f, 500f);
        Heightmap heightmap = mountain.AddComponent<Heightmap>();
        heightmap.m_biome = Heightmap.Biome.Mountain;
        heightmap.m_width = 200f;
        List<int> fresh = Spawned("Draugr", 300, c => c.GetLevel()), behind = null, unbeaten = null;
        With(() =>
        {
            behind = Spawned("Draugr", 300, c => c.GetLevel());
            unbeaten = Spawned("Draugr", 300, c => c.GetLevel(), at: mountain.transform.position);
        }, "defeated_bonemass");
        UnityEngine.Object.Destroy(mountain);
        // Nothing beaten: the Meadows keep close to the game's odds (12% a star, at most 2).
        Assert.InRange(fresh.Count(l => l > 1), 21, 54);
        Assert.InRange(fresh.Max(), 2, 3);
        // Bonemass beaten: the Mountain is the first unbeaten biome, the Meadows three behind (40% and up to 5 stars).
        Assert.InRange(unbeaten.Count(l => l > 1), 21, 54);
        Assert.InRange(unbeaten.Max(), 2, 3);
        // 40% of 300 is 120, checked between 100 and 140; level 6 is five stars.
        Assert.InRange(behind.Count(l => l > 1), 100, 140);
        Assert.InRange(behind.Max(), 5, 6);
    }

    [Fact]
    public void StarChanceAndMaxStarsBoundTheRollAndStarlessKindsWaitTwoBossesMore()
    {
        Random.InitState(2);
        With(() =>
        {
            // 300%: 95% get a first star; 2 at most.
            With(() =>
            {
                // At 300%, with at most 2 stars, 88 to 100 of the 100 get a star, and the cap
                // keeps the top level at 3.
                List<int> levels = Spawned("Draugr", 100, c => c.GetLevel());
                Assert.InRange(levels.Count(l => l > 1), 88, 100);
                Assert.Equal(3, levels.Max());
            }, null, (Plugin.CreatureStarChance, 300), (Plugin.CreatureMaxStars, 2));
            // 0: only the game's own stars, which a fresh creature keeps.
            With(() =>
            {
                // At 0 nothing is rolled, and a level of 2 given before the roll frame is kept.
                Assert.All(Spawned("Draugr", 40, c => c.GetLevel()), l => Assert.Equal(1, l));
                Assert.All(Spawned("Draugr", 40, c => c.GetLevel(), c => c.SetLevel(2)), l => Assert.Equal(2, l));
            }, null, (Plugin.CreatureStarChance, 0));
        }, "defeated_fader");
        // A Hatchling (no stars in the game) rolls only two bosses past its biome.
        With(() => Assert.All(Spawned("Hatchling", 100, c => c.GetLevel()), l => Assert.Equal(1, l)), "defeated_eikthyr");
        // With the gdking key set, some Hatchlings do get stars.
        With(() => Assert.Contains(Spawned("Hatchling", 100, c => c.GetLevel()), l => l > 1), "defeated_gdking");
    }

    [Fact]
    public void LoadedCreaturesKeepTheirLevelUnlessRolledByAnOlderVersionOrWildAboveTheCap()
    {
        Random.InitState(3);
        With(() =>
        {
            int n = 0;
            // Each is placed 2 m further along x; a version above 0 marks it as rolled by that
            // roll version.
            Character Loaded(int level, int version = 0)
            {
                Character c = Make("Draugr", Away + Vector3.right * 2f * n++, level);
                if (version > 0)
                {
                    c.m_nview.GetZDO().Set(Rolled, true);
                    c.m_nview.GetZDO().Set(Version, version);
                }
                return c;
            }
            Character old = Loaded(1, 1), current = Loaded(4, 2), kept = Loaded(4), wild = Loaded(9), tamed = Loaded(9), boss = Loaded(9), bounty = Loaded(9);
            tamed.SetTamed(true);
            boss.m_boss = true;
            bounty.m_nview.GetZDO().Set("BountyID", "b1");
            Host.Frame();
            // Version 1 is older, so it is rolled again and stamped 2; version 2 and the unmarked
            // level 4 keep their level; a wild level 9 comes down to 1 to 6, while tamed, boss and
            // bounty creatures keep 9.
            Assert.True(old.GetLevel() > 1);
            Assert.Equal(2, old.m_nview.GetZDO().GetInt(Version));
            Assert.Equal(4, current.GetLevel());
            Assert.Equal(4, kept.GetLevel());
            Assert.InRange(wild.GetLevel(), 1, 6);
            Assert.All(new[] { tamed, boss, bounty }, c => Assert.Equal(9, c.GetLevel()));
            Remove(old, current, kept, wild, tamed, boss, bounty);
        }, "defeated_fader", (Plugin.CreatureStarChance, 300));
    }

    [Fact]
    public void ACreatureAnotherMachineOwnsIsRolledOnlyIfItComesHereWithinTenSeconds()
    {
        With(() =>
        {
            // Not loaded, so both count as newly spawned.
            Character soon = Make("Draugr", Away, 1, loaded: false), late = Make("Draugr", Away + Vector3.right * 4f, 1, loaded: false);
            // Given another machine as owner, the creatures aren't rolled here while they stay
            // with it, as the next check shows.
            soon.m_nview.GetZDO().SetOwner(-1L);
            late.m_nview.GetZDO().SetOwner(-1L);
            Host.Run(0.5f);
            Assert.False(soon.m_nview.GetZDO().GetBool(Rolled));
            // Taking ownership within ten seconds gets it rolled in the very next frame.
            soon.m_nview.ClaimOwnership();
            Host.Frame();
            Assert.True(soon.m_nview.GetZDO().GetBool(Rolled));
            // Still fresh (under 15 s), but dropped from the queue after 10.
            Host.Run(10f);
            late.m_nview.ClaimOwnership();
            Host.Frame();
            Assert.False(late.m_nview.GetZDO().GetBool(Rolled));
            Remove(soon, late);
        }, "defeated_fader");
    }

    [Fact]
    public void PastTwoStarsHealthDamageAndLootGrowLessThanTheGames()
    {
        Random.InitState(4);
        Character draugr = Make("Draugr", Away, 3);
        Humanoid greydwarf = (Humanoid)Make("Greydwarf", Away - Vector3.forward, 4);
        Character wolf = Make("Wolf", Away + Vector3.right * 5f, 4);
        Host.Frame();
        // From 300 at level 3, every two levels add 100: 400 at level 5 and 500 at level 7.
        Assert.Equal(300f, draugr.GetMaxHealth());
        draugr.SetLevel(5);
        Assert.Equal(400f, draugr.GetMaxHealth());
        draugr.SetLevel(7);
        Assert.Equal(500f, draugr.GetMaxHealth());
        // A Greydwarf's 10 slash: x2.25 at 3 stars, the game's x2 at 2.
        Assert.Equal(22.5f, Hit(greydwarf, draugr), 3);
        // Level 3 is two stars, so the game's own factor applies.
        greydwarf.SetLevel(3);
        Assert.Equal(20f, Hit(greydwarf, draugr), 3);
        // 1 or 2 pelts x2.5 at 3 stars, its half rolled (the game's x8).
        List<int> pelts = Pelts(wolf);
        Assert.All(pelts, n => Assert.Contains(n, new[] { 2, 3, 4, 6 }));
        // The mean over all 300 drop rolls must fall between 3.3 and 4.2.
        Assert.InRange(pelts.Average(), 3.3, 4.2);
        Remove(draugr, greydwarf, wolf);
    }

    [Fact]
    public void CreatureLevelsOffLeavesStarsHealthAndLootToTheGame()
    {
        With(() =>
        {
            // With levels off, nothing is rolled even at 300%; level 5 gets the game's 500 health,
            // and pelts come only as the game's 8 or 16.
            Assert.All(Spawned("Draugr", 40, c => c.GetLevel()), l => Assert.Equal(1, l));
            Character draugr = Make("Draugr", Away, 5), wolf = Make("Wolf", Away + Vector3.right * 5f, 4);
            Assert.Equal(500f, draugr.GetMaxHealth());
            Assert.All(Pelts(wolf), n => Assert.Contains(n, new[] { 8, 16 }));
            Remove(draugr, wolf);
        }, "defeated_fader", (Plugin.CreatureLevels, false), (Plugin.CreatureStarChance, 300));
    }

    [Fact]
    public void FromTwoStarsCreaturesGetAModifierMoreOftenEachStar()
    {
        Random.InitState(17);
        With(() =>
        {
            // Spawns a batch at a given level and reads each one's modifier and run speed.
            List<(M modifier, float run)> At(string prefab, int level, int count) => Spawned(prefab, count, c => (Creatures.Get(c), c.m_runSpeed), c => c.SetLevel(level));
            // One star never gets a modifier.
            Assert.All(At("Draugr", 2, 100), m => Assert.Equal(M.None, m.modifier));
            // Of 300 at two stars, 40 to 80 get a modifier.
            Assert.InRange(At("Draugr", 3, 300).Count(m => m.modifier != M.None), 40, 80);
            var five = At("Draugr", 6, 300);
            Assert.InRange(five.Count(m => m.modifier != M.None), 125, 175);
            // All six modifiers show up among the 300 at level 6.
            Assert.Equal(6, five.Select(m => m.modifier).Distinct().Count());
            // Quick raises the base run speed of 6 by 35%, to 8.1.
            Assert.All(five.Where(m => m.modifier == M.Quick), m => Assert.Equal(6f * 1.35f, m.run, 3));
            // Armored only below 800 base health.
            Assert.DoesNotContain(At("SeekerBrute", 6, 60), m => m.modifier == M.Armored);
        }, null, (Plugin.CreatureStarChance, 0));
    }

    [Fact]
    public void ArmoredAndQuickSetTheSpeedArmoredAndFierceTheDamage()
    {
        Character draugr = Make("Draugr", Away, 1, M.Quick);
        Humanoid fierce = (Humanoid)Make("Greydwarf", Away - Vector3.forward, 1, M.Fierce);
        // Waits 1.1 s before reading, since the speed changes come on a later update, not at
        // spawn; each ZDO change below gets the same wait.
        Host.Run(1.1f);
        Assert.Equal(6f * 1.35f, draugr.m_runSpeed, 3);
        draugr.m_nview.GetZDO().Set(Mod, (int)M.Armored);
        Host.Run(1.1f);
        Assert.Equal(4.5f, draugr.m_runSpeed, 3);
        Assert.Equal(1.5f, draugr.m_walkSpeed, 3);
        // The Fierce Greydwarf's 10 slash gains 30%, and Armored takes 35% off: 10 × 1.3 × 0.65 =
        // 8.45.
        Assert.Equal(10f * 1.3f * 0.65f, Hit(fierce, draugr), 3);
        // Clearing the modifier brings the run speed back to the base 6.
        draugr.m_nview.GetZDO().Set(Mod, 0);
        Host.Run(1.1f);
        Assert.Equal(6f, draugr.m_runSpeed, 3);
        Remove(draugr, fierce);
    }

    [Fact]
    public void RegeneratingHealsAndSplittingLeavesTwoUnrolledCopiesOfHalfTheStars()
    {
        Random.InitState(5);
        With(() =>
        {
            Character regenerating = Make("Draugr", Away, 5, M.Regenerating), splitting = Make("Draugr", Away + Vector3.right * 20f, 5, M.Splitting);
            Host.Frame();
            regenerating.SetHealth(100f);
            Host.Run(2.5f);
            // 1% of 400 a second.
            Assert.InRange(regenerating.GetHealth(), 107.9f, 112.1f);
            Vector3 at = splitting.transform.position;
            HitData hit = new();
            hit.m_damage.m_blunt = 1000f;
            splitting.Damage(hit);
            Host.Frame();
            // The copies are the living characters within 3 m of where the splitter died.
            Character[] copies = Character.GetAllCharacters().Where(c => c && !c.IsDead() && Vector3.Distance(c.transform.position, at) < 3f).ToArray();
            Assert.Equal(2, copies.Length);
            // Level 5 is four stars; half of that is two, so each copy is level 3 with no
            // modifier.
            Assert.All(copies, c => Assert.Equal((3, M.None), (c.GetLevel(), Creatures.Get(c))));
            Remove(copies.Append(regenerating).ToArray());
            // Drops from the kill near that spot are removed too.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
                if (Vector3.Distance(drop.transform.position, at) < 3f) ZNetScene.instance.Destroy(drop.gameObject);
        }, "defeated_fader", (Plugin.CreatureStarChance, 300), (Plugin.CreatureModifierChance, 300));
    }

    [Fact]
    public void NewbornsKeepTheParentsModifierByChanceAndGrownUpsAlways()
    {
        Random.InitState(6);
        With(() =>
        {
            Character parent = Make("Wolf", Away, 3, M.Quick);
            Host.Frame();
            Character Born(int chance)
            {
                Plugin.OffspringModifierChance.Value = chance;
                parent.GetComponent<Procreation>().Procreate();
                // The cub is found before the frame runs, so it is read as born and left unrolled.
                Character cub = Newest("Wolf_cub");
                Host.Frame();
                return cub;
            }
            // Chance 100 always passes the modifier on, and 0 never does.
            Character kept = Born(100), lost = Born(0);
            // Born and grown creatures keep the level they were given and roll nothing.
            Assert.Equal((3, M.Quick), (kept.GetLevel(), Creatures.Get(kept)));
            Assert.Equal((3, M.None), (lost.GetLevel(), Creatures.Get(lost)));
            // Setting the cub's spawn time far back lets it grow up within the 1.1 s; the cub is
            // then gone, and a new Wolf other than the parent keeps level 3 and Quick.
            kept.m_nview.GetZDO().Set(ZDOVars.s_spawnTime, new DateTime(1999, 1, 1).Ticks);
            Host.Run(1.1f);
            Assert.False(kept);
            Character grown = Newest("Wolf");
            Assert.NotEqual(parent, grown);
            Assert.Equal((3, M.Quick), (grown.GetLevel(), Creatures.Get(grown)));
            Remove(parent, lost, grown);
        }, "defeated_fader", (Plugin.CreatureStarChance, 300), (Plugin.CreatureModifierChance, 300), (Plugin.OffspringModifierChance, 50));
    }

    /// <summary>
    /// Reads a character's HUD entry from EnemyHud's private m_huds dictionary by reflection.
    /// </summary>
    private static object HudOf(Character c) => ((IDictionary)AccessTools.Field(typeof(EnemyHud), "m_huds").GetValue(EnemyHud.instance))[c];

    private static T Part<T>(object hud, string field) where T : class => AccessTools.Field(hud.GetType(), field).GetValue(hud) as T;

    /// <summary>
    /// Counts the active children of the m_level3 row as the stars on show.
    /// </summary>
    private static int Stars(object hud) => Part<RectTransform>(hud, "m_level3").Cast<Transform>().Count(t => t.gameObject.activeSelf);

    [Fact]
    public void HudShowsStarsPastTwoTheModifierAfterTheNameAndABiggerBody()
    {
        Character c = Make("Draugr", Near, 5, M.Fierce);
        Host.Run(0.1f);
        object hud = HudOf(c);
        // Level 5 shows the three-star row instead of the level 2 row, with 4 stars active.
        Assert.False(Part<RectTransform>(hud, "m_level2").gameObject.activeSelf);
        Assert.True(Part<RectTransform>(hud, "m_level3").gameObject.activeSelf);
        Assert.Equal(4, Stars(hud));
        // The added star sits at x 30.
        Assert.Equal(30f, ((RectTransform)Part<RectTransform>(hud, "m_level3").Find("PotatoStar3")).anchoredPosition.x);
        // The name is wrapped in one colour tag, with the modifier in front of it.
        Assert.Matches("^<color=#[0-9A-F]{6}>Fierce [^<]+</color>$", Part<TMPro.TMP_Text>(hud, "m_name").text);
        // Two setups (levels 2 and 3): level 5 is drawn as 3, 5% bigger a level past it.
        Assert.Equal(1.1f * 1.1f, c.transform.Find("Visual").localScale.x, 3);
        Remove(c);
    }

    [Fact]
    public void HudStarsFollowLevelChangesAndOnlyClampedLevelsOnTheSurfaceGrow()
    {
        // deep stands 5000 m up, off the surface, at level 7.
        Character c = Make("Draugr", Near, 5), deep = Make("Draugr", new Vector3(0f, 5000f, 0f), 7);
        Host.Frame();
        object hud = HudOf(c);
        c.SetLevel(3);
        Host.Frame();
        // At level 3 the HUD drops back to two stars, at the game's 1.1 scale.
        Assert.Equal(2, Stars(hud));
        Assert.Equal(1.1f, c.transform.Find("Visual").localScale.x, 3);
        c.SetLevel(2);
        Host.Frame();
        // At level 2 the game's own level 2 row shows, not the three-star row.
        Assert.True(Part<RectTransform>(hud, "m_level2").gameObject.activeSelf);
        Assert.False(Part<RectTransform>(hud, "m_level3").gameObject.activeSelf);
        c.SetLevel(7);
        Host.Frame();
        // Level 7 is four levels past 3: 1 + 4 × 5% = 1.2, on top of 1.1.
        Assert.Equal(6, Stars(hud));
        Assert.Equal(1.1f * 1.2f, c.transform.Find("Visual").localScale.x, 3);
        // With no modifier, the name carries no colour tag.
        Assert.DoesNotContain("<", Part<TMPro.TMP_Text>(hud, "m_name").text);
        // The one off the surface stays at 1.1 although it is level 7.
        Assert.Equal(1.1f, deep.transform.Find("Visual").localScale.x, 3);
        Remove(c, deep);
    }

    [Fact]
    public void StandsAsideWhenStarLevelSystemOrCreatureLevelControlIsLoaded()
    {
        // The creature patches this plugin applies; all of them must be present in this run.
        string[] creatures = { "Character.SetupMaxHealth", "Character.SetLevel", "Attack.GetLevelDamageFactor", "CharacterDrop.GenerateDropList",
            "EnemyHud.UpdateHuds", "EnemyHud.ShowHud", "LevelEffects.SetupLevelVisualization", "MonsterAI.UpdateAI", "Ragdoll.Setup" };
        string here = string.Join(" ", Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name));
        Assert.All(creatures, p => Assert.Contains(p, here));
        // The plugin's object carries the creature Ticker here.
        Assert.Contains(BepInEx.Bootstrap.Chainloader.PluginInfos[Plugin.Id].Instance.GetComponents<MonoBehaviour>(), b => b is Creatures.Ticker);
        foreach (string mod in new[] { "StarLevelSystem", "CreatureLevelControl" })
        {
            // Each mod gets its own install and run, so the two cases stay apart.
            string root = Path.Combine(Path.GetDirectoryName(Game.Root), mod, "BepInEx");
            Game.Install(root, mod);
            string log = Game.RunExample(root);
            // The warning is logged, none of the creature patches appear, Player.CheckRun is still
            // patched, and no Ticker is added.
            Assert.Contains("[Warning:BelvoTec] StarLevelSystem or Creature Level and Loot Control is installed", log);
            string line = log.Split('\n').First(l => l.StartsWith("Patched:"));
            Assert.All(creatures, p => Assert.DoesNotContain(p, line));
            Assert.Contains("Player.CheckRun", line);
            Assert.Contains("creature Ticker: False", line);
        }
    }
}
