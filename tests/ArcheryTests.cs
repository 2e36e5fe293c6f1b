// Archery (jobs 25 to 32): bow zoom, draw cancel, arrow speed and drop, arrow pickup, wooden arrows anywhere, bow kick,
// nocked arrow and crouch draw, driven through the keys and frames as the game would.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BelvoTec.Tests;

/// <summary>
/// Sharing the "Game" collection keeps these tests from running in parallel with the others in it,
/// since they all drive the one player and the same settings; xUnit builds the class afresh for
/// each test and calls Dispose after it.
/// </summary>
[Collection("Game")]
public sealed class ArcheryTests : IDisposable
{
    private static Player P => Game.Player;
    /// <summary>
    /// Every archery setting a test may change. Dispose writes saved back index by index, so saved
    /// must stay in the same order as this array.
    /// </summary>
    private static readonly ConfigEntryBase[] Settings =
    [
        Plugin.BowZoom, Plugin.BowZoomBreath, Plugin.BowZoomStrength, Plugin.BowDrawCancel, Plugin.ArrowSpeed, Plugin.ArrowDrop,
        Plugin.ArrowPickup, Plugin.ArrowPickupChances, Plugin.WoodenArrowsAnywhere, Plugin.BowKick, Plugin.NockedArrow, Plugin.CrouchDraw,
    ];
    /// <summary>
    /// Field initializers run when the instance is built, before the test body, so this holds the
    /// values from before the test changed anything.
    /// </summary>
    private readonly object[] saved = Settings.Select(s => s.BoxedValue).ToArray();
    /// <summary>
    /// The zoom test raises the bow skill to 100, so Dispose puts this value back.
    /// </summary>
    private readonly float bowSkill = P.GetSkillLevel(Skills.SkillType.Bows);
    /// <summary>
    /// Projectiles and drops already in the scene when the test starts. New&lt;T&gt; leaves these
    /// out, so asserts and cleanup only see what this test produced.
    /// </summary>
    private readonly HashSet<Object> before = new(Object.FindObjectsOfType<Projectile>().Concat<Object>(Object.FindObjectsOfType<ItemDrop>()));
    /// <summary>
    /// Walls built by Wall, destroyed in Dispose.
    /// </summary>
    private readonly List<GameObject> made = [];

    /// <summary>
    /// Releases every key a test may hold, then runs a second of frames so any draw, block, zoom or
    /// crouch winds down. Only then are the settings restored and the player, station, skill and
    /// animation triggers reset. Last, everything the test spawned is destroyed.
    /// </summary>
    public void Dispose()
    {
        foreach (KeyCode key in new[] { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2, KeyCode.E })
        {
            Host.SetKey(key, false);
        }
        // Press(KeyCode.LeftControl) toggles crouch in two tests, and clearing the toggle keeps
        // the next test standing.
        P.m_crouchToggled = false;
        Host.Run(1f);
        for (int i = 0; i < Settings.Length; i++)
        {
            Settings[i].BoxedValue = saved[i];
        }
        Game.ResetPlayer();
        P.m_currentStation = null;
        P.GetSkills().SetSkillLevel(Skills.SkillType.Bows, bowSkill);
        // The crouch tests inspect these triggers for bow_fire, so none may carry over.
        P.GetComponent<ZSyncAnimation>().m_triggers.Clear();
        foreach (Object o in New<Projectile>().Concat<Object>(New<ItemDrop>()))
        {
            Object.Destroy(((Component)o).gameObject);
        }
        made.ForEach(Object.Destroy);
        // Unity runs Object.Destroy at the end of the frame, so one frame is needed before the
        // next test scans the scene.
        Host.Frame();
    }

    /// <summary>
    /// Rescans the scene on every call, so a destroyed object drops out once its frame has passed,
    /// and anything in before never shows up.
    /// </summary>
    private IEnumerable<T> New<T>() where T : Object => Object.FindObjectsOfType<T>().Where(o => !before.Contains(o));

    /// <summary>
    /// Equips the weapon and then the ammo, with the stack set to exactly 50. The draw-cancel and
    /// pickup tests count against that 50. The frame lets the equip settle before keys go down, and
    /// the ammo item is returned so its stack can be watched.
    /// </summary>
    private static ItemDrop.ItemData Arm(string weapon = "Bow", string ammo = "ArrowWood")
    {
        P.EquipItem(Game.Give(weapon));
        ItemDrop.ItemData arrows = Game.Give(ammo);
        arrows.m_stack = 50;
        P.EquipItem(arrows);
        Host.Frame();
        return arrows;
    }

    /// <summary>
    /// A tap held down for exactly one frame. The release only takes effect on whatever frame the
    /// caller runs next.
    /// </summary>
    private static void Press(KeyCode key)
    {
        Host.SetKey(key, true);
        Host.Frame();
        Host.SetKey(key, false);
    }

    // Draws for a while, lets go and returns the arrow shot.
    private Projectile Shoot(float draw = 1.1f)
    {
        // Arrows already flying, so the new one can be told apart. SingleOrDefault gives null when
        // the release fired nothing and throws if two appeared.
        Projectile[] flying = Object.FindObjectsOfType<Projectile>();
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(draw);
        Host.SetKey(KeyCode.Mouse0, false);
        // The new arrow is looked for after a single frame following the release.
        Host.Frame();
        return Object.FindObjectsOfType<Projectile>().Except(flying).SingleOrDefault();
    }

    /// <summary>
    /// Builds a 6 × 4 × 0.5 m box centred 1.5 m up at the given z. For z = 4 its near face is at
    /// 3.75, and the pickup test finds the dropped arrow at 3.45, 0.3 m short of it.
    /// </summary>
    private void Wall(float z)
    {
        GameObject wall = new("wall");
        wall.transform.position = new Vector3(0f, 1.5f, z);
        wall.AddComponent<BoxCollider>().size = new Vector3(6f, 4f, 0.5f);
        made.Add(wall);
    }

    // What became of an arrow that struck: the item it dropped, "lost" (stuck a minute, darkened) or "stays" (the game's own).
    private string Landing(Projectile arrow)
    {
        // Gives the hit 0.2 s to turn into a drop or a stuck arrow.
        Host.Run(0.2f);
        // Any new drop counts as the outcome. It is destroyed so the next shot's Landing doesn't
        // find it again.
        ItemDrop drop = New<ItemDrop>().FirstOrDefault();
        if (drop)
        {
            Object.Destroy(drop.gameObject);
            // Unity names instances after their prefab with "(Clone)" added, so stripping it
            // leaves the prefab name the cases compare against.
            return drop.name.Replace("(Clone)", "");
        }
        // With no drop, the arrow must still exist and have hit; a miss fails here.
        Assert.True(arrow && arrow.m_didHit);
        bool dark = arrow.GetComponentInChildren<MeshRenderer>().sharedMaterial.color == Color.black;
        // A black arrow must carry the 60 s stay and any other must not. This pairing is what
        // separates "lost" from the game's own "stays".
        Assert.Equal(dark, arrow.m_stayTTL == 60f);
        return dark ? "lost" : "stays";
    }

    private static float Fov => GameCamera.instance.m_camera.fieldOfView;
    /// <summary>
    /// Null when no object of that name exists, for example with breath off.
    /// </summary>
    private static AudioSource Breath => GameObject.Find("BelvoTec breath")?.GetComponent<AudioSource>();
    /// <summary>
    /// Null when nothing is nocked, which the tests read as false.
    /// </summary>
    private static Transform Nocked => P.m_visEquipment.m_rightHand.Find("BelvoTec nocked arrow");

    [Fact]
    public void BowZoomNarrowsTheViewWithTheDrawStaysForTheNextShotAndBreathes()
    {
        // At strength 4, the 65° view narrows to 65 / 4 = 16.25°.
        Plugin.BowZoomStrength.Value = 4f;
        P.GetSkills().SetSkillLevel(Skills.SkillType.Bows, 100f);
        Arm();
        // Both keys are down. On its own the zoom key blocks, but mid-draw the test expects zoom
        // and no block.
        Host.SetKey(KeyCode.Mouse1, true);
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(0.5f);
        Assert.Equal(65f / 4f, Fov, 0.01f);
        Assert.True(P.IsDrawingBow());
        Assert.False(P.IsBlocking());
        Assert.True(Breath.isPlaying);
        Assert.Equal("potato_breath_in", Breath.clip.name);
        // After the release the view stays zoomed for 1.9 s, ready for the next shot, and is back
        // at 65° by 2.4 s. The zoom key, still held, then blocks.
        Host.SetKey(KeyCode.Mouse0, false);
        Host.Run(1.9f);
        Assert.Equal(65f / 4f, Fov, 0.01f);
        Host.Run(0.5f);
        Assert.Equal(65f, Fov);
        Assert.Equal("potato_breath_out", Breath.clip.name);
        Assert.True(P.IsBlocking());
    }

    [Fact]
    public void ZoomKeyGuardsWhenNotDrawingOrWhenZoomIsOffAndBreathCanBeOff()
    {
        // The zoom key alone, with no draw, only blocks and leaves the view at 65°.
        Arm();
        Host.SetKey(KeyCode.Mouse1, true);
        Host.Run(0.3f);
        Assert.True(P.IsBlocking());
        Assert.Equal(65f, Fov);
        Host.SetKey(KeyCode.Mouse1, false);
        Host.Run(1.2f);

        // With zoom off, pressing the zoom key mid-draw ends the draw and blocks instead.
        Plugin.BowZoom.Value = false;
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(0.5f);
        Host.SetKey(KeyCode.Mouse1, true);
        Host.Run(0.5f);
        Assert.False(P.IsDrawingBow());
        Assert.True(P.IsBlocking());
        Assert.Equal(65f, Fov);
        Host.SetKey(KeyCode.Mouse0, false);
        Host.SetKey(KeyCode.Mouse1, false);
        Host.Run(0.5f);

        // With breath off the view still narrows. No breath may play, and the source may not exist
        // at all, hence the null check.
        Plugin.BowZoom.Value = true;
        Plugin.BowZoomBreath.Value = false;
        Host.SetKey(KeyCode.Mouse1, true);
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(1f);
        Assert.True(Fov < 60f);
        Assert.False(Breath && Breath.isPlaying);
    }

    [Fact]
    public void DrawCancelLetsTheDrawDownWithoutAShotUntilAttackIsLetGo()
    {
        ItemDrop.ItemData arrows = Arm();
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(0.5f);
        // The cancel key is tapped while attack stays held. The draw and the bow_aim flag both
        // drop at once and stay down.
        Press(Plugin.BowDrawCancelKey.Value);
        Assert.False(P.IsDrawingBow());
        Assert.False(P.GetComponent<ZSyncAnimation>().GetBool("bow_aim"));
        Host.Run(0.5f);
        Assert.False(P.IsDrawingBow());
        // Letting go of attack after a cancel fires nothing and spends no arrow, so the stack is
        // still 50.
        Host.SetKey(KeyCode.Mouse0, false);
        Host.Run(0.3f);
        Assert.Empty(New<Projectile>());
        Assert.Equal(50, arrows.m_stack);
        // A fresh press of attack draws again.
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(0.3f);
        Assert.True(P.IsDrawingBow());
    }

    [Fact]
    public void ArrowsLeaveTheBowHandAtArrowSpeedWithoutSpreadAimedHighAndFallWithArrowDrop()
    {
        Plugin.ArrowSpeed.Value = 100;
        Plugin.ArrowDrop.Value = 20;
        Arm();
        Projectile arrow = Shoot();
        // The arrow starts exactly at the bow hand.
        Assert.True((P.m_visEquipment.m_leftHand.position - arrow.transform.position).magnitude < 0.001f);
        // 100 m/s of the bow and the arrow's own 10, along the aim lifted by 0.05.
        Vector3 expected = new Vector3(0f, 0.05f, 1f).normalized * 110f;
        Assert.True((arrow.m_vel - expected).magnitude < 0.01f, arrow.m_vel.ToString());
        // Gravity takes the ArrowDrop value as it stands.
        Assert.Equal(20f, arrow.m_gravity);

        // Aiming nearly straight down, the arrow leaves from in front of the attack origin instead.
        Host.Run(0.4f);
        P.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
        Transform me = P.transform, origin = Utils.FindChild(me, "LeftHand");
        arrow = Shoot();
        // The spawn point expected here is the LeftHand child plus 0.7 m forward and 0.1 m right.
        // With the settings off, the last test finds 0.3 m forward instead.
        Assert.True((arrow.transform.position - (origin.position + me.forward * 0.7f + me.right * 0.1f)).magnitude < 0.001f);
    }

    [Fact]
    public void CrossbowBoltsComeBackByTheOddsButKeepTheGamesSpeedAndDrop()
    {
        // Only BoltBone is listed, at chance 1, so the bolt must come back as an item.
        Plugin.ArrowPickupChances.Value = "BoltBone=1";
        Wall(12f);
        Arm("CrossbowArbalest", "BoltBone");
        // A tap, then 3.5 s, before the measured shot. Shoot then holds attack for only 0.02 s.
        Press(KeyCode.Mouse0);
        Host.Run(3.5f);
        Projectile bolt = Shoot(0.02f);
        // For bolts, the game's own 210 m/s and gravity of 3 hold whatever ArrowSpeed and
        // ArrowDrop say.
        Assert.Equal(210f, bolt.m_vel.magnitude, 0.01f);
        Assert.Equal(3f, bolt.m_gravity);
        Assert.Equal("BoltBone", Landing(bolt));
    }

    [Fact]
    public void ArrowPickupDropsTheArrowWhereItStrikesOrLeavesItStuckAMinuteDarkened()
    {
        Plugin.ArrowPickupChances.Value = "ArrowWood=1";
        Wall(4f);
        ItemDrop.ItemData arrows = Arm();
        // At chance 1, the arrow becomes a pickable ArrowWood drop 0.3 m short of the wall face at
        // 3.75, and the projectile is gone.
        Shoot();
        Host.Run(0.2f);
        ItemDrop drop = New<ItemDrop>().Single();
        Assert.Equal("$item_arrowwood", drop.m_itemData.m_shared.m_name);
        Assert.Equal(3.45f, drop.transform.position.z, 0.01f);
        Assert.Empty(New<Projectile>());
        // Picking it up brings the count back to 50: the 49 left in the stack plus the one
        // returned.
        Assert.True(P.Pickup(drop.gameObject, true, false));
        Assert.Equal(50, P.GetInventory().CountItems("$item_arrowwood"));

        // At chance 0 the arrow stays stuck and darkened.
        Plugin.ArrowPickupChances.Value = "ArrowWood=0";
        Projectile arrow = Shoot();
        Assert.Equal("lost", Landing(arrow));
        // Only the shot arrow is darkened; the prefab's projectile keeps its colour.
        Assert.NotEqual(Color.black, ObjectDB.instance.GetItemPrefab("ArrowWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.color);
        // The arrow still exists after 59 s and is gone a second later, matching the 60 s stay
        // that Landing checked.
        Host.Run(59f, 0.5f);
        Assert.True(arrow);
        Host.Run(1f, 0.5f);
        Assert.False(arrow);
    }

    [Fact]
    public void PickupChancesAreReadByNameWithoutCaseClampedLaterWinningWithReplacementsAndWarnings()
    {
        Wall(4f);
        Arm();
        (string list, string outcome)[] cases =
        [
            ("ArrowWood=0;arrowwood=2; ", "ArrowWood"),
            ("ArrowFlint=1;ARROWWOOD=1>ArrowFlint", "ArrowFlint"),
            ("ArrowWood=-3", "lost"),
            ("ArrowWood=1;ArrowWood=often;junk", "ArrowWood"),
            ("ArrowFlint=1", "stays"),
            ("ArrowWood=1>NoSuchArrow", "stays"),
        ];
        // Each list shows one rule. Names match without regard to case, and a later entry wins:
        // arrowwood=2 beats ArrowWood=0, and 2 counts as certain. A ">" returns a different item.
        // A negative chance counts as none. An entry without a number is left out with a warning,
        // while the good entry stands. A list naming only other arrows, or an unknown replacement
        // item, leaves the arrow to the game.
        foreach ((string list, string outcome) in cases)
        {
            Plugin.ArrowPickupChances.Value = list;
            string got = Landing(Shoot());
            Assert.True(outcome == got, list + " -> " + got);
            Host.Run(0.4f);
        }
        Assert.Contains("Arrow pickup chances: \"ArrowWood=often\" has no number after =; left out.", Game.Log.ToString());
        Assert.Contains("Arrow pickup chances: the game has no item NoSuchArrow.", Game.Log.ToString());

        // With ArrowPickup off, even chance 1 leaves the arrow to the game.
        Plugin.ArrowPickup.Value = false;
        Plugin.ArrowPickupChances.Value = "ArrowWood=1";
        Assert.Equal("stays", Landing(Shoot()));
    }

    [Fact]
    public void WoodenArrowsAreMadeWithoutAStationInSevenSeconds()
    {
        InventoryGui gui = InventoryGui.instance;
        gui.UpdateCraftingPanel();
        // The recipe named by Archery.WoodRecipe is offered with no station nearby.
        Recipe recipe = gui.m_availableRecipes.Single(r => r.name == Archery.WoodRecipe);
        Assert.False(recipe.m_craftingStation);
        Assert.Equal(("ArrowWood", 20), (recipe.m_item.name, recipe.m_amount));
        // 8 wood is given, and all of it is used by the one craft.
        Game.Give("Wood").m_stack = 8;
        gui.m_selectedRecipe = recipe;
        gui.OnCraftPressed();
        // Nothing exists at 6.9 s and the 20 arrows exist at 7.1 s, so the craft takes seven
        // seconds.
        Host.Run(6.9f);
        Assert.Equal(0, P.GetInventory().CountItems("$item_arrowwood"));
        Host.Run(0.2f);
        Assert.Equal(20, P.GetInventory().CountItems("$item_arrowwood"));
        Assert.Equal(0, P.GetInventory().CountItems("$item_wood"));

        // At a station it isn't listed, and the next craft takes the game's own time.
        Recipe vanilla = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.name == "ArrowWood" && r.m_craftingStation);
        P.m_currentStation = vanilla.m_craftingStation;
        gui.UpdateCraftingPanel();
        Assert.Contains(vanilla, gui.m_availableRecipes);
        Assert.DoesNotContain(recipe, gui.m_availableRecipes);
        Game.Give("Wood").m_stack = 8;
        gui.m_selectedRecipe = vanilla;
        gui.OnCraftPressed();
        // The game's own recipe keeps its 2 s craft.
        Assert.Equal(2f, gui.m_craftDuration);
        Host.Run(2.1f);

        P.m_currentStation = null;
        // With the setting off, the stationless recipe is no longer listed.
        Plugin.WoodenArrowsAnywhere.Value = false;
        gui.UpdateCraftingPanel();
        Assert.DoesNotContain(recipe, gui.m_availableRecipes);
    }

    [Fact]
    public void BowKickRunsTheUnarmedSecondaryAttack()
    {
        Arm();
        // The middle button starts the unarmed weapon's kick, while the bow stays the equipped
        // weapon.
        Press(KeyCode.Mouse2);
        Assert.Equal("kick", P.m_currentAttack?.m_attackAnimation);
        Assert.Same(P.m_unarmedWeapon.m_itemData, P.m_currentAttack.GetWeapon());
        Assert.Equal("$item_bow", P.GetCurrentWeapon().m_shared.m_name);
    }

    [Fact]
    public void BowKickHoldsOffTheDrawAndNeverStartsMidDraw()
    {
        Arm();
        // After a kick, holding attack doesn't draw within 0.5 s but does by 1 s.
        Press(KeyCode.Mouse2);
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(0.5f);
        Assert.False(P.IsDrawingBow());
        Host.Run(0.5f);
        Assert.True(P.IsDrawingBow());
        // A kick pressed mid-draw is ignored: the draw goes on and no attack starts.
        Press(KeyCode.Mouse2);
        Host.Run(0.2f);
        Assert.True(P.IsDrawingBow());
        Assert.False(P.InAttack());
    }

    [Fact]
    public void NockedArrowShowsOnTheStringWhileDrawing()
    {
        Arm();
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(0.3f);
        Transform nocked = Nocked;
        // The nocked arrow holds only the arrow's visual and trail copies.
        Assert.Equal(new[] { "visual(Clone)", "trail(Clone)" }, nocked.Find("arrow").Cast<Transform>().Select(t => t.name));
        // It contains no Collider, Behaviour or TrailRenderer, so the copy is only a model.
        Assert.DoesNotContain(nocked.GetComponentsInChildren<Component>(true), c => c is Collider or Behaviour or TrailRenderer);
        Vector3 right = P.m_visEquipment.m_rightHand.position, along = P.m_visEquipment.m_leftHand.position - right;
        Assert.True((nocked.position - right).magnitude < 0.011f);
        // It sits within 0.011 m of the right hand and points 5.5° to 6.5° off the line to the
        // left hand.
        Assert.InRange(Vector3.Angle(nocked.forward, along), 5.5f, 6.5f);

        // Another arrow put on mid-draw is nocked in its place; carapace arrows are turned around.
        P.EquipItem(Game.Give("ArrowCarapace"));
        Host.Frame();
        Assert.NotSame(nocked, Nocked);
        Assert.Equal(180f, Nocked.Find("arrow").localEulerAngles.y, 0.01f);
        // Exactly one nocked arrow stays under the hand, so the old one was replaced rather than
        // joined.
        Assert.Single(P.m_visEquipment.m_rightHand.Cast<Transform>(), t => t.name == "BelvoTec nocked arrow");
        Host.SetKey(KeyCode.Mouse0, false);
        Host.Frame();
        // Releasing removes it within a frame.
        Assert.False(Nocked);
    }

    [Fact]
    public void CrouchDrawKeepsTheCrouchWithTheBowRaisedAndRecoilsInsteadOfBowFire()
    {
        Arm();
        Animator animator = P.GetComponentInChildren<Animator>();
        ZSyncAnimation zanim = P.GetComponent<ZSyncAnimation>();
        // Cleared so the bow_fire check only sees this shot's triggers.
        zanim.m_triggers.Clear();
        Press(KeyCode.LeftControl);
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(1.1f);
        Assert.True(zanim.GetBool("crouching"));
        // While crouched and drawing, layer 1 plays the bow aim idle.
        Assert.Equal("Bow Aim Idle 01", animator.GetCurrentAnimatorClipInfo(1).Single().clip.name);
        Host.SetKey(KeyCode.Mouse0, false);
        Host.Frame();
        Assert.Single(New<Projectile>());
        // The shot leaves without the bow_fire trigger, layer 1 plays the recoil clip, and the
        // crouch holds.
        Assert.DoesNotContain("bow_fire", zanim.m_triggers);
        Assert.Equal("Bow Aim Recoil", animator.GetCurrentAnimatorClipInfo(1).Single().clip.name);
        Assert.True(zanim.GetBool("crouching"));
        Host.Run(1f);
        // A second later layer 1 reports a clip named None, and the override for Charge Staff Loop
        // is a clip of that same name.
        Assert.Equal("None", animator.GetCurrentAnimatorClipInfo(1).Single().clip.name);
        Assert.Equal("Charge Staff Loop", ((AnimatorOverrideController)animator.runtimeAnimatorController)["Charge Staff Loop"].name);
    }

    [Fact]
    public void WithTheArcherySettingsOffTheGameKeepsItsOwnWays()
    {
        // Every archery setting is turned off, and speed and drop are set to 0.
        Plugin.BowDrawCancel.Value = Plugin.NockedArrow.Value = Plugin.CrouchDraw.Value = Plugin.BowKick.Value = Plugin.ArrowPickup.Value = false;
        Plugin.ArrowSpeed.Value = Plugin.ArrowDrop.Value = 0;
        Wall(4f);
        Arm();
        Transform me = P.transform, origin = Utils.FindChild(me, "LeftHand");
        // With kick off, the middle button starts no attack.
        Press(KeyCode.Mouse2);
        Assert.False(P.InAttack());
        P.GetComponent<ZSyncAnimation>().m_triggers.Clear();
        Press(KeyCode.LeftControl);
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(0.5f);
        // With cancel off, the draw goes on. With crouch draw off, drawing stands the player up.
        // With nocked arrow off, nothing is nocked.
        Press(Plugin.BowDrawCancelKey.Value);
        Assert.True(P.IsDrawingBow());
        Assert.False(P.GetComponent<ZSyncAnimation>().GetBool("crouching"));
        Assert.False(Nocked);
        // Attack is already held, so this 0.6 s adds to the 0.5 s before it for a 1.1 s draw.
        Projectile arrow = Shoot(0.6f);
        Assert.Contains("bow_fire", P.GetComponent<ZSyncAnimation>().m_triggers);
        // These are the game's own results: bow_fire, a spawn 0.3 m forward and 0.1 m right of
        // LeftHand, 70 m/s, gravity 5, and an arrow that stays.
        Assert.True((origin.position + me.forward * 0.3f + me.right * 0.1f - arrow.transform.position).magnitude < 0.001f);
        Assert.Equal(70f, arrow.m_vel.magnitude, 0.01f);
        Assert.Equal(5f, arrow.m_gravity);
        Assert.Equal("stays", Landing(arrow));
    }
}
