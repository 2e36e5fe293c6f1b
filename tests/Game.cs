// Loads the plugin once per run the way the example does: a BepInEx folder with the built plugin,
// Jotunn and the other mods' stand-ins, the game stand-in's scene, the chainloader, the start-up and
// the local player. Harmony patches and Player.m_localPlayer are process-wide, so tests run one at a time.
using System;
using System.Diagnostics;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelvoTec.Tests;

public sealed class Game
{
    public static readonly string Bin = AppContext.BaseDirectory;
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "BelvoTec.Tests." + Environment.ProcessId, "BepInEx");
    /// <summary>Everything the plugins logged, also still written to the console.</summary>
    public static readonly StringWriter Log = new();
    public static Player Player;

    public Game()
    {
        if (Player)
        {
            return;
        }
        Console.SetOut(new Tee(Console.Out, Log));
        Install(Root, "EpicLoot", "EquipmentAndQuickSlots", "PotatoTweaks");
        GC.KeepAlive(typeof(Plugin));
        GameHost.BuildScene();
        Chainloader.Initialize(Root);
        Chainloader.Start();
        GameHost.StartUp();
        Player = GameHost.SpawnPlayer(Vector3.zero);
        Host.Run(0.5f);
    }

    /// <summary>Puts a fresh copy of an ObjectDB item, at a quality, into the local player's inventory.</summary>
    public static ItemDrop.ItemData Give(string prefab, int quality = 1)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_quality = quality;
        Player.GetInventory().AddItem(item);
        return item;
    }

    /// <summary>Empties the local player's hands and inventory, fills its health and stamina and puts it back at the origin.</summary>
    public static void ResetPlayer()
    {
        Player.UnequipAllItems();
        Player.GetInventory().GetAllItems().Clear();
        Player.SetHealth(Player.GetMaxHealth());
        Player.m_stamina = Player.GetMaxStamina();
        Player.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
    }

    /// <summary>Lays out a BepInEx folder with Jotunn, BelvoTec and its assets, and the named mod stand-ins.</summary>
    public static void Install(string root, params string[] mods)
    {
        string plugins = Path.Combine(root, "plugins");
        Directory.CreateDirectory(Path.Combine(root, "config"));
        foreach (string mod in mods)
        {
            Directory.CreateDirectory(Path.Combine(plugins, mod));
            File.Copy(Path.Combine(Bin, mod + ".dll"), Path.Combine(plugins, mod, mod + ".dll"), true);
        }
        Directory.CreateDirectory(Path.Combine(plugins, "Jotunn"));
        File.Copy(Path.Combine(Bin, "Jotunn.dll"), Path.Combine(plugins, "Jotunn", "Jotunn.dll"), true);
        Directory.CreateDirectory(Path.Combine(plugins, "BelvoTec", "assets"));
        File.Copy(Path.Combine(Bin, "BelvoTec.dll"), Path.Combine(plugins, "BelvoTec", "BelvoTec.dll"), true);
        foreach (string file in Directory.GetFiles(Path.Combine(Bin, "assets")))
        {
            File.Copy(file, Path.Combine(plugins, "BelvoTec", "assets", Path.GetFileName(file)), true);
        }
    }

    /// <summary>Runs the example in its own process on a BepInEx folder (with whatever mods and config were put there) and returns what it printed.</summary>
    public static string RunExample(string root)
    {
        ProcessStartInfo start = new("dotnet", $"\"{Path.Combine(Bin, "example.dll")}\" \"{root}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
        using Process process = Process.Start(start);
        System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }

    private sealed class Tee(TextWriter first, TextWriter second) : TextWriter
    {
        public override System.Text.Encoding Encoding => first.Encoding;
        public override void Write(char value)
        {
            first.Write(value);
            second.Write(value);
        }
        public override void Write(string value)
        {
            first.Write(value);
            second.Write(value);
        }
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<Game>
{
}
