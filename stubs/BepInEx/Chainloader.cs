// Replacement for BepInEx's chainloader: loads the plugin DLLs of the plugins folder, orders the plugins by
// their dependencies and GUID, and creates each on its own GameObject so its Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        private static bool resolving;

        public static void Initialize(string bepInExRootPath)
        {
            Paths.BepInExRootPath = Path.GetFullPath(bepInExRootPath);
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            if (resolving) return;
            resolving = true;
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                string file = new AssemblyName(args.Name).Name + ".dll";
                string found = Directory.Exists(Paths.PluginPath)
                    ? Directory.EnumerateFiles(Paths.PluginPath, file, SearchOption.AllDirectories).FirstOrDefault()
                    : null;
                return found == null ? null : Assembly.LoadFrom(found);
            };
        }

        private sealed class Candidate
        {
            public Type Type;
            public BepInPlugin Meta;
            public BepInDependency[] Dependencies;
            public string Location;
        }

        public static void Start()
        {
            var found = new Dictionary<string, Candidate>();
            foreach (string path in Directory.EnumerateFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly = Load(path);
                if (assembly == null) continue;
                foreach (Type type in Types(assembly))
                {
                    // BepInIncompatibility and BepInProcess attributes are never read here, so no
                    // plugin is skipped for them as it would be in BepInEx.
                    var meta = type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) ? null : type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    if (found.ContainsKey(meta.GUID))
                    {
                        log.LogWarning($"Skipping {meta.GUID} in {path}: a plugin with that GUID was found already");
                        continue;
                    }
                    found[meta.GUID] = new Candidate
                    {
                        Type = type, Meta = meta, Location = path,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray()
                    };
                }
            }

            // Dependencies (hard and soft, where present) first, otherwise by GUID.
            var order = new List<Candidate>();
            var visited = new HashSet<string>();
            void Visit(Candidate c)
            {
                if (!visited.Add(c.Meta.GUID)) return;
                foreach (var d in c.Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                    if (found.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                order.Add(c);
            }
            foreach (var c in found.Values.OrderBy(c => c.Meta.GUID, StringComparer.Ordinal)) Visit(c);

            foreach (var c in order)
            {
                // Only whether a hard dependency is loaded is checked; its MinimumVersion is never
                // compared, while BepInEx refuses a plugin whose dependency is older than that.
                var missing = c.Dependencies.FirstOrDefault(d =>
                    (d.Flags & BepInDependency.DependencyFlags.SoftDependency) == 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    log.LogError($"Could not load [{c.Meta.Name} {c.Meta.Version}]: it needs {missing.DependencyGUID}, which isn't loaded");
                    continue;
                }
                var info = new PluginInfo { Metadata = c.Meta, Location = c.Location };
                PluginInfos[c.Meta.GUID] = info;
                log.LogInfo($"Loading [{c.Meta.Name} {c.Meta.Version}]");
                try
                {
                    // Each plugin gets a GameObject of its own named after its GUID, whereas
                    // BepInEx 5 adds all plugins as components of one shared manager object.
                    var go = new GameObject(c.Meta.GUID);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(c.Type);
                }
                catch (Exception e)
                {
                    log.LogError($"Error loading [{c.Meta.Name} {c.Meta.Version}]: {e.GetBaseException()}");
                }
            }
        }

        // An assembly already in the process under the same name is reused.
        private static Assembly Load(string path)
        {
            try
            {
                string name = AssemblyName.GetAssemblyName(path).Name;
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? Assembly.LoadFrom(path);
            }
            catch (BadImageFormatException)
            {
                return null;
            }
            catch (Exception e)
            {
                log.LogWarning($"Couldn't load {path}: {e.Message}");
                return null;
            }
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
