using HarmonyLib;
using TMPro;
using UnityEngine;

namespace BelvoTec
{
    /// <summary>
    /// Everyone sees what a creature is: its stars on its nameplate, and a tag for anything
    /// carrying an affix. Without this a 3-star creature looks the same as a 2-star one until
    /// it kills you, which makes the whole system feel like a lottery you lost.
    /// </summary>
    internal static class CreatureHud
    {
        /// <summary>
        /// Each star above the last visual setup adds 5% to the scale: 4 extra stars give ×1.2.
        /// </summary>
        private const float GrowthPerStar = 0.05f;

        // Dungeon interiors sit above this height; creatures there are not enlarged.
        private const float DungeonHeight = 4500f;

        /// <summary>
        /// The keys are the tracked Characters and the values are the game's HudData objects, which
        /// are read through the fields below.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyHud, System.Collections.IDictionary> Huds =
            AccessTools.FieldRefAccess<EnemyHud, System.Collections.IDictionary>("m_huds");
        private static readonly System.Type HudType = AccessTools.Inner(typeof(EnemyHud), "HudData");
        private static readonly System.Reflection.FieldInfo Level2 = AccessTools.Field(HudType, "m_level2");
        private static readonly System.Reflection.FieldInfo Level3 = AccessTools.Field(HudType, "m_level3");
        private static readonly System.Reflection.FieldInfo Name = AccessTools.Field(HudType, "m_name");

        // Star count last drawn per HUD, so the extra stars are only rebuilt when it changes.
        private static readonly System.Collections.Generic.Dictionary<object, int> shown = new System.Collections.Generic.Dictionary<object, int>();

        // One tint per affix, indexed by Creatures.Modifier.
        private static readonly UnityEngine.Color[] ModifierColors =
        {
            Color.white, new Color(0.35f, 0.6f, 1f), new Color(1f, 0.35f, 1f),
            new Color(1f, 0.3f, 0.25f), new Color(0.35f, 1f, 0.35f), new Color(0.4f, 0.95f, 1f),
        };

        /// <summary>
        /// Adds copies of the group's last star icon after its own ones, spaced like them,
        /// and shows only as many copies as the star count needs.
        /// </summary>
        private static void ShowExtraStars(RectTransform group, int stars)
        {
            // Copies made by an earlier call are skipped, so `last` ends as the last native icon
            // and `beforeLast` as the one before it.
            int natives = 0;
            RectTransform last = null, beforeLast = null;
            foreach (RectTransform child in group)
            {
                if (child.name.StartsWith("PotatoStar")) continue;
                natives++;
                beforeLast = last;
                last = child;
            }
            // At least two native icons are needed to measure the spacing. Otherwise nothing is
            // added.
            if (!last || !beforeLast) return;
            // Native icons at x=0 and x=12 give a gap of 12, and each copy goes one gap past the
            // previous one.
            Vector2 gap = last.anchoredPosition - beforeLast.anchoredPosition;
            // The loop also runs on while earlier copies exist, so copies left from a higher count
            // get hidden.
            for (int i = natives; i < Mathf.Max(stars, natives) || group.Find("PotatoStar" + i); i++)
            {
                RectTransform star = group.Find("PotatoStar" + i) as RectTransform;
                // A copy is only made when it will be shown. Surplus copies are kept hidden rather
                // than destroyed.
                if (!star && i < stars)
                {
                    star = Object.Instantiate(last, group);
                    star.name = "PotatoStar" + i;
                    // With 2 natives, PotatoStar2 sits one gap past the last native and
                    // PotatoStar3 sits two gaps past it.
                    star.anchoredPosition = last.anchoredPosition + gap * (i - natives + 1);
                }
                if (star) star.gameObject.SetActive(i < stars);
            }
        }

        /// <summary>
        /// Draws the extra stars and tints the nameplate of champions and of creatures
        /// carrying an affix.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        internal static class Stars
        {
            /// <summary>
            /// If any reflected field is missing, the patch is skipped entirely rather than failing
            /// each frame.
            /// </summary>
            private static bool Prepare() => Level2 != null && Level3 != null && Name != null;

            private static void Postfix(EnemyHud __instance) => PostfixNow(__instance);

            private static void PostfixNow(EnemyHud __instance)
            {
                if (!Creatures.On) return;
                System.Collections.IDictionary huds = Huds.Invoke(__instance);
                if (huds == null) return;
                // Entries for HUDs that are gone linger, so trim the cache now and then
                // rather than let it leak.
                if (shown.Count > 4 * huds.Count + 64) shown.Clear();
                foreach (System.Collections.DictionaryEntry entry in huds)
                {
                    // Destroyed characters and empty entries are skipped. The Unity bool check
                    // catches destroyed objects.
                    if (!(entry.Key is Character c) || !c || entry.Value == null) continue;
                    RectTransform level3 = Level3.GetValue(entry.Value) as RectTransform;
                    // Level 1 is 0 stars.
                    int stars = c.GetLevel() - 1;
                    Creatures.Modifier modifier = Creatures.Get(c);
                    // A champion whose HUD has no star icons gets a centred row of its own.
                    bool bossStars = level3 == null && stars >= 1 && Champions.Is(c);
                    if (bossStars) level3 = ChampionFx.BossStars(__instance, entry.Value);
                    if (level3 != null)
                    {
                        // From 2 stars on, the level-3 row replaces the level-2 row and serves as
                        // the base for copies. A champion's own row is left as it is.
                        if (stars >= 2 && !bossStars)
                        {
                            (Level2.GetValue(entry.Value) as RectTransform)?.gameObject.SetActive(false);
                            level3.gameObject.SetActive(true);
                        }
                        int prev;
                        // The cache is keyed by the HudData object, so a HUD that is reused for a
                        // creature with another star count is rebuilt.
                        if (!shown.TryGetValue(entry.Value, out prev) || prev != stars)
                        {
                            shown[entry.Value] = stars;
                            // Counts below 2 only hide copies, just as 2 does, because native
                            // icons are never touched.
                            ShowExtraStars(level3, Mathf.Max(stars, 2));
                            if (bossStars) ChampionFx.CentreRow(level3, Mathf.Max(stars, 2));
                        }
                    }
                    Champions.Element element = Champions.Get(c);
                    if (element != Champions.Element.None)
                    {
                        TMP_Text name = Name.GetValue(entry.Value) as TMP_Text;
                        // Tinted to its element, with the affix tag after it.
                        if (name != null && !name.text.StartsWith("<color="))
                        {
                            // The plain affix tag below is skipped after this, so the affix shows
                            // only once, after the name.
                            name.text = $"<color=#{ColorUtility.ToHtmlStringRGB(Champions.Colors[(int)element])}>{name.text}</color>"
                                + (modifier != Creatures.Modifier.None
                                    ? $" <color=#{ColorUtility.ToHtmlStringRGB(ModifierColors[(int)modifier])}><size=85%>{Creatures.Names[(int)modifier]}</size></color>"
                                    : "");
                            continue;
                        }
                    }
                    if (modifier != Creatures.Modifier.None)
                    {
                        TMP_Text name = Name.GetValue(entry.Value) as TMP_Text;
                        // A name that already starts with a colour tag is not wrapped again, so
                        // repeated UpdateHuds calls do not stack tags.
                        if (name != null && !name.text.StartsWith("<color="))
                            name.text = $"<color=#{ColorUtility.ToHtmlStringRGB(ModifierColors[(int)modifier])}>{Creatures.Names[(int)modifier]} {name.text}</color>";
                    }
                }
            }
        }

        /// <summary>
        /// LevelEffects only has visual setups for the levels the game knows, so a higher
        /// level is drawn with the last setup, and the creature grows a little for each
        /// star above it instead.
        /// </summary>
        [HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
        internal static class Look
        {
            /// <summary>
            /// `__state` keeps the requested level for the Postfix, and `level` is clamped to the
            /// last setup.
            /// </summary>
            private static void Prefix(LevelEffects __instance, ref int level, out int __state)
            {
                __state = level;
                if (!Creatures.On || __instance.m_levelSetups == null) return;
                // Setups start at level 2, so 3 setups cover levels 2 to 4.
                int last = __instance.m_levelSetups.Count + 1;
                if (level > last) level = last;
            }

            private static void Postfix(LevelEffects __instance, int level, int __state)
            {
                // Growth applies only when the level was clamped. Creatures above DungeonHeight
                // keep their size.
                if (!Creatures.On || __state <= level || level < 2 || __instance.transform.position.y > DungeonHeight) return;
                // A requested level 7 clamped to 3 gives ×(1 + 0.05 × 4) = ×1.2.
                __instance.transform.localScale *= 1f + GrowthPerStar * (__state - level);
            }
        }
    }
}
