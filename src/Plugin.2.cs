/*
 * Sets the mod up when it loads. Awake binds every config entry, then copies two settings over
 * from Potato Tweaks' config once, and only while this file has no combat section. It then applies
 * the Harmony patch classes nested in the feature classes, adds the runtime components and
 * registers the Kraken Axe. The other classes read the static config entries and Log, so these are
 * null until Awake has run. The creature patches, the Ticker component and the log warning all
 * depend on Creatures.StandAside, so BelvoTec's creature levels either run in full or not at all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BelvoTec;

[BepInPlugin(Id, "BelvoTec", Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("org.bepinex.plugins.creaturelevelcontrol", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin GUID and the Harmony instance id, so every patch this
    /// plugin applies is grouped under this one id.
    /// </summary>
    public const string Id = "potato.fighter";
    public const string Version = "1.1.0";
    internal const bool TestBuild = false;

    private const string WeaponSection = "1 - Weapons";
    /// <summary>
    /// This name must match the "[2 - Combat]" text that Awake searches for in the config file, or
    /// the carry-over would run on every start.
    /// </summary>
    private const string CombatSection = "2 - Combat";
    private const string CreatureSection = "3 - Creatures";

    /// <summary>
    /// Assigned first thing in Awake, and used by Patch and Read for warnings and errors.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;

    /// <summary>
    /// These are static so the patch classes can read the live values. Each one is set by a
    /// Config.Bind call in Awake.
    /// </summary>
    internal static ConfigEntry<bool> RecallEnabled = null!;
    internal static ConfigEntry<bool> RecallPin = null!;
    internal static ConfigEntry<bool> Beam = null!;
    internal static ConfigEntry<bool> AttackCancelEnabled = null!;
    internal static ConfigEntry<bool> KeepFastShots = null!;
    internal static ConfigEntry<bool> FastSwapEnabled = null!;
    internal static ConfigEntry<bool> FastSwapSprint = null!;
    internal static ConfigEntry<bool> FastSwapAttack = null!;
    internal static ConfigEntry<bool> CrossbowsStayLoaded = null!;
    internal static ConfigEntry<int> FastSwapStamina = null!;
    internal static ConfigEntry<Color> BeamColor = null!;
    internal static ConfigEntry<int> ExplosionSize = null!;
    internal static ConfigEntry<bool> RecallStamina = null!;
    internal static ConfigEntry<bool> CreatureLevels = null!;
    internal static ConfigEntry<int> CreatureMaxStars = null!;
    internal static ConfigEntry<int> CreatureStarChance = null!;
    internal static ConfigEntry<int> CreatureModifierChance = null!;
    internal static ConfigEntry<int> OffspringModifierChance = null!;

    /// <summary>The stamina a recall costs at skill 0.</summary>
    internal const float RecallStaminaCost = 15f;

    internal static readonly HashSet<string> OwnWeapons = new();

    /// <summary>
    /// Created in Awake before any Patch call, and Patch relies on it being set.
    /// </summary>
    private Harmony harmony = null!;

    /// <summary>
    /// The steps run in order: bind the config, carry over old values, patch, add components, then
    /// set the asset folder and register the axe. The carry-over has to come after binding, because
    /// it writes into the entries that binding creates.
    /// </summary>
    private void Awake()
    {
        // Done first so that Patch and Read can log during the rest of Awake.
        Log = Logger;

        // One attribute, shared by the server-only config lines below (members can see
        // the values but not change them).
        ConfigurationManagerAttributes serverOnly = new() { IsAdminOnly = true };
        // Every entry given serverOnly shares that one attributes object. The entries without a
        // ConfigDescription (pin, beam, beam colour, fast bow shots) carry no such attribute.
        RecallEnabled = Config.Bind(WeaponSection, "Weapon recall", true,
            new ConfigDescription(
                "After a throw, the throw button (middle mouse, or the gamepad's) calls a "
                + "thrown weapon back to the hotbar slot it came from, while the hand it "
                + "was thrown from is empty. Set by the server.", null, serverOnly));
        RecallStamina = Config.Bind(WeaponSection, "Recall uses stamina", true,
            new ConfigDescription(
                "Calling a weapon back costs stamina: 15 at skill 0 in the weapon's own skill "
                + "(Axes for an axe), less as the skill grows, nothing at 100. Off: free. Set "
                + "by the server.", null, serverOnly));
        RecallPin = Config.Bind(WeaponSection, "Recall map pin", true,
            "Mark a thrown weapon on the map until it's back in your hands.");
        Beam = Config.Bind(WeaponSection, "Light beam", true,
            "Show a beam of light over a thrown weapon lying on the ground.");
        // The default is a warm yellow-white at 85% alpha, and per the description that alpha is
        // how strong the beam is at its base.
        BeamColor = Config.Bind(WeaponSection, "Light beam color",
            new Color(1f, 0.85f, 0.45f, 0.85f),
            "The beam's colour. Its alpha is how strong the beam is at the bottom; it fades "
            + "out towards the top.");
        // The old settings are carried over only while this file has no combat section yet.
        bool inFighter = File.Exists(Config.ConfigFilePath) &&
                        File.ReadAllText(Config.ConfigFilePath).Contains("[2 - Combat]");
        AttackCancelEnabled = Config.Bind(CombatSection, "Attack cancel", true,
            new ConfigDescription(
                "Pressing block during an attack's windup or recovery abandons the attack and raises "
                + "the guard at once, so you can parry mid-swing. A hit the swing hasn't reached never "
                + "lands; stamina already paid and a hit already dealt stay. Cancelling never lets you "
                + "attack faster. Set by the server.", null, serverOnly));
        KeepFastShots = Config.Bind(CombatSection, "Keep fast bow shots", true,
            "With a fast draw (high Bows skill, Quick Draw), letting go of a fully drawn arrow "
            + "before the last shot's animation ends no longer loses the shot: the arrow stays "
            + "drawn and flies as soon as the bow can fire. Blocking, switching weapons or dying "
            + "before then cancels it without using an arrow.");
        FastSwapEnabled = Config.Bind(CombatSection, "Fast swap", true,
            new ConfigDescription(
                "Switching weapons, shields, torches and tools, and sheathing or drawing with "
                + "R, no longer slows you from a run to a walk. Armor keeps its normal equip "
                + "time. Off by itself when Brannoc's FastSwap is installed. Set by the server.",
                null, serverOnly));
        FastSwapSprint = Config.Bind(CombatSection, "Fast swap while sprinting", false,
            new ConfigDescription(
                "A weapon switch made while sprinting goes ahead instead of being cancelled by "
                + "the sprint, for the stamina in Fast swap stamina while sprinting. Needs Fast "
                + "swap. Set by the server.", null, serverOnly));
        // AcceptableValueRange keeps this between 0 and 50, and 0 makes the sprint switch free.
        FastSwapStamina = Config.Bind(CombatSection, "Fast swap stamina while sprinting",
            10,
            new ConfigDescription(
                "Stamina a weapon switch or sheathing costs while sprinting on the ground, with "
                + "Fast swap while sprinting on. Without that much stamina, the switch doesn't "
                + "happen. 0: free. Set by the server.", new AcceptableValueRange<int>(0, 50), serverOnly));
        FastSwapAttack = Config.Bind(CombatSection, "Attack cuts a swap short", false,
            new ConfigDescription(
                "Attacking (or drawing a bow) during a weapon switch finishes the switch at "
                + "once and goes ahead with the new weapon, instead of waiting for it. Needs "
                + "Fast swap. Set by the server.", null, serverOnly));
        CrossbowsStayLoaded = Config.Bind(CombatSection, "Crossbows stay loaded", true,
            new ConfigDescription(
                "A loaded crossbow stays loaded when you switch to something else and back (each "
                + "crossbow keeps its own load). The bolt is still used only when it fires. Set "
                + "by the server.", null, serverOnly));
        // 100 is each weapon's own size. For example, at 200 the Kraken Axe's 2.9 m ice explosion
        // would become 5.8 m.
        ExplosionSize = Config.Bind(WeaponSection, "Explosion size", 100,
            new ConfigDescription(
                "The size of every BelvoTec weapon's explosions, in percent of its own size "
                + "(the Kraken Axe's ice explosion: 2.9 m at 100). Both the reach of the damage "
                + "and the effect grow and shrink with it. Set by the server.",
                new AcceptableValueRange<int>(50, 200), serverOnly));
        CreatureLevels = Config.Bind(CreatureSection, "Creature levels", true,
            new ConfigDescription(
                "Creatures spawn with extra stars, more in later biomes (up to 2 in the Meadows, 3 "
                + "in the Black Forest, 4 in the Swamp, 5 from the Mountain on) and a little more "
                + "once a biome's boss is beaten, and some with a modifier (Armored, Quick, Fierce, "
                + "Regenerating, Splitting) that their young can inherit. Creatures loaded from the "
                + "world keep their level, except wild ones above Creature max stars, which get one "
                + "new roll. Off by itself when StarLevelSystem or Creature Level and Loot Control "
                + "is installed. Set by the server.", null, serverOnly));
        // The range is 2 to 10. Wild creatures loaded above this get one new roll, per the
        // description.
        CreatureMaxStars = Config.Bind(CreatureSection, "Creature max stars",
            5,
            new ConfigDescription(
                "Most stars a creature can spawn with. Set by the server.",
                new AcceptableValueRange<int>(2, 10), serverOnly));
        // This scales only the first extra star: 200 doubles its normal chance and 0 removes it.
        // Further stars keep their biome's own chance.
        CreatureStarChance = Config.Bind(CreatureSection, "Creature star chance", 100,
            new ConfigDescription(
                "How likely a creature is to get its first extra star, in percent of the normal "
                + "chance (0: only the game's own stars). Each further star keeps its biome's own "
                + "chance. Set by the server.", new AcceptableValueRange<int>(0, 300), serverOnly));
        CreatureModifierChance = Config.Bind(CreatureSection, "Creature modifier chance", 100,
            new ConfigDescription(
                "How likely a creature with stars spawns with a modifier, in percent of the "
                + "normal chance (35% at 1 star, 10% more each star, 75% at 5). 0: no modifiers. "
                + "Set by the server.", new AcceptableValueRange<int>(0, 300), serverOnly));
        // This one is a plain percentage from 0 to 100, not a scale of a normal chance like the
        // two entries above it.
        OffspringModifierChance = Config.Bind(CreatureSection, "Offspring modifier chance", 50,
            new ConfigDescription(
                "Chance in percent that a newborn keeps its parent's modifier. A youngster always "
                + "keeps its own when it grows up. Set by the server.",
                new AcceptableValueRange<int>(0, 100), serverOnly));

        // inFighter was read before the combat entries were bound. A config that already had the
        // combat section keeps its own values, and the old file is never read again.
        if (!inFighter)
            CarryOverFromTweaks();

        // One Harmony instance under the plugin Id applies every patch class below.
        harmony = new Harmony(Id);
        // This gathers the nested types of each feature class. Patch skips any that carry no
        // HarmonyPatch attribute, so helper types can sit beside patch classes without effect.
        IEnumerable<Type> types = typeof(Recall).GetNestedTypes(AccessTools.all)
            .Concat(typeof(Flight).GetNestedTypes(AccessTools.all))
            .Concat(typeof(AttackCancel).GetNestedTypes(AccessTools.all))
            .Concat(typeof(FastSwap).GetNestedTypes(AccessTools.all))
            .Concat(typeof(EpicLootThrowable).GetNestedTypes(AccessTools.all))
            .Concat(typeof(KrakenAxe).GetNestedTypes(AccessTools.all))
            .Concat(typeof(CrossbowLoad).GetNestedTypes(AccessTools.all));
        // Stand aside for StarLevelSystem and for Creature Level and Loot Control.
        if (Creatures.StandAside)
            Log.LogWarning("StarLevelSystem or Creature Level and Loot Control is installed, so "
                + "BelvoTec's creature levels stay off. Remove it to use them.");
        else
            types = types.Concat(typeof(Creatures).GetNestedTypes(AccessTools.all))
                         .Concat(typeof(CreatureHud).GetNestedTypes(AccessTools.all));
        // Each type is patched on its own, so a class whose target can't be found only disables
        // itself.
        foreach (Type type in types)
            Patch(type);
        // These patch classes are top-level types rather than nested ones, so they are listed by
        // name.
        foreach (Type type in new[]
                 {
                     typeof(Probe), typeof(BowRelease), typeof(QueuedBowRelease),
                     typeof(TripleShotCancel),
                 })
            Patch(type);
        // Keep Throwable off the Kraken Axe.
        try { EpicLootThrowable.NoThrowableRoll.Exclude(); }
        catch (Exception e)
        {
            // A failure here only leaves Throwable able to roll on the axe; the rest of the setup
            // goes on.
            Log.LogWarning("Couldn't keep Throwable off the Kraken Axe: " + e.Message);
        }

        // Added to the plugin's own GameObject, so it lives as long as the plugin does.
        gameObject.AddComponent<Recall>();
        // This uses the same StandAside test as the patch list above, so the Ticker runs only when
        // the creature patches are applied.
        if (!Creatures.StandAside)
            gameObject.AddComponent<Creatures.Ticker>();
        // Info.Location is the plugin DLL's path, so the assets folder is expected next to the
        // DLL.
        Assets.Dir = Path.Combine(Path.GetDirectoryName(Info.Location), "assets");
        // This is the last step, after Assets.Dir has been set.
        KrakenAxe.Register();
    }

    /// <summary>
    /// Applies one patch class. Exceptions are caught and logged, so a broken patch never stops
    /// Awake.
    /// </summary>
    private void Patch(Type type)
    {
        // The inherit flag is true, so an attribute on a base class also counts. A type with no
        // HarmonyPatch attribute anywhere is silently skipped.
        if (!type.GetCustomAttributes(typeof(HarmonyPatch), true).Any())
            return;
        try
        {
            harmony.CreateClassProcessor(type).Patch();
        }
        catch (Exception e)
        {
            // GetBaseException unwraps nested exceptions down to the innermost one, so the log
            // shows the real cause instead of a wrapper.
            Log.LogError($"{type.Name} is disabled: {e.GetBaseException().Message}");
        }
    }

    /// <summary>Moves the attack cancel and fast bow shot settings over from Potato Tweaks'
    /// config, and saves them when any was found.</summary>
    private void CarryOverFromTweaks()
    {
        // Read returns an empty dictionary when the file is missing or can't be read, so nothing
        // is moved and nothing is saved.
        Dictionary<string, string> old = Read(Path.Combine(Paths.ConfigPath, "potato.tweaks.cfg"));
        bool moved = false;
        // Keys take the form Section|Key, as built by Read. A value that isn't "true" or "false"
        // (case ignored) is left alone.
        if (old.TryGetValue("8 - Attack cancel|Enabled", out string value) && bool.TryParse(value, out bool cancel))
        {
            AttackCancelEnabled.Value = cancel;
            moved = true;
        }
        // The fast-shot setting may sit under either of two sections. The "10 - Bug fixes" one
        // wins when both exist, because || stops at the first hit.
        if ((old.TryGetValue("10 - Bug fixes|Game bug fixes", out value) ||
             old.TryGetValue("1 - General|Game bug fixes", out value)) &&
            bool.TryParse(value, out bool keep))
        {
            KeepFastShots.Value = keep;
            moved = true;
        }
        // The file is saved only when something was copied. After that save, the combat section is
        // in the file, so later starts skip the carry-over.
        if (moved)
        {
            Config.Save();
            Log.LogInfo($"Attack cancel ({AttackCancelEnabled.Value}) and keeping fast bow shots "
                + $"({KeepFastShots.Value}) carried over from Potato Tweaks' settings.");
        }
    }

    /// <summary>Section|Key -> Value pairs of a BepInEx config file.</summary>
    private static Dictionary<string, string> Read(string path)
    {
        // This parser handles only the simple line forms. For example, "[8 - Attack cancel]"
        // followed by "Enabled = true" yields the key "8 - Attack cancel|Enabled" with the value
        // "true".
        Dictionary<string, string> settings = new();
        try
        {
            if (!File.Exists(path))
                return settings;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Blank lines and # comment lines, including the ones BepInEx writes above each
                // entry, are skipped.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The brackets are stripped, and every key after this line belongs to this
                    // section until the next header. Keys before any header get an empty section,
                    // as in "|Key".
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                // The split happens at the first '=', so a value may itself contain '='. Lines
                // with no '=', or with it in first place (an empty key), are ignored.
                int equals = line.IndexOf('=');
                if (equals > 0)
                    settings[section + "|" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }
        catch (Exception e) { Log.LogWarning($"Couldn't read {Path.GetFileName(path)}: {e.Message}"); }
        // If reading fails partway, the entries parsed before the error are still returned.
        return settings;
    }
}
