/*
 * Builds a throwable frost axe on the game's iron axe when vanilla prefabs become available: a
 * retextured model, a recipe, a spinning returning projectile and a frost area burst. Setup stores
 * two Attack objects, the throw and the special chop, in static fields. Every Harmony patch below
 * does nothing while those fields are null. On the local player's secondary attack, the
 * StartAttack prefix puts one of them into the item's secondary slot, and the other patches then
 * speed its animation, rescale the chop's stamina and spawn the ice burst when the chop triggers.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BelvoTec
{
    /// <summary>The Kraken Axe. A secondary attack throws it as a returning projectile; a secondary
    /// attack with run held is a special chop that sets off a frost burst. The item, the ice burst and
    /// both attacks are all made in code.</summary>
    internal static class KrakenAxe
    {
        /// <summary>
        /// The prefab name that Is compares against to recognise the axe in every patch.
        /// </summary>
        internal const string PrefabName = "potato_kraken_axe";
        internal const string ProjectileName = "potato_kraken_axe_projectile";
        internal const string IceBurstName = "potato_kraken_iceburst";

        private const string IceBurstEffect = "fx_DvergerMage_Ice_hit";
        private const float IceBurstFrost = 55f;
        private const float IceBurstFrostPerLevel = 6f;
        private const float IceBurstReach = 1.8f;
        /// <summary>
        /// The burst's hit radius at an explosion size setting of 100; ApplyIceRadius scales it.
        /// </summary>
        private const float IceBurstRadius = 2.9f;
        /// <summary>The radius the effect shows at its own scale.</summary>
        private const float IceLookRadius = 2.5f;
        private const string Model = "kraken_axe";

        private static readonly Color FrostColor = new Color(0.35f, 0.75f, 1f);

        /// <summary>
        /// Offset along the model's length that serves both as the spin pivot in SpinningModel and
        /// as the trail's base.
        /// </summary>
        private const float BalanceZ = 0.45f;

        /// <summary>The projectile's spin in degrees a second.</summary>
        private const float SpinPerSecond = 792f;

        private const float GlowStrength = 1.4f;

        private const float LightIntensity = 0.6f;

        private const float LightRange = 3f;

        internal const float MaxFlightSeconds = 1.7f;

        internal const float ThrowSpeed = 32f;

        private const float ThrowAnimSpeed = 1.49f;

        /// <summary>
        /// Cloned from the iron axe's own secondary attack before that slot is replaced by the
        /// throw.
        /// </summary>
        private static Attack axeSpecial;
        private static Attack throwAttack;

        private const float ChopAnimSpeed = 1.3f;

        /// <summary>The share of the chop's stamina that the axe skill saves, against the game's 0.33.</summary>
        private const float ChopSkillSaving = 0.5f;

        private static Mesh mesh;
        private static Material material;

        private static GameObject iceBurst;

        private static GameObject iceEffect;
        private static Light[] iceLights;
        private static float[] iceLightRanges;

        internal static void Register()
        {
            var lang = LocalizationManager.Instance.GetLocalization();
            var english = "English";
            lang.AddTranslation(ref english, new System.Collections.Generic.Dictionary<string, string>
            {
                {"item_potato_kraken_axe", "Kraken Axe"},
                {"item_potato_kraken_axe_description",
                    "Hauled up cold from the deep, it bites with frost. Throw it as far as you like; it always comes home to your hand."}
            });

            // Creation waits for vanilla prefabs because the iron axe, the bronze spear and the
            // ice effect are cloned from them.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribes first so the axe is built at most once, even if the event fires again
            // or creation throws.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            try
            {
                mesh = Assets.LoadMesh(Model);
                if (!mesh)
                {
                    // Without the mesh, no item is registered at all.
                    return;
                }

                var config = new ItemConfig
                {
                    Name = "$item_potato_kraken_axe",
                    Description = "$item_potato_kraken_axe_description",
                    CraftingStation = CraftingStations.Forge,
                    MinStationLevel = 3
                };
                config.AddRequirement(new RequirementConfig {Item = "Silver", Amount = 20, AmountPerLevel = 8, Recover = true});
                config.AddRequirement(new RequirementConfig {Item = "FreezeGland", Amount = 6, AmountPerLevel = 3, Recover = true});
                config.AddRequirement(new RequirementConfig {Item = "SerpentScale", Amount = 4, Recover = true});

                LevelRequirements.FromLevel(PrefabName, "Gold", 3, 5);
                LevelRequirements.FromLevel(PrefabName, "Frostwood", 3, 10);
                LevelRequirements.AddIdol(PrefabName, "Upgrader3Weapon", "MaceSilver");

                // The item starts as a clone of the iron axe, so Setup can find and reuse that
                // prefab's attach hierarchy.
                var axe = new CustomItem(PrefabName, "AxeIron", config);
                // The projectile is built before Setup, which wires it into the throw attack.
                var projectile = MakeProjectile();
                MakeIceBurst();
                Setup(axe.ItemPrefab, projectile);
                ItemManager.Instance.AddItem(axe);

                Returning.Register(new Returning
                {
                    Prefab = PrefabName,
                    MaxFlightSeconds = MaxFlightSeconds,
                    SpinPerSecond = SpinPerSecond,
                    Model = SpinningModel
                });
                EpicLootThrowable.ThrowingWeapons.Add("$item_potato_kraken_axe");
                EpicLootThrowable.NoThrowableRoll.Exclude();
                // Glow.Watch runs last so its Apply reaches a material and lamps that already
                // exist.
                Glow.Watch();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"The Kraken Axe couldn't be made: {e}");
            }
        }

        private static Material Material()
        {
            // The material is built once and then shared by the held model and every projectile
            // visual.
            if (material)
            {
                return material;
            }

            var vanilla = PrefabManager.Cache.GetPrefab<GameObject>("AxeIron")
                ?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            // Copies the iron axe's material so its shader and settings carry over, falling back
            // to the Standard shader if that axe can't be found.
            material = vanilla ? new Material(vanilla) : new Material(Shader.Find("Standard"));
            material.name = PrefabName;
            Set("_MainTex", Assets.LoadTexture("kraken_axe_d.png", false));
            Set("_BumpMap", Assets.LoadTexture("kraken_axe_n.png", true));
            Set("_MetallicGlossMap", Assets.LoadTexture("kraken_axe_m.png", true));
            Set("_EmissionMap", Assets.LoadTexture("kraken_axe_e.png", false));

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }

            // Sets the emission right away; ApplyGlow does nothing until the material exists.
            Glow.Apply();
            return material;
        }

        private static void Set(string property, Texture2D texture)
        {
            // A missing texture or an unsupported shader property leaves the copied value in
            // place.
            if (texture && material.HasProperty(property))
            {
                material.SetTexture(property, texture);
            }
        }

        /// <summary>Scales the model's own emission with the glow factor.</summary>
        internal static void ApplyGlow(float factor)
        {
            if (material && material.HasProperty("_EmissionColor"))
            {
                // For example, factor 1 gives the frost colour times 1.4, so the blue channel
                // reaches 1.4 for an HDR glow, and factor 0 gives black, which means no emission.
                material.SetColor("_EmissionColor", FrostColor * GlowStrength * factor);
            }
        }

        private static void Setup(GameObject prefab, GameObject projectile)
        {
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_damages = new HitData.DamageTypes {m_slash = 70f, m_chop = 60f, m_frost = 25f, m_spirit = 10f};
            shared.m_damagesPerLevel = new HitData.DamageTypes {m_slash = 5f, m_chop = 4f, m_frost = 3f, m_spirit = 1f};
            shared.m_maxDurability = 200f;
            shared.m_durabilityPerLevel = 50f;
            shared.m_blockPower = 30f;
            shared.m_attackForce = 60f;
            shared.m_toolTier = 3;
            shared.m_maxQuality = 4;
            shared.m_attack.m_attackStamina = 16f;
            SetIcon(shared);

            // The clone must happen before the slot is overwritten on the line that assigns
            // throwAttack; otherwise the chop would copy the throw.
            axeSpecial = shared.m_secondaryAttack.Clone();
            axeSpecial.m_attackStamina = 32f;

            // The throw reuses the bronze spear's secondary attack, so the spear's throwing
            // animation becomes the one the patches recognise by name.
            throwAttack = PrefabManager.Cache.GetPrefab<GameObject>("SpearBronze")
                .GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack.Clone();
            throwAttack.m_attackProjectile = projectile;
            throwAttack.m_projectileVel = ThrowSpeed;
            // Setting the minimum speed equal to the maximum fixes every throw at 32 regardless of
            // draw.
            throwAttack.m_projectileVelMin = ThrowSpeed;
            throwAttack.m_attackStamina = 18f;
            shared.m_secondaryAttack = throwAttack;

            var root = prefab.transform.Find("attach");
            // The inherited iron axe model is renamed and reset, then given the new mesh and
            // material, instead of adding a second model.
            var model = root.Find("Viking_Axe");
            model.name = Model;
            model.localPosition = Vector3.zero;
            model.localRotation = Quaternion.identity;
            model.localScale = Vector3.one;
            model.GetComponent<MeshFilter>().sharedMesh = mesh;
            model.GetComponent<MeshRenderer>().sharedMaterial = Material();

            var glow = root.Find("UpgraderGlow");
            if (glow)
            {
                foreach (var particles in glow.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var shape = particles.shape;
                    if (shape.shapeType == ParticleSystemShapeType.Mesh)
                    {
                        // Only mesh-shaped emitters are retargeted, so the upgrade particles trace
                        // the new blade rather than the old axe.
                        shape.mesh = mesh;
                    }

                    particles.transform.localPosition = Vector3.zero;
                    particles.transform.localRotation = Quaternion.identity;
                    particles.transform.localScale = Vector3.one;
                }

                foreach (var lantern in glow.GetComponentsInChildren<Light>(true))
                {
                    lantern.transform.localPosition = new Vector3(0f, 0f, 0.6f);
                }
            }

            var hitbox = root.Find("collider")?.GetComponent<BoxCollider>();
            if (hitbox)
            {
                hitbox.transform.localPosition = Vector3.zero;
                hitbox.transform.localRotation = Quaternion.identity;
                hitbox.transform.localScale = Vector3.one;
                // The hitbox is fitted to the new mesh's bounds, so melee hits follow the new
                // model's size.
                hitbox.center = mesh.bounds.center;
                hitbox.size = mesh.bounds.size;
            }

            var trail = root.Find("equiped/trail");
            if (trail)
            {
                var back = trail.Find("base");
                var front = trail.Find("tip");
                if (back)
                {
                    // The trail's base sits at the balance point and its tip further along the
                    // blade, so the swing trail covers the head.
                    back.localPosition = new Vector3(0.21f, 0f, BalanceZ);
                }

                if (front)
                {
                    front.localPosition = new Vector3(0.24f, 0f, 0.72f);
                }
            }

            AddFrostLight(root);
        }

        /// <summary>A frost-blue point light on the given parent, scaled by the glow factor.</summary>
        private static void AddFrostLight(Transform parent)
        {
            var go = new GameObject("frost light");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0f, 0.6f);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.48f, 0.8f, 1f);
            light.range = LightRange;
            light.intensity = LightIntensity;
            light.shadows = LightShadows.None;
            // Base is assigned after AddComponent, where Awake may already have run with the
            // default of 0.6; the two values match, so the first intensity is the same either way.
            go.AddComponent<Glow.Lamp>().Base = LightIntensity;
        }

        private static GameObject MakeProjectile()
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(ProjectileName, "bronzespear_projectile");
            var projectile = prefab.GetComponent<Projectile>();
            projectile.m_gravity = 1.5f;
            // The visual spins only about its local X axis at 792 degrees a second, the same rate
            // passed to the return system.
            projectile.m_rotateVisual = SpinPerSecond;
            projectile.m_rotateVisualY = 0f;
            projectile.m_rotateVisualZ = 0f;
            if (projectile.m_visual)
            {
                // The spear's visual object is destroyed so that it can be replaced by the
                // spinning axe holder below.
                UnityEngine.Object.DestroyImmediate(projectile.m_visual);
            }

            // The spear's own renderers are hidden; particles and trails stay.
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is ParticleSystemRenderer) && !(renderer is TrailRenderer))
                {
                    renderer.enabled = false;
                }
            }

            projectile.m_visual = SpinningModel(prefab.transform, "kraken_visual");
            AddFrostLight(projectile.m_visual.transform);
            PrefabManager.Instance.AddPrefab(prefab);
            return prefab;
        }

        private static GameObject MakeIceBurst()
        {
            var burst = PrefabManager.Instance.CreateEmptyPrefab(IceBurstName);
            var aoe = burst.AddComponent<Aoe>();
            aoe.m_name = "$item_potato_kraken_axe";
            // The burst uses its own damage values below, not the attack's, and hits only enemy
            // characters, never the owner, props or terrain.
            aoe.m_useAttackSettings = false;
            aoe.m_damage = new HitData.DamageTypes {m_frost = IceBurstFrost};
            aoe.m_damagePerLevel = new HitData.DamageTypes {m_frost = IceBurstFrostPerLevel};
            aoe.m_hitEnemy = true;
            aoe.m_hitFriendly = false;
            aoe.m_hitOwner = false;
            aoe.m_hitSame = false;
            aoe.m_hitParent = false;
            aoe.m_hitCharacters = true;
            aoe.m_hitProps = false;
            aoe.m_hitTerrain = false;
            aoe.m_hitInterval = 0f;
            // With no hit interval and a half-second lifetime, the burst damages once per target
            // and then disappears.
            aoe.m_ttl = 0.5f;
            aoe.m_activationDelay = 0f;
            aoe.m_multiSpawnMin = 0;
            aoe.m_multiSpawnMax = 0;
            aoe.m_chainStartChance = 0f;
            aoe.m_skill = Skills.SkillType.Axes;
            aoe.m_attackForce = 10f;

            var source = PrefabManager.Cache.GetPrefab<GameObject>(IceBurstEffect);
            aoe.m_initiateEffect = new EffectList();
            aoe.m_hitEffects = new EffectList();
            if (source)
            {
                iceEffect = PrefabManager.Instance.CreateClonedPrefab("potato_kraken_iceburst_fx", source);
                foreach (var particles in iceEffect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particles.main;
                    // Hierarchy scaling lets ApplyIceRadius resize every particle system by
                    // setting only the effect root's localScale.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy; // Scales with the root
                }

                iceLights = iceEffect.GetComponentsInChildren<Light>(true);
                // Original light ranges are saved so rescaling always starts from them instead of
                // compounding on an already scaled value.
                iceLightRanges = Array.ConvertAll(iceLights, l => l.range);
                aoe.m_initiateEffect.m_effectPrefabs = new[]
                {
                    new EffectList.EffectData {m_prefab = iceEffect, m_enabled = true, m_variant = -1}
                };
            }
            else
            {
                Plugin.Log.LogWarning($"The ice effect {IceBurstEffect} wasn't found; the burst still hits.");
            }

            // Removes any collider, mesh renderer or mesh filter under the burst, so it has no
            // physical body or visible mesh of its own.
            foreach (var collider in burst.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            foreach (var renderer in burst.GetComponentsInChildren<MeshRenderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }

            foreach (var meshFilter in burst.GetComponentsInChildren<MeshFilter>(true))
            {
                UnityEngine.Object.DestroyImmediate(meshFilter);
            }

            PrefabManager.Instance.AddPrefab(burst);
            iceBurst = burst;
            ApplyIceRadius();
            // Resizes the prefab whenever the explosion size setting changes; bursts already
            // spawned keep their size.
            Plugin.ExplosionSize.SettingChanged += (_, __) => ApplyIceRadius();
            return burst;
        }

        private static void ApplyIceRadius()
        {
            if (!iceBurst)
            {
                return;
            }

            // For example, a setting of 100 gives a radius of 2.9 and an effect scale of 2.9 / 2.5
            // = 1.16, while 50 gives 1.45 and 0.58; lights get the same multiplier.
            var radius = IceBurstRadius * Plugin.ExplosionSize.Value / 100f;
            var aoe = iceBurst.GetComponent<Aoe>();
            if (aoe)
            {
                aoe.m_radius = radius;
            }

            if (!iceEffect)
            {
                return;
            }

            var factor = radius / IceLookRadius;
            iceEffect.transform.localScale = Vector3.one * factor;
            // Assumes that iceLights and iceLightRanges were filled together in MakeIceBurst,
            // which happens whenever iceEffect exists.
            for (var i = 0; i < iceLights.Length; i++)
            {
                if (iceLights[i])
                {
                    iceLights[i].range = iceLightRanges[i] * factor;
                }
            }
        }

        /// <summary>Builds the axe model under a holder that stands it up, so it can spin.</summary>
        /// <returns>The holder object.</returns>
        internal static GameObject SpinningModel(Transform parent, string name)
        {
            var root = new GameObject(name);
            root.transform.SetParent(parent, false);

            var model = new GameObject(Model);
            model.transform.SetParent(root.transform, false);
            // The model is laid on its side and shifted back by the balance offset, so the
            // holder's origin, the spin pivot, sits on the handle rather than at the mesh origin.
            model.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            model.transform.localPosition = new Vector3(0f, 0f, -BalanceZ);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = Material();

            // The holder is tipped upright last, so spinning the holder turns the model about its
            // balance point.
            root.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            return root;
        }

        internal static bool Is(ItemDrop.ItemData item)
        {
            // A null item or one without a drop prefab counts as not being the axe.
            return item?.m_dropPrefab && item.m_dropPrefab.name == PrefabName;
        }

        private static void SetIcon(ItemDrop.ItemData.SharedData shared)
        {
            var png = Assets.LoadTexture("kraken_axe_icon.png", false);
            // If the PNG is missing, the icons cloned from the iron axe are kept.
            if (!png)
            {
                return;
            }

            png.filterMode = FilterMode.Bilinear;
            shared.m_icons = new[]
            {
                Sprite.Create(png, new Rect(0f, 0f, png.width, png.height), new Vector2(0.5f, 0.5f))
            };
        }

        /// <summary>Speeds the local player's animator while the axe's throw or special chop runs.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class ThrowAnimation
        {
            private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Anim =
                AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

            private static readonly AccessTools.FieldRef<Humanoid, Attack> Current =
                AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

            /// <summary>
            /// The last speed sent to the animator, so SetSpeed is only called when the wanted
            /// speed changes.
            /// </summary>
            private static float current = 1f;

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || throwAttack == null)
                {
                    return;
                }

                var attack = Current(__instance);
                var speed = 1f;
                // The attack is matched by animation name and weapon; any other state, including
                // when the attack ends, falls back to speed 1, which also resets the animator
                // once.
                if (attack != null && __instance.InAttack() && Is(attack.GetWeapon()))
                {
                    // The throw is checked first, so it wins if both attacks share an animation
                    // name.
                    if (attack.m_attackAnimation == throwAttack.m_attackAnimation)
                    {
                        speed = ThrowAnimSpeed;
                    }
                    else if (axeSpecial != null && attack.m_attackAnimation == axeSpecial.m_attackAnimation)
                    {
                        speed = ChopAnimSpeed;
                    }
                }

                if (Mathf.Approximately(speed, current))
                {
                    return;
                }

                current = speed;
                Anim(__instance)?.SetSpeed(speed);
            }
        }

        /// <summary>Speeds the throw's animation events for the local player too.</summary>
        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static class ThrowClipSpeed
        {
            private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Owner =
                AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");

            private static readonly AccessTools.FieldRef<Humanoid, Attack> Current =
                AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

            private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
            {
                if (throwAttack == null)
                {
                    return;
                }

                var player = Owner(__instance) as Player;
                // Only the local player's throw is sped up; other characters keep normal event
                // timing.
                if (player == null || player != Player.m_localPlayer)
                {
                    return;
                }

                var attack = Current(player);
                // A finished attack no longer counts, so later clips aren't sped up.
                if (attack == null || attack.IsDone() || !Is(attack.GetWeapon())
                    || attack.m_attackAnimation != throwAttack.m_attackAnimation)
                {
                    return;
                }

                // Multiplies instead of assigning, so scaling from elsewhere is kept.
                speedScale *= ThrowAnimSpeed;
            }
        }

        /// <summary>Lets the axe skill save more of the special chop's stamina than the game's default.</summary>
        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        private static class ChopStamina
        {
            private static readonly AccessTools.FieldRef<Attack, Humanoid> Owner =
                AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

            private static void Postfix(Attack __instance, ref float __result)
            {
                // Only the special chop of this axe is adjusted; the throw and other weapons keep
                // their stamina.
                if (axeSpecial == null || __instance.m_attackAnimation != axeSpecial.m_attackAnimation
                    || !Is(__instance.GetWeapon()))
                {
                    return;
                }

                var owner = Owner(__instance);
                if (!owner)
                {
                    return;
                }

                var skill = owner.GetSkillFactor(Skills.SkillType.Axes);
                // Worked example at skill 0.5 with the base 32: a result already reduced by 0.33 ×
                // skill is 26.72, and multiplying by 0.75 / 0.835 gives 24, which is 32 × (1 - 0.5
                // × 0.5). At skill 0 the ratio is 1.
                __result *= (1f - ChopSkillSaving * skill) / (1f - 0.33f * skill);
            }
        }

        /// <summary>Picks the special chop instead of the throw while run is held.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class Attacks
        {
            private static void Prefix(Humanoid __instance, bool secondaryAttack)
            {
                // Only the local player's secondary attack is redirected; primary attacks pass
                // through untouched.
                if (!secondaryAttack || __instance != Player.m_localPlayer || throwAttack == null)
                {
                    return;
                }

                var weapon = __instance.GetCurrentWeapon();
                if (!Is(weapon))
                {
                    return;
                }

                // Runs before StartAttack reads the slot. The chosen attack stays in the item's
                // shared data until the next local secondary attack picks again.
                var chopping = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
                weapon.m_shared.m_secondaryAttack = chopping ? axeSpecial : throwAttack;
            }
        }

        /// <summary>Sets off the ice burst in front of the local player when the special chop triggers.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class Chop
        {
            private static readonly AccessTools.FieldRef<Attack, Humanoid> Owner =
                AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

            private static Attack lastBurst;
            private static float lastBurstTime;

            private static void Postfix(Attack __instance)
            {
                // Cancelled chops spawn nothing.
                if (!iceBurst || axeSpecial == null || __instance.m_attackAnimation != axeSpecial.m_attackAnimation
                    || AttackCancel.IsCancelled(__instance))
                {
                    return;
                }

                // One chop can fire several triggers; the same Attack object, or any trigger
                // within 0.5 seconds of the last burst, is ignored.
                if (__instance == lastBurst || Time.time - lastBurstTime < 0.5f)
                {
                    return;
                }

                var owner = Owner(__instance);
                if (!owner || owner != Player.m_localPlayer)
                {
                    return;
                }

                var weapon = __instance.GetWeapon();
                if (!Is(weapon))
                {
                    return;
                }

                lastBurst = __instance;
                // The time is recorded before spawning, so a failure below still blocks a repeat
                // within that half second.
                lastBurstTime = Time.time;

                var self = owner.transform;
                // Resizing the prefab again before each spawn keeps it in step with the current
                // setting.
                ApplyIceRadius();
                var instance = UnityEngine.Object.Instantiate(iceBurst,
                    self.position + self.forward * IceBurstReach + Vector3.up * 0.2f, self.rotation);
                var aoe = instance.GetComponent<Aoe>();
                var factor = LevelDamage.Factor(weapon, weapon.m_quality);
                if (aoe && factor != 1f)
                {
                    // The instance's damage gets the same level factor as the weapon: at factor
                    // 1.5, a frost base of 55 becomes 82.5 and 6 per level becomes 9.
                    aoe.m_damage.Modify(factor);
                    aoe.m_damagePerLevel.Modify(factor);
                }

                // Setup hands the burst its owner and the weapon, which the area burst uses when
                // it deals damage.
                instance.GetComponent<IProjectile>()?.Setup(owner, Vector3.zero, -1f, null, weapon, null);
            }
        }
    }
}
