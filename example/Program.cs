// The start: does the host's part and no more. It lays out a BepInEx folder with the built plugin
// and its assets, builds the game stand-in's scene, has the BepInEx stand-in's chainloader load the
// plugins (so Plugin.Awake runs as in the game), raises the game's start-up, spawns the local
// player, runs a few seconds of frames and ends. The plugins' log goes to the console.
// Usage: example [BepInEx folder]. Plugins a caller already put in its plugins folder load too.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

string root = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "BelvoTec.Example", "BepInEx"));
string bin = AppContext.BaseDirectory;
string plugin = Path.Combine(root, "plugins", "BelvoTec");
Directory.CreateDirectory(Path.Combine(root, "plugins", "Jotunn"));
File.Copy(Path.Combine(bin, "Jotunn.dll"), Path.Combine(root, "plugins", "Jotunn", "Jotunn.dll"), true);
Directory.CreateDirectory(Path.Combine(plugin, "assets"));
File.Copy(Path.Combine(bin, "BelvoTec.dll"), Path.Combine(plugin, "BelvoTec.dll"), true);
foreach (string file in Directory.GetFiles(Path.Combine(bin, "assets")))
{
    File.Copy(file, Path.Combine(plugin, "assets", Path.GetFileName(file)), true);
}

GameHost.BuildScene();
Chainloader.Initialize(root);
Chainloader.Start();
GameHost.StartUp();
Player player = GameHost.SpawnPlayer(Vector3.zero);
Host.Run(3f);

foreach (string name in new[] { "potato_kraken_axe", "potato_thryms_pair", "potato_rage_of_hanaq" })
{
    GameObject item = ObjectDB.instance.GetItemPrefab(name);
    Console.WriteLine(item ? $"{name}: {Localization.instance.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)}" : name + ": missing");
}
Console.WriteLine($"Quivers in ObjectDB: {ObjectDB.instance.m_items.FindAll(i => i.name.StartsWith("PotatoQuiver_")).Count}");
Console.WriteLine($"Patched: {string.Join(" ", System.Linq.Enumerable.Select(HarmonyLib.Harmony.GetAllPatchedMethods(), m => m.DeclaringType.Name + "." + m.Name))}; creature Ticker: {System.Linq.Enumerable.Any(Chainloader.PluginInfos[BelvoTec.Plugin.Id].Instance.GetComponents<MonoBehaviour>(), b => b.GetType().Name == "Ticker")}");
Console.WriteLine($"Kraken Axe glow: {ObjectDB.instance.GetItemPrefab("potato_kraken_axe")?.transform.Find("attach/kraken_axe").GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmissionColor")}");
Console.WriteLine($"{player.GetPlayerName()} ran {Time.frameCount} frames; settings in {Path.Combine(root, "config", "potato.fighter.cfg")}");
