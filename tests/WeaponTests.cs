// The mod's weapons: the Kraken Axe, Thrym's Pair and Rage of Hanaq, their upgrade requirements, damage by level and glow.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Skill = Skills.SkillType;

namespace BelvoTec.Tests;

/// <summary>
/// Tests the mod's three weapons through the live host. Each test equips a weapon with Hold,
/// presses keys for single frames with Press, and awaits spawned projectiles or ice bursts with
/// Await. It then checks recipes, stamina costs, animation speeds, damage by quality and skill
/// gains, and the glow driven by another plugin's settings. The constructor turns off creature
/// levels and champions so a troll's health is a fixed 600; Dispose releases every key used,
/// destroys spawned targets, resets the player, and restores skill levels and settings.
/// </summary>
[Collection("Game")]
public class WeaponTests : IDisposable
{
    private static Player P => Game.Player;
    private readonly List<GameObject> spawned = new();
    /// <summary>
    /// A copy of the skill levels at construction, which Dispose writes back after clearing.
    /// </summary>
    private readonly Dictionary<Skill, float> skills = new(P.GetSkills().m_levels);
    private readonly bool levels = Plugin.CreatureLevels.Value, champions = Plugin.ChampionsOn.Value;

    public WeaponTests()
    {
        // Plain targets: no stars, modifiers or champions.
        Plugin.CreatureLevels.Value = false;
        Plugin.ChampionsOn.Value = false;
    }

    public void Dispose()
    {
        // Every key any test holds is released, then 1.5 s runs so attacks and returning throws
        // finish.
        foreach (KeyCode key in new[] { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2, KeyCode.LeftShift, KeyCode.LeftAlt, KeyCode.R })
        {
            Host.SetKey(key, false);
        }
        Host.Run(1.5f);
        foreach (GameObject go in spawned)
        {
            UnityEngine.Object.Destroy(go);
        }
        Game.ResetPlayer();
        P.GetSkills().m_levels.Clear();
        foreach (var pair in skills)
        {
            P.GetSkills().m_levels[pair.Key] = pair.Value;
        }
        Plugin.CreatureLevels.Value = levels;
        Plugin.ChampionsOn.Value = champions;
        Host.Frame();
    }

    private static ItemDrop.ItemData Hold(string prefab, int quality = 1)
    {
        ItemDrop.ItemData item = Game.Give(prefab, quality);
        P.EquipItem(item);
        Host.Frame();
        return item;
    }

    /// <summary>
    /// Modifier keys go down before the main key and come up after it, all within one frame.
    /// </summary>
    private static void Press(KeyCode key, params KeyCode[] held)
    {
        foreach (KeyCode k in held)
        {
            Host.SetKey(k, true);
        }
        Host.SetKey(key, true);
        Host.Frame();
        Host.SetKey(key, false);
        foreach (KeyCode k in held)
        {
            Host.SetKey(k, false);
        }
    }

    /// <summary>A creature standing still at a point (its AI off, so it never fights back).</summary>
    private Character Target(string prefab, Vector3 at)
    {
        GameObject go = GameHost.Spawn(prefab, at);
        spawned.Add(go);
        go.GetComponent<BaseAI>().enabled = false;
        Character c = go.GetComponent<Character>();
        // Health is set to maximum so damage can be read as 600 minus health.
        c.SetHealth(c.GetMaxHealth());
        return c;
    }

    /// <summary>
    /// Polls once a frame for up to seconds divided by 0.02 frames, 100 by default. A destroyed
    /// Unity object compares false, so it doesn't count as found; returns null on timeout.
    /// </summary>
    private static T Await<T>(Func<T> find, float seconds = 2f) where T : class
    {
        for (float t = 0f; t < seconds; t += 0.02f)
        {
            if (find() is { } found && !(found is UnityEngine.Object o && !o))
            {
                return found;
            }
            Host.Frame();
        }
        return null;
    }

    private static Aoe IceBurst() => Await(() => UnityEngine.Object.FindObjectsOfType<Aoe>().FirstOrDefault(a => a.name.StartsWith(KrakenAxe.IceBurstName)));

    private static Projectile Thrown(string name) => Await(() => UnityEngine.Object.FindObjectsOfType<Projectile>().FirstOrDefault(p => p.name.StartsWith(name)));

    /// <summary>
    /// Find returns the first recipe making the prefab, or null when there is none.
    /// </summary>
    private static Recipe RecipeOf(string prefab) => ObjectDB.instance.m_recipes.Find(r => r.m_item && r.m_item.name == prefab);

    private static (string, int, int)[] Resources(Recipe recipe) => recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount, r.m_amountPerLevel)).ToArray();

    private static readonly IEqualityComparer<float> Near = new Tolerance();

    private sealed class Tolerance : IEqualityComparer<float>
    {
        /// <summary>
        /// Floats within 0.01 count as equal.
        /// </summary>
        public bool Equals(float a, float b) => Mathf.Abs(a - b) < 0.01f;
        /// <summary>
        /// A constant hash puts every value in one bucket, so comparisons always fall through to
        /// the tolerant Equals.
        /// </summary>
        public int GetHashCode(float v) => 0;
    }

    /// <summary>
    /// Current animation speed of the player's synced animator.
    /// </summary>
    private static float Speed => P.GetComponent<ZSyncAnimation>().GetSpeed();

    // ---- Kraken Axe

    [Fact]
    public void KrakenAxeIsCraftedThrownAndChopsAnIceBurst()
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(KrakenAxe.PrefabName);
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal(("$item_potato_kraken_axe", 70f, 60f, 25f, 4), (shared.m_name, shared.m_damages.m_slash, shared.m_damages.m_chop, shared.m_damages.m_frost, shared.m_maxQuality));
        Assert.Equal("potato_kraken_axe", prefab.transform.Find("attach/kraken_axe").GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal(0.6f, prefab.transform.Find("attach/frost light").GetComponent<Light>().intensity);
        Recipe recipe = RecipeOf(KrakenAxe.PrefabName);
        Assert.Equal(("$piece_forge", 3), (recipe.m_craftingStation.m_name, recipe.m_minStationLevel));
        Assert.Equal(new[] { ("Silver", 20, 8), ("FreezeGland", 6, 3), ("SerpentScale", 4, 0) }, Resources(recipe).Take(3));

        Hold(KrakenAxe.PrefabName);
        CharacterAnimEvent events = P.GetComponentInChildren<CharacterAnimEvent>();
        Press(KeyCode.Mouse2);
        // The throw costs 18 stamina, plays spear_throw and runs its animation at 1.49.
        Assert.Equal(("spear_throw", 100f - 18f, 1.49f), (P.m_currentAttack.m_attackAnimation, P.GetStamina(), Speed));
        // An animation event asking for speed 1 leaves the animator at 1.49 during the throw.
        events.Speed(1f);
        Assert.Equal(1.49f, events.m_animator.speed);
        Projectile axe = Thrown(KrakenAxe.ProjectileName);
        // The flight is launched at 32 m/s with gravity 1.5 and visual spin 792, compared within
        // 0.01.
        Assert.Equal(new[] { 32f, 1.5f, 792f }, new[] { axe.m_vel.magnitude, axe.m_gravity, axe.m_rotateVisual }, Near);
        Host.Run(2f);
        Assert.Equal(1f, Speed);
        // Called back to the hand, then the chop.
        Press(KeyCode.Mouse2);
        // The recall press is awaited for up to 4 s until the Kraken Axe is the current weapon
        // again.
        Assert.NotNull(Await(() => P.GetCurrentWeapon() is { } w && KrakenAxe.Is(w) ? w : null, 4f));
        Host.Run(1f);

        P.m_stamina = 100f;
        P.GetSkills().SetSkillLevel(Skill.Axes, 0f);
        Character enemy = Target("Troll", new Vector3(0f, 0f, 4f));
        Press(KeyCode.Mouse2, KeyCode.LeftShift);
        // The chop at skill 0 costs 32 stamina, plays axe_secondary at speed 1.3, and here an
        // event's speed 1 does apply.
        Assert.Equal(("axe_secondary", 100f - 32f, 1.3f), (P.m_currentAttack.m_attackAnimation, P.GetStamina(), Speed));
        events.Speed(1f);
        Assert.Equal(1f, events.m_animator.speed);
        Aoe burst = IceBurst();
        // The burst appears at (0, 0.2, 1.8) with radius 2.9 and takes 55 from the troll 4 m away.
        Assert.Equal((new Vector3(0f, 0.2f, 1.8f), 2.9f), (burst.transform.position, burst.m_radius));
        Host.Run(0.2f);
        Assert.Equal(600f - 55f, enemy.GetHealth());
    }

    [Fact]
    public void IceBurstHitsOnlyEnemiesWithinExplosionSizeWithItsDamageScaledByLevel()
    {
        Hold(KrakenAxe.PrefabName, 4);
        // A tamed troll stands closer to the burst than the enemy; SetTamed makes it a friend.
        Character enemy = Target("Troll", new Vector3(0f, 0f, 4f)), tame = Target("Troll", new Vector3(1f, 0f, 3f));
        tame.SetTamed(true);
        Press(KeyCode.Mouse2, KeyCode.LeftShift);
        Aoe burst = IceBurst();
        // Quality 4 gives 82.5 frost and 9 a level.
        Assert.Equal((82.5f, 9f), (burst.m_damage.m_frost, burst.m_damagePerLevel.m_frost));
        Host.Run(0.6f);
        // 55 frost and 6 a level, x1.5 at quality 4; the owner and the tame troll stand in reach unhurt.
        Assert.Equal((600f - 82.5f - 27f, 600f, P.GetMaxHealth()), (enemy.GetHealth(), tame.GetHealth(), P.GetHealth()));
        Host.Run(1f);
        try
        {
            Plugin.ExplosionSize.Value = 50;
            // The prefab and its effect follow at once: 1.45 m, shown at 1.45 / 2.5 of the effect's size.
            Aoe prefab = ZNetScene.instance.GetPrefab(KrakenAxe.IceBurstName).GetComponent<Aoe>();
            // 1.45 is half of 2.9, and 0.58 is 1.45 / 2.5.
            Assert.Equal(new[] { 1.45f, 0.58f }, new[] { prefab.m_radius, prefab.m_initiateEffect.m_effectPrefabs[0].m_prefab.transform.localScale.x }, Near);
            Press(KeyCode.Mouse2, KeyCode.LeftShift);
            Assert.Equal(1.45f, IceBurst().m_radius, 3);
            Host.Run(0.6f);
            // Health stays at 600 minus 109.5 from the first burst: at 1.45 m the second burst no
            // longer reaches the troll 4 m away, which the 2.9 m burst did.
            Assert.Equal(600f - 109.5f, enemy.GetHealth());
        }
        finally
        {
            // Restored in finally so a failed assertion can't leave the burst shrunk.
            Plugin.ExplosionSize.Value = 100;
        }
    }

    [Fact]
    public void ChopStaminaSavesHalfAtFullSkillOnlyForTheKrakenAxe()
    {
        P.GetSkills().SetSkillLevel(Skill.Axes, 100f);
        Hold(KrakenAxe.PrefabName);
        Press(KeyCode.Mouse2, KeyCode.LeftShift);
        // At full Axes skill the chop costs 16, half of the 32 it costs at skill 0.
        Assert.Equal(100f - 16f, P.GetStamina(), 3);
        Host.Run(1.5f);
        P.UnequipAllItems();
        P.m_stamina = 100f;
        // The iron axe's own secondary plays the same animation: the game's saving, and no ice burst.
        Hold("AxeIron");
        Press(KeyCode.Mouse2, KeyCode.LeftShift);
        // The iron axe gets the game's own scaling, 16 times 0.67, and spawns no burst.
        Assert.Equal(100f - 16f * 0.67f, P.GetStamina(), 3);
        Assert.Null(IceBurst());
    }

    [Fact]
    public void NoIceBurstAfterTheChopIsCancelled()
    {
        Hold(KrakenAxe.PrefabName);
        Press(KeyCode.Mouse2, KeyCode.LeftShift);
        Attack chop = P.m_currentAttack;
        // The secondary press cancels the chop; calling its trigger afterwards must not spawn a
        // burst.
        Press(KeyCode.Mouse1);
        Assert.Null(P.m_currentAttack);
        // A trigger still arriving from the animation.
        chop.OnAttackTrigger();
        Assert.Null(IceBurst());
    }

    // ---- Thrym's Pair

    private static int Away => ThrymsPair.Out(P);

    /// <summary>
    /// Inactive transforms are included because a thrown weapon's model is switched off while it
    /// flies.
    /// </summary>
    private static Transform Model(string name) => P.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    [Fact]
    public void ThrymsPairIsCraftedHeldInBothHandsAndThrowsTheAxeThatComesBack()
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(ThrymsPair.PrefabName);
        Assert.Equal(4, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality);
        Recipe recipe = RecipeOf(ThrymsPair.PrefabName);
        Assert.Equal(("$piece_forge", 3), (recipe.m_craftingStation.m_name, recipe.m_minStationLevel));
        Assert.Equal(new[] { ("Silver", 25, 10), ("FreezeGland", 8, 4), ("WolfPelt", 5, 2) }, Resources(recipe).Take(3));

        Hold(ThrymsPair.PrefabName);
        VisEquipment vis = P.m_visEquipment;
        // The axe model hangs under the right-hand item instance, and the hammer under the left
        // hand.
        Assert.Equal(vis.m_rightItemInstance.transform, Model("thryms_axe").parent);
        Assert.Equal(vis.m_leftHand, Model("thryms_hammer").parent);
        Press(KeyCode.Mouse2);
        Assert.Equal(1.49f, Speed);
        Assert.NotNull(Thrown("potato_thryms_axe_projectile"));
        Host.Frame();
        // Out reports 1 while the axe flies and its hand model is hidden; it drops to 0 once the
        // axe returns.
        Assert.Equal(1, Away);
        Assert.False(Model("thryms_axe").gameObject.activeSelf);
        Assert.NotNull(Await(() => Away == 0 ? "" : null, 4f));
        Host.Frame();
        Assert.True(Model("thryms_axe").gameObject.activeSelf);
    }

    [Fact]
    public void SheathedPairHangsOnTheHipsAndGlidesBetweenHipAndHand()
    {
        Hold(ThrymsPair.PrefabName);
        Press(KeyCode.R);
        Host.Frame();
        // Sheathing creates a temporary "(drawing)" copy that moves to the hips; after 0.6 s it is
        // gone and the real models rest on Hips.
        Assert.NotNull(UnityEngine.Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "thryms_axe (drawing)"));
        Assert.Equal("Hips", Model("thryms_hammer").parent.name);
        Assert.False(Model("thryms_axe").gameObject.activeSelf);
        Host.Run(0.6f);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name.EndsWith("(drawing)")));
        Assert.Equal(("Hips", true), (Model("thryms_axe").parent.name, Model("thryms_axe").gameObject.activeSelf));
        Press(KeyCode.R);
        Host.Run(0.6f);
        // Drawing returns the hammer to the left hand and leaves no thryms model under Hips.
        Assert.Equal((P.m_visEquipment.m_leftHand, true), (Model("thryms_hammer").parent, Model("thryms_hammer").gameObject.activeSelf));
        Assert.DoesNotContain(P.GetComponentsInChildren<Transform>(true), t => t.parent && t.parent.name == "Hips" && t.name.StartsWith("thryms"));
    }

    [Fact]
    public void EachHitLandsWithItsHandAndTheLungeRaisesBothSkills()
    {
        ItemDrop.ItemData pair = Hold(ThrymsPair.PrefabName);
        Character troll = Target("Troll", new Vector3(0f, 0f, 1.5f));
        HitData.DamageModifiers mods = troll.m_damageModifiers;
        // With slash immunity only frost and blunt land, so each hit shows which hand struck.
        mods.m_slash = HitData.DamageModifier.Immune;
        troll.m_damageModifiers = mods;
        var hits = new List<(float, float, float)>();
        for (int i = 0; i < 4; i++)
        {
            float health = troll.GetHealth(), axes = P.GetSkillLevel(Skill.Axes), clubs = P.GetSkillLevel(Skill.Clubs);
            Press(KeyCode.Mouse0);
            // Each press waits until the attack ends before recording the damage and skill
            // changes.
            Await(() => P.m_currentAttack == null ? "" : null);
            hits.Add((health - troll.GetHealth(), P.GetSkillLevel(Skill.Axes) - axes, P.GetSkillLevel(Skill.Clubs) - clubs));
        }
        // Axe: slash (nothing here) and 25 frost, Axes; hammer: 70 blunt and 25 frost, Clubs.
        Assert.Equal(new[] { (25f, 1f, 0f), (95f, 0f, 1f), (95f, 0f, 1f), (25f, 1f, 0f) }, hits);
        // The item itself stays an Axes weapon with 35 slash, even though hammer hits raise Clubs.
        Assert.Equal((Skill.Axes, 35f), (pair.m_shared.m_skillType, pair.m_shared.m_damages.m_slash));
        Host.Run(0.5f);
        float before = troll.GetHealth();
        Press(KeyCode.Mouse2, KeyCode.LeftAlt);
        Assert.Equal("dualaxes_secondary", P.m_currentAttack.m_attackAnimation);
        Host.Run(1.3f);
        // The lunge does 60 and raises both skills by one; the asserted totals of 3 each include
        // the gains from the four hits.
        Assert.Equal((60f, 3f, 3f), (before - troll.GetHealth(), P.GetSkillLevel(Skill.Axes), P.GetSkillLevel(Skill.Clubs)));
    }

    [Fact]
    public void AnAttackThatNeedsTheWeaponAwayIsRefusedAndRunThrowsTheHammer()
    {
        Hold(ThrymsPair.PrefabName);
        VisEquipment vis = P.m_visEquipment;
        MeleeWeaponTrail hammerTrail = Model("hammer trail").GetComponentInChildren<MeleeWeaponTrail>();
        Press(KeyCode.Mouse0);
        // The hammer trail emits during the swing and stops after it.
        Assert.True(hammerTrail.Emit);
        Host.Run(1f);
        Assert.False(hammerTrail.Emit);

        Press(KeyCode.Mouse2);
        Host.Run(0.1f);
        // The trail switched on during the axe throw stays off on the hammer.
        vis.SetWeaponTrails(true);
        Assert.False(hammerTrail.Emit);
        Host.Run(0.8f);
        Assert.Equal(1, Away);
        // With the axe away, a plain attack and the alt secondary are refused; shift secondary
        // throws the hammer, and Out then reports 3.
        Assert.False(P.StartAttack(null, false));
        Press(KeyCode.Mouse2, KeyCode.LeftAlt);
        Assert.Null(P.m_currentAttack);
        Press(KeyCode.Mouse2, KeyCode.LeftShift);
        Assert.Equal("axe_secondary", P.m_currentAttack.m_attackAnimation);
        vis.SetWeaponTrails(true);
        Assert.All(Model("thryms_axe").parent.GetComponentsInChildren<MeleeWeaponTrail>(true), t => Assert.False(t.Emit));
        Assert.NotNull(Thrown("potato_thryms_hammer_projectile"));
        Host.Frame();
        Assert.Equal(3, Away);
        Assert.NotNull(Await(() => Away == 0 ? "" : null, 5f));
    }

    [Fact]
    public void AWeaponWhoseReturnNeverComesIsBackAfterFiveSeconds()
    {
        Hold(ThrymsPair.PrefabName);
        Press(KeyCode.Mouse2);
        // Clearing Thrower stops the flight from ever delivering the axe, so the five-second
        // timeout must return it and write a log line.
        Thrown("potato_thryms_axe_projectile").GetComponent<ThrymsPair.Flight>().Thrower = null;
        Host.Run(4.5f);
        Assert.Equal(1, Away);
        Host.Run(0.7f);
        Assert.Equal(0, Away);
        Assert.Contains("[Thrym] the axe was away over 5 s", Game.Log.ToString());
    }

    // ---- Rage of Hanaq, upgrade requirements, damage by level

    [Fact]
    public void RageOfHanaqIsRegisteredCraftableAndHitsHalfAgainAtQualityFour()
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(RageOfHanaq.PrefabName);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
        Assert.Equal(("Rage of Hanaq", 4), (Localization.instance.Localize(item.m_shared.m_name), item.m_shared.m_maxQuality));
        Assert.Equal("$piece_forge", RecipeOf(RageOfHanaq.PrefabName).m_craftingStation.m_name);
        // 65 slash and 6 a level, as the berserker axes it is made from.
        Assert.Equal(65f + 12f, item.GetDamage(3, 0f).m_slash);
        Assert.Equal((65f + 18f) * 1.5f, item.GetDamage(4, 0f).m_slash);
    }

    [Fact]
    public void UpgradesAskForGoldAndFrostwoodFromLevelThreeAndABattleIdolAsTheFrostMace()
    {
        foreach (string prefab in new[] { KrakenAxe.PrefabName, ThrymsPair.PrefabName })
        {
            Piece.Requirement[] resources = RecipeOf(prefab).m_resources;
            // GetAmount for levels 1 to 4 of the named resource; Single fails if it is listed
            // twice.
            int[] Amounts(string name) => Enumerable.Range(1, 4).Select(level => resources.Single(r => r.m_resItem.name == name).GetAmount(level)).ToArray();
            Assert.Equal(new[] { 0, 0, 5, 10 }, Amounts("Gold"));
            Assert.Equal(new[] { 0, 0, 10, 20 }, Amounts("Frostwood"));
            Assert.Equal(new[] { 0, 1, 2, 3 }, Amounts("Upgrader3Weapon"));
            Piece.Requirement idol = resources.Single(r => r.m_upgraderResource);
            // The idol is the one upgrader resource and is not recovered on deconstruction.
            Assert.Equal(("Upgrader3Weapon", false), (idol.m_resItem.name, idol.m_recover));
        }
    }

    [Fact]
    public void RequirementsAreAddedOnceAndOnlyWhereTheyFit()
    {
        // Adds one valid idol and two requirements naming items that don't exist, to check their
        // log messages.
        LevelRequirements.AddIdol("MaceSilver", "Upgrader3Weapon", "Battleaxe");
        LevelRequirements.AddIdol(RageOfHanaq.PrefabName, "NoSuchIdol", "MaceSilver");
        LevelRequirements.FromLevel(RageOfHanaq.PrefabName, "NoSuchOre", 3, 5);
        string[] names = { KrakenAxe.PrefabName, ThrymsPair.PrefabName, RageOfHanaq.PrefabName, "MaceSilver" };
        var before = names.Select(n => Resources(RecipeOf(n))).ToList();
        // The game's next ObjectDB (another world loaded) raises the event again.
        ((Action)typeof(Jotunn.Managers.ItemManager).GetField("OnItemsRegistered", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null))();
        Assert.Equal(before, names.Select(n => Resources(RecipeOf(n))).ToList());
        Assert.Contains("potato_rage_of_hanaq: no recipe or no NoSuchOre in this game", Game.Log.ToString());
        Assert.Contains("No battle idol NoSuchIdol in this game", Game.Log.ToString());
    }

    [Fact]
    public void LevelDamageScalesTheKrakenAxeAndThrymsPairByQualityAndNoOtherItem()
    {
        ItemDrop.ItemData axe = ObjectDB.instance.GetItemPrefab(KrakenAxe.PrefabName).GetComponent<ItemDrop>().m_itemData;
        ItemDrop.ItemData pair = ObjectDB.instance.GetItemPrefab(ThrymsPair.PrefabName).GetComponent<ItemDrop>().m_itemData;
        ItemDrop.ItemData iron = ObjectDB.instance.GetItemPrefab("AxeIron").GetComponent<ItemDrop>().m_itemData;
        // The Kraken Axe gains 5 slash a level, times 1.25 at quality 3 and 1.5 from quality 4, so
        // quality 5 gives 90 × 1.5; the iron axe gets only its 6 a level, 40 + 18 at quality 4.
        Assert.Equal(new[] { 70f, 75f, 80f * 1.25f, 85f * 1.5f, 90f * 1.5f }, Enumerable.Range(1, 5).Select(q => axe.GetDamage(q, 0f).m_slash));
        Assert.Equal((40f * 1.25f, 42.5f * 1.5f), (pair.GetDamage(3, 0f).m_blunt, pair.GetDamage(4, 0f).m_blunt));
        Assert.Equal(40f + 18f, iron.GetDamage(4, 0f).m_slash);
    }

    // ---- Upgrade glow

    private static Color Emission(string prefab, string model) =>
        ObjectDB.instance.GetItemPrefab(prefab).transform.Find("attach/" + model).GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmissionColor");

    /// <summary>
    /// Base emission colour both weapons share, scaled by glow strength.
    /// </summary>
    private static readonly Color Frost = new Color(0.35f, 0.75f, 1f) * 1.4f;

    [Fact]
    public void GlowFollowsPotatoTweaksSettingsWhileTheGameRuns()
    {
        Hold(KrakenAxe.PrefabName);
        Light lamp = P.m_visEquipment.m_rightItemInstance.transform.Find("frost light").GetComponent<Light>();
        try
        {
            // A strength of 0.5 halves every emission and sets the light to 0.3; at 0 the light is
            // disabled; with glow off, the made colour and the light's 0.6 return.
            PotatoTweaks.Plugin.UpgradeGlowStrength.Value = 0.5f;
            Assert.Equal((Frost * 0.5f, Frost * 0.5f, Frost * 0.5f, 0.3f), (Emission(KrakenAxe.PrefabName, "kraken_axe"), Emission(ThrymsPair.PrefabName, "thryms_axe"), Emission(ThrymsPair.PrefabName, "thryms_hammer"), lamp.intensity));
            PotatoTweaks.Plugin.UpgradeGlowStrength.Value = 0f;
            Assert.Equal((Frost * 0f, false), (Emission(KrakenAxe.PrefabName, "kraken_axe"), lamp.enabled));
            PotatoTweaks.Plugin.UpgradeGlow.Value = false;
            Assert.Equal((Frost, Frost, 0.6f, true), (Emission(KrakenAxe.PrefabName, "kraken_axe"), Emission(ThrymsPair.PrefabName, "thryms_hammer"), lamp.intensity, lamp.enabled));
        }
        finally
        {
            // Restored in finally because these settings belong to the other plugin and persist.
            PotatoTweaks.Plugin.UpgradeGlow.Value = true;
            PotatoTweaks.Plugin.UpgradeGlowStrength.Value = 1f;
        }
    }

    [Fact]
    public void WithoutPotatoTweaksTheGlowStaysAsMade()
    {
        string root = Path.Combine(Game.Root, "..", "noglow");
        Game.Install(root);
        // With the other plugin absent, its config file is ignored, and the logged glow stays the
        // made Frost colour.
        File.WriteAllText(Path.Combine(root, "config", "potato.tweaks.cfg"), "[2 - Visual effects]\nUpgrade glow = true\nUpgrade glow strength = 0.2\n");
        Assert.Contains("Kraken Axe glow: " + Frost, Game.RunExample(root));
    }
}
