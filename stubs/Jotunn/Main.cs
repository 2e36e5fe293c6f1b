// Replacement for Jotunn's plugin and its hooks into the game: loads as a BepInEx plugin and, once the game's
// ZNetScene and ObjectDB are awake, raises OnVanillaPrefabsAvailable and puts the registered things into ObjectDB.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.0.0";
        internal static ManualLogSource Log = new ManualLogSource(ModName);
        private static Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            if (harmony != null) return;
            harmony = new Harmony(ModGuid);
            harmony.PatchAll(typeof(Main).Assembly);
        }
    }

    [HarmonyPatch]
    internal static class GameHooks
    {
        private static ObjectDB done;

        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void SceneAwake() => Ready();

        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void DbAwake() => Ready();

        // Once per ObjectDB, when both are awake: prefabs into ZNetScene, the event, then items into ObjectDB.
        private static void Ready()
        {
            var db = ObjectDB.instance;
            if (!ZNetScene.instance || !db || done == db) return;
            done = db;
            Managers.PrefabManager.Instance.RegisterAll();
            Managers.LocalizationManager.Instance.Apply();
            Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
            Managers.ItemManager.Instance.RegisterAll(db);
            Managers.ItemManager.RaiseItemsRegistered();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    // Kept on the plugin for the server's version check; nothing here checks versions.
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceVersionOnClients)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceVersionOnClients;
        }
    }
}

// src imports this namespace and calls nothing from it.
namespace Jotunn.Extensions
{
    internal static class Unused { }
}

// The attributes object config entries carry as a tag; IsAdminOnly marks a setting the server decides.
public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
