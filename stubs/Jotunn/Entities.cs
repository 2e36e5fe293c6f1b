// Replacement for Jotunn's entities and configs: custom items, recipes, status effects and translations, and the
// configs they are built from.
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Forge = "forge";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig() { }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class RecipeConfig
    {
        public string Name;
        public string Item;
        public int Amount = 1;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public int Amount = 1;
        public string CraftingStation;
        public int MinStationLevel = 1;
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();

        public void AddRequirement(RequirementConfig requirement) => Requirements.Add(requirement);
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }

        // The clone gets its own item data (and shared data, attacks...), so what is set on it leaves the base item as it is.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName)
                ?? throw new ArgumentException($"No prefab {basePrefabName} to make {name} from");
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var data = ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
            data.m_shared = Copy(data.m_shared);
            foreach (var field in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (field.FieldType.IsClass && !field.FieldType.IsArray && field.FieldType != typeof(string)
                    && !typeof(UnityEngine.Object).IsAssignableFrom(field.FieldType) && !typeof(System.Collections.IEnumerable).IsAssignableFrom(field.FieldType))
                    field.SetValue(data.m_shared, Copy(field.GetValue(data.m_shared)));
            data.m_dropPrefab = ItemPrefab;
            if (itemConfig == null) return;
            if (itemConfig.Name != null) data.m_shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) data.m_shared.m_description = itemConfig.Description;
            if (itemConfig.Requirements.Count > 0 || itemConfig.CraftingStation != null)
            {
                var recipe = new RecipeConfig
                {
                    Name = "Recipe_" + name, Item = name, Amount = itemConfig.Amount,
                    CraftingStation = itemConfig.CraftingStation, MinStationLevel = itemConfig.MinStationLevel
                };
                recipe.Requirements.AddRange(itemConfig.Requirements);
                Recipe = new CustomRecipe(recipe);
            }
        }

        private static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static T Copy<T>(T value) where T : class => value == null ? null : (T)memberwise.Invoke(value, null);
    }

    public class CustomRecipe
    {
        public RecipeConfig Config { get; }
        public Recipe Recipe { get; private set; }

        /// <summary>
        /// Recipe stays null until Build runs against ObjectDB. Jotunn's constructor builds the
        /// Recipe at once from the config, with mock references that it resolves later.
        /// </summary>
        public CustomRecipe(RecipeConfig config) => Config = config;

        // Made when ObjectDB is there, as the station and the requirements are looked up by name.
        internal void Build(ObjectDB db)
        {
            if (Recipe) return;
            var item = Find(db, Config.Item)?.GetComponent<ItemDrop>();
            if (!item)
            {
                Main.Log.LogWarning($"Recipe {Config.Name}: no item {Config.Item}");
                return;
            }
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = Config.Name ?? "Recipe_" + Config.Item;
            recipe.m_item = item;
            recipe.m_amount = Config.Amount;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = Config.MinStationLevel;
            if (!string.IsNullOrEmpty(Config.CraftingStation))
            {
                recipe.m_craftingStation = Find(db, Config.CraftingStation)?.GetComponent<CraftingStation>();
                if (!recipe.m_craftingStation) Main.Log.LogWarning($"Recipe {recipe.name}: no crafting station {Config.CraftingStation}");
            }
            var resources = new List<Piece.Requirement>();
            foreach (var r in Config.Requirements)
            {
                var res = Find(db, r.Item)?.GetComponent<ItemDrop>();
                if (!res)
                {
                    Main.Log.LogWarning($"Recipe {recipe.name}: no item {r.Item}");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = res, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover });
            }
            recipe.m_resources = resources.ToArray();
            Recipe = recipe;
        }

        private static GameObject Find(ObjectDB db, string name) =>
            db.m_items.Find(p => p && p.name == name) ?? PrefabManager.Cache.GetPrefab<GameObject>(name);
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        /// <summary>
        /// fixReference is ignored here. In Jotunn, it asks for the effect's mock references to be
        /// replaced with the game's real assets.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect;
    }

    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(in string language, Dictionary<string, string> translations)
        {
            if (!Translations.TryGetValue(language, out var words)) Translations[language] = words = new Dictionary<string, string>();
            foreach (var word in translations) words[word.Key] = word.Value;
            LocalizationManager.Instance.Apply();
        }
    }
}
