using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BelvoTec
{
    internal static partial class Quivers
    {
        /// <summary>The quiver on the model's back: every player gets the view, except on a
        /// headless server.</summary>
        [HarmonyPatch(typeof(Player), "Awake")]
        internal static class AddView
        {
            private static void Postfix(Player __instance)
            {
                // The check means a second Awake never adds a second view. Remote players' models
                // get the view too.
                if (!GUIManager.IsHeadless() && !__instance.GetComponent<QuiverView>())
                    __instance.gameObject.AddComponent<QuiverView>();
            }
        }
    }
}
