/*
 * Checks the plugin's configuration file and entries. The tests cover the four sections, each
 * entry written with its default, admin-only tags on server-set entries, clamping to allowed
 * ranges, and a one-time import of settings from another plugin's file on first start. The last
 * test runs a separate install and reads both its log and its config file.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace BelvoTec.Tests;

[Collection("Game")]
public class SettingsTests
{
    /// <summary>
    /// Read fresh on each access so every check sees what has just been written.
    /// </summary>
    private static string Text => File.ReadAllText(Path.Combine(Game.Root, "config", "potato.fighter.cfg"));

    [Fact]
    public void FileHoldsTheFourSectionsAndEveryEntryWithItsDefault()
    {
        string text = Text;
        foreach (string section in new[] { "1 - Weapons", "2 - Combat", "3 - Creatures", "4 - Archery" })
        {
            Assert.Contains("[" + section + "]", text);
        }
        // Every static non-public field of Plugin holding a ConfigEntryBase counts, and there must
        // be exactly 40.
        var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToList();
        Assert.Equal(40, entries.Count);
        foreach (ConfigEntryBase entry in entries)
        {
            // A colour default maps to an empty string, so only "Key = " has to appear for colour
            // entries; floats use the invariant culture as the file does.
            string value = entry.DefaultValue switch
            {
                bool b => b ? "true" : "false",
                float f => f.ToString(CultureInfo.InvariantCulture),
                UnityEngine.Color => "",
                object other => other.ToString(),
            };
            Assert.Contains(entry.Key + " = " + value, text);
        }
    }

    [Fact]
    public void ServerSetEntriesAreAdminOnly()
    {
        // An entry is admin-only when its description tags include ConfigurationManagerAttributes
        // with IsAdminOnly set to true.
        static bool AdminOnly(ConfigEntryBase entry) => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true);
        Assert.True(AdminOnly(Plugin.RecallEnabled));
        Assert.True(AdminOnly(Plugin.ArrowSpeed));
        Assert.False(AdminOnly(Plugin.RecallPin));
        Assert.False(AdminOnly(Plugin.BowZoomStrength));
    }

    [Fact]
    public void RangesClampValues()
    {
        // Out-of-range values are clamped on assignment: 500 becomes 200 and 1 becomes 1.25; both
        // are then set back to 100 and 2, and the saved file shows the restored value.
        Plugin.ExplosionSize.Value = 500;
        Assert.Equal(200, Plugin.ExplosionSize.Value);
        Plugin.BowZoomStrength.Value = 1f;
        Assert.Equal(1.25f, Plugin.BowZoomStrength.Value);
        Plugin.ExplosionSize.Value = 100;
        Plugin.BowZoomStrength.Value = 2f;
        Assert.Contains("Explosion size = 100", Text);
    }

    [Fact]
    public void FirstStartCarriesOverPotatoTweaksSettingsOnlyOnce()
    {
        string root = Path.Combine(Game.Root, "..", "carry");
        Game.Install(root);
        string tweaks = Path.Combine(root, "config", "potato.tweaks.cfg");
        // The other plugin's file turns attack cancel and game bug fixes off; on first start both
        // carry over, the second as "Keep fast bow shots".
        File.WriteAllText(tweaks, "[8 - Attack cancel]\nEnabled = false\n\n[10 - Bug fixes]\nGame bug fixes = false\n");
        string log = Game.RunExample(root);
        string config = File.ReadAllText(Path.Combine(root, "config", "potato.fighter.cfg"));
        Assert.Contains("carried over from Potato Tweaks", log);
        Assert.Contains("Attack cancel = false", config);
        Assert.Contains("Keep fast bow shots = false", config);

        // The file now has [2 - Combat]: a later start carries nothing, even when Potato Tweaks changed.
        File.WriteAllText(tweaks, "[8 - Attack cancel]\nEnabled = true\n");
        // The second start sees the existing combat section and imports nothing, even though the
        // source file now says true.
        log = Game.RunExample(root);
        Assert.DoesNotContain("carried over", log);
        Assert.Contains("Attack cancel = false", File.ReadAllText(Path.Combine(root, "config", "potato.fighter.cfg")));
    }
}
