using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BelvoTec
{
  /// <summary>
  /// Two extra kinds of upgrade requirement:
  ///   - a material that is only asked for from a given upgrade level on
  ///   - a battle idol for upgrades, costed like another weapon's idol
  /// Requirements already on a recipe are left as they are.
  /// </summary>
  internal static class LevelRequirements
  {
    /// <summary>
    /// Adds a material to an item's recipe that costs nothing below level
    /// <paramref name="from"/> and <paramref name="perLevel"/> for each level
    /// from there on.
    /// </summary>
    internal static void FromLevel(string item, string resource, int from, int perLevel)
    {
      laters.Add(new Later { Item = item, Resource = resource, From = from, PerLevel = perLevel });
      Hook();
    }

    /// <summary>
    /// Adds a battle idol to an item's recipe as an upgrade resource, with the
    /// amounts of the idol on <paramref name="likeRecipeOf"/>'s recipe. Skipped if
    /// the game has no such idol or the recipe already has an upgrade resource.
    /// </summary>
    internal static void AddIdol(string item, string idol, string likeRecipeOf)
    {
      idols.Add(new IdolNeed { Item = item, Idol = idol, LikeRecipeOf = likeRecipeOf });
      Hook();
    }

    private sealed class Later { public string Item; public string Resource; public int From; public int PerLevel; }
    private sealed class IdolNeed { public string Item; public string Idol; public string LikeRecipeOf; }
    private static readonly List<Later> laters = new List<Later>();
    private static readonly List<IdolNeed> idols = new List<IdolNeed>();
    private static bool hooked;
    /// <summary>
    /// Holds the requirements added by Apply, each with its rule. Amount uses it to tell them apart
    /// from the game's own.
    /// </summary>
    private static readonly Dictionary<Piece.Requirement, Later> made = new Dictionary<Piece.Requirement, Later>();

    private static void Hook()
    {
      // The handler is subscribed once, however many rules are registered.
      if (hooked)
        return;
      hooked = true;
      ItemManager.OnItemsRegistered += Apply;
    }

    private static void Apply()
    {
      var db = ObjectDB.instance;
      // Without an ObjectDB nothing is applied, but the rules stay in their lists.
      if (!db)
        return;
      foreach (var rule in laters)
      {
        try
        {
          var recipe = db.m_recipes.Find((Recipe r) => r && r.m_item && r.m_item.name == rule.Item);
          var res = db.GetItemPrefab(rule.Resource)?.GetComponent<ItemDrop>();
          if (!recipe || !res)
          {
            Plugin.Log.LogWarning($"{rule.Item}: no recipe or no {rule.Resource} in this game, "
              + $"so no level {rule.From} material");
            continue;
          }
          // If Apply runs again, this keeps the same material from being added a second time.
          if (Array.Exists(recipe.m_resources, (Piece.Requirement r) => made.ContainsKey(r) && r.m_resItem == res))
            continue;
          var req = new Piece.Requirement
          {
            m_resItem = res, m_amount = 0, m_amountPerLevel = rule.PerLevel, m_recover = true,
          };
          made[req] = rule;
          recipe.m_resources = new List<Piece.Requirement>(recipe.m_resources) { req }.ToArray();
        }
        catch (Exception e)
        {
          Plugin.Log.LogWarning($"{rule.Item}: the level {rule.From} material {rule.Resource} couldn't be added: {e.Message}");
        }
      }
      foreach (var need in idols)
      {
        try
        {
          var recipe = db.m_recipes.Find((Recipe r) => r && r.m_item && r.m_item.name == need.Item);
          // An existing upgrade resource stops this, so a second run never adds a second idol.
          if (!recipe || Array.Exists(recipe.m_resources, (Piece.Requirement r) => r.m_upgraderResource))
            continue;
          var idol = db.GetItemPrefab(need.Idol)?.GetComponent<ItemDrop>();
          if (!idol)
          {
            Plugin.Log.LogInfo($"No battle idol {need.Idol} in this game: "
              + $"{need.Item} upgrades without one.");
            continue;
          }
          var like = db.m_recipes.Find((Recipe r) => r && r.m_item && r.m_item.name == need.LikeRecipeOf);
          // If the other weapon has no recipe or no idol, the idol costs 1, adds nothing per level
          // and isn't recovered.
          var vanilla = like ? Array.Find(like.m_resources, (Piece.Requirement r) => r.m_upgraderResource) : null;
          recipe.m_resources = new List<Piece.Requirement>(recipe.m_resources)
          {
            new Piece.Requirement
            {
              m_resItem = idol, m_amount = vanilla != null ? vanilla.m_amount : 1,
              m_amountPerLevel = vanilla != null ? vanilla.m_amountPerLevel : 0,
              m_recover = vanilla != null && vanilla.m_recover, m_upgraderResource = true,
            },
          }.ToArray();
          Plugin.Log.LogInfo($"{need.Item}: battle idol {need.Idol} x{vanilla?.m_amount ?? 1} "
            + $"(+{vanilla?.m_amountPerLevel ?? 0} a level, "
            + $"{(vanilla != null ? "as " + need.LikeRecipeOf : "no " + need.LikeRecipeOf + " recipe to copy")}).");
        }
        catch (Exception e)
        {
          Plugin.Log.LogWarning($"{need.Item}: the battle idol couldn't be added: {e.Message}");
        }
      }
    }

    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    private static class Amount
    {
      private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
      {
        // This postfix runs for every requirement in the game, so the empty check keeps the common
        // case cheap. Only requirements this class created get a new amount.
        if (made.Count == 0 || !made.TryGetValue(__instance, out var rule))
          return;
        // Example with From 3 and PerLevel 2: level 2 needs 0, level 3 needs 2, and level 5 needs
        // (5 - 3 + 1) * 2 = 6.
        __result = qualityLevel < rule.From ? 0 : (qualityLevel - rule.From + 1) * rule.PerLevel;
      }
    }
  }
}
