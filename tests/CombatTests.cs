// Combat: attack cancel, keeping fast bow shots, triple shot cancel, fast swap, crossbows staying loaded and the
// Epic Loot Throwable exclusion.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BelvoTec.Tests;

[Collection("Game")]
public class CombatTests : IDisposable
{
    private static Player P => Game.Player;
    private readonly List<GameObject> spawned = new();
    /// <summary>
    /// Read when xUnit builds the instance for each test, before the constructor turns both off, so
    /// Dispose can put back whatever values were set.
    /// </summary>
    private readonly bool levels = Plugin.CreatureLevels.Value, champions = Plugin.ChampionsOn.Value;
    /// <summary>
    /// Set by Bow, so a test can count the arrows each shot spends by watching this one stack.
    /// </summary>
    private ItemDrop.ItemData arrows;

    public CombatTests()
    {
        // Levels and champions stay off for these tests, so the spawned target rolls no stars or
        // traits that would change its health from one run to the next.
        Plugin.CreatureLevels.Value = false;
        Plugin.ChampionsOn.Value = false;
    }

    public void Dispose()
    {
        // Every key a test may leave held is released first, and 1.5 s is run so any swing, shot
        // or swap still running ends before the creatures are destroyed and the player is reset.
        foreach (KeyCode key in new[] { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.W, KeyCode.LeftShift, KeyCode.R })
        {
            Host.SetKey(key, false);
        }
        Host.Run(1.5f);
        spawned.ForEach(Object.Destroy);
        P.ClearActionQueue();
        Plugin.CreatureLevels.Value = levels;
        Plugin.ChampionsOn.Value = champions;
        // A test may have killed the player; clearing the flag first lets the reset and the next
        // test start with a living player.
        P.m_dead = false;
        Game.ResetPlayer();
        Host.Frame();
    }

    private static ItemDrop.ItemData Hold(string prefab)
    {
        ItemDrop.ItemData item = Game.Give(prefab);
        P.EquipItem(item);
        return item;
    }

    /// <summary>
    /// Held for a single frame, so input reads it once as a press; the release only counts in the
    /// next frame the host runs.
    /// </summary>
    private static void Press(KeyCode key)
    {
        Host.SetKey(key, true);
        Host.Frame();
        Host.SetKey(key, false);
    }

    /// <summary>A tame Greydwarf brute 1.2 m ahead, in reach of a swing and not fighting back.</summary>
    private Character Target()
    {
        // Placed at z 1.2, straight ahead, since walking forward moves the player along +z. Taming
        // it keeps it from striking back and changing the player's stamina or health mid-test.
        GameObject go = GameHost.Spawn("Greydwarf_Elite", new Vector3(0f, 0f, 1.2f));
        spawned.Add(go);
        Character target = go.GetComponent<Character>();
        target.SetTamed(true);
        return target;
    }

    [Fact]
    public void BlockingInTheWindupAbandonsTheSwingKeepsTheStaminaPaidRaisesTheGuardAndHoldsTheNextAttackOff()
    {
        Hold("AxeIron");
        Character target = Target();
        // The stamina for the swing is paid at once, so the reading taken right after the press is
        // already below the full 100.
        Press(KeyCode.Mouse0);
        float stamina = P.GetStamina();
        Assert.True(P.InAttack() && stamina < 100f);
        // 0.1 s in, the swing is still in its windup, before the hit.
        Host.Run(0.1f);
        Host.SetKey(KeyCode.Mouse1, true);
        Host.Frame();
        Assert.False(P.InAttack());
        Assert.True(P.IsBlocking());
        // The animator must already be heading back to Movement rather than playing out the rest
        // of the swing.
        Assert.Equal(Animator.StringToHash("Base Layer.Movement"), P.GetComponentInChildren<Animator>().GetNextAnimatorStateInfo(0).fullPathHash);
        Assert.False(P.StartAttack(null, false));
        // A second later the target is untouched, and the stamina is exactly what was left after
        // paying: none refunded, none charged again.
        Host.Run(1f);
        Assert.Equal(target.GetMaxHealth(), target.GetHealth());
        Assert.Equal(stamina, P.GetStamina());
        // By now the hold-off after the cancel has run out.
        Assert.True(P.StartAttack(null, false));
    }

    [Fact]
    public void ACutAfterTheHitWaitsOutTheSwingAndWithAttackCancelOffBlockingCutsNothing()
    {
        Hold("AxeIron");
        Character target = Target();
        Press(KeyCode.Mouse0);
        // By 0.4 s the hit has landed, so this health reading is already below the maximum.
        Host.Run(0.4f);
        float health = target.GetHealth();
        Assert.True(health < target.GetMaxHealth());
        // Blocking after the hit still ends the attack state at once, as the next assert checks.
        Host.SetKey(KeyCode.Mouse1, true);
        Host.Frame();
        Assert.False(P.InAttack());
        // The next swing is still refused 0.7 s after the press and allowed by 0.9 s, so the cut
        // waits out the rest of the original swing.
        Host.Run(0.3f);
        Assert.False(P.StartAttack(null, false));
        Host.Run(0.2f);
        Assert.True(P.StartAttack(null, false));
        Host.SetKey(KeyCode.Mouse1, false);
        Host.Run(1f);

        // With the setting off, blocking 0.1 s into the windup leaves the swing running, and it
        // lands and lowers health below the earlier reading.
        Plugin.AttackCancelEnabled.Value = false;
        try
        {
            Press(KeyCode.Mouse0);
            Host.Run(0.1f);
            Host.SetKey(KeyCode.Mouse1, true);
            Host.Frame();
            Assert.True(P.InAttack());
            Host.Run(0.5f);
            Assert.True(target.GetHealth() < health);
        }
        finally
        {
            Plugin.AttackCancelEnabled.Value = true;
        }
    }

    private ItemDrop.ItemData Bow()
    {
        ItemDrop.ItemData bow = Hold("Bow");
        // Twenty arrows leave plenty of room to count each shot as exactly one off the stack.
        arrows = Game.Give("ArrowWood");
        arrows.m_stack = 20;
        return bow;
    }

    /// <summary>A full draw shot, then a short draw let go while that shot's attack still runs.</summary>
    private static void ShootThenReleaseEarly()
    {
        Host.SetKey(KeyCode.Mouse0, true);
        // Held 1.1 s for a full draw; letting go fires it.
        Host.Run(1.1f);
        Host.SetKey(KeyCode.Mouse0, false);
        Host.Frame();
        // The second draw is held only 0.1 s and let go while the first shot's attack is still
        // running.
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(0.1f);
        Host.SetKey(KeyCode.Mouse0, false);
        Host.Frame();
        Assert.True(P.InAttack());
    }

    [Fact]
    public void AFastReleaseDuringTheLastShotFiresAsSoonAsTheBowCan()
    {
        Bow();
        ShootThenReleaseEarly();
        // Only the full-draw shot has fired so far: 20 to 19.
        Assert.Equal(19, arrows.m_stack);
        Host.Run(0.5f);
        // The early release was kept and fired as soon as the bow was free, within half a second:
        // 19 to 18.
        Assert.Equal(18, arrows.m_stack);

        // With the setting off, the early release is dropped: the next pair costs only its
        // full-draw arrow, 18 to 17.
        Plugin.KeepFastShots.Value = false;
        try
        {
            ShootThenReleaseEarly();
            Host.Run(0.5f);
            Assert.Equal(17, arrows.m_stack);
        }
        finally
        {
            Plugin.KeepFastShots.Value = true;
        }
    }

    /// <summary>The bow shot that a waiting release started, before it triggers (0.1 s in).</summary>
    private Attack WaitingShot(ItemDrop.ItemData bow)
    {
        // Equipped again, since a case in the loop that uses this may have swapped to an axe.
        P.EquipItem(bow);
        ShootThenReleaseEarly();
        Attack first = P.m_currentAttack;
        // Steps up to 50 frames until an attack other than the first is running, skipping frames
        // with none in between, so the shot returned is the one the kept release started.
        for (int frame = 0; frame < 50 && (P.m_currentAttack == first || P.m_currentAttack == null); frame++)
        {
            Host.Frame();
        }
        Assert.True(P.m_currentAttack != null && P.m_currentAttack != first);
        return P.m_currentAttack;
    }

    [Fact]
    public void AWaitingShotIsDroppedWithoutAnArrowByBlockingSwitchingDyingOrLeaving()
    {
        ItemDrop.ItemData bow = Bow();
        // A 0.1 s trigger time leaves a window between the waiting shot starting and its arrow
        // leaving.
        bow.m_shared.m_attack.m_triggerTime = 0.1f;
        // With attack cancel off, blocking can't end the shot through that feature, so an
        // unchanged stack shows the waiting shot itself was dropped.
        Plugin.AttackCancelEnabled.Value = false;
        try
        {
            // Four ways to drop the shot: raising the guard, equipping an axe, taking 1000 blunt
            // damage, and shutting the network down.
            foreach (Action drop in new Action[]
            {
                () => Host.SetKey(KeyCode.Mouse1, true),
                () => P.EquipItem(Game.Give("AxeIron")),
                () => P.Damage(new HitData { m_damage = { m_blunt = 1000f } }),
                () => ZNet.instance.Shutdown(),
            })
            {
                WaitingShot(bow);
                int left = arrows.m_stack;
                drop();
                Host.Run(0.5f);
                // Each case must leave the stack as it was when the shot started: no arrow fired
                // and none used up.
                Assert.Equal(left, arrows.m_stack);
                // Each case is undone here, so the next one starts with no key held, a living
                // player at full health and a running network.
                Host.SetKey(KeyCode.Mouse1, false);
                P.m_dead = false;
                P.SetHealth(P.GetMaxHealth());
                ZNet.instance.m_shutdown = false;
                Host.Frame();
            }
        }
        finally
        {
            bow.m_shared.m_attack.m_triggerTime = 0f;
            Plugin.AttackCancelEnabled.Value = true;
        }
    }

    [Fact]
    public void EpicLootsMultiShotDoesNotMultiplyAShotCancelledAtItsTrigger()
    {
        ItemDrop.ItemData bow = Bow();
        // Puts the MultiShot key on the bow, so the MultiShot effect applies to its shots.
        bow.m_customData[MultiShot.Key] = "";
        bow.m_shared.m_attack.m_triggerTime = 0.1f;
        try
        {
            // ExtraShots is read before and after: starting the waiting shot raises it by two, and
            // the shot cancelled at its trigger must add nothing more.
            int extra = MultiShot.ExtraShots;
            Attack shot = WaitingShot(bow);
            Assert.Equal(extra + 2, MultiShot.ExtraShots);
            int left = arrows.m_stack;
            // Steps at most ten frames, until the shot's time is within one 0.02 s frame of its
            // trigger, so the next frame is the one it triggers in.
            for (int frame = 0; frame < 10 && shot.m_time + 0.02f < shot.m_triggerTime; frame++)
            {
                Host.Frame();
            }
            // Sheathed in the frame the shot triggers: after the controls, before the trigger.
            Press(KeyCode.R);
            Host.Run(0.3f);
            Assert.Equal(left, arrows.m_stack);
            Assert.Equal(extra + 2, MultiShot.ExtraShots);
        }
        finally
        {
            bow.m_shared.m_attack.m_triggerTime = 0f;
        }
    }

    /// <summary>How far the player walks in 0.2 s while the item is being switched to.</summary>
    private static float WalkedWhileSwitching(string prefab)
    {
        ItemDrop.ItemData item = Game.Give(prefab);
        // Starting from the origin makes z alone the distance walked forward.
        P.transform.position = Vector3.zero;
        Host.SetKey(KeyCode.W, true);
        // The switch starts with walking already held.
        P.UseItem(P.GetInventory(), item, false);
        // Ten frames make up the 0.2 s the summary names.
        for (int frame = 0; frame < 10; frame++)
        {
            Host.Frame();
        }
        Host.SetKey(KeyCode.W, false);
        // Walking stops, then the switch is given time to finish before it is checked.
        Host.Run(0.5f);
        Assert.True(P.IsItemEquiped(item));
        return P.transform.position.z;
    }

    [Fact]
    public void SwitchingHandItemsNoLongerSlowsTheWalkButArmorStillDoes()
    {
        // 0.8 m in 0.2 s is 4 m/s while a hand item is switched; putting on armor still halves
        // that to 0.4 m.
        Assert.Equal(0.8f, WalkedWhileSwitching("AxeIron"), 2);
        Assert.Equal(0.4f, WalkedWhileSwitching("ArmorPaddedCuirass"), 2);
    }

    [Fact]
    public void FastSwapStandsAsideWhenTheOtherFastSwapModIsLoaded()
    {
        // The other mod's dll is copied into a plugin folder and the chainloader started again, so
        // that mod counts as loaded.
        string dir = Path.Combine(Game.Root, "plugins", "FastSwap");
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(Game.Bin, "FastSwap.dll"), Path.Combine(dir, "FastSwap.dll"), true);
        try
        {
            Chainloader.Start();
            Assert.True(Chainloader.PluginInfos.ContainsKey(FastSwap.OtherModId));
            // With the other mod present, this plugin stands aside, and switching an axe walks the
            // slower 0.4 m again.
            Assert.Equal(0.4f, WalkedWhileSwitching("AxeIron"), 2);
        }
        finally
        {
            // The other mod is unregistered and its object destroyed, so later tests see only this
            // plugin.
            if (Chainloader.PluginInfos.Remove(FastSwap.OtherModId, out var info))
            {
                Object.Destroy(info.Instance.gameObject);
            }
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void WhileSprintingASwitchGoesAheadForItsStaminaNotWithLessAndFreeAtZero()
    {
        (bool, float) Switch(bool sprint, int cost, float stamina)
        {
            Plugin.FastSwapSprint.Value = sprint;
            Plugin.FastSwapStamina.Value = cost;
            ItemDrop.ItemData axe = Game.Give("AxeIron");
            Host.SetKey(KeyCode.W, true);
            Host.SetKey(KeyCode.LeftShift, true);
            Host.Frame();
            // Stamina is set after a frame of sprinting, and paid is read straight after UseItem,
            // so it is only what the switch charged at once.
            P.m_stamina = stamina;
            P.UseItem(P.GetInventory(), axe, false);
            float paid = stamina - P.GetStamina();
            Host.Run(0.6f);
            Host.SetKey(KeyCode.W, false);
            Host.SetKey(KeyCode.LeftShift, false);
            Host.Frame();
            bool equipped = P.IsItemEquiped(axe);
            P.UnequipAllItems();
            P.GetInventory().RemoveItem(axe);
            return (equipped, paid);
        }
        try
        {
            // Cost 10 with 50 stamina: the axe is equipped and 10 paid. With 5 stamina, less than
            // the cost: no switch and nothing taken. Cost 0: the switch is free. Sprint option
            // off: no switch while sprinting.
            Assert.Equal((true, 10f), Switch(true, 10, 50f));
            Assert.Equal((false, 0f), Switch(true, 10, 5f));
            Assert.Equal((true, 0f), Switch(true, 0, 50f));
            Assert.Equal((false, 0f), Switch(false, 10, 50f));
        }
        finally
        {
            Plugin.FastSwapSprint.Value = false;
            Plugin.FastSwapStamina.Value = 10;
        }
    }

    [Fact]
    public void WithAttackCutsASwapShortAnAttackFinishesTheSwitchAndSwingsTheNewWeapon()
    {
        ItemDrop.ItemData axe = Game.Give("AxeIron");
        try
        {
            foreach (bool cut in new[] { false, true })
            {
                // Off, an attack pressed a frame after the swap starts leaves the axe unequipped
                // and swings nothing with it. On, the attack finishes the switch and swings the
                // axe.
                Plugin.FastSwapAttack.Value = cut;
                P.UseItem(P.GetInventory(), axe, false);
                Host.Frame();
                Press(KeyCode.Mouse0);
                Assert.Equal(cut, P.IsItemEquiped(axe));
                // InAttack is checked first, so m_currentAttack is read only while an attack runs.
                Assert.Equal(cut ? axe : null, P.InAttack() ? P.m_currentAttack.GetWeapon() : null);
                Host.Run(1.5f);
                P.UnequipAllItems();
            }
        }
        finally
        {
            Plugin.FastSwapAttack.Value = false;
        }
    }

    /// <summary>A crossbow in hand, loaded by pressing attack and waiting out the reload.</summary>
    private static ItemDrop.ItemData Loaded()
    {
        ItemDrop.ItemData crossbow = Hold("CrossbowArbalest");
        Press(KeyCode.Mouse0);
        // 3.6 s covers the arbalest's reload after the press.
        Host.Run(3.6f);
        Assert.True(P.IsWeaponLoaded());
        return crossbow;
    }

    [Fact]
    public void ALoadedCrossbowPutAwayAndTakenOutIsStillLoadedEachCrossbowItsOwn()
    {
        // Two separate arbalests, and only the first has been loaded.
        ItemDrop.ItemData first = Loaded(), second = Game.Give("CrossbowArbalest");
        P.UseItem(P.GetInventory(), second, false);
        // 0.6 s lets each switch finish before it is checked.
        Host.Run(0.6f);
        Assert.True(P.IsItemEquiped(second) && !P.IsWeaponLoaded());
        P.UseItem(P.GetInventory(), first, false);
        Host.Run(0.6f);
        Assert.True(P.IsItemEquiped(first) && P.IsWeaponLoaded());
    }

    [Fact]
    public void WithCrossbowsStayLoadedOffTheMarkIsConsumedAndTheCrossbowComesOutEmpty()
    {
        Loaded();
        // R puts the loaded crossbow away, keeping its loaded mark.
        Press(KeyCode.R);
        // With the setting off, taking it out uses up the mark, and the crossbow comes out empty.
        Plugin.CrossbowsStayLoaded.Value = false;
        try
        {
            Press(KeyCode.R);
            Assert.False(P.IsWeaponLoaded());
            // Turning the setting back on doesn't bring the load back: the mark is already gone,
            // so putting it away and taking it out again still leaves it empty.
            Plugin.CrossbowsStayLoaded.Value = true;
            Press(KeyCode.R);
            Press(KeyCode.R);
            Assert.False(P.IsWeaponLoaded());
        }
        finally
        {
            Plugin.CrossbowsStayLoaded.Value = true;
        }
    }

    [Fact]
    public void EpicLootsThrowableExcludesTheKrakenAxeOnceAfterEveryInitialize()
    {
        static List<string> Excluded() => MagicItemEffectDefinitions.AllDefinitions["Throwable"].Requirements.ExcludedItemNames;
        // There is exactly one entry before; two more Initialize calls neither add a duplicate nor
        // drop it.
        Assert.Equal(["$item_potato_kraken_axe"], Excluded());
        MagicItemEffectDefinitions.Initialize();
        MagicItemEffectDefinitions.Initialize();
        Assert.Equal(["$item_potato_kraken_axe"], Excluded());
    }

    [Fact]
    public void WithoutEpicLootItsPatchesAreSkippedQuietly()
    {
        // A separate install without Epic Loot; the example run logs every patched method on one
        // line that starts with "Patched:".
        string root = Path.Combine(Game.Root, "..", "without-epicloot");
        Game.Install(root);
        string log = Game.RunExample(root);
        string patched = log.Split('\n').Single(line => line.StartsWith("Patched:"));
        // The core patches still apply, the ones on Epic Loot's types are skipped, and no disabled
        // warning is logged for the features that depend on them.
        Assert.Contains("Attack.OnAttackTrigger", patched);
        Assert.DoesNotContain("MultiShot", patched);
        Assert.DoesNotContain("MagicItemEffectDefinitions", patched);
        Assert.DoesNotContain("TripleShotCancel is disabled", log);
        Assert.DoesNotContain("NoThrowableRoll is disabled", log);
    }
}
