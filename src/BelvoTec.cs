using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;

namespace BelvoTec
{
    /// <summary>
    ///     Loads the geometry and textures shipped next to the DLL, by exact file name.
    /// </summary>
    internal static class Assets
    {
        internal static string Dir;

        /// <summary>A binary .mesh file, or null if the file is missing or isn't one.</summary>
        internal static Mesh LoadMesh(string name)
        {
            // The file holds the PTM1 tag, the vertex count and the index count, then positions,
            // normals, UVs and indices in that order. Reading them in any other order misreads the
            // data.
            string mesh = Path.Combine(Dir, name + ".mesh");
            if(!File.Exists(mesh))
            {
                Plugin.Log.LogError("Missing " + mesh);
                return null;
            }

            using(BinaryReader reader = new BinaryReader(File.OpenRead(mesh)))
                if(new string(reader.ReadChars(4)) != "PTM1")
                {
                    Plugin.Log.LogError(mesh + " isn't a model file from the BelvoTec tools.");
                    return null;
                }
                else
                {
                    // The counts come straight from the file. A negative count throws when the
                    // arrays are allocated, and a file that is too short throws
                    // EndOfStreamException.
                    int vertexCount = reader.ReadInt32();
                    int indexCount = reader.ReadInt32();
                    Vector3[] vertices = new Vector3[vertexCount];
                    Vector3[] normals = new Vector3[vertexCount];
                    Vector2[] uvs = new Vector2[vertexCount];
                    int[] triangles = new int[indexCount];

                    for(int i = 0; i < vertexCount; i++)
                        vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for(int i = 0; i < vertexCount; i++)
                        normals[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                    for(int i = 0; i < vertexCount; i++)
                        uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    for(int i = 0; i < indexCount; i++)
                        triangles[i] = reader.ReadInt32();

                    Mesh model = new Mesh { name = "potato_" + name };
                    // Unity's default 16-bit indices can address only 65536 vertices, so bigger
                    // meshes need 32-bit indices. The format has to be set before the triangles
                    // are assigned.
                    if(vertexCount > 65535) model.indexFormat = IndexFormat.UInt32;
                    model.vertices = vertices;
                    model.normals = normals;
                    model.uv = uvs;
                    model.triangles = triangles;
                    // normal-mapped materials take their tangents from the mesh
                    model.RecalculateTangents();
                    // Bounds come from the vertices just set. Without them, culling would use an
                    // empty box.
                    model.RecalculateBounds();
                    return model;
                }
        }

        /// <summary>
        ///     A PNG next to the DLL, or null when running headless or when the file is missing or unreadable.
        /// </summary>
        internal static Texture2D LoadTexture(String file, bool linear)
        {
            if(GUIManager.IsHeadless()) return null;

            string png = Path.Combine(Dir, file);
            if(!File.Exists(png))
            {
                Plugin.Log.LogWarning("Missing " + png);
                return null;
            }

            // The 2x2 size is only a starting point, because LoadImage resizes the texture to the
            // PNG. Passing true there also drops the CPU-side copy, so the pixels can't be read
            // back afterwards.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear)
            {
                name = Path.GetFileNameWithoutExtension(file), wrapMode = TextureWrapMode.Clamp
            };
            if(!ImageConversion.LoadImage(texture, File.ReadAllBytes(png), true))
            {
                Plugin.Log.LogWarning("Couldn't read " + png);
                return null;
            }
            // Point filtering keeps texels sharp rather than blurred.
            texture.filterMode = FilterMode.Point;
            return texture;
        }
    }

    /// <summary>
    ///     Ends an attack the local player is in when a block starts. The attack is stopped and
    ///     remembered as cancelled so its hits don't fire, the queued combo timers are cleared, and
    ///     new attacks are held off until the swing would have finished. Every client blends the
    ///     attacker out of the attack pose.
    /// </summary>
    internal static class AttackCancel
    {
        private const float BlendSeconds = 0.1f;
        /// <summary>Held back when no attack animation shows quite how long the swing has left.</summary>
        private const float WindupWait = 0.2f;
        private const string Rpc = "BelvoTec_AttackCancel";
        private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");
        // State paths cross-faded into; the upperbody layer's path carries its own layer prefix.
        private static readonly int Movement = Animator.StringToHash("Base Layer.Movement");
        private static readonly int UpperBodyIdle = Animator.StringToHash("upperbody.None");
        private static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimator =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        // Read before and after SetControls to see a block begin.
        private static readonly AccessTools.FieldRef<Character, bool> Blocking =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        private static readonly AccessTools.FieldRef<Character, bool> AttackHold =
            AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
        private static readonly AccessTools.FieldRef<Character, bool> SecondaryAttackHold =
            AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
        private static readonly AccessTools.FieldRef<Humanoid, Attack> PreviousAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_previousAttack");
        private static readonly AccessTools.FieldRef<Player, float> QueuedAttack =
            AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
        private static readonly AccessTools.FieldRef<Player, float> QueuedSecondAttack =
            AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
        private static readonly AccessTools.FieldRef<Attack, float> AttackTime =
            AccessTools.FieldRefAccess<Attack, float>("m_time");
        /// <summary>
        /// Weak tables let an Attack be collected without its entry keeping it alive. Only whether
        /// a key is present matters, and Marker is just a placeholder value.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, object> Landed = new ConditionalWeakTable<Attack, object>();
        private static readonly ConditionalWeakTable<Attack, object> Cancelled = new ConditionalWeakTable<Attack, object>();
        private static readonly object Marker = new object();
        /// <summary>
        /// Compared against Time.time. Time.time passing this value lets the local player attack
        /// again.
        /// </summary>
        internal static float AttackAllowedAt;
        /// <summary>
        ///     Set after a cancel; the attack buttons are kept released until both are let go.
        /// </summary>
        private static bool holdIgnored;

        internal static bool IsCancelled(Attack attack) =>
            attack != null && Cancelled.TryGetValue(attack, out _);

        internal static void MarkCancelled(Attack attack)
        {
            // ConditionalWeakTable.Add throws on a duplicate key, so presence is checked first.
            if(attack != null && !Cancelled.TryGetValue(attack, out _))
                Cancelled.Add(attack, Marker);
        }

        /// <summary>In an attack, alive, and not dodging, placing, encumbered, in a minor action or staggering.</summary>
        private static bool CanCancel(Player player) =>
            CurrentAttack(player) != null && player.InAttack() && !player.IsDead() && !player.InDodge() &&
            !player.InPlaceMode() && !player.IsEncumbered() && !player.InMinorAction() && !player.IsStaggering();

        private static void Cancel(Player player)
        {
            Attack attack = CurrentAttack(player);

            // The attack is stopped before it is marked. The marker then makes any trigger still
            // pending from its animation skip the hit.
            attack.Stop();
            MarkCancelled(attack);

            // This has to run while the attack is still known, before the fields below drop it.
            QueuedBowRelease.Forget(attack);
            PreviousAttack(player) = null;
            CurrentAttack(player) = null;
            // With both combo timers at zero, a press buffered during the swing can't start a
            // follow-up after the block.
            QueuedAttack(player) = 0f;
            QueuedSecondAttack(player) = 0f;

            // A swing that has already hit waits until its animation would have finished;
            // one still winding up waits only briefly.
            AttackAllowedAt = Time.time + (Landed.TryGetValue(attack, out _)
                ? Remaining(CharacterAnimator(player), AttackTime(attack))
                : WindupWait);
            // A null animation name is sent as "", which Interrupt treats as "no triggers to
            // reset".
            player.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, Rpc, attack.m_attackAnimation ?? "");
        }

        /// <summary>
        /// The longest time any playing attack state, on any layer, still has before it finishes,
        /// given how long the attack has already run.
        /// </summary>
        private static float Remaining(Animator animator, float elapsed)
        {
            // WindupWait is also the floor, so a cancel never waits less than 0.2 s.
            float remaining = WindupWait;
            if(!animator)
                return remaining;

            for(int layer = 0; layer < animator.layerCount; layer++)
            {
                AnimatorStateInfo state = State(animator, layer);
                float progress = Mathf.Clamp01(state.normalizedTime);
                if(state.tagHash == AttackTag && progress > 0f)
                    remaining = Mathf.Max(remaining, (1f - progress) * elapsed / progress);
            }
            return remaining;
        }

        /// <summary>The state a layer shows now, or the one it's fading into mid-transition.</summary>
        private static AnimatorStateInfo State(Animator animator, int layer) =>
            animator.IsInTransition(layer)
                ? animator.GetNextAnimatorStateInfo(layer)
                : animator.GetCurrentAnimatorStateInfo(layer);
        /// <summary>
        ///     Blends the attacker away from the attack pose on every client, and clears the pending
        ///     triggers of the cancelled attack's animation so it doesn't start again afterwards.
        /// </summary>
        private static void Interrupt(Player player, string animation)
        {
            Animator animator = CharacterAnimator(player);
            if(!animator)
                return;

            // Every trigger whose name begins with the attack's animation name is reset. This
            // catches the numbered combo triggers too, so the animator doesn't start the swing
            // again.
            if(!string.IsNullOrEmpty(animation))
                foreach(AnimatorControllerParameter parameter in animator.parameters)
                    if(parameter.type == AnimatorControllerParameterType.Trigger &&
                       parameter.name.StartsWith(animation))
                        animator.ResetTrigger(parameter.nameHash);

            Blend(animator, 0, Movement);

            int upperBody = animator.GetLayerIndex("upperbody");
            // GetLayerIndex returns -1 when there is no such layer, and 0 is the base layer, which
            // was already handled above.
            if(upperBody > 0)
                Blend(animator, upperBody, UpperBodyIdle);
        }

        private static void Blend(Animator animator, int layer, int state)
        {
            // Only a layer still in an attack-tagged state is faded, and only to a state that
            // exists on it. Otherwise the blend would cut off unrelated animations.
            if(State(animator, layer).tagHash == AttackTag && animator.HasState(layer, state))
                animator.CrossFadeInFixedTime(state, BlendSeconds, layer);
        }

        /// <summary>
        ///     Cancels the local player's attack when a block starts, then keeps the attack buttons
        ///     released until both are let go.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        internal static class Controls
        {
            /// <summary>
            /// Blocking is read before SetControls so the postfix can see a false-to-true change,
            /// which is the start of a block. Holding block does not cancel again.
            /// </summary>
            private static void Prefix(Player __instance, out bool __state) =>
                __state = Blocking(__instance);

            private static void Postfix(Player __instance, bool __state)
            {
                if(__instance != Player.m_localPlayer)
                    return;

                // The block has to start in this very update. A block that was already up when the
                // attack began does not count.
                if(Plugin.AttackCancelEnabled.Value && !__state && Blocking(__instance) && CanCancel(__instance))
                {
                    Cancel(__instance);
                    holdIgnored = true;
                }

                if(!holdIgnored)
                    return;
                // The buttons are forced released on this update too. Only the update after both
                // were really let go lets input through again.
                if(!AttackHold(__instance) && !SecondaryAttackHold(__instance))
                    holdIgnored = false;
                AttackHold(__instance) = false;
                SecondaryAttackHold(__instance) = false;
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        internal static class SkipCancelled
        {
            /// <summary>
            /// Running first lets the tracked bow release be checked, and lets a cancelled attack's
            /// hit be skipped, before any other prefix acts on it.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Attack __instance)
            {
                QueuedBowRelease.BeforeTrigger(__instance);
                return !IsCancelled(__instance);
            }

            /// <summary>Remembers that the attack's hit went off.</summary>
            private static void Postfix(Attack __instance, bool __runOriginal)
            {
                // __runOriginal is false when a prefix skipped the trigger, so cancelled attacks
                // are never recorded as having landed.
                if(__runOriginal && !Landed.TryGetValue(__instance, out _))
                    Landed.Add(__instance, Marker);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        internal static class Register
        {
            private static void Postfix(Player __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Every player object registers the handler, so the animation is interrupted on
                // all clients, whoever sent it.
                if(view != null) view.Register<string>(Rpc, (_, animation) => Interrupt(__instance, animation));
            }
        }

        /// <summary>
        ///     Holds off the local player's new attacks until the cancelled swing would have ended.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        internal static class Waiting
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                if(__instance != Player.m_localPlayer || Time.time >= AttackCancel.AttackAllowedAt)
                    return true;

                // With the original skipped and false returned, the caller sees the attack as not
                // started.
                __result = false;
                return false;
            }
        }
    }

    internal static class Bows
    {
        internal static readonly AccessTools.FieldRef<Character, bool> AttackHold =
            AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
        internal static readonly AccessTools.FieldRef<Character, bool> Blocking =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");
        internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    }

    /// <summary>
    ///     Keeps a drawn bow shot from being lost when it is released while the local player is
    ///     still in an attack or waiting out a cancel: the hold is kept up for up to a second until
    ///     the bow can fire. A release that went through after waiting is tracked so it can still be
    ///     called off.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
    internal static class BowRelease
    {
        /// <summary>Gives up rather than holding a shot back indefinitely under constant attacks.</summary>
        private const float MaxWait = 1f;
        private static readonly AccessTools.FieldRef<Humanoid, float> DrawTime =
            AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");
        /// <summary>
        /// A negative value means no release is being held back. Otherwise it is the time after
        /// which the release goes through regardless.
        /// </summary>
        private static float releaseBy = -1f;

        private static void Prefix(Player __instance, out DrawState __state)
        {
            // The real button state is saved first. The postfix always restores it, so the forced
            // hold only affects this one call of the original.
            __state = new DrawState { AttackHeld = Bows.AttackHold(__instance) };

            if(__instance != Player.m_localPlayer)
                return;

            if(!Plugin.KeepFastShots.Value)
            {
                releaseBy = -1f;
                return;
            }

            // No draw in progress means there is nothing to keep, so any pending wait is dropped.
            if(DrawTime(__instance) <= 0f)
            {
                releaseBy = -1f;
                return;
            }

            bool already = releaseBy >= 0f;

            // Still holding the draw with nothing pending is normal drawing and is left alone.
            if(!already && __state.AttackHeld)
                return;

            // The release keeps being held while an attack or a cancel wait is running, but only
            // until the one-second limit ends an existing wait.
            if((__instance.InAttack() || Time.time < AttackCancel.AttackAllowedAt) &&
               (!already || Time.time < releaseBy))
            {
                if(!already)
                    releaseBy = Time.time + MaxWait;
                Bows.AttackHold(__instance) = true;
                return;
            }

            // Either the bow can fire now or the wait ran out. The hold is lifted so the original
            // sees the release, and it is noted whether this release had been waited out.
            releaseBy = -1f;
            Bows.AttackHold(__instance) = false;
            __state.QueuedRelease = already;
            __state.PreviousAttack = Bows.CurrentAttack(__instance);
        }

        private static void Postfix(Player __instance, DrawState __state)
        {
            Bows.AttackHold(__instance) = __state.AttackHeld;

            if(!__state.QueuedRelease)
                return;

            Attack attack = Bows.CurrentAttack(__instance);
            // A different current attack after the original ran means this release started a new
            // bow attack.
            if(attack != null && attack != __state.PreviousAttack &&
               attack.GetWeapon()?.m_shared.m_skillType == Skills.SkillType.Bows)
            {
                // A bow attack started by a waited-out release.
                QueuedBowRelease.Track(__instance, attack);
            }
        }

        private struct DrawState
        {
            internal bool AttackHeld, QueuedRelease;
            internal Attack PreviousAttack;
        }
    }

    /// <summary>
    ///     Makes Epic Loot's multi-shot prefix, when that mod is present, skip cancelled attacks too.
    /// </summary>
    [HarmonyPatch]
    internal static class TripleShotCancel
    {
        private static MethodBase target;

        private static bool Prepare()
        {
            Type multiShot = AccessTools.TypeByName("EpicLoot.MagicItemEffects.MultiShot");
            // When Epic Loot isn't loaded, Prepare returns false and Harmony skips this patch
            // entirely.
            target = multiShot != null
                ? AccessTools.Method(multiShot, "Attack_OnAttackTrigger_Prefix")
                : null;
            return target != null;
        }

        private static MethodBase TargetMethod() => target;

        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Attack __0) => !AttackCancel.IsCancelled(__0);
    }

    [HarmonyPatch]
    internal static class QueuedBowRelease
    {
        private static Player queuedPlayer;
        private static Attack queuedAttack;

        internal static void Track(Player player, Attack attack)
        {
            queuedPlayer = player;
            queuedAttack = attack;
        }

        /// <summary>Called when a cancel cleared the queued timers outright without it ever firing.</summary>
        internal static void Forget(Attack attack)
        {
            // Only the tracked attack clears the tracking. Cancelling some other attack leaves it
            // alone.
            if(attack == queuedAttack)
                Clear();
        }

        private static void Clear()
        {
            queuedPlayer = null;
            queuedAttack = null;
        }

        private static void Check()
        {
            if(queuedAttack == null)
                return;

            // The tracked shot stays only while the same local, living player is still in that
            // attack with that weapon and is not blocking. Any change calls it off.
            bool bowInUse = queuedPlayer && queuedPlayer == Player.m_localPlayer && !queuedPlayer.IsDead() &&
                            Bows.CurrentAttack(queuedPlayer) == queuedAttack &&
                            queuedPlayer.GetCurrentWeapon() == queuedAttack.GetWeapon() &&
                            !Bows.Blocking(queuedPlayer);
            if(bowInUse)
                return;

            CancelPending();
        }

        /// <summary>
        ///     Marks the tracked release as cancelled, aborts and stops it, and forgets it.
        /// </summary>
        private static void CancelPending()
        {
            if(queuedAttack == null)
                return;
            AttackCancel.MarkCancelled(queuedAttack);
            // Abort and then Stop end the attack. The mark made first keeps any late trigger from
            // firing its hit.
            queuedAttack.Abort();
            queuedAttack.Stop();
            Clear();
        }

        /// <summary>Checks the tracked release before an attack triggers, and forgets it once it fires.</summary>
        internal static void BeforeTrigger(Attack attack)
        {
            Check();
            // Check runs first, so a release that is no longer valid is cancelled before its
            // trigger. A valid one is forgotten as it fires.
            if(attack == queuedAttack)
                Clear();
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown)), HarmonyPrefix]
        private static void Leaving() => CancelPending();

        /// <summary>
        /// Checks the tracked release whenever its owner's controls update, or when its owner is no
        /// longer the local player.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls)), HarmonyPostfix]
        private static void ControlsUpdated(Player __instance)
        {
            // Checking also when the tracked player is no longer the local one drops a shot whose
            // owner has changed, even though its own SetControls may never run again.
            if(__instance == queuedPlayer || queuedPlayer != Player.m_localPlayer)
                Check();
        }
    }
    /// <summary>
    ///     Shows stars past the game's usual count on enemy huds, colours the names of creatures
    ///     with a modifier, and grows creatures whose level is above the highest level setup.
    /// </summary>
    internal static class CreatureHud
    {
        private const float GrowthPerStar = 0.05f;
        private const float DungeonHeight = 4500f;
        private static readonly Type HudType = AccessTools.Inner(typeof(EnemyHud), "HudData");
        private static readonly FieldInfo Level2 = AccessTools.Field(HudType, "m_level2");
        private static readonly FieldInfo Level3 = AccessTools.Field(HudType, "m_level3");
        private static readonly FieldInfo Name = AccessTools.Field(HudType, "m_name");
        private static readonly Color[] ModifierColors =
        [
            Color.white,
            new Color(0.35f, 0.6f, 1f),
            new Color(1f, 0.35f, 1f),
            new Color(1f, 0.3f, 0.25f),
            new Color(0.35f, 1f, 0.35f),
            new Color(0.4f, 0.95f, 1f),
        ];
        private static readonly AccessTools.FieldRef<EnemyHud, IDictionary> Huds =
            AccessTools.FieldRefAccess<EnemyHud, IDictionary>("m_huds");
        /// <summary>
        ///     The last star count drawn for each hud, so the row is only rebuilt when it changes.
        /// </summary>
        private static readonly Dictionary<object, int> shown = new Dictionary<object, int>();

        /// <summary>
        ///     Extends the row of stars to `stars`, continuing the spacing between the last two
        ///     built-in stars. Extra stars are cloned from the last built-in one as needed and kept
        ///     for reuse; those beyond the count are hidden.
        /// </summary>
        private static void ShowExtraStars(RectTransform group, int stars)
        {
            RectTransform newest = null;
            RectTransform previous = null;
            int generatedCount = 0;
            // The built-in stars are counted and the last two are kept, because their gap sets the
            // spacing of the clones.
            foreach(RectTransform child in group)
            {
                if(child.name.StartsWith("PotatoStar"))
                    continue;
                ++generatedCount;
                previous = newest;
                newest = child;
            }
            // With fewer than two built-in stars no spacing can be found, so nothing is added.
            if(newest == null || previous == null)
                return;

            Vector2 spacing = newest.anchoredPosition - previous.anchoredPosition;
            // The loop runs past the wanted count while clones exist, so extra stars left from a
            // higher earlier level get hidden.
            for(int i = generatedCount; i < Mathf.Max(stars, generatedCount) || (bool)group.Find("PotatoStar" + i); ++i)
            {
                RectTransform star = group.Find("PotatoStar" + i) as RectTransform;
                if(star == null && i < stars)
                {
                    star = UnityEngine.Object.Instantiate(newest, group);
                    star.name = "PotatoStar" + i;
                    // Each clone sits one gap past the one before it. With 3 built-in stars,
                    // PotatoStar3 goes one gap after the last one, and PotatoStar4 two gaps after.
                    star.anchoredPosition = newest.anchoredPosition + spacing * (i - generatedCount + 1);
                }
                if(star)
                    star.gameObject.SetActive(i < stars);
            }
        }
        /// <summary>
        ///     Level effects are set up for at most the highest level they define; each level beyond
        ///     that grows the creature a little instead.
        /// </summary>
        [HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
        internal static class Look
        {
            private static void Prefix(LevelEffects __instance, ref int level, out int __state)
            {
                __state = level;
                if(!Creatures.On || __instance.m_levelSetups == null)
                    return;

                // The level is capped at the setup count plus one. With 2 setups, level 6 becomes
                // 3, and the original only sees a level it has a setup for.
                int cap = __instance.m_levelSetups.Count + 1;
                if(level > cap)
                    level = cap;
            }

            private static void Postfix(LevelEffects __instance, int level, int __state)
            {
                // Not in dungeons, which sit high above the world.
                if(!Creatures.On || __state <= level || level < 2 ||
                   __instance.transform.position.y > DungeonHeight)
                    return;
                // Each level over the cap adds 5%. For example, level 6 with a cap of 3 scales by
                // 1.15.
                __instance.transform.localScale *= 1f + GrowthPerStar * (__state - level);
            }
        }

        [HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
        internal static class Stars
        {
            /// <summary>
            /// If the hud type or any of its fields can't be found, the patch is skipped instead of
            /// failing every frame.
            /// </summary>
            private static bool Prepare() =>
                Level2 != null && Level3 != null && Name != null;

            private static void Postfix(EnemyHud __instance)
            {
                if(!Creatures.On)
                    return;
                IDictionary huds = Huds(__instance);
                if(huds == null)
                    return;
                // Huds that are gone are dropped once the cache grows well past the live count.
                if(shown.Count > 4 * huds.Count + 64)
                    shown.Clear();
                foreach(DictionaryEntry entry in huds)
                {
                    if(entry.Key is not Character monster)
                        continue;
                    object hud = entry.Value;
                    RectTransform sixStars = hud == null ? null : Level3.GetValue(hud) as RectTransform;
                    if(!monster || !sixStars)
                    {
                        continue;
                    }

                    // The level is one more than the star count, so level 1 shows no stars.
                    int stars = monster.GetLevel() - 1;
                    Creatures.Modifier modifier = Creatures.Get(monster);
                    // From two stars on, the third-level row carries all the stars.
                    if(stars >= 2)
                    {
                        (Level2.GetValue(hud) as RectTransform)?.gameObject.SetActive(false);
                        sixStars.gameObject.SetActive(true);
                    }
                    if(!shown.TryGetValue(hud, out int previous) || previous != stars)
                    {
                        shown[hud] = stars;
                        // At least 2 is passed, so the two stars the third-level row is built with
                        // are never hidden.
                        ShowExtraStars(sixStars, Mathf.Max(stars, 2));
                    }

                    // Creatures with the Steady modifier keep their plain name.
                    if(modifier == Creatures.Modifier.Steady)
                        continue;
                    // A name that already starts with a colour tag isn't wrapped again. Without
                    // this check, the name would get one more prefix on every update.
                    if(Name.GetValue(hud) is TMP_Text text && !text.text.StartsWith("<color="))
                        text.text = "<color=#" + ColorUtility.ToHtmlStringRGB(ModifierColors[(int)modifier]) +
                                    ">" + Creatures.Names[(int)modifier] + " " + text.text + "</color>";
                }
            }
        }
    }
}
