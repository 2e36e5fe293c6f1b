/*
 * Adds an upgradable axe cloned from the game's berserker axe. Register stores English texts for
 * the item's two tokens and subscribes Create to the event raised once the game's prefabs exist.
 * Create then clones the base prefab, gives it a Forge recipe and a quality cap, and hands the
 * clone to ItemManager.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace BelvoTec
{
    /// <summary>Rage of Hanaq: a plain weapon made from the game's berserker axe. LevelDamage gives it
    /// ×1.5 damage at quality 4.</summary>
    internal static class RageOfHanaq
    {
        internal const string PrefabName = "potato_rage_of_hanaq";
        private const string BaseItem = "AxeBerzerkr";

        internal static void Register()
        {
            var lang = LocalizationManager.Instance.GetLocalization();
            var english = "English";
            // The keys are the name and description tokens without their leading $. Create uses
            // those $ forms, so the game shows these English texts for them.
            lang.AddTranslation(ref english, new Dictionary<string, string>
            {
                {"item_potato_rage_of_hanaq", "Rage of Hanaq"},
                {"item_potato_rage_of_hanaq_description", "A heavy axe that hits hardest once it is fully upgraded."}
            });

            // Create runs only when this event is raised, so Register has to be called before the
            // game's prefabs become available, or the item is never made.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribed first, so the item is built only once.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            try
            {
                // The config gives the recipe: it is crafted at a forge of at least level 2, with
                // the requirements added below.
                var config = new ItemConfig
                {
                    Name = "$item_potato_rage_of_hanaq",
                    Description = "$item_potato_rage_of_hanaq_description",
                    CraftingStation = CraftingStations.Forge,
                    MinStationLevel = 2
                };
                // The arguments are item, amount, amount per level and the recover flag. So this
                // asks for 20 silver to craft and 8 more per level; the wolf pelts below follow
                // the same pattern with 4 and 2.
                config.AddRequirement(new RequirementConfig("Silver", 20, 8, true));
                config.AddRequirement(new RequirementConfig("WolfPelt", 4, 2, true));

                var custom = new CustomItem(PrefabName, BaseItem, config);
                // Name and description are also written straight onto the clone's shared item
                // data. The quality cap has no ItemConfig field, so it is set here too.
                var shared = custom.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = "$item_potato_rage_of_hanaq";
                shared.m_description = "$item_potato_rage_of_hanaq_description";
                shared.m_maxQuality = 4;
                ItemManager.Instance.AddItem(custom);
            }
            catch (Exception e)
            {
                // A failure is logged and the item is left out, so the exception never reaches
                // whatever raised the event.
                Plugin.Log.LogError($"Rage of Hanaq couldn't be made: {e}");
            }
        }
    }
}
