// Stand-in for Unity's asset loading (AssetBundle, Resources): a bundle loads only from an existing file and holds the assets the host put in it; Resources finds the live objects of a type.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> s_loaded = new();
        public readonly Dictionary<string, Object> m_assets = new(StringComparer.OrdinalIgnoreCase);
        public string m_path;

        // The host may register what a bundle file holds before it is loaded.
        public static readonly Dictionary<string, Dictionary<string, Object>> Contents = new(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path) => LoadFromFile(path, 0, 0);
        public static AssetBundle LoadFromFile(string path, uint crc) => LoadFromFile(path, crc, 0);
        /// <summary>
        /// crc and offset are ignored in this stub, unlike Unity, which checks a nonzero crc
        /// against the bundle and starts reading the file at offset.
        /// </summary>
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            var full = Path.GetFullPath(path);
            if (s_loaded.Exists(b => b && b.m_path == full)) { Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            var b = new AssetBundle { name = Path.GetFileName(path), m_path = full };
            if (Contents.TryGetValue(full, out var assets) || Contents.TryGetValue(Path.GetFileName(path), out assets))
                foreach (var kv in assets) b.m_assets[kv.Key] = kv.Value;
            s_loaded.Add(b);
            return b;
        }

        public bool Contains(string name) => m_assets.ContainsKey(name);
        public Object LoadAsset(string name) => m_assets.TryGetValue(name, out var o) ? o : null;
        public Object LoadAsset(string name, Type type) => LoadAsset(name) is { } o && type.IsInstanceOfType(o) ? o : null;
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public T[] LoadAllAssets<T>() where T : Object { var l = new List<T>(); foreach (var o in m_assets.Values) if (o is T t) l.Add(t); return l.ToArray(); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Array.ConvertAll(FindObjectsOfTypeAll(typeof(T)), o => (T)o);
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var l = new List<Object>();
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (type.IsInstanceOfType(go)) l.Add(go);
                foreach (var c in go.m_components) if (type.IsInstanceOfType(c)) l.Add(c);
            }
            return l.ToArray();
        }
    }
}
