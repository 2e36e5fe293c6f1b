/*
 * Gives champion creatures a boss-style health bar, a message and sound when they notice or near
 * the player, and an elemental burst when they die. Harmony patches on EnemyHud do the bar work.
 * The TestShow prefix decides when a champion's bar shows. The ShowHud and UpdateHuds transpilers
 * route their IsBoss tests through HudBoss. The UpdateHuds prefix drops huds that were built as
 * the wrong kind, so they are made again. Notice and Warn clone a creature's alert sounds from
 * cached, network-stripped copies. SendBurst broadcasts a routed RPC, registered at Game.Start,
 * whose handler spawns a Burst component that grows, opens its nova, blows and hurts only the
 * local player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace BelvoTec
{
    internal static class ChampionFx
    {
        // ======================================================================
        //  THE BAR. A champion gets a boss's health bar: EnemyHud's IsBoss checks
        //  are swapped for HudBoss, which also answers for untamed champions.
        // ======================================================================

        // to EnemyHud.m_refPoint (a private field) and m_huds
        private static readonly AccessTools.FieldRef<EnemyHud, Vector3> RefPoint =
            AccessTools.FieldRefAccess<EnemyHud, Vector3>("m_refPoint");
        /// <summary>
        /// m_huds is read as a plain IDictionary so its entries can be walked without naming the
        /// private HudData type; keys are Characters and values are HudData objects.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyHud, IDictionary> Huds =
            AccessTools.FieldRefAccess<EnemyHud, IDictionary>("m_huds");
        /// <summary>
        /// The hud data type and its m_alerted and m_gui fields are found by reflection; code below
        /// checks HudAlerted for null and reads HudGui with ?. before using them.
        /// </summary>
        private static readonly Type HudType = AccessTools.Inner(typeof(EnemyHud), "HudData");
        private static readonly FieldInfo HudAlerted = AccessTools.Field(HudType, "m_alerted");
        internal static readonly FieldInfo HudGui = AccessTools.Field(HudType, "m_gui");

        /// <summary>
        /// A Null graphics device means no rendering, as on a dedicated server; messages, sounds
        /// and burst visuals are skipped then.
        /// </summary>
        internal static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>
        /// Stands in for Character.IsBoss in the patched EnemyHud code. Real bosses stay true,
        /// while a champion counts only while Creatures.On holds and it is untamed. Taming one
        /// therefore turns its bar back to a normal one on the next UpdateHuds.
        /// </summary>
        internal static bool HudBoss(Character c)
        {
            return c.IsBoss() || (Creatures.On && Champions.Is(c) && !c.IsTamed());
        }

        /// <summary>
        /// True only for a non-null champion that is not a real boss, so the TestShow prefix leaves
        /// bosses and ordinary creatures to the game.
        /// </summary>
        private static bool ChampionBar(Character c)
        {
            return c != null && !c.IsBoss() && HudBoss(c);
        }

        /// <summary>
        /// Replaces each call or callvirt to Character.IsBoss with a call to HudBoss. This keeps
        /// the stack the same, because HudBoss takes as its argument the Character that the
        /// instance call had as its target.
        /// </summary>
        private static IEnumerable<CodeInstruction> SwapIsBoss(
            IEnumerable<CodeInstruction> code, string where, int expected)
        {
            MethodInfo isBoss = AccessTools.Method(typeof(Character), "IsBoss");
            MethodInfo mine = AccessTools.Method(typeof(ChampionFx), nameof(HudBoss));
            var swapped = 0;
            foreach (CodeInstruction i in code)
            {
                if ((i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call) && i.operand is MethodInfo m
                    && m == isBoss)
                {
                    // HudBoss is static, so the instruction becomes a plain call whatever it was
                    // before.
                    i.opcode = OpCodes.Call;
                    i.operand = mine;
                    swapped++;
                }
                yield return i;
            }
            // This runs only once Harmony has read every instruction. A count other than expected
            // only logs a warning; the rewritten code is still used.
            if (swapped != expected)
            {
                Plugin.Log.LogWarning($"[Champion] boss bar: EnemyHud.{where} has {swapped} boss checks, " +
                                      $"expected {expected}; the champion bar may be off.");
            }
        }

        // The star row under a champion's bar: a copy of the base hud's level_3 row,
        // made once per hud and reused after.
        internal static RectTransform BossStars(EnemyHud hud, object data)
        {
            // data is the boxed HudData for one character, and its gui GameObject is read by
            // reflection.
            var gui = HudGui?.GetValue(data) as GameObject;
            if (!gui || !hud.m_baseHud)
            {
                return null;
            }
            // A row made earlier for this gui is found by name and reused, so each hud gets at
            // most one copy.
            var row = gui.transform.Find("PotatoBossStars") as RectTransform;
            if (row)
            {
                return row;
            }
            // The template is the level_3 star row of the base hud; without it there is no boss
            // star row.
            var boss = hud.m_baseHud.transform.Find("level_3") as RectTransform;
            if (!boss)
            {
                return null;
            }
            // The copy is parented to the gui and set 26 units below its anchor; CentreRow later
            // moves it sideways only.
            row = Object.Instantiate(boss, gui.transform);
            row.name = "PotatoBossStars";
            row.anchoredPosition = new Vector2(0f, -26f);
            // The copy is switched on whatever state the template was in.
            row.gameObject.SetActive(true);
            return row;
        }

        // Centres a star row for the number of stars it shows, from the spacing of
        // its first two original stars.
        internal static void CentreRow(RectTransform row, int stars)
        {
            // the row's original stars, not the added PotatoStar ones
            RectTransform outermost = null;
            RectTransform neighbour = null;
            // Walks the row's direct children in order and skips added PotatoStar children; the
            // first two remaining give the spacing.
            foreach (RectTransform star in row)
            {
                if (star.name.StartsWith("PotatoStar"))
                {
                    continue;
                }
                if (!outermost)
                {
                    outermost = star;
                }
                else if (!neighbour)
                {
                    neighbour = star;
                    break;
                }
            }
            // With fewer than two original stars there is no spacing to measure, and the row is
            // left where it is.
            if (!outermost || !neighbour)
            {
                return;
            }
            // Example: original stars at x = -10 and 10 give a pitch of 20. For 3 stars the centre
            // is -10 + 20 * 2 / 2 = 10, so the row moves to x = -10 and the middle star (local 10)
            // lands on 0. For 1 star the centre is the first star itself.
            var pitch = neighbour.anchoredPosition.x - outermost.anchoredPosition.x;
            var centre = outermost.anchoredPosition.x + pitch * (stars - 1) / 2f;
            row.anchoredPosition = new Vector2(-centre, row.anchoredPosition.y);
        }

        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        internal static class BarShow
        {
            /// <summary>
            /// Decides visibility for champion bars only and returns false to skip the game's
            /// TestShow. Every other character returns true and goes through unchanged.
            /// </summary>
            private static bool Prefix(EnemyHud __instance, Character c, ref bool __result)
            {
                if (!ChampionBar(c))
                {
                    return true;
                }
                // The squared distance to the hud's reference point is compared with squared
                // limits, which avoids a square root.
                var sqr = (c.transform.position - RefPoint(__instance)).sqrMagnitude;
                BaseAI ai = c.GetBaseAI();
                // Shown within m_maxShowDistance, or within the larger m_maxShowDistanceBoss while
                // its AI is alerted. For example, with limits of 10 and 30 a champion 20 away
                // shows only while alerted.
                __result = sqr < __instance.m_maxShowDistance * __instance.m_maxShowDistance
                           || (ai && ai.IsAlerted()
                               && sqr < __instance.m_maxShowDistanceBoss * __instance.m_maxShowDistanceBoss);
                return false;
            }
        }

        [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        internal static class BarMake
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                // ShowHud is expected to hold one IsBoss test, which HudBoss now answers, so a
                // champion's hud is built the way a boss's is.
                return SwapIsBoss(code, "ShowHud", 1);
            }
        }

        // A champion's hud made as the wrong kind (boss or not) is dropped, so it is made again.
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        internal static class BarUpdate
        {
            /// <summary>
            /// Characters to drop are gathered here first and removed after the loop, because
            /// removing from m_huds while enumerating it would break the enumerator. The list is
            /// reused across frames.
            /// </summary>
            private static readonly List<Character> wrong = new List<Character>();

            private static void Prefix(EnemyHud __instance)
            {
                // When champions are off, or the m_alerted field was not found, huds are left as
                // they are.
                if (!Creatures.On || HudAlerted == null)
                {
                    return;
                }
                IDictionary huds = Huds(__instance);
                if (huds == null)
                {
                    return;
                }
                wrong.Clear();
                foreach (DictionaryEntry entry in huds)
                {
                    var c = entry.Key as Character;
                    // The code treats a null m_alerted as the mark of a boss-kind hud. A champion
                    // whose hud kind no longer matches HudBoss is collected; a tamed champion
                    // still showing a boss hud is one such case.
                    if (c && !c.IsPlayer() && !c.IsBoss() && entry.Value != null && Champions.Is(c)
                        && (HudAlerted.GetValue(entry.Value) == null) != HudBoss(c))
                    {
                        wrong.Add(c);
                    }
                }
                foreach (Character character in wrong)
                {
                    // Removing the hud lets UpdateHuds make a new one, now of the right kind.
                    __instance.RemoveCharacterHud(character);
                }
            }

            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                // UpdateHuds is expected to hold three IsBoss tests.
                return SwapIsBoss(code, "UpdateHuds", 3);
            }
        }

        // ======================================================================
        //  FEEDBACK. A message when a champion notices you and when it is near,
        //  with the creature's own alert sounds, pitched down.
        // ======================================================================

        internal static void Notice(Character c, Champions.Element element)
        {
            // Nothing happens at all without graphics.
            if (Headless)
            {
                return;
            }
            string name = Champions.NameOf(c);
            // An empty name skips only the message; the sounds and the shake still happen.
            if (name.Length > 0)
            {
                // The name is coloured with the element's colour, taken from Champions.Colors
                // indexed by the element value.
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                    "<color=#" + ColorUtility.ToHtmlStringRGB(Champions.Colors[(int)element]) + ">" + name + "</color> has noticed you");
            }
            var played = 0;
            BaseAI ai = c.GetBaseAI();
            if (ai != null)
            {
                // A missing alert effect list falls back to an empty one, so the loop simply does
                // not run.
                foreach (EffectList.EffectData e in ai.m_alertedEffects?.m_effectPrefabs ?? new List<EffectList.EffectData>())
                {
                    // Only enabled entries whose prefab holds a ZSFX are used; inactive children
                    // are searched too.
                    if (e == null || !e.m_enabled || !e.m_prefab
                        || !e.m_prefab.GetComponentInChildren<ZSFX>(true))
                    {
                        continue;
                    }
                    // The cached local copy is instantiated rather than the game prefab, so no
                    // networked object is created.
                    GameObject sound = SoundTemplate(e.m_prefab);
                    if (!sound)
                    {
                        continue;
                    }
                    // Without a parent, the instance is active even though the template sits under
                    // an inactive holder.
                    GameObject sfx = Object.Instantiate(sound, c.transform.position, Quaternion.identity);
                    foreach (ZSFX s in sfx.GetComponentsInChildren<ZSFX>())
                    {
                        // Pitch is lowered to 0.72 and volume raised by 1.5 for every ZSFX in the
                        // copy.
                        s.SetPitchModifier(0.72f);
                        s.SetVolumeModifier(1.5f);
                    }
                    // Each copy is removed after 12 seconds, however long its sound is.
                    Object.Destroy(sfx, 12f);
                    played++;
                }
            }
            // The shake centres on the champion and reaches NoticeRange.
            GameCamera.instance?.AddShake(c.transform.position, ChampionFx.NoticeRange, 1f, false);
        }

        /// <summary>
        /// NoticeRange also serves as the reach of the camera shake in Notice.
        /// </summary>
        internal const float NoticeRange = 40f;
        internal const float WarnRange = 90f;
        internal const float WarnReset = 110f;

        internal static void Warn(Character c, Champions.Element element)
        {
            if (Headless)
            {
                return;
            }
            var leader = Champions.NameOf(c);
            // Unlike Notice, a champion with no name gives no message, sound or log at all.
            if (leader.Length == 0)
            {
                return;
            }
            // The champion's ZDOID, or ZDOID.None when it has no ZDO, is what band members point
            // to as their leader.
            ZDOID id = Creatures.Zdo(c)?.m_uid ?? ZDOID.None;
            // The message mentions a warband when bands are on and any loaded character names this
            // champion as its leader.
            var warband = Bands.On && Character.GetAllCharacters()
                .Any(m => m != null && Bands.LeaderOf(m) == id);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                "<color=#" + ColorUtility.ToHtmlStringRGB(Champions.Colors[(int)element]) + ">" + leader +
                "</color> " + (warband ? "and its warband are near" : "is near"));
            // The first warning on a character also brings up the raven tutorial on champions,
            // which is shown only once.
            ChampionRaven.Ask();
            BaseAI ai = c.GetBaseAI();
            if (ai != null)
            {
                foreach (EffectList.EffectData e in ai.m_alertedEffects?.m_effectPrefabs ?? new List<EffectList.EffectData>())
                {
                    if (e == null || !e.m_enabled || !e.m_prefab
                        || !e.m_prefab.GetComponentInChildren<ZSFX>(true))
                    {
                        continue;
                    }
                    GameObject sound = SoundTemplate(e.m_prefab);
                    if (!sound)
                    {
                        continue;
                    }
                    GameObject sfx = Object.Instantiate(sound, c.transform.position, Quaternion.identity);
                    foreach (ZSFX s in sfx.GetComponentsInChildren<ZSFX>())
                    {
                        // Unlike Notice, the pitch is lowered but the volume is left as it is.
                        s.SetPitchModifier(0.72f);
                    }
                    Object.Destroy(sfx, 12f);
                }
            }
            // The log adds the rounded distance in metres when there is a local player.
            Player lp = Player.m_localPlayer;
            Plugin.Log.LogInfo($"[Champion] {leader} warning: " + (warband ? "and its warband are near" : "is near")
                + (lp ? $" ({Vector3.Distance(lp.transform.position, c.transform.position):0} m)" : ""));
        }

        // Local, inactive copies of the alert effects with their network parts removed.
        private static readonly Dictionary<GameObject, GameObject> sounds = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// The holder is inactive and kept across scene loads, so cached copies never run and
        /// survive loading.
        /// </summary>
        private static GameObject holder;

        /// <summary>
        /// Builds a local copy once for each alert prefab, keyed by the prefab object, and returns
        /// the cached copy on later calls.
        /// </summary>
        private static GameObject SoundTemplate(GameObject prefab)
        {
            if (sounds.TryGetValue(prefab, out GameObject ready))
            {
                return ready;
            }
            if (!holder)
            {
                holder = new GameObject("BelvoTec_ChampionSounds");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            // The copy is renamed to the prefab's name, dropping the "(Clone)" suffix.
            GameObject copy = Object.Instantiate(prefab, holder.transform);
            copy.name = prefab.name;
            foreach (ZSyncTransform sync in copy.GetComponentsInChildren<ZSyncTransform>(true))
            {
                // DestroyImmediate removes the sync and network view components before the copy is
                // first used, which a deferred Destroy would not guarantee; the instances are then
                // plain local objects.
                Object.DestroyImmediate(sync);
            }
            foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true))
            {
                Object.DestroyImmediate(view);
            }
            // The stored copy is returned in the same step.
            return sounds[prefab] = copy;
        }

        // ======================================================================
        //  THE BURST. A champion's death: a gather in the element's colour, the
        //  element's nova, a sound and a shake, and damage to the local player
        //  within reach.
        // ======================================================================

        private sealed class BurstLook
        {
            internal string prefab, sound;              // the nova's prefab and its sound
            internal float lead;                        // seconds before the blow the nova opens
            internal float reach;                       // the nova's own radius at scale 1
            internal float lift;                        // how far above the ground the nova opens (times its scale)
            internal string[] off = new string[0];      // the parts left off, by name
            internal bool once;                         // each burst plays a single cycle
            internal bool rehue;                        // recoloured to the spirit hue
        }

        /// <summary>
        /// Indexed by the element's int value. Entry 0 is null, so that element has no nova or
        /// sound but still gathers, shakes and hits. An element value past the last entry would
        /// throw in Burst.Start.
        /// </summary>
        private static readonly BurstLook[] BurstLooks =
        {
            null,
            new BurstLook { prefab = "fx_fireskeleton_nova", sound = "sfx_imp_fireball_explode", lead = BurstDelay, reach = 4.2f, lift = 0.33f },
            new BurstLook { prefab = "fx_fenring_icenova", lead = 1.2f, reach = 7f, lift = 0.4f, off = new[] { "sfx_2", "sfx_3" }, once = true },
            new BurstLook { prefab = "fx_himminafl_aoe", lead = 0.5f, reach = 2.9f },
            new BurstLook { prefab = "vfx_wraith_death", sound = "sfx_wraith_death", reach = 4.8f },
            new BurstLook { prefab = "vfx_ghost_death", sound = "sfx_ghost_death", reach = 1.6f, off = new[] { "smoke_expl" }, rehue = true },
            new BurstLook { prefab = "vfx_blob_attack", sound = "sfx_blob_attack", reach = 5.1f },
        };

        // built templates per prefab name, inactive and without network parts
        private static readonly Dictionary<string, GameObject> burstTemplates = new Dictionary<string, GameObject>();
        /// <summary>
        /// An inactive holder, kept across scene loads, for the cached burst templates.
        /// </summary>
        private static GameObject burstHolder;

        /// <summary>
        /// The burst radius follows the champion's radius but is never below 4. Size 0.5 gives 3.3,
        /// which is raised to 4; size 1.5 gives 5.3.
        /// </summary>
        internal static float BurstReach(float size)
        {
            return Mathf.Max(4f, 2.3f + 2f * size);
        }

        /// <summary>
        /// Each particle system not in Hierarchy scaling mode has its transform scaled by k, and
        /// every light's range grows by k. The return value is the number of systems scaled.
        /// </summary>
        private static int Scale(GameObject burst, float k)
        {
            var parts = 0;
            foreach (ParticleSystem ps in burst.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps.main.scalingMode != ParticleSystemScalingMode.Hierarchy)
                {
                    ps.transform.localScale *= k;
                    parts++;
                }
            }
            foreach (Light light in burst.GetComponentsInChildren<Light>(true))
            {
                light.range *= k;
            }
            return parts;
        }

        // the burst's damage, 30% of the champion's weapon damage scaled by its stars,
        // sent to everybody as a routed rpc
        internal static void SendBurst(Character c, Champions.Element element)
        {
            // Without a routed RPC instance no burst is sent, so no one sees or takes it.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // Attack is the total damage of the current weapon, or else of the first default item
            // with any damage. Non-humanoids keep 0 and fall to the minimum.
            var attack = 0f;
            if (c is Humanoid h)
            {
                ItemDrop.ItemData weapon = h.GetCurrentWeapon();
                if (weapon == null && h.m_defaultItems != null)
                {
                    foreach (GameObject d in h.m_defaultItems)
                    {
                        ItemDrop item = d ? d.GetComponent<ItemDrop>() : null;
                        if (item && item.m_itemData.m_shared.m_damages.GetTotalDamage() > 0f)
                        {
                            weapon = item.m_itemData;
                            break;
                        }
                    }
                }
                if (weapon != null)
                {
                    attack = weapon.m_shared.m_damages.GetTotalDamage();
                }
            }
            // Stars are level minus one. Punch is 1 at 0 stars, 1.5 at 1, 2 at 2, then 0.25 more
            // per star, so 2.25 at 3. With 40 attack at 2 stars the damage is 40 * 2 * 0.3 = 24,
            // and it is never below 5.
            var stars = c.GetLevel() - 1;
            float punch = stars <= 2 ? 1f + 0.5f * stars : 2f + 0.25f * (stars - 2);
            var damage = Mathf.Max(5f, attack * punch * 0.30f);
            var pkg = new ZPackage();
            // centre, element, size, damage, ground
            pkg.Write(c.GetCenterPoint());
            pkg.Write((int)element);
            pkg.Write(c.GetRadius());
            pkg.Write(damage);
            pkg.Write(c.transform.position);
            // Each peer that registered the RPC runs OnBurst, and there the damage lands only on
            // that peer's own local player.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, BurstRpc, pkg);
        }

        /// <summary>
        /// The fire look uses this as its lead, so its nova opens as soon as the burst starts.
        /// </summary>
        internal const float BurstDelay = 1.5f;                                      // the burst fires this long after the death
        /// <summary>
        /// Over the delay the gather grows from 0.22 to 0.44 of twice the champion's radius.
        /// </summary>
        private const float GatherFrom = 0.22f, GatherTo = 0.44f;
        private const string BurstRpc = "BelvoTec_ChampionBurst";

        private static GameObject BurstTemplate(string name, BurstLook look)
        {
            return BurstTemplateNow(name, look);
        }

        private static GameObject BurstTemplateNow(string name, BurstLook look)
        {
            // A look with no sound name asks with null and simply gets no object.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (burstTemplates.TryGetValue(name, out GameObject built))
            {
                return built;
            }
            // The null placeholder means a missing prefab is warned about once and then quietly
            // skipped on later calls.
            burstTemplates[name] = null;            // a failed lookup gives up on the name
            GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!source)
            {
                Plugin.Log.LogWarning($"[Champion] the game's {name} wasn't found; that burst goes without it.");
                return null;
            }
            if (!burstHolder)
            {
                // The holder is inactive, so templates parented to it never play on their own.
                burstHolder = new GameObject("BelvoTec_ChampionBursts");
                burstHolder.SetActive(false);
                Object.DontDestroyOnLoad(burstHolder);
            }
            GameObject copy = Object.Instantiate(source, burstHolder.transform);
            copy.name = "BelvoTec_" + name;
            foreach (ZSyncTransform sync in copy.GetComponentsInChildren<ZSyncTransform>(true))
            {
                Object.DestroyImmediate(sync);
            }
            foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true))
            {
                Object.DestroyImmediate(view);
            }
            // Shakers are removed so that the only shake comes from Blow.
            foreach (CamShaker shaker in copy.GetComponentsInChildren<CamShaker>(true))
            {
                Object.DestroyImmediate(shaker);
            }
            var parts = 0;
            var pops = 0;
            if (look != null)
            {
                var root = copy.transform;
                // All transforms are collected before any is destroyed. A child of a part already
                // removed tests false here and is skipped.
                foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                {
                    if (t && t != root && Array.IndexOf(look.off, t.name) >= 0)
                    {
                        Object.DestroyImmediate(t.gameObject);
                        parts++;
                    }
                }
                // Bursts are structs, so each one is copied out, given a single cycle, and written
                // back with SetBursts.
                if (look.once)
                {
                    foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.EmissionModule em = ps.emission;
                        var bursts = new ParticleSystem.Burst[em.burstCount];
                        em.GetBursts(bursts);
                        for (var i = 0; i < bursts.Length; i++)
                        {
                            if (bursts[i].cycleCount != 1)
                            {
                                bursts[i].cycleCount = 1;
                                pops++;
                            }
                        }
                        em.SetBursts(bursts);
                    }
                }
            }
            // shape-scaled systems scale locally instead, so a resize reaches their particles
            foreach (ParticleSystem ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The main module is a handle, so setting scalingMode through it changes the
                // system itself.
                ParticleSystem.MainModule main = ps.main;
                if (main.scalingMode == ParticleSystemScalingMode.Shape)
                {
                    main.scalingMode = ParticleSystemScalingMode.Local;
                }
            }
            // Looks marked rehue are recoloured once here to the spirit hue, so every later
            // instance comes already tinted.
            var retint = look != null && look.rehue
                ? ", " + Champions.Rehue(copy, ChampionBody.HueOf(Champions.Element.Spirit)) : "";
            // The built copy replaces the null placeholder.
            burstTemplates[name] = copy;
            return copy;
        }

        [HarmonyPatch(typeof(Game), "Start")]
        internal static class BurstRegister
        {
            private static void Postfix()
            {
                // The handler is registered on each Game.Start when a routed RPC instance exists.
                ZRoutedRpc.instance?.Register<ZPackage>(BurstRpc, OnBurst);
            }
        }

        /// <summary>
        /// Set up by OnBurst right after AddComponent. Start runs only before the first Update, so
        /// its fields are already filled when Start reads them.
        /// </summary>
        internal class Burst : MonoBehaviour
        {
            internal Champions.Element element;
            internal float size, damage;
            internal Vector3 ground;
            /// <summary>
            /// Seconds since the burst started; the gather, nova, blow and cleanup are all timed
            /// from it.
            /// </summary>
            private float time;
            private bool blown, novaMade;
            private GameObject gather;
            private BurstLook look;
            private float Radius => ChampionFx.BurstReach(size);

            private void Start()
            {
                // The look for this element; it is null for element 0.
                look = BurstLooks[(int)element];
                GameObject ball = Champions.Template(element);
                if (ball)
                {
                    // The element's ball is instantiated under the burst as the gather and starts
                    // at its smallest size.
                    gather = Instantiate(ball, transform.position, Quaternion.identity, transform);
                    SetGather(0f);
                }
                // A look whose lead reaches the whole delay opens its nova at once.
                if (look != null && look.lead >= BurstDelay)
                {
                    Nova();
                }
            }

            private void SetGather(float t)
            {
                if (!gather)
                {
                    return;
                }
                // For size 1 the gather scales from 0.44 at the start to 0.88 at the blow.
                var scale = size * 2f * Mathf.Lerp(GatherFrom, GatherTo, t);
                gather.transform.localScale = new Vector3(scale, scale, scale);
            }

            private void Nova()
            {
                // The flag is set first, so a nova that fails to build is not tried again every
                // frame.
                novaMade = true;
                GameObject made = look != null ? BurstTemplate(look.prefab, look) : null;
                if (!made)
                {
                    return;
                }
                // k fits the nova's own reach to the burst radius. For fire, with reach 4.2 and
                // size 1, the radius is 4.3 and k is about 1.02. The nova opens at ground level,
                // raised by lift times k.
                var k = Radius / look.reach;
                Scale(Instantiate(made, ground + Vector3.up * (k * look.lift), Quaternion.identity, transform), k);
            }

            private void Update()
            {
                time += Time.deltaTime;
                if (!blown)
                {
                    SetGather(Mathf.Clamp01(time / BurstDelay));
                    // A nova opens lead seconds before the blow; with a lead of 1.2 against a
                    // delay of 1.5 it opens at 0.3 s. Looks with lead 0 open at the blow.
                    if (!novaMade && look != null && time >= BurstDelay - look.lead)
                    {
                        Nova();
                    }
                    if (time >= BurstDelay)
                    {
                        Blow();
                    }
                }
                else if (time > 13.5f)
                {
                    Destroy(gameObject);
                }
            }

            private void Blow()
            {
                blown = true;
                if (!novaMade)
                {
                    Nova();        // a hitch ate its lead: the same nova, a little shorter
                }
                if (gather)
                {
                    foreach (ParticleSystem ps in gather.GetComponentsInChildren<ParticleSystem>())
                    {
                        // Systems whose lifetime is infinite or over 30 s are cleared at once; the
                        // others stop emitting and let their particles fade.
                        var life = ps.main.startLifetime.constantMax;
                        ps.Stop(false, float.IsInfinity(life) || life > 30f
                            ? ParticleSystemStopBehavior.StopEmittingAndClear
                            : ParticleSystemStopBehavior.StopEmitting);
                    }
                    foreach (Light light in gather.GetComponentsInChildren<Light>())
                    {
                        light.enabled = false;
                    }
                    // The gather is destroyed 6 s after the blow.
                    Destroy(gather, 6f);
                }
                // Sounds are built without a look, so no parts are removed and no cycles are
                // changed.
                GameObject sound = look != null ? BurstTemplate(look.sound, null) : null;
                if (sound)
                {
                    Instantiate(sound, transform.position, Quaternion.identity, transform);
                }
                var radius = Radius;
                // The shake reaches three times the burst radius.
                GameCamera.instance?.AddShake(transform.position, radius * 3f, 1.5f, false);
                // Zero damage means visuals only.
                if (damage <= 0f)
                {
                    return;
                }
                Player lp = Player.m_localPlayer;
                // The hit needs a living local player whose centre lies within the radius of the
                // burst centre.
                if (!lp || lp.IsDead() || Vector3.Distance(lp.GetCenterPoint(), transform.position) > radius)
                {
                    return;
                }
                // Smoke gives the Smoked status effect in place of damage.
                if (element == Champions.Element.Smoke)
                {
                    lp.GetSEMan().AddStatusEffect("Smoked".GetStableHashCode(), true, 0, 0f);
                    return;
                }
                var hit = new HitData
                {
                    m_point = lp.GetCenterPoint(),
                    m_dir = (lp.GetCenterPoint() - transform.position).normalized,
                    m_hitType = HitData.HitType.EnemyHit
                };
                // An element with no case here sends a hit with no damage set.
                switch (element)
                {
                    case Champions.Element.Fire:
                        hit.m_damage.m_fire = damage;
                        break;
                    case Champions.Element.Frost:
                        hit.m_damage.m_frost = damage;
                        break;
                    case Champions.Element.Lightning:
                        hit.m_damage.m_lightning = damage;
                        break;
                    case Champions.Element.Spirit:
                        hit.m_damage.m_spirit = damage;
                        break;
                    case Champions.Element.Poison:
                        hit.m_damage.m_poison = damage;
                        break;
                }
                lp.Damage(hit);
            }
        }

        /// <summary>
        /// Dedicated servers and peers with champions off spawn nothing.
        /// </summary>
        private static void OnBurst(long sender, ZPackage pkg)
        {
            if (!Creatures.On || Headless)
            {
                return;
            }
            // The object is placed at the champion's centre, which was written first in the
            // package.
            Burst burst = new GameObject(BurstRpc)
            {
                transform = { position = pkg.ReadVector3() }
            }.AddComponent<Burst>();
            // The remaining values are read in the order SendBurst wrote them.
            burst.element = (Champions.Element)pkg.ReadInt();
            burst.size = pkg.ReadSingle();
            burst.damage = pkg.ReadSingle();
            burst.ground = pkg.ReadVector3();
        }
    }
}
