// Quivers (jobs 23 and 24): the eight items and their recipes, the quiver slot and arrow slots in Equipment and Quick
// Slots' panel (else the best quiver carried), the worn view, and the bonuses a worn quiver gives the bow's arrows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EquipmentAndQuickSlots;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BelvoTec.Tests;

/// <summary>
/// Tests the quiver feature against a running game host. Each test gives items with Game.Give,
/// advances simulated time with Host.Run and Host.Frame, and then checks four things: the slot
/// contents, the model shown on the player, the recipes, and the damage the bow's arrows carry. The
/// constructor captures the two quiver settings and every character, item drop and projectile that
/// already exists. Dispose releases the mouse, restores those settings and the slot flag, resets
/// the player, and destroys only objects missing from that snapshot, so tests sharing the "Game"
/// collection don't see each other's leftovers. The Wear, Arrows, Target and Shoot helpers set up a
/// worn quiver, ammunition, a motionless target and a single shot.
/// </summary>
[Collection("Game")]
public sealed class QuiverTests : IDisposable
{
    private static Player P => Game.Player;
    private static Inventory Inv => P.GetInventory();
    /// <summary>
    /// Captured when the test object is built so Dispose can put back values a test changes, as the
    /// placement and size test does.
    /// </summary>
    private readonly QuiverPlace place = Plugin.QuiverPlacement.Value;
    private readonly QuiverSizeChoice size = Plugin.QuiverSize.Value;
    /// <summary>
    /// xUnit builds a new instance for every test, so this set holds what existed before this test
    /// began; Dispose and the full-inventory test use it to pick out objects the test created.
    /// </summary>
    private readonly HashSet<Object> before = new(Object.FindObjectsOfType<Character>().Concat<Object>(Object.FindObjectsOfType<ItemDrop>()).Concat(Object.FindObjectsOfType<Projectile>()));

    public void Dispose()
    {
        // The mouse is released first and half a second runs, so a draw still in progress ends
        // before the player is reset.
        Host.SetKey(KeyCode.Mouse0, false);
        Host.Run(0.5f);
        (Plugin.QuiverPlacement.Value, Plugin.QuiverSize.Value, Quivers.Slots.Active) = (place, size, true);
        // Drops equip actions that UseItem queued and that haven't finished yet.
        P.m_actionQueue.Clear();
        Game.ResetPlayer();
        // Removes the counter the swap test installs, so it can't fire in later tests.
        Inv.m_onChanged = null;
        // Only objects absent from the constructor's snapshot are destroyed, so scene objects the
        // host owns survive.
        foreach (Component c in Object.FindObjectsOfType<Character>().Concat<Component>(Object.FindObjectsOfType<ItemDrop>()).Concat(Object.FindObjectsOfType<Projectile>()).Where(c => !before.Contains(c)))
        {
            Object.Destroy(c.gameObject);
        }
        // Unity destroys objects at the end of a frame, so some time has to run before the next
        // test looks at the scene.
        Host.Run(0.3f);
    }

    /// <summary>
    /// With no id this returns the quiver slot; the arrow slots are "PotatoQuiverArrows1" to
    /// "PotatoQuiverArrows6".
    /// </summary>
    private static Slots.Slot Slot(string id = "PotatoQuiver") => Slots.Find(id);

    // Puts a quiver into the quiver slot as a player dragging it there would, and lets a frame pass.
    private static ItemDrop.ItemData Wear(string key)
    {
        // The key is a tier key such as "meadows" or "farnorth", appended to the prefab name.
        ItemDrop.ItemData quiver = Game.Give("PotatoQuiver_" + key);
        Assert.True(Slot().Put(quiver));
        Host.Frame();
        return quiver;
    }

    /// <summary>
    /// The stack is overwritten after Give, so the count is exactly the argument (50 by default).
    /// </summary>
    private static ItemDrop.ItemData Arrows(int stack = 50)
    {
        ItemDrop.ItemData arrows = Game.Give("ArrowWood");
        arrows.m_stack = stack;
        return arrows;
    }

    // The worn quiver's model on a player: its root (named for tier and place) and the arrows in it.
    private static Transform View(Player player) =>
        player.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name.StartsWith(QuiverView.NamePrefix));

    /// <summary>
    /// The target spawns z metres ahead with its BaseAI disabled, so it stays put and never fights
    /// back; one frame lets it register.
    /// </summary>
    private static Humanoid Target(string prefab = "Troll", float z = 8f)
    {
        Humanoid target = GameHost.Spawn(prefab, new Vector3(0f, 0f, z)).GetComponent<Humanoid>();
        target.GetComponent<BaseAI>().enabled = false;
        Host.Frame();
        return target;
    }

    // Draws for a while, lets go and returns the arrow shot.
    private static Projectile Shoot(float draw)
    {
        // Projectiles that already exist are recorded, so the Except below finds only the one this
        // draw fires.
        Projectile[] flying = Object.FindObjectsOfType<Projectile>();
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(draw);
        Host.SetKey(KeyCode.Mouse0, false);
        // The arrow is awaited for up to 30 frames after release; null means no shot came.
        for (int i = 0; i < 30; i++)
        {
            Host.Frame();
            Projectile shot = Object.FindObjectsOfType<Projectile>().Except(flying).FirstOrDefault();
            if (shot)
            {
                return shot;
            }
        }
        return null;
    }

    [Fact]
    public void UsingAQuiverWearsItInItsSlotAfterASecondAndShowsItWithItsArrows()
    {
        ItemDrop.ItemData quiver = Game.Give("PotatoQuiver_mountains");
        Arrows(30);
        // Using a quiver starts a timed equip rather than an instant one: at 0.9 s the slot is
        // still empty and at 1.1 s it holds the quiver.
        P.UseItem(Inv, quiver, true);
        Host.Run(0.9f);
        Assert.Null(Slot().Item);
        Host.Run(0.2f);
        Assert.Same(quiver, Slot().Item);
        Assert.Equal("mountains", Quivers.Worn().Key);

        // The panel places the quiver's slot on its own and labels it; the tier opens four arrow slots.
        Assert.Equal("Quiver", Slot().LabelText);
        // The expected position is the panel base plus the equipment origin, offset by (160, -40).
        Assert.Equal(EquipmentPanel.PanelBase + EquipmentPanel.equipmentOrigin + new Vector2(160f, -40f), Slot().Position);
        // The slot is absent from ActiveCustomSlots because the panel positions it itself rather
        // than in the custom-slot list.
        Assert.DoesNotContain(Slot(), EquipmentPanel.ActiveCustomSlots);
        // The assertion expects the extra utility column to be 80 wide.
        Assert.Equal(80f, EquipmentPanel.ExtraUtilityColumnWidth);
        // Reads the open state of all six arrow slots; the mountains tier leaves the first four
        // open.
        bool[] open = Enumerable.Range(1, 6).Select(n => Slot("PotatoQuiverArrows" + n).IsActive).ToArray();
        Assert.Equal(new[] { true, true, true, true, false, false }, open);
        Assert.Equal("Arrows", Slot("PotatoQuiverArrows4").LabelText);

        // The worn view: on the right hip, six arrows standing in it.
        Host.Run(0.3f);
        // The view is looked up only after a further 0.3 s, because the model is built a little
        // after the slot changes.
        Transform view = View(P);
        // The view's name has the form prefix:prefab.placement, here the hip placement parented to
        // the Hips bone.
        Assert.Equal("potato_quiver:PotatoQuiver_mountains.Hip", view.name);
        Assert.Equal("Hips", view.parent.name);
        // Only direct children are counted, so six arrow models stand in the quiver even though 30
        // arrows were given.
        Assert.Equal(6, view.Cast<Transform>().Count(t => t.name == "arrow"));

        // Using it again takes it off after a second.
        P.UseItem(Inv, quiver, true);
        // A second use while worn unequips the quiver with the same one-second delay.
        Host.Run(1.1f);
        Assert.Null(Slot().Item);
        // A row below GetHeight means the quiver went back into the ordinary grid and not into a
        // slot row.
        Assert.True(Inv.ContainsItem(quiver) && quiver.m_gridPos.y < Inv.GetHeight());
        Host.Run(0.3f);
        Assert.Null(Quivers.Worn());
        Assert.Null(View(P));
    }

    [Fact]
    public void OtherModsSlotsKeepTheirOwnLabels()
    {
        // Registers a slot under another mod's id with its own label, to check that the quiver
        // code relabels only its own slots.
        Assert.True(API.AddSlot("Lantern", "other.mod", "Lantern", null, null));
        try
        {
            Host.Frame();
            Assert.Equal("Lantern", Slots.Find("Lantern").LabelText);
        }
        finally
        {
            // Removed in finally because Dispose doesn't clean Slots.All.
            Slots.All.Remove(Slots.Find("Lantern"));
        }
    }

    [Fact]
    public void EightQuiversWithRecipesAtTheirBowsStations()
    {
        // Every tier's recipe must share the crafting station and minimum station level of the bow
        // recipe named "Recipe_" plus the tier's RefItem, and must list its resources in the
        // tier's order.
        foreach (Quivers.Tier tier in Quivers.Tiers)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(tier.Prefab);
            // Single throws unless exactly one recipe makes this quiver prefab, so a duplicate
            // registration fails the test.
            Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.gameObject == prefab);
            Recipe bow = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_" + tier.RefItem);
            Assert.Equal(tier.Name, Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            Assert.Equal((bow.m_craftingStation.name, bow.m_minStationLevel), (recipe.m_craftingStation.name, recipe.m_minStationLevel));
            Assert.Equal(tier.Cost.Select(c => (c.Item, c.Amount)), recipe.m_resources.Select(r => (r.m_resItem.name, r.m_amount)));
        }
        Assert.Contains("every hit slows for 2 s. Holds 6 stacks of arrows.", Localization.instance.Localize("$item_potato_quiver_farnorth_description"));
    }

    [Fact]
    public void UsingAnotherQuiverSwapsItIntoTheSlotAndUsingTwiceCancels()
    {
        ItemDrop.ItemData meadows = Wear("meadows");
        ItemDrop.ItemData swamp = Game.Give("PotatoQuiver_swamp");
        Vector2i cell = swamp.m_gridPos;
        // A second UseItem on the same quiver before the action finishes cancels the swap, so the
        // worn meadows quiver stays.
        P.UseItem(Inv, swamp, true);
        P.UseItem(Inv, swamp, true);
        Host.Run(1.1f);
        Assert.Same(meadows, Slot().Item);

        int changes = 0;
        // Counts inventory change events to show that the completed swap raises exactly one.
        Inv.m_onChanged = () => changes++;
        P.UseItem(Inv, swamp, true);
        Host.Run(1.1f);
        Assert.Same(swamp, Slot().Item);
        // The outgoing quiver takes the grid cell the incoming one left.
        Assert.Equal(cell, meadows.m_gridPos);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void ClosedArrowSlotsGiveTheirArrowsBackOrDropThemWhenFull()
    {
        // The farnorth tier opens all six arrow slots, so the sixth can hold arrows.
        Wear("farnorth");
        ItemDrop.ItemData arrows = Arrows();
        Assert.True(Slot("PotatoQuiverArrows6").Put(arrows));
        Host.Run(0.3f);
        Assert.Same(arrows, Slot("PotatoQuiverArrows6").Item);

        // The Hunter's Quiver opens three slots: the sixth gives its arrows back to the grid.
        Wear("meadows");
        // The meadows quiver opens three slots; the arrows in slot 6 return to the grid.
        Host.Run(0.3f);
        Assert.Null(Slot("PotatoQuiverArrows6").Item);
        Assert.True(Inv.ContainsItem(arrows) && arrows.m_gridPos.y < Inv.GetHeight());

        // With no quiver worn every arrow slot closes; with the grid full the arrows that the stack in it
        // can't take fall in front of the player.
        Assert.True(Slot("PotatoQuiverArrows2").Put(arrows));
        // A clone with room for exactly 10 more arrows, so with the grid full only part of the 50
        // can return.
        ItemDrop.ItemData stacked = arrows.Clone();
        stacked.m_stack = stacked.m_shared.m_maxStackSize - 10;
        Assert.True(Inv.AddItem(stacked, Inv.FindEmptySlot()));
        // Hammers fill every empty cell, so the only place left for arrows is the partial stack.
        while (Inv.HaveEmptySlot())
        {
            Game.Give("Hammer");
        }
        // Removing the worn quiver closes every arrow slot at once.
        Inv.RemoveItem(Slot().Item);
        Host.Run(0.3f);
        Assert.False(Inv.ContainsItem(arrows));
        // Worked example: 10 of the 50 arrows top the stack up to its maximum, and the remaining
        // 40 are dropped.
        Assert.Equal(stacked.m_shared.m_maxStackSize, stacked.m_stack);
        // Single also proves the overflow makes exactly one new drop.
        ItemDrop dropped = Object.FindObjectsOfType<ItemDrop>().Single(d => !before.Contains(d));
        Assert.Equal(("ArrowWood", 40), (dropped.m_itemData.m_dropPrefab.name, dropped.m_itemData.m_stack));
        Assert.Equal("Inventory full: arrows from the quiver dropped", MessageHud.instance.m_messages.Last());
    }

    [Fact]
    public void OnlyTheSlotsQuiverCountsAndWithoutTheSlotTheBestCarried()
    {
        // Carrying quivers alone wears nothing while the slot exists; only the slot's content
        // counts.
        Game.Give("PotatoQuiver_swamp");
        Game.Give("PotatoQuiver_plains");
        ItemDrop.ItemData mountains = Game.Give("PotatoQuiver_mountains");
        Host.Frame();
        Assert.Null(Quivers.Worn());

        // Without the slot (the add-on absent or full), the highest tier carried is worn, and using a quiver is the game's own.
        Quivers.Slots.Active = false;
        // With the slot inactive the fallback picks the highest tier carried, which is the plains
        // quiver among these three.
        Host.Frame();
        Assert.Equal("plains", Quivers.Worn().Key);
        P.UseItem(Inv, mountains, true);
        // An empty action queue shows the quiver's timed equip isn't queued in this mode, leaving
        // UseItem to the game.
        Assert.Empty(P.m_actionQueue);
        Host.Run(0.3f);
        Assert.Equal("potato_quiver:PotatoQuiver_plains.Hip", View(P).name);
    }

    [Fact]
    public void WithoutEquipmentAndQuickSlotsThereAreNoSlotsOrLabels()
    {
        // Runs a separate install without the slot add-on and checks its log: which methods were
        // patched and that no errors appeared.
        string root = Path.Combine(Game.Root, "..", "noslots");
        Game.Install(root);
        string log = Game.RunExample(root);
        Assert.Contains("Equipment and Quick Slots isn't installed: the best quiver you carry counts as worn", log);
        Assert.Contains("Quivers in ObjectDB: 8", log);
        // The log has exactly one "Patched:" line listing the patched methods; the label and
        // slot-position patches must be absent.
        string patched = log.Split('\n').Single(l => l.StartsWith("Patched:"));
        Assert.Contains("Humanoid.UseItem", patched);
        Assert.DoesNotContain("DrawSlotLabel", patched);
        Assert.DoesNotContain("GetSlotPosition", patched);
        Assert.DoesNotContain("[Error", log);
    }

    [Fact]
    public void PlaceAndSizeSettingsShapeTheViewAndOtherPlayersSeeItThroughTheirZdo()
    {
        Wear("ashlands");
        Arrows(3);
        // Both settings change while the quiver is worn, and the view rebuilds within 0.3 s.
        Plugin.QuiverPlacement.Value = QuiverPlace.Back;
        Plugin.QuiverSize.Value = QuiverSizeChoice.Half;
        Host.Run(0.3f);
        Transform view = View(P);
        Assert.Equal(("potato_quiver:PotatoQuiver_ashlands.Back", "Spine2"), (view.name, view.parent.name));
        // Half size gives a local scale of 0.5, compared to three decimals.
        Assert.Equal(0.5f, view.localScale.x, 3);
        Assert.Equal(3, view.Cast<Transform>().Count(t => t.name == "arrow"));

        // Another player's model is built from what its owner wrote to its zdo.
        Player other = GameHost.Spawn("Player", new Vector3(5f, 0f, 0f)).GetComponent<Player>();
        Host.Frame();
        // The other player's model is driven only by its ZDO, so copying the five integer keys
        // from the local player's ZDO must reproduce the same view.
        ZDO mine = P.GetComponent<ZNetView>().GetZDO(), theirs = other.GetComponent<ZNetView>().GetZDO();
        foreach (string key in new[] { "potato_quiver", "potato_quiver_arrow", "potato_quiver_count", "potato_quiver_place", "potato_quiver_size" })
        {
            // ZDO keys are stored by their stable hash, so the reads use GetStableHashCode and Set
            // hashes the string itself.
            theirs.Set(key, mine.GetInt(key.GetStableHashCode()));
        }
        Host.Run(0.3f);
        Transform seen = View(other);
        Assert.Equal((view.name, "Spine2", 3), (seen.name, seen.parent.name, seen.Cast<Transform>().Count(t => t.name == "arrow")));
        Assert.Equal(view.localPosition, seen.localPosition);

        // Hidden placement removes the view entirely rather than hiding it.
        Plugin.QuiverPlacement.Value = QuiverPlace.Hidden;
        Host.Run(0.3f);
        Assert.Null(View(P));
        Plugin.QuiverPlacement.Value = QuiverPlace.LowerBack;
        Host.Run(0.3f);
        Assert.Equal(("potato_quiver:PotatoQuiver_ashlands.LowerBack", "Hips"), (View(P).name, View(P).parent.name));
    }

    [Fact]
    public void WornQuiverQuickensTheDrawAndItsArrowsFreezeAndSlow()
    {
        Wear("farnorth");
        P.EquipItem(Game.Give("Bow"));
        Arrows();
        Humanoid troll = Target();
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(0.4f);
        // The draw percentage is read while the mouse is still held, 0.4 s into the draw.
        Assert.Equal(P.m_attackDrawTime / 0.8f, P.GetAttackDrawPercentage(), 4);

        // Full draw of 0.8 s; the farnorth quiver adds 20 frost to the arrow's 44 pierce.
        Projectile arrow = Shoot(0.8f);
        Assert.Equal((44f, 20f), (arrow.m_damage.m_damage.m_pierce, arrow.m_damage.m_damage.m_frost));
        Host.Run(0.3f);
        // Single: the frost slow must be the troll's only status effect, lasting 2 s.
        StatusEffect slow = troll.GetSEMan().m_statusEffects.Single();
        Assert.Equal(("PotatoQuiverFrost", 2f), (slow.name, slow.m_ttl));
        Assert.True(troll.GetHealth() < troll.GetMaxHealth());
    }

    [Fact]
    public void OnlyTheCarapaceQuiverCutsHoldStamina()
    {
        P.EquipItem(Game.Give("Bow"));
        Arrows();
        // Wears the given tier, draws for 1.2 s, then measures how much stamina 50 further frames
        // of holding cost; it releases and removes the quiver so the next call starts without it.
        float Drain(string key)
        {
            ItemDrop.ItemData quiver = Wear(key);
            Host.SetKey(KeyCode.Mouse0, true);
            Host.Run(1.2f);
            float was = P.GetStamina();
            for (int i = 0; i < 50; i++)
            {
                Host.Frame();
            }
            Host.SetKey(KeyCode.Mouse0, false);
            Host.Run(0.5f);
            Inv.RemoveItem(quiver);
            return was - P.GetStamina();
        }
        Assert.Equal(4f, Drain("plains"), 3);
        // The mistlands tier lowers the hold drain from 4 to 3; the plains tier leaves it
        // unchanged.
        Assert.Equal(3f, Drain("mistlands"), 3);
    }

    [Fact]
    public void CharredQuiverCritsDoubleTheArrowAndFlashOnTheCreature()
    {
        // A fixed random seed makes the sequence of crits the same on every run.
        UnityEngine.Random.InitState(5);
        Wear("ashlands");
        P.EquipItem(Game.Give("Bow"));
        Arrows();
        Humanoid troll = Target();
        Projectile crit = null;
        // Keeps shooting for up to 60 shots until one carries CritMark.
        for (int i = 0; i < 60 && !crit; i++)
        {
            Projectile arrow = Shoot(0.9f);
            bool marked = arrow.GetComponent<Quivers.CritMark>();
            // A marked arrow has exactly twice the plain values: 88 pierce and 32 fire against 44
            // and 16.
            Assert.Equal(marked ? (88f, 32f) : (44f, 16f), (arrow.m_damage.m_damage.m_pierce, arrow.m_damage.m_damage.m_fire));
            crit = marked ? arrow : null;
            Host.Run(0.4f);
            // Health is refilled after each shot so the troll survives every attempt.
            troll.SetHealth(troll.GetMaxHealth());
        }
        Assert.NotNull(crit);
        // Exactly one crit effect may exist, and it must appear where the critical arrow is.
        GameObject flash = Object.FindObjectsOfType<TimedDestruction>().Single(t => t.name == "fx_crit(Clone)").gameObject;
        Assert.True(Vector3.Distance(flash.transform.position, crit.transform.position) < 0.01f);
    }

    [Fact]
    public void MeleeHitsGetNoQuiverBonus()
    {
        // Target stands 1.5 m away, within the axe's reach.
        P.EquipItem(Game.Give("AxeIron"));
        Humanoid troll = Target(z: 1.5f);
        float Swing()
        {
            float was = troll.GetHealth();
            P.StartAttack(null, false);
            Host.Run(1f);
            return was - troll.GetHealth();
        }
        float bare = Swing();
        Wear("swamp");
        // Melee damage must be identical with or without a worn quiver.
        Assert.Equal(bare, Swing());
    }
}
