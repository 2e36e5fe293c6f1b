// Replacement for Jotunn's managers: prefab cache and clones, items/recipes/status effects for ObjectDB,
// translations for the game's Localization, and the headless check.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        internal readonly List<GameObject> Prefabs = new List<GameObject>();
        private GameObject holder;

        internal static void RaiseVanillaPrefabsAvailable() => Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

        internal static void Raise(Action handlers, string name)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Main.Log.LogError($"{name} handler {handler.Method.DeclaringType}.{handler.Method.Name} failed: {e}"); }
            }
        }

        // Clones live under this never-active object, so nothing on them wakes.
        internal Transform Holder
        {
            get
            {
                if (!holder)
                {
                    holder = new GameObject("Jotunn prefabs");
                    holder.SetActive(false);
                    Object.DontDestroyOnLoad(holder);
                }
                return holder.transform;
            }
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var prefab = Cache.GetPrefab<GameObject>(baseName);
            if (!prefab)
            {
                Main.Log.LogWarning($"No prefab {baseName} to clone as {name}");
                return null;
            }
            return CreateClonedPrefab(name, prefab);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            var clone = Object.Instantiate(prefab, Holder);
            clone.name = name;
            return clone;
        }

        public GameObject CreateEmptyPrefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Holder, false);
            prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (!prefab || Prefabs.Exists(p => p && p.name == prefab.name)) return;
            Prefabs.Add(prefab);
            if (ZNetScene.instance) Register(ZNetScene.instance, prefab);
        }

        internal void RegisterAll()
        {
            foreach (var prefab in Prefabs) Register(ZNetScene.instance, prefab);
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (!prefab || scene.m_prefabs.Contains(prefab)) return;
            scene.m_prefabs.Add(prefab);
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        // Finds the game's prefabs and assets by name: the mod's own prefabs, ZNetScene's, ObjectDB's items,
        // recipes and status effects. A component type is looked up on the prefab of that name.
        public static class Cache
        {
            /// <summary>
            /// This searches the mod's prefabs, ZNetScene and ObjectDB on every call. Jotunn's
            /// cache is built from all loaded objects of the type (Resources.FindObjectsOfTypeAll),
            /// so it also finds assets that are in none of these lists.
            /// </summary>
            public static T GetPrefab<T>(string name) where T : Object
            {
                foreach (var found in All())
                {
                    if (!found || found.name != name) continue;
                    if (found is T match) return match;
                    if (found is GameObject go && go.GetComponent(typeof(T)) is T component) return component;
                }
                return null;
            }

            private static IEnumerable<Object> All()
            {
                foreach (var p in Instance.Prefabs) yield return p;
                if (ZNetScene.instance)
                    foreach (var p in ZNetScene.instance.m_prefabs) yield return p;
                var db = ObjectDB.instance;
                if (!db) yield break;
                foreach (var p in db.m_items) yield return p;
                foreach (var r in db.m_recipes) yield return r;
                foreach (var s in db.m_StatusEffects) yield return s;
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        private readonly List<CustomItem> items = new List<CustomItem>();
        private readonly List<CustomRecipe> recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> effects = new List<CustomStatusEffect>();

        internal static void RaiseItemsRegistered() => PrefabManager.Raise(OnItemsRegistered, nameof(OnItemsRegistered));

        public void AddItem(CustomItem customItem)
        {
            items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (ObjectDB.instance) RegisterAll(ObjectDB.instance);
        }

        public void AddRecipe(CustomRecipe customRecipe)
        {
            recipes.Add(customRecipe);
            if (ObjectDB.instance) RegisterAll(ObjectDB.instance);
        }

        public void AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            effects.Add(customStatusEffect);
            if (ObjectDB.instance) RegisterAll(ObjectDB.instance);
        }

        // Items first, so recipes can ask for them; whatever is there already is left alone.
        internal void RegisterAll(ObjectDB db)
        {
            foreach (var item in items)
                if (item.ItemPrefab && !db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            foreach (var effect in effects)
                if (effect.StatusEffect && !db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
            db.UpdateRegisters();
            foreach (var recipe in items.ConvertAll(i => i.Recipe).FindAll(r => r != null).Concat(recipes))
            {
                recipe.Build(db);
                if (recipe.Recipe && !db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
            }
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => localization;

        // The tokens of the game's language (English when it has none of its own) go into its Localization.
        internal void Apply()
        {
            var game = Localization.instance;
            if (game == null) return;
            if (!localization.Translations.TryGetValue(game.GetSelectedLanguage(), out var words)
                && !localization.Translations.TryGetValue("English", out words)) return;
            foreach (var word in words) game.AddWord(word.Key, word.Value);
        }
    }

    public static class GUIManager
    {
        public static bool IsHeadless() => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
    }
}
