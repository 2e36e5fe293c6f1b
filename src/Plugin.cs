/*
 * Sets up the plugin when BepInEx loads it. Awake binds every config entry, most of them
 * server-set, and copies two settings from another mod's config file when this plugin's file lacks
 * the combat section. It then applies Harmony patches from the nested types of the feature
 * classes, leaves the creature classes out when Creatures.StandAside is true, and patches a few
 * stand-alone types. Each patch class is applied on its own, so one that fails is logged and the
 * rest still load. Last it adds the Recall component, sets the asset folder and registers the
 * custom items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace BelvoTec;

/// <summary>
/// Jotunn is a hard dependency, so BepInEx loads it first. The soft dependencies only make this
/// plugin load after those mods when they are present, and it still loads without them.
/// </summary>
[BepInPlugin(Id, "BelvoTec", Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("org.bepinex.plugins.creaturelevelcontrol", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("randyknapp.mods.equipmentandquickslots", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// This is the plugin GUID. It is also the Harmony instance id in Awake and gives BepInEx's
    /// config file its name, so changing it starts a fresh config file.
    /// </summary>
    public const string Id = "potato.fighter";
    public const string Version = "1.3.0";
    internal const bool TestBuild = false;
    private const string WeaponSection = "1 - Weapons";
    private const string CombatSection = "2 - Combat";
    private const string CreatureSection = "3 - Creatures";
    private const string ArcherySection = "4 - Archery";
    /// <summary>
    /// The static handles below stay null until Awake assigns them. Code that reads them before the
    /// plugin has woken gets null.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static readonly HashSet<string> OwnWeapons = new();
    internal static ConfigEntry<bool> RecallEnabled = null!;
    internal static ConfigEntry<bool> RecallPin = null!;
    internal static ConfigEntry<bool> Beam = null!;
    internal static ConfigEntry<bool> AttackCancelEnabled = null!;
    internal static ConfigEntry<bool> KeepFastShots = null!;
    internal static ConfigEntry<bool> FastSwapEnabled = null!;
    internal static ConfigEntry<bool> FastSwapSprint = null!;
    internal static ConfigEntry<bool> FastSwapAttack = null!;
    internal static ConfigEntry<int> FastSwapStamina = null!;
    internal static ConfigEntry<Color> BeamColor = null!;
    internal static ConfigEntry<int> ExplosionSize = null!;
    internal static ConfigEntry<bool> RecallStamina = null!;
    internal static ConfigEntry<bool> CreatureLevels = null!;
    internal static ConfigEntry<int> CreatureMaxStars = null!;
    internal static ConfigEntry<int> CreatureStarChance = null!;
    internal static ConfigEntry<int> CreatureModifierChance = null!;
    internal static ConfigEntry<int> OffspringModifierChance = null!;
    internal static ConfigEntry<int> ChampionChance = null!;
    internal static ConfigEntry<int> ChampionBandSmallest = null!;
    internal static ConfigEntry<int> ChampionBandLargest = null!;
    /// <summary>
    /// This is the full recall cost at skill 0: the 15 quoted in the description of the Recall uses
    /// stamina entry.
    /// </summary>
    internal const float RecallStaminaCost = 15f;
    internal static ConfigEntry<bool> ChampionsOn = null!;
    internal static ConfigEntry<bool> ChampionEffects = null!;
    internal static ConfigEntry<bool> ChampionBands = null!;
    internal static ConfigEntry<bool> CrossbowsStayLoaded = null!;
    internal static ConfigEntry<QuiverPlace> QuiverPlacement = null!;
    internal static ConfigEntry<QuiverSizeChoice> QuiverSize = null!;
    internal static ConfigEntry<bool> BowZoom = null!;
    internal static ConfigEntry<bool> BowZoomBreath = null!;
    internal static ConfigEntry<bool> BowDrawCancel = null!;
    internal static ConfigEntry<bool> ArrowPickup = null!;
    internal static ConfigEntry<bool> WoodenArrowsAnywhere = null!;
    internal static ConfigEntry<bool> BowKick = null!;
    internal static ConfigEntry<bool> NockedArrow = null!;
    internal static ConfigEntry<bool> CrouchDraw = null!;
    internal static ConfigEntry<KeyCode> BowZoomKey = null!;
    internal static ConfigEntry<KeyCode> BowDrawCancelKey = null!;
    internal static ConfigEntry<float> BowZoomStrength = null!;
    internal static ConfigEntry<int> ArrowSpeed = null!;
    internal static ConfigEntry<int> ArrowDrop = null!;
    internal static ConfigEntry<string> ArrowPickupChances = null!;

    /// <summary>
    /// This single Harmony instance, keyed by Id, applies every patch class through Patch.
    /// </summary>
    private Harmony harmony = null!;

    private void Awake()
    {
        // Log is assigned first so that Patch, Read and the warnings later in Awake can write to
        // it.
        Log = Logger;

        // One attribute object is shared by every server-set entry and marks it admin-only, so
        // Jotunn takes its value from the server instead of the local file.
        ConfigurationManagerAttributes serverSetting = new() { IsAdminOnly = true };
        RecallEnabled = Config.Bind(WeaponSection, "Weapon recall", true, new ConfigDescription(
            "After a throw, the throw button (middle mouse, or the gamepad's) calls a thrown weapon back to the hotbar slot it came from, " +
            "while the hand it was thrown from is empty. Set by the server.", null, serverSetting));
        RecallStamina = Config.Bind(WeaponSection, "Recall uses stamina", true, new ConfigDescription(
            "Calling a weapon back costs stamina: 15 at skill 0 in the weapon's own skill (Axes for an axe), less as the skill grows, nothing at 100. " +
            "Off: free. Set by the server.", null, serverSetting));
        // Entries bound without the admin attribute, like this one, stay per-player and come from
        // the local file only.
        RecallPin = Config.Bind(WeaponSection, "Recall map pin", true, "Mark a thrown weapon on the map until it's back in your hands.");
        Beam = Config.Bind(WeaponSection, "Light beam", true, "Show a beam of light over a thrown weapon lying on the ground.");
        BeamColor = Config.Bind(WeaponSection, "Light beam color", new Color(1f, 0.85f, 0.45f, 0.85f), "The beam's colour. Its alpha is how strong the beam is at the bottom; it fades out towards the top.");
        // A config file without the combat section is new or older than it; settings are then carried over from Potato Tweaks.
        bool hadConfig = File.Exists(Config.ConfigFilePath) && File.ReadAllText(Config.ConfigFilePath).Contains("[" + CombatSection + "]");
        // The file check just above runs before this first combat entry is bound, so it sees the
        // file as it stood at start. Its result decides whether CarryOverFromTweaks runs once
        // every entry exists.
        AttackCancelEnabled = Config.Bind(CombatSection, "Attack cancel", true, new ConfigDescription(
            "Pressing block during an attack's windup or recovery abandons the attack and raises the guard at once, so you can parry mid-swing. A hit " +
            "the swing hasn't reached never lands; stamina already paid and a hit already dealt stay. Cancelling never lets you attack faster. Set by the server.", null, serverSetting));
        KeepFastShots = Config.Bind(CombatSection, "Keep fast bow shots", true,
            new ConfigDescription("With a fast draw (high Bows skill, Quick Draw), letting go of a fully drawn arrow before the last shot's animation ends no longer loses the shot: the arrow stays drawn and flies as soon as the bow can fire. Blocking, switching weapons or dying before then cancels it without using an arrow."));
        FastSwapEnabled = Config.Bind(CombatSection, "Fast swap", true, new ConfigDescription(
            "Switching weapons, shields, torches and tools, and sheathing or drawing with R, no longer slows you from a run to a walk. " +
            "Armor keeps its normal equip time. Off by itself when Skarif's FastSwap is installed. Set by the server.", null, serverSetting));
        FastSwapSprint = Config.Bind(CombatSection, "Fast swap while sprinting", false, new ConfigDescription(
            "A weapon switch made while sprinting goes ahead instead of being cancelled by the sprint, for the stamina in Fast swap stamina while sprinting. " +
            "Needs Fast swap. Set by the server.", null, serverSetting));
        // AcceptableValueRange keeps this between 0 and 50, and BepInEx clamps an out-of-range
        // value read from the file. At 10, a sprinter with 9 stamina cannot switch.
        FastSwapStamina = Config.Bind(CombatSection, "Fast swap stamina while sprinting", 10, new ConfigDescription(
            "Stamina a weapon switch or sheathing costs while sprinting on the ground, with Fast swap while sprinting on. Without that much stamina, " +
            "the switch doesn't happen. 0: free. Set by the server.", new AcceptableValueRange<int>(0, 50), serverSetting));
        FastSwapAttack = Config.Bind(CombatSection, "Attack cuts a swap short", false, new ConfigDescription(
            "Attacking (or drawing a bow) during a weapon switch finishes the switch at once and goes ahead with the new weapon, instead of waiting " +
            "for it. Needs Fast swap. Set by the server.", null, serverSetting));
        CrossbowsStayLoaded = Config.Bind(CombatSection, "Crossbows stay loaded", true, new ConfigDescription(
            "A loaded crossbow stays loaded when you switch to something else and back (each crossbow keeps its own load). The bolt is still used " +
            "only when it fires. Set by the server.", null, serverSetting));
        // This is a percentage of each weapon's own explosion size. With the 2.9 m quoted for the
        // Kraken Axe, 50 gives about 1.45 m and 200 gives about 5.8 m.
        ExplosionSize = Config.Bind(WeaponSection, "Explosion size", 100, new ConfigDescription(
            "The size of every BelvoTec weapon's explosions, in percent of its own size (the Kraken Axe's ice explosion: 2.9 m at 100). Both the reach of the damage and the effect grow and shrink with it. Set by the server.", new AcceptableValueRange<int>(50, 200), serverSetting));
        CreatureLevels = Config.Bind(CreatureSection, "Creature levels", true, new ConfigDescription(
            "Creatures spawn with extra stars, more in the biomes you've already cleared: the biome whose boss isn't beaten yet stays close to the game's own odds (12% chance of a star, at most 2), and each biome further behind gets more (up to 40% and 5 stars three bosses back). Stars past " +
            "2 add less than the game's (+50% health and +25% damage each). Creatures with 2 or more stars can get a modifier (Armored, Quick, Fierce, Regenerating, Splitting) that their young can inherit. Creatures loaded from the world keep their level, except wild ones above Creature max stars and wild ones rolled by BelvoTec 1.1.0, which get one new roll with these odds. Off by itself when StarLevelSystem or Creature Level and Loot Control is installed. Set by the server.", null, serverSetting));
        CreatureMaxStars = Config.Bind(CreatureSection, "Creature max stars", 5, new ConfigDescription(
            "Most stars a creature can spawn with. Set by the server.", new AcceptableValueRange<int>(2, 10), serverSetting));
        // This scales the first-star chance. Against the 12% quoted for the frontier biome, 200
        // means about 24% and 0 leaves only the game's own stars.
        CreatureStarChance = Config.Bind(CreatureSection, "Creature star chance", 100, new ConfigDescription(
            "How likely a creature is to get its first extra star, in percent of the normal chance (0: only the game's own stars). Each further " +
            "star keeps its own chance. Set by the server.", new AcceptableValueRange<int>(0, 300), serverSetting));
        // With the 20% base at 2 stars quoted in the description, 150 here makes it 30%, and 0
        // turns modifiers off entirely.
        CreatureModifierChance = Config.Bind(CreatureSection, "Creature modifier chance", 100, new ConfigDescription(
            "How likely a creature with 2 or more stars spawns with a modifier, in percent of the normal chance (20% at 2 stars, 10% more each star, 50% at 5). 0: no modifiers. Set by the server.", new AcceptableValueRange<int>(0, 300), serverSetting));
        OffspringModifierChance = Config.Bind(CreatureSection, "Offspring modifier chance", 50, new ConfigDescription(
            "Chance in percent that a newborn keeps its parent's modifier. A youngster always keeps its own when it grows up. Set by the server.", new AcceptableValueRange<int>(0, 100), serverSetting));
        ChampionsOn = Config.Bind(CreatureSection, "Champions", true, new ConfigDescription(
            "Now and then a freshly spawned monster becomes a champion: a name over its head, 3 to 5 stars, a modifier, and one of six elements (fire, frost, lightning, smoke, spirit, poison) that it wears, fights with (part of each hit is that element's damage) and resists. It always drops exactly one trophy. Needs Creature levels. Set by the server.", null, serverSetting));
        ChampionChance = Config.Bind(CreatureSection, "Champion chance", 100, new ConfigDescription(
            "How often a monster spawns as a champion, in percent of the normal chance (about 1 spawn in 100, never two champions within 250 m). 0: no champions. Set by the server.", new AcceptableValueRange<int>(0, 500), serverSetting));
        ChampionEffects = Config.Bind(CreatureSection, "Champion effects", true, "Show champions' flames, frost, sparks and smoke on your screen. Off saves a little frame time; champions still fight with their element.");
        ChampionBands = Config.Bind(CreatureSection, "Champion warbands", true, new ConfigDescription(
            "A champion spawns with a small warband of the monsters that live in its biome. They follow it and fight with it. Kill the champion and they run off for a while; get away from it for five minutes and they go their own ways. Champions and their bands come into player bases like any monster. You get a warning when you come within 90 m of a champion that hasn't noticed you yet. Set by the server.", null, serverSetting));
        // The smallest and largest warband sizes are each clamped to 0 through 8 on their own.
        // Both count only the followers, not the champion.
        ChampionBandSmallest = Config.Bind(CreatureSection, "Champion warband smallest", 2, new ConfigDescription(
            "The fewest monsters in a champion's warband, not counting the champion. Set by the server.", new AcceptableValueRange<int>(0, 8), serverSetting));
        ChampionBandLargest = Config.Bind(CreatureSection, "Champion warband largest", 4, new ConfigDescription(
            "The most monsters in a champion's warband, not counting the champion. Set by the server.", new AcceptableValueRange<int>(0, 8), serverSetting));
        QuiverPlacement = Config.Bind(ArcherySection, "Quiver place", QuiverPlace.Hip, "Where your worn quiver hangs: Hip (on the right hip from the belt), Back (across the back), LowerBack (tilted across the small of the back) or Hidden (not shown). Other players see it where you put it.");
        QuiverSize = Config.Bind(ArcherySection, "Quiver size", QuiverSizeChoice.Whole, "Your quiver's size: Half, ThreeQuarters or Whole (about 60 cm long). Other players see it at the size you pick.");
        BowZoom = Config.Bind(ArcherySection, "Bow zoom", true, "Holding Bow zoom key while drawing a bow zooms in, further the longer you draw (as fast as a full draw, quicker with Bows skill). Let go of the arrow with the key still held and the zoom stays for up to 2 seconds for the next shot. While drawing, the key no longer raises the bow to block.");
        BowZoomKey = Config.Bind(ArcherySection, "Bow zoom key", KeyCode.Mouse1, "The key held to zoom while drawing. Mouse1 is the right mouse button.");
        // This is a float range, so any value from 1.25 to 4 is accepted. For example, 2 shows
        // things twice as large.
        BowZoomStrength = Config.Bind(ArcherySection, "Bow zoom strength", 2f, new ConfigDescription("How far the zoom goes: 2 shows things twice as large.", new AcceptableValueRange<float>(1.25f, 4f)));
        BowZoomBreath = Config.Bind(ArcherySection, "Bow zoom breath", true, "A quiet breath in when the zoom starts and out when it ends.");
        BowDrawCancel = Config.Bind(ArcherySection, "Bow draw cancel", true, "Pressing Bow draw cancel key while drawing lets the draw down without shooting; no arrow is used. Let go of the attack button to draw again.");
        BowDrawCancelKey = Config.Bind(ArcherySection, "Bow draw cancel key", KeyCode.E, "The key that cancels a bow draw.");
        ArrowSpeed = Config.Bind(ArcherySection, "Arrow speed", 70, new ConfigDescription("Speed of your bow arrows at full draw, in metres a second (the arrow's own speed is added on top). Arrows also fly without spread, leave from the bow hand and are aimed a touch high. 0: the game's own speed, spread and aim. Set by the server.", new AcceptableValueRange<int>(0, 150), serverSetting));
        ArrowDrop = Config.Bind(ArcherySection, "Arrow drop", 15, new ConfigDescription("How fast your bow arrows fall, in metres a second per second. 0: the game's own. Set by the server.", new AcceptableValueRange<int>(0, 40), serverSetting));
        ArrowPickup = Config.Bind(ArcherySection, "Arrow pickup", true, new ConfigDescription("A shot arrow or bolt can come back: by the odds in Arrow pickup chances it drops where it strikes, to be picked up again. One that won't come back stays stuck for a minute, darkened. Set by the server.", null, serverSetting));
        // The default holds Name=chance pairs, with an optional >Replacement, split by semicolons.
        // ArrowFire=0 never comes back. ArrowPoison comes back 70% of the time, as an
        // ArrowObsidian.
        ArrowPickupChances = Config.Bind(ArcherySection, "Arrow pickup chances", "ArrowWood=0.2;ArrowFlint=0.3;ArrowBronze=0.5;ArrowIron=0.7;ArrowObsidian=0.7;ArrowNeedle=0.1;ArrowFire=0;ArrowPoison=0.7>ArrowObsidian;ArrowSilver=0.5;ArrowFrost=0.7>ArrowObsidian;ArrowCarapace=0.7;ArrowCharred=0.7;BoltBone=0.3;BoltIron=0.5;BoltBlackmetal=0.7;BoltCarapace=0.7;BoltCharred=0.7", new ConfigDescription(
            "For each arrow or bolt, its chance from 0 to 1 of coming back, split by semicolons. After a > comes the item that comes back instead (a poison arrow comes back as an obsidian one). Ammo not listed never comes back. Set by the server.", null, serverSetting));
        WoodenArrowsAnywhere = Config.Bind(ArcherySection, "Wooden arrows anywhere", true, new ConfigDescription("20 wooden arrows can be made from 8 wood without a workbench, in 7 seconds. Set by the server.", null, serverSetting));
        BowKick = Config.Bind(ArcherySection, "Bow kick", true, "The secondary attack button (middle mouse) with a bow out kicks, as you would unarmed, when you aren't drawing.");
        NockedArrow = Config.Bind(ArcherySection, "Nocked arrow", true, "Show the arrow on the string while you draw. Only you see it.");
        CrouchDraw = Config.Bind(ArcherySection, "Crouch draw", true, "Drawing a bow while crouched keeps you crouched, with the bow raised.");

        // This runs only after every entry is bound, so the values it sets land on existing
        // entries and Config.Save writes them together with the rest.
        if (!hadConfig)
        {
            CarryOverFromTweaks();
        }

        harmony = new Harmony(Id);
        // The nested types of each feature class are chained with Concat. Patch later skips any
        // nested type without a HarmonyPatch attribute, so helper classes nested next to the
        // patches are passed over.
        IEnumerable<Type> patches = typeof(Recall).GetNestedTypes(AccessTools.all)
            .Concat(typeof(Flight).GetNestedTypes(AccessTools.all))
            .Concat(typeof(AttackCancel).GetNestedTypes(AccessTools.all))
            .Concat(typeof(FastSwap).GetNestedTypes(AccessTools.all))
            .Concat(typeof(EpicLootThrowable).GetNestedTypes(AccessTools.all))
            .Concat(typeof(KrakenAxe).GetNestedTypes(AccessTools.all))
            .Concat(typeof(RageOfHanaq).GetNestedTypes(AccessTools.all))
            .Concat(typeof(ThrymsPair).GetNestedTypes(AccessTools.all))
            .Concat(typeof(LevelRequirements).GetNestedTypes(AccessTools.all))
            .Concat(typeof(LevelDamage).GetNestedTypes(AccessTools.all))
            .Concat(typeof(CrossbowLoad).GetNestedTypes(AccessTools.all))
            .Concat(typeof(Quivers).GetNestedTypes(AccessTools.all))
            .Concat(typeof(Archery).GetNestedTypes(AccessTools.all));
        // When StandAside is true, the creature, HUD, champion and warband patches are never
        // added. Those features then stay off whatever their own config entries say.
        if (Creatures.StandAside)
        {
            Log.LogWarning("StarLevelSystem or Creature Level and Loot Control is installed, so BelvoTec's creature levels stay off. Remove it to use them.");
        }
        else
        {
            // These classes join the same sequence only in this branch. Creature levels, champions
            // and warbands are patched together or not at all.
            patches = patches.Concat(typeof(Creatures).GetNestedTypes(AccessTools.all))
                .Concat(typeof(CreatureHud).GetNestedTypes(AccessTools.all))
                .Concat(typeof(Champions).GetNestedTypes(AccessTools.all))
                .Concat(typeof(ChampionFx).GetNestedTypes(AccessTools.all))
                .Concat(typeof(ChampionBody).GetNestedTypes(AccessTools.all))
                .Concat(typeof(Bands).GetNestedTypes(AccessTools.all));
        }
        // Each type goes through Patch separately, so an exception in one class leaves the classes
        // before and after it applied.
        foreach (Type p in patches)
        {
            Patch(p);
        }
        // These types are patched directly by name instead of being found as nested types of a
        // feature class. Patch still drops any of them that lacks a HarmonyPatch attribute.
        foreach (Type p in new[] { typeof(Probe), typeof(BowRelease), typeof(QueuedBowRelease), typeof(TripleShotCancel), typeof(QuiverSlotLabels) })
        {
            Patch(p);
        }

        // A failure here only logs a warning, and loading goes on without this exclusion.
        try
        {
            EpicLootThrowable.NoThrowableRoll.Exclude();
        }
        catch (Exception e)
        {
            Log.LogWarning("Couldn't keep Throwable off the Kraken Axe: " + e.Message);
        }

        // Recall runs as a component on the plugin's own GameObject. It is added every time,
        // whether or not the creature features stand aside.
        gameObject.AddComponent<Recall>();
        if (!Creatures.StandAside)
        {
            // The ticker is added under the same StandAside check as the creature patches, so it
            // is never present without them.
            gameObject.AddComponent<Creatures.Ticker>();
        }
        // Info.Location is the plugin dll's path, so Dir points at an assets folder beside it. It
        // is set before the Register calls that follow.
        Assets.Dir = Path.Combine(Path.GetDirectoryName(Info.Location), "assets");
        KrakenAxe.Register();
        RageOfHanaq.Register();
        ThrymsPair.Register();
        Quivers.Register();
        Archery.Register();
    }

    /// <summary>
    /// Applies one class's Harmony patches. It either skips the class or logs its failure, and it
    /// never throws back into Awake.
    /// </summary>
    private void Patch(Type type)
    {
        // GetCustomAttributes also searches inherited attributes here. A type with no HarmonyPatch
        // attribute at all returns at once without any log.
        if (!type.GetCustomAttributes(typeof(HarmonyPatch), true).Any())
        {
            return;
        }
        try
        {
            // CreateClassProcessor applies the patch methods the class declares. Any exception is
            // reported by its base exception's message, which unwraps reflection wrappers, and
            // loading continues with the next type.
            harmony.CreateClassProcessor(type).Patch();
        }
        catch (Exception e)
        {
            Log.LogError(type.Name + " is disabled: " + e.GetBaseException().Message);
        }
    }

    // Potato Tweaks keeps fast bow shots and attack cancel in its config file; reading it once here carries the two over.
    private void CarryOverFromTweaks()
    {
        // A missing or unreadable file gives an empty dictionary. Then nothing is carried over and
        // nothing is saved.
        var settings = Read(Path.Combine(Paths.ConfigPath, "potato.tweaks.cfg"));
        bool carried = false;
        // Keys take the form section|name. A value that does not parse as a bool is ignored, so
        // the bound default stays.
        if (settings.TryGetValue("8 - Attack cancel|Enabled", out string cancel) && bool.TryParse(cancel, out bool cancelOn))
        {
            AttackCancelEnabled.Value = cancelOn;
            carried = true;
        }
        // Game bug fixes is looked up under two section names, the bug-fixes section first. The
        // shared out variable takes whichever one matched, and the bool parse applies to that
        // value.
        if ((settings.TryGetValue("10 - Bug fixes|Game bug fixes", out string keep) || settings.TryGetValue("1 - General|Game bug fixes", out keep)) && bool.TryParse(keep, out bool keepOn))
        {
            KeepFastShots.Value = keepOn;
            carried = true;
        }
        // The file is saved only when at least one value was taken. Once saved, it contains the
        // combat section, so later launches see hadConfig as true and skip the carry-over.
        if (carried)
        {
            Config.Save();
            Log.LogInfo($"Attack cancel ({AttackCancelEnabled.Value}) and keeping fast bow shots ({KeepFastShots.Value}) carried over from Potato Tweaks' settings.");
        }
    }

    /// <summary>
    /// Parses an INI-style file into a flat dictionary whose keys join the section and the key name
    /// with a vertical bar. Comment lines start with '#', and blank lines are skipped.
    /// </summary>
    private static Dictionary<string, string> Read(string path)
    {
        Dictionary<string, string> keys = new();
        try
        {
            if (!File.Exists(path))
            {
                return keys;
            }
            // Keys that appear before any section header get an empty section and are stored as
            // |key.
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Only '#' marks a comment here. A trimmed line that starts with another character
                // and contains '=' is read as a key.
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The brackets are stripped, so [8 - Attack cancel] becomes the section 8 -
                    // Attack cancel for the lines that follow.
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                // The split is at the first '=', so a=b=c gives the key a and the value b=c. A
                // line that starts with '=' has equal at 0 and is skipped.
                int equal = line.IndexOf('=');
                if (equal > 0)
                {
                    // A repeated key overwrites the earlier one, so the last occurrence wins. For
                    // example, Enabled = false under [8 - Attack cancel] is stored as 8 - Attack
                    // cancel|Enabled with the value false.
                    keys[section + "|" + line.Substring(0, equal).Trim()] = line.Substring(equal + 1).Trim();
                }
            }
        }
        catch (Exception e)
        {
            // An I/O or access error is only logged. The method still returns the dictionary with
            // whatever was collected, usually nothing.
            Log.LogWarning("Couldn't read " + Path.GetFileName(path) + ": " + e.Message);
        }
        return keys;
    }
}
