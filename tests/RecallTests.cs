// Weapon recall: the Kraken Axe thrown by the local player is followed in flight and on the ground, marked, saved
// with the character, and called back to its slot and hand by the secondary attack.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Skill = Skills.SkillType;

namespace BelvoTec.Tests;

/// <summary>
/// Tests recall of the thrown Kraken Axe through the live game host. A throw is triggered with one
/// frame of the middle mouse button, and the axe is checked lying with a minimap pin, a beam and an
/// entry in the player's custom data. A second press calls it back into the grid cell (5, 2) and
/// into the right hand, charging stamina as the settings say. The constructor switches off creature
/// levels and champions so trolls have fixed health; Dispose restores them, restores the local
/// player, and destroys walls and leftover axe drops.
/// </summary>
[Collection("Game")]
public class RecallTests : IDisposable
{
    /// <summary>
    /// Key is the player's custom-data entry that records an axe lying in the world.
    /// </summary>
    private const string Axe = "potato_kraken_axe", Key = "BelvoTec.Thrown";
    private static Player P => Game.Player;
    private readonly List<GameObject> spawned = new();
    /// <summary>
    /// Saved before the constructor switches them off, so Dispose can restore them.
    /// </summary>
    private readonly bool levels = Plugin.CreatureLevels.Value, champions = Plugin.ChampionsOn.Value;

    public RecallTests()
    {
        Plugin.CreatureLevels.Value = false;
        Plugin.ChampionsOn.Value = false;
    }

    public void Dispose()
    {
        // The save test clears m_localPlayer; it is set back before anything else runs.
        Player.m_localPlayer = P;
        Host.SetKey(KeyCode.Mouse2, false);
        // 1.5 s lets an axe still on its way back arrive before cleanup.
        Host.Run(1.5f);
        spawned.ForEach(Object.Destroy);
        // A failed test may leave its axe lying; the recall forgets a drop that is gone.
        foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>().Where(d => d.name.StartsWith(Axe)))
        {
            // Removed through ZNetScene so the networked object goes away, not just its
            // GameObject.
            ZNetScene.instance.Destroy(drop.gameObject);
        }
        Host.Frame();
        Game.ResetPlayer();
        // Skill levels are cleared because tests set the Axes level directly.
        P.GetSkills().m_levels.Clear();
        Plugin.CreatureLevels.Value = levels;
        Plugin.ChampionsOn.Value = champions;
        Host.Frame();
    }

    /// <summary>The axe in hand, from a slot of its own.</summary>
    private static ItemDrop.ItemData Hold()
    {
        ItemDrop.ItemData axe = Game.Give(Axe);
        // A fixed cell makes the return to the original slot checkable through InHand.
        axe.m_gridPos = new Vector2i(5, 2);
        P.EquipItem(axe);
        return axe;
    }

    /// <summary>The axe thrown at a wall 8 m ahead, lying there a second later.</summary>
    private void ThrowAtWall()
    {
        Hold();
        // A 4 by 4 by 0.5 box collider centred 8 m ahead and 1 m up stops the throw; it is tracked
        // in spawned for Dispose.
        GameObject wall = new("wall");
        wall.transform.position = new Vector3(0f, 1f, 8f);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.5f);
        spawned.Add(wall);
        Press();
        // 1.2 s of play lets the axe hit the wall and come to rest.
        Host.Run(1.2f);
    }

    /// <summary>
    /// A single frame of middle mouse is one secondary attack: a throw with the axe in hand, a
    /// recall otherwise.
    /// </summary>
    private static void Press()
    {
        Host.SetKey(KeyCode.Mouse2, true);
        Host.Frame();
        Host.SetKey(KeyCode.Mouse2, false);
    }

    private static ItemDrop Lying() => Object.FindObjectsOfType<ItemDrop>().SingleOrDefault(d => d.name.StartsWith(Axe));
    private static Minimap.PinData Pin() => Minimap.instance.m_pins.SingleOrDefault(p => p.m_name == "Kraken Axe");
    private static LineRenderer Beam() => Lying()?.GetComponentInChildren<LineRenderer>();
    /// <summary>
    /// True only when the right-hand item is this axe and it sits back at (5, 2).
    /// </summary>
    private static bool InHand() => P.RightItem?.m_dropPrefab.name == Axe && P.RightItem.m_gridPos == new Vector2i(5, 2);

    [Fact]
    public void ThrownAxeLiesMarkedAndIsCalledBackToItsSlotAndHandForStaminaBySkill()
    {
        P.GetSkills().SetSkillLevel(Skill.Axes, 40f);
        ThrowAtWall();
        ItemDrop drop = Lying();
        Assert.True(drop && drop.transform.position.z > 7f);
        // The throw empties the inventory, since the axe was its only item.
        Assert.Empty(P.GetInventory().GetAllItems());
        Assert.Equal(drop.transform.position, Pin().m_pos);
        Assert.Equal(Plugin.BeamColor.Value, Beam().startColor);
        // The custom-data record holds the axe's cell as ":5:2:".
        Assert.Contains(":5:2:", P.m_customData[Key]);

        // The throw raised the skill to 41.
        float stamina = P.GetStamina();
        Press();
        Host.Run(1.5f);
        // The recall charges 15 stamina times 0.59 at this skill level, compared to three
        // decimals.
        Assert.Equal(stamina - 15f * 0.59f, P.GetStamina(), 3);
        Assert.True(InHand());
        Assert.False(Lying());
        Assert.Null(Pin());
        Assert.False(P.m_customData.ContainsKey(Key));
    }

    [Fact]
    public void LeftFlyingItTurnsBackAfter1_7SecondsAndStrikesEnemiesOnItsWayFor75Percent()
    {
        P.GetSkills().SetSkillLevel(Skill.Axes, 100f);
        ItemDrop.ItemData axe = Hold();
        // Lowering the ground height to -50 stops the axe landing, so it turns back in the air;
        // the value is restored in finally.
        float ground = ZoneSystem.instance.m_groundHeight;
        ZoneSystem.instance.m_groundHeight = -50f;
        try
        {
            Press();
            Projectile flying = null;
            // The flying projectile is the one whose spawn item is this axe, awaited for up to 50
            // frames.
            for (int frame = 0; frame < 50 && !flying; frame++)
            {
                Host.Frame();
                flying = Object.FindObjectsOfType<Projectile>().FirstOrDefault(p => p.m_spawnItem?.m_dropPrefab.name == Axe);
            }
            float thrown = Time.time;
            for (int frame = 0; frame < 150 && flying; frame++)
            {
                Host.Frame();
            }
            // The flight must end between 1.68 and 1.76 s after it was first seen.
            Assert.InRange(Time.time - thrown, 1.68f, 1.76f);
            Assert.False(Lying());
            Vector3 turn = Object.FindObjectsOfType<Transform>().Single(t => t.name == "BelvoTec return").position;
            // Spawns the troll halfway between the turning point and the origin, 1 m lower, so the
            // returning axe passes through it.
            GameObject troll = GameHost.Spawn("Troll", Vector3.Lerp(turn, Vector3.zero, 0.5f) + Vector3.down);
            spawned.Add(troll);
            Character target = troll.GetComponent<Character>();
            Host.Run(1.5f);
            // The pass-through hit does 75% of the axe's total damage, compared to one decimal.
            Assert.Equal(target.GetMaxHealth() - axe.GetDamage().GetTotalDamage() * 0.75f, target.GetHealth(), 1);
            Assert.True(InHand());
        }
        finally
        {
            ZoneSystem.instance.m_groundHeight = ground;
        }
    }

    [Fact]
    public void CallIsRefusedWithTooLittleStaminaAndFreeWithRecallUsesStaminaOff()
    {
        ThrowAtWall();
        // At 14 stamina the call is refused: the axe stays, stamina is unchanged, and the HUD's
        // stamina flash count rises by one.
        P.m_stamina = 14f;
        int flashes = Hud.instance.m_staminaFlashes;
        Press();
        Host.Run(1f);
        Assert.True(Lying());
        Assert.Equal(14f, P.GetStamina());
        Assert.Equal(flashes + 1, Hud.instance.m_staminaFlashes);

        Plugin.RecallStamina.Value = false;
        try
        {
            Press();
            Host.Run(1.5f);
            Assert.True(InHand());
            // With stamina cost off, the call succeeds and still takes nothing.
            Assert.Equal(14f, P.GetStamina());
        }
        finally
        {
            Plugin.RecallStamina.Value = true;
        }
    }

    [Fact]
    public void HandFullOrRecallOffLeavesTheSecondaryAttackToTheGameAndAThrowMadeWhileOffIsNotFollowed()
    {
        ThrowAtWall();
        ItemDrop.ItemData other = Game.Give("AxeIron");
        // With another weapon in the hand the press goes to the game, and the lying axe stays.
        P.EquipItem(other);
        Press();
        Host.Run(1f);
        Assert.True(Lying());
        P.UnequipItem(other);
        // With recall disabled the press does nothing for the axe either; re-enabling it lets the
        // next press call the axe back.
        Plugin.RecallEnabled.Value = false;
        try
        {
            Press();
            Host.Run(1f);
            Assert.True(Lying());
            Plugin.RecallEnabled.Value = true;
            Press();
            Host.Run(1.5f);
            Assert.True(InHand());

            Plugin.RecallEnabled.Value = false;
            // This throw happens while recall is off, so re-enabling afterwards creates no pin or
            // record, and a press doesn't recall it; the test then picks it up by hand.
            Press();
            Host.Run(1.2f);
            Assert.True(Lying());
            Plugin.RecallEnabled.Value = true;
            Host.Frame();
            Assert.Null(Pin());
            Assert.False(P.m_customData.ContainsKey(Key));
            Press();
            Host.Run(1f);
            Assert.True(Lying());
            P.Pickup(Lying().gameObject);
        }
        finally
        {
            Plugin.RecallEnabled.Value = true;
        }
    }

    [Fact]
    public void MarkersFollowTheirSettings()
    {
        ThrowAtWall();
        try
        {
            // Pin and beam follow their settings within a frame; switching them back on recreates
            // both, and the beam takes the new colour as its start and fades to alpha 0 at its
            // end.
            Plugin.RecallPin.Value = false;
            Plugin.Beam.Value = false;
            Host.Frame();
            Assert.Null(Pin());
            Host.Frame();
            Assert.Null(Beam());
            Plugin.RecallPin.Value = true;
            Plugin.Beam.Value = true;
            Plugin.BeamColor.Value = Color.red;
            Host.Frame();
            Assert.NotNull(Pin());
            Assert.Equal(Color.red, Beam().startColor);
            Assert.Equal(0f, Beam().endColor.a);
        }
        finally
        {
            Plugin.RecallPin.Value = Plugin.Beam.Value = true;
            Plugin.BeamColor.Value = (Color)Plugin.BeamColor.DefaultValue;
            // The final press calls the axe back so Dispose finds nothing left lying.
            Press();
        }
    }

    [Fact]
    public void ThrowsAreKeptInTheCharacterAcrossSessionsAndPickingOneUpEndsIt()
    {
        ThrowAtWall();
        ZPackage save = new();
        // Saves the character, clears its custom data and local-player status, then loads the
        // save: the restored record must put the pin back on the lying axe.
        P.Save(save);
        P.m_customData.Clear();
        Player.m_localPlayer = null;
        Host.Frame();
        save.SetPos(0);
        P.Load(save);
        Player.m_localPlayer = P;
        Host.Frame();
        Assert.Equal(Lying().transform.position, Pin().m_pos);

        Host.Run(0.5f);
        // Picking the axe up by hand ends the record and the pin, and the axe is equipped again.
        Assert.True(P.Pickup(Lying().gameObject));
        Host.Frame();
        Assert.Null(Pin());
        Assert.False(P.m_customData.ContainsKey(Key));
        Assert.Equal(Axe, P.RightItem?.m_dropPrefab.name);
    }
}
