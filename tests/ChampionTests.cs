/*
 * Spawns greydwarfs, trolls and others into the running game, turns some into champions, and
 * checks what the player sees, hears and takes from them: names, pins, warnings, boss bars,
 * element damage, death bursts, drops and warbands. Rolled raises the champion chance to 500 and
 * respawns until the roll wins. Made skips the roll and builds a champion of a chosen element
 * through Champions.Make. Both go through Spawned, which waits one frame after the spawn. The
 * constructor seeds UnityEngine.Random and turns warbands off, so only tests that enable bands get
 * them. Dispose restores the settings read at construction and destroys every spawned object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Element = BelvoTec.Champions.Element;

namespace BelvoTec.Tests;

// Jobs 20 to 22: champions, champion effects, warbands. Each test restores the settings it changes and
// clears what it spawned (Dispose).
[Collection("Game")]
public class ChampionTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so these hold the values from before it
    /// turned bands off.
    /// </summary>
    private readonly int chance = Plugin.ChampionChance.Value, smallest = Plugin.ChampionBandSmallest.Value,
        largest = Plugin.ChampionBandLargest.Value, maxStars = Plugin.CreatureMaxStars.Value;
    private readonly bool bands = Plugin.ChampionBands.Value, effects = Plugin.ChampionEffects.Value;
    /// <summary>
    /// Message count at the start; Messages reads only the ones added after it.
    /// </summary>
    private readonly int messages = MessageHud.instance.m_messages.Count;
    private static Player Me => Game.Player;

    public ChampionTests()
    {
        // Seeding UnityEngine.Random gives the same sequence on every run for whatever draws from
        // it.
        UnityEngine.Random.InitState(11);
        Plugin.ChampionBands.Value = false;
        // Removing the raven key lets a test see it shown again.
        Me.m_shownTutorials.Remove(ChampionRaven.Key);
    }

    public void Dispose()
    {
        (Plugin.ChampionChance.Value, Plugin.ChampionBandSmallest.Value, Plugin.ChampionBandLargest.Value) = (chance, smallest, largest);
        (Plugin.CreatureMaxStars.Value, Plugin.ChampionBands.Value, Plugin.ChampionEffects.Value) = (maxStars, bands, effects);
        // The stars test sets this key.
        ZoneSystem.instance.RemoveGlobalKey("defeated_goblinking");
        // Covers every character but the player, plus drops, corpses, projectiles, bursts, sounds,
        // and the swamp heightmap the band-size test builds.
        foreach (Component c in UnityEngine.Object.FindObjectsOfType<Character>().Where(c => c != Me).Cast<Component>()
            .Concat(UnityEngine.Object.FindObjectsOfType<ItemDrop>()).Concat(UnityEngine.Object.FindObjectsOfType<Ragdoll>())
            .Concat(UnityEngine.Object.FindObjectsOfType<Projectile>()).Concat(UnityEngine.Object.FindObjectsOfType<ChampionFx.Burst>())
            .Concat(UnityEngine.Object.FindObjectsOfType<Heightmap>()).Concat(UnityEngine.Object.FindObjectsOfType<ZSFX>()))
        {
            ZNetScene.instance.Destroy(c.gameObject);
        }
        Host.Frame();
        // Smoke bursts leave Smoked on the player.
        Me.GetSEMan().RemoveStatusEffect("Smoked".GetStableHashCode());
        Me.SetHealth(Me.GetMaxHealth());
        Me.m_shownTutorials.Remove(ChampionRaven.Key);
        Me.transform.position = Vector3.zero;
    }

    // Spawns the kind at the spot, one a frame (the game rolls a fresh creature on its first frame), until one
    // rises as a champion at the highest Champion chance.
    private static Humanoid Rolled(string prefab, Vector3 at)
    {
        // The chance goes to 500 and is always put back in finally, even when the exception is
        // thrown after 500 spawns without a champion.
        int was = Plugin.ChampionChance.Value;
        Plugin.ChampionChance.Value = 500;
        try
        {
            for (int i = 0; i < 500; i++)
            {
                Humanoid c = Spawned(prefab, at);
                if (Champions.Is(c)) return c;
                // A spawn that didn't rise is destroyed, so only the champion stays.
                ZNetScene.instance.Destroy(c.gameObject);
            }
            throw new Exception("no champion in 500 spawns");
        }
        finally
        {
            Plugin.ChampionChance.Value = was;
        }
    }

    private static Humanoid Spawned(string prefab, Vector3 at)
    {
        Humanoid c = GameHost.Spawn(prefab, at).GetComponent<Humanoid>();
        // The roll happens in this frame, so callers can read the result straight away.
        Host.Frame();
        return c;
    }

    // A champion of a given element, made the way the roll makes it once it has won.
    private static Humanoid Made(string prefab, Vector3 at, Element element)
    {
        // Chance 0 keeps the spawn from rising by itself before Make. It stays 0 until Dispose
        // restores it.
        Plugin.ChampionChance.Value = 0;
        Humanoid c = Spawned(prefab, at);
        Champions.Make(c, 2, element);
        Host.Frame();
        return c;
    }

    private static void Kill(Character c) => c.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1e6f } });

    /// <summary>
    /// Returns the health the target lost to one blow, with the attacker set on the hit.
    /// </summary>
    private static float Hit(Character target, Character attacker, HitData.DamageTypes damage)
    {
        HitData hit = new() { m_damage = damage };
        hit.SetAttacker(attacker);
        float before = target.GetHealth();
        target.Damage(hit);
        return before - target.GetHealth();
    }

    private List<string> Messages => MessageHud.instance.m_messages.Skip(messages).ToList();
    /// <summary>
    /// Matches by name prefix, because instance names carry "(Clone)" after the prefab name.
    /// </summary>
    private static T[] All<T>(string name) where T : Component => UnityEngine.Object.FindObjectsOfType<T>().Where(t => t.name.StartsWith(name)).ToArray();
    private static List<Character> Band(Character c) => Band(c.GetZDOID());
    /// <summary>
    /// Members are found by the leader ZDOID that Bands.LeaderOf gives them, so a band can still be
    /// looked up by id after its champion is dead.
    /// </summary>
    private static List<Character> Band(ZDOID id) => Character.GetAllCharacters().Where(m => m && Bands.LeaderOf(m) == id).ToList();
    private static bool HasParticles(Component c) => c.GetComponentsInChildren<ParticleSystem>(true).Length > 0;

    [Fact]
    public void Job20_AGreydwarfRisesAsANamedChampionWarnsAndDiesWithOneTrophyCorpseAndBurst()
    {
        Humanoid c = Rolled("Greydwarf", new Vector3(0f, 0f, 60f));
        Host.Run(1f);
        string name = Champions.NameOf(c);
        // The name is a capitalised first word, a space, then more.
        Assert.Matches(@"^[A-Z]\w+ \S.*$", name);
        Assert.Equal(name, c.GetHoverName());
        // GetLevel minus one is the star count, which is 3 to 5 here.
        Assert.InRange(c.GetLevel() - 1, 3, 5);
        Assert.DoesNotContain(Creatures.Get(c), new[] { Creatures.Modifier.None, Creatures.Modifier.Splitting });
        Assert.NotEqual(Element.None, Champions.Get(c));
        // The champion body is shown and the game's own body mesh is hidden.
        Transform body = c.transform.Find("Visual/BelvoTec_ChampionBody");
        Assert.True(body.GetComponent<SkinnedMeshRenderer>().enabled);
        Assert.False(c.transform.Find("Visual/body").GetComponent<SkinnedMeshRenderer>().enabled);
        Sprite trophy = ObjectDB.instance.GetItemPrefab("TrophyGreydwarf").GetComponent<ItemDrop>().m_itemData.GetIcon();
        Assert.Single(Minimap.instance.m_pins, p => p.m_name == name && p.m_icon == trophy && p.m_type == Minimap.PinType.Boss);
        Assert.Single(Messages, m => m.EndsWith(name + "</color> is near"));
        // The warning sound is recognised by its 0.72 pitch.
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<ZSFX>(), s => s.m_pitchModifier == 0.72f);
        Assert.Contains(ChampionRaven.Key, Tutorial.instance.m_shown);

        // Moved 2 m out, inside the 4.5 m at which the burst test finds no damage.
        c.transform.position = new Vector3(2f, 0f, 0f);
        (ItemDrop[] trophies, Ragdoll[] corpses) = (All<ItemDrop>("TrophyGreydwarf"), All<Ragdoll>("Greydwarf_ragdoll"));
        Kill(c);
        Host.Run(1.6f);
        ItemDrop dropped = Assert.Single(All<ItemDrop>("TrophyGreydwarf").Except(trophies));
        Assert.Equal(1, dropped.m_itemData.m_stack);
        Ragdoll corpse = Assert.Single(All<Ragdoll>("Greydwarf_ragdoll").Except(corpses));
        Assert.Equal(1.25f, corpse.transform.localScale.x, 3);
        Assert.True(corpse.GetComponent<ChampionBody.Worn>());
        Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name == name);
        // Depending on the element, the burst either hurt the player or smoked them.
        Assert.True(Me.GetHealth() < Me.GetMaxHealth() || Me.GetSEMan().HaveStatusEffect("Smoked".GetStableHashCode()));
    }

    [Fact]
    public void Job21_EffectsOffLeaveBodyClubAndElementButNoParticlesOnThemOrWhatTheyThrow()
    {
        Plugin.ChampionEffects.Value = false;
        Humanoid greydwarf = Rolled("Greydwarf", new Vector3(0f, 0f, 20f));
        Humanoid troll = Rolled("Troll", new Vector3(0f, 0f, -300f));
        Host.Run(1f);
        Assert.True(greydwarf.GetComponent<ChampionBody.Worn>() && troll.GetComponent<ChampionBody.Worn>());
        Assert.True(ChampionBody.ClubEnd(troll));
        // The body and the troll's club are there, but neither creature nor the greydwarf's throw
        // has particles.
        Assert.False(HasParticles(greydwarf) || HasParticles(troll) || Throw(greydwarf));

        Plugin.ChampionEffects.Value = true;
        // Switching effects back on adds the particles within 0.6 s, without a respawn.
        Host.Run(0.6f);
        Assert.True(HasParticles(ChampionBody.Palm(greydwarf)));
        Assert.True(HasParticles(ChampionBody.ClubEnd(troll)));
        Assert.True(Throw(greydwarf));
    }

    // Whether what the champion throws carries particles.
    private static bool Throw(Humanoid c)
    {
        // Equips the item that drops as Greydwarf_throw and attacks the player. At 0.54 s exactly
        // one throw projectile must exist, and 0.7 s more runs before the answer is returned.
        c.EquipItem(c.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == "Greydwarf_throw"));
        Assert.True(c.StartAttack(Me, false));
        Host.Run(0.54f);
        bool particles = HasParticles(All<Projectile>("Greydwarf_throw_projectile").Single());
        Host.Run(0.7f);
        return particles;
    }

    [Fact]
    public void RollTakesOnlyGreydwarfsAndTrollsAtLeast250mFromAnotherChampion()
    {
        // A troll champion stands at the origin. Contains stops spawning at the first champion,
        // while DoesNotContain spawns all 100 before passing.
        Rolled("Troll", Vector3.zero);
        Plugin.ChampionChance.Value = 500;
        Assert.DoesNotContain(Enumerable.Range(0, 100).Select(_ => Spawned("Greydwarf", new Vector3(240f, 0f, 0f))), Champions.Is);
        Assert.DoesNotContain(Enumerable.Range(0, 100).Select(_ => Spawned("Wolf", new Vector3(260f, 0f, 0f))), Champions.Is);
        Assert.Contains(Enumerable.Range(0, 100).Select(_ => Spawned("Greydwarf", new Vector3(260f, 0f, 0f))), Champions.Is);
    }

    [Fact]
    public void StarsAreOneAboveTheBiomesMostWithinCreatureMaxStars()
    {
        // With the goblin king key set and the limit at 4, the champion comes out at level 5,
        // which is four stars.
        ZoneSystem.instance.SetGlobalKey("defeated_goblinking");
        Plugin.CreatureMaxStars.Value = 4;
        Assert.Equal(5, Rolled("Greydwarf", Vector3.zero).GetLevel());
    }

    [Fact]
    public void ElementTakesAThirdOfPhysicalAndSetsResistancesButSmokeConvertsNone()
    {
        Plugin.ChampionEffects.Value = false;
        Humanoid fire = Made("Greydwarf", new Vector3(0f, 0f, 40f), Element.Fire);
        Humanoid smoke = Made("Greydwarf", new Vector3(0f, 0f, -40f), Element.Smoke);
        Humanoid target = Spawned("Troll", new Vector3(40f, 0f, 0f));
        HitData hit = new() { m_damage = new HitData.DamageTypes { m_blunt = 10f, m_slash = 10f } };
        hit.SetAttacker(fire);
        target.Damage(hit);
        // Its modifier may be Fierce, which scales the whole blow: the shares are what count.
        HitData.DamageTypes d = hit.m_damage;
        // A 10 blunt plus 10 slash blow from a fire champion ends up with fire as 0.3 of its
        // total.
        Assert.Equal(0.3f, d.m_fire / d.GetTotalDamage(), 3);
        hit = new() { m_damage = new HitData.DamageTypes { m_blunt = 20f } };
        hit.SetAttacker(smoke);
        target.Damage(hit);
        // From a smoke champion, the whole blow stays blunt.
        Assert.Equal(hit.m_damage.GetTotalDamage(), hit.m_damage.m_blunt);
        // Resistant to fire (x0.5), weak to frost (x1.5).
        Assert.Equal(3f, Hit(fire, Me, new HitData.DamageTypes { m_frost = 10f }) / Hit(fire, Me, new HitData.DamageTypes { m_fire = 10f }), 3);
    }

    [Fact]
    public void DropListAlwaysHoldsExactlyOneTrophy()
    {
        Humanoid c = Made("Troll", new Vector3(0f, 0f, 200f), Element.Frost);
        CharacterDrop drop = c.GetComponent<CharacterDrop>();
        GameObject trophy = drop.m_drops[0].m_prefab;
        // New lists: the instance shares the prefab's.
        drop.m_drops = new() { new() { m_prefab = trophy, m_amountMin = 3, m_amountMax = 3 }, new() { m_prefab = trophy } };
        // Three trophies from one entry plus a second trophy entry still give exactly one trophy,
        // once.
        Assert.Equal(new[] { (trophy, 1) }, drop.GenerateDropList().Select(d => (d.Key, d.Value)));
        drop.m_drops = new() { new() { m_prefab = trophy, m_chance = 0f } };
        // An entry with chance 0 still gives one trophy.
        Assert.Equal(new[] { (trophy, 1) }, drop.GenerateDropList().Select(d => (d.Key, d.Value)));
    }

    [Fact]
    public void BossBarShowsAtBossRangeOnceAlertedWithStarsAndGivesWayWithThePinWhenTamed()
    {
        Humanoid c = Made("Troll", new Vector3(0f, 0f, 50f), Element.Lightning);
        string name = Champions.NameOf(c);
        Transform[] Bars() => EnemyHud.instance.m_hudRoot.transform.Cast<Transform>().Where(h => h.Find("Name").GetComponent<TMPro.TextMeshProUGUI>().text.Contains(name)).ToArray();
        Host.Run(0.6f);
        // Unalerted, it shows no bar after 0.6 s.
        Assert.Empty(Bars());
        c.GetBaseAI().Alert();
        Host.Frame();
        Transform bar = Assert.Single(Bars());
        Assert.Equal("BaseHudBoss(Clone)", bar.name);
        // The boss bar shows one active star for each level above one.
        Assert.Equal(c.GetLevel() - 1, bar.Find("PotatoBossStars").Cast<Transform>().Count(t => t.gameObject.activeSelf));
        Assert.Contains(Minimap.instance.m_pins, p => p.m_name == name);

        // Moved to 5 m and tamed, it gets an ordinary bar and its pin goes.
        c.transform.position = new Vector3(0f, 0f, 5f);
        c.SetTamed(true);
        Host.Run(0.6f);
        Assert.Equal("BaseHud(Clone)", Assert.Single(Bars()).name);
        Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name == name);
    }

    [Fact]
    public void WarnsOnceWithin90UntilPast110AndNoticesOnlyWithin40()
    {
        Humanoid c = Made("Greydwarf", new Vector3(0f, 0f, 100f), Element.Poison);
        int ravens = Tutorial.instance.m_shown.Count(k => k == ChampionRaven.Key);
        // Moves the champion along z and runs 0.6 s so the distance checks see it.
        void At(float z)
        {
            c.transform.position = new Vector3(0f, 0f, z);
            Host.Run(0.6f);
        }
        // At 80 m it warns. Back to 100 m is still inside 110, so returning to 80 m doesn't warn
        // again. Going out to 120 m resets it, so 80 m warns a second time.
        At(80f);
        At(100f);
        At(80f);
        Assert.Single(Messages, m => m.EndsWith(" is near"));
        At(120f);
        At(80f);
        Assert.Equal(2, Messages.Count(m => m.EndsWith(" is near")));
        // The raven tutorial is shown only once across both warnings.
        Assert.Equal(ravens + 1, Tutorial.instance.m_shown.Count(k => k == ChampionRaven.Key));

        // Alerted at 50 m it doesn't notice (outside 40). Unalerted at 35 m it doesn't either.
        // Only alerted at 35 m does it notice, once, with a sound of pitch 0.72 and volume 1.5.
        c.GetBaseAI().Alert();
        At(50f);
        c.GetBaseAI().SetAlerted(false);
        At(35f);
        Assert.DoesNotContain(Messages, m => m.EndsWith("has noticed you"));
        c.GetBaseAI().Alert();
        At(35f);
        Assert.Single(Messages, m => m.EndsWith("</color> has noticed you"));
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<ZSFX>(), s => s.m_pitchModifier == 0.72f && s.m_volumeModifier == 1.5f);
    }

    [Fact]
    public void DeathBurstHitsOnlyWithinItsReachSmokeSmokesAndATamedOneHasNone()
    {
        // Health a full-health player at the origin loses when a champion is killed x m out on the
        // x axis and 1.6 s pass.
        float Burst(Element element, float x, bool tamed = false)
        {
            Humanoid c = Made("Greydwarf", new Vector3(x, 0f, 0f), element);
            c.SetTamed(tamed);
            Me.SetHealth(Me.GetMaxHealth());
            Kill(c);
            Host.Run(1.6f);
            return Me.GetMaxHealth() - Me.GetHealth();
        }
        // At 4.5 m the burst does no harm; a tamed champion and a smoke champion do none either,
        // but smoke leaves Smoked.
        Assert.Equal(0f, Burst(Element.Fire, 4.5f));
        Assert.Equal(0f, Burst(Element.Fire, 2f, tamed: true));
        Assert.Equal(0f, Burst(Element.Smoke, 2f));
        Assert.True(Me.GetSEMan().HaveStatusEffect("Smoked".GetStableHashCode()));
        // A greydwarf's 10 slash at 3 stars: 10 x 2.25 x 0.3.
        Assert.Equal(6.75f, Burst(Element.Fire, 2f), 3);
    }

    [Fact]
    public void AMachineWithoutGraphicsDressesNoBodyAndShowsNoWarningOrBurst()
    {
        // Headless is reset in finally, so a failure doesn't leave later tests without graphics.
        Host.Headless = true;
        try
        {
            Humanoid c = Made("Greydwarf", new Vector3(2f, 0f, 0f), Element.Fire);
            Host.Run(0.6f);
            Assert.False(c.GetComponent<ChampionBody.Worn>());
            Assert.Empty(Messages);
            Kill(c);
            Host.Run(1.6f);
            // No burst reaches the player, who stays at full health 2 m away.
            Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
        }
        finally
        {
            Host.Headless = false;
        }
    }

    [Fact]
    public void Job22_WarbandFollowsTakesUpTheAlertAndFleesWhenTheChampionDies()
    {
        Plugin.ChampionBands.Value = true;
        // Smallest and largest are both 3, so the band has exactly 3 members.
        Plugin.ChampionBandSmallest.Value = Plugin.ChampionBandLargest.Value = 3;
        Humanoid c = Rolled("Greydwarf", new Vector3(0f, 0f, 45f));
        List<Character> band = Band(c);
        Assert.Equal(3, band.Count);
        Assert.All(band, m => Assert.Equal(c.gameObject, m.GetBaseAI().GetFollowTarget()));
        // Moved 20 m, it stays out of their sight of the player (30 m) and within 60 m, the reach of the flight.
        c.transform.position = new Vector3(20f, 0f, 45f);
        // A member that has lost its champion (as one loaded before it) finds it again.
        band[0].GetBaseAI().SetFollowTarget(null);
        // Only the champion is alerted. Within 3 s every member is alerted too and within 10 m of
        // it.
        c.GetBaseAI().Alert();
        Host.Run(3f);
        Assert.All(band, m => Assert.True(m.GetBaseAI().IsAlerted() && Vector3.Distance(m.transform.position, c.transform.position) < 10f));

        // The id is kept because Band looks members up by leader id once the champion is gone.
        ZDOID id = c.GetZDOID();
        Kill(c);
        // After 20 s no member names it as leader and all are over 80 m from the origin. Two more
        // seconds leave every distance unchanged.
        Host.Run(20f);
        Assert.Empty(Band(id));
        float[] far = band.Select(m => m.transform.position.magnitude).ToArray();
        Assert.All(far, d => Assert.True(d > 80f, d.ToString()));
        Host.Run(2f);
        Assert.Equal(far, band.Select(m => m.transform.position.magnitude));
    }

    [Fact]
    public void BandBreaksUpAfterFiveMinutesWithNoPlayerWithin100m()
    {
        Plugin.ChampionBands.Value = true;
        Humanoid near = Made("Greydwarf", new Vector3(0f, 0f, 50f), Element.Spirit);
        Humanoid far = Made("Troll", new Vector3(0f, 0f, 150f), Element.Fire);
        int nearBand = Band(near).Count, farBand = Band(far).Count;
        Assert.InRange(farBand, 2, 4);
        // The far band holds through 295 s and is gone by 305 s. The near band, within 100 m,
        // keeps its size.
        Host.Run(295f, 0.5f);
        Assert.Equal(farBand, Band(far).Count);
        Host.Run(10f, 0.5f);
        Assert.Empty(Band(far));
        Assert.Equal(nearBand, Band(near).Count);
        Assert.InRange(nearBand, 2, 4);
    }

    [Fact]
    public void BandSizeSettlesOnTheLargestWhenBoundsAreSwappedComesFromItsBiomeAndIsOffWithTheSetting()
    {
        Plugin.ChampionBands.Value = true;
        (Plugin.ChampionBandSmallest.Value, Plugin.ChampionBandLargest.Value) = (5, 2);
        // A swamp heightmap at z 300 makes members spawned there swamp kinds.
        Heightmap swamp = new GameObject("swamp").AddComponent<Heightmap>();
        swamp.m_biome = Heightmap.Biome.Swamp;
        swamp.transform.position = new Vector3(0f, 0f, 300f);
        List<Character> band = Band(Made("Troll", new Vector3(0f, 0f, 300f), Element.Frost));
        Assert.Equal(2, band.Count);
        Assert.All(band, m => Assert.Contains(Utils.GetPrefabName(m.gameObject), new[] { "Draugr", "Draugr_Elite", "Skeleton_Poison" }));
        // With bands off, a new champion gets no band.
        Plugin.ChampionBands.Value = false;
        Assert.Empty(Band(Made("Troll", new Vector3(0f, 0f, -300f), Element.Frost)));
    }
}
