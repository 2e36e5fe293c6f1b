/*
 * Builds the axe from the AxeIron prefab once the vanilla prefabs are available, giving it its own
 * mesh, material, icon, stats, a spinning thrown projectile and a frost area burst, then adds an
 * upgrade idol to its recipe once items are registered. Register must run first: it adds the texts
 * and hooks Create, which unhooks itself. The Harmony patches read the static attacks that Setup
 * stores: the StartAttack prefix picks throw or chop, the Player.Update postfix sets their
 * animation speed, GetAttackStamina cheapens the chop with axe skill, and OnAttackTrigger spawns
 * the burst. Glow and the explosion size setting later restyle the shared material and the burst's
 * radius.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyAccess = HarmonyLib.AccessTools;
using HarmonyPatch = HarmonyLib.HarmonyPatch;

namespace BelvoTec
{
    /// <summary>
    /// The Kraken Axe: an Iron Axe clone made at the Black Forge, with its own mesh and
    /// textures. Its secondary attack is the Bronze Spear's throw with the axe as the
    /// projectile; with Run held, the secondary is the axe's own special, a chop that leaves
    /// a burst of cold where it lands. The upgrade idols forge it like the Berserkir Axes.
    /// </summary>
    internal static class KrakenAxe
    {
        /// <summary>
        /// Is compares each item's drop prefab name with this, and the item texts are keyed on it
        /// as "item_" plus the name.
        /// </summary>
        internal const string PrefabName = "potato_kraken_axe";
        internal const string ProjectileName = "potato_kraken_axe_projectile";
        internal const string IceBurstName = "potato_kraken_iceburst";

        /// <summary>
        /// The burst the chop leaves where it lands: frost damage on the axe skill, with the
        /// Dvergr ice caster's hit effect scaled to the burst's radius.
        /// </summary>
        private const string IceBurstEffect = "fx_DvergerMage_Ice_hit";
        /// <summary>
        /// Set on the burst's Aoe as its frost damage and per-level frost; the per-level value is
        /// also given as the burst's attack force.
        /// </summary>
        private const float IceBurstFrost = 90f;
        private const float IceBurstFrostPerLevel = 10f;

        /// <summary>How far ahead of the hitter the burst blooms when its attack lands — at the weapon.</summary>
        private const float IceBurstReach = 1.8f;

        /// <summary>The burst's radius, unscaled; the explosion size setting scales it.</summary>
        private const float IceBurstRadius = 2.9f;

        /// <summary>The radius the ice effect was authored at; the prefab is scaled to the live radius over this.</summary>
        private const float IceLookRadius = 2.5f;
        /// <summary>
        /// Base name of the mesh and of its texture files: kraken_axe_d.png, _n.png, _m.png, _e.png
        /// and _icon.png.
        /// </summary>
        private const string Model = "kraken_axe";

        /// <summary>
        /// Depth along the model of the trail's base point; the spinning model's root sits the same
        /// 0.45 along it.
        /// </summary>
        private const float BalanceZ = 0.45f;
        /// <summary>
        /// Given to the projectile's m_rotateVisual, with its Y and Z rotate fields zeroed.
        /// </summary>
        private const float SpinPerSecond = 792f;
        /// <summary>
        /// Multiplied with FrostColor and the Glow factor in ApplyGlow; at factor 1 the emission is
        /// (0.49, 1.05, 1.4).
        /// </summary>
        private const float GlowStrength = 1.4f;
        /// <summary>
        /// Used as the frost light's intensity and its Lamp base, so Glow scales it; the same value
        /// also sets the z position of the frost lights and of the glow's lights.
        /// </summary>
        private const float LightIntensity = 0.6f;
        private const float LightRange = 3f;

        /// <summary>Seconds the axe flies at full speed before it slows and falls.</summary>
        internal const float MaxFlightSeconds = 1.7f;

        /// <summary>The throw's speed.</summary>
        internal const float ThrowSpeed = 32f;

        /// <summary>The throwing arm runs faster.</summary>
        private const float ThrowAnimSpeed = 1.49f;

        /// <summary>The chop's animation speed.</summary>
        private const float ChopAnimSpeed = 1.3f;

        /// <summary>How much of the chop's stamina a fully trained axe skill saves.</summary>
        private const float ChopSkillSaving = 0.5f;

        /// <summary>
        /// Loaded in Create, which stops before building anything when it is missing, so Setup, the
        /// projectile's model and the collider bounds can use it.
        /// </summary>
        private static Mesh mesh;
        /// <summary>
        /// Built once by Material() and shared by the held axe and the projectile's model, so one
        /// ApplyGlow call recolours both.
        /// </summary>
        private static Material material;

        /// <summary>The throw: the Bronze Spear's secondary attack with the axe's own projectile.</summary>
        private static Attack throwAttack;

        /// <summary>The axe's own secondary attack, used as the chop while Run is held.</summary>
        private static Attack axeSpecial;

        /// <summary>The cold the chop leaves where it lands.</summary>
        private static GameObject iceBurst;
        /// <summary>
        /// The scaled copy of the ice effect and its lights' ranges as first read; ApplyIceRadius
        /// scales from these stored ranges each time rather than from the already scaled ones.
        /// </summary>
        private static GameObject iceEffect;
        private static Light[] iceLights;
        private static float[] iceLightRanges;

        /// <summary>
        /// Runs before the prefabs exist, so it only adds the English texts under the $item_ tokens
        /// Create uses, then waits for the prefabs event.
        /// </summary>
        internal static void Register()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            const string english = "English";
            localization.AddTranslation(english, new Dictionary<string, string>
            {
                { "item_" + PrefabName, "Kraken Axe" },
                { "item_" + PrefabName + "_description", "Cold as the deep and never far from its owner's hand. Throw it with the middle mouse button and call it back the same way once your hand is empty. Shift and middle mouse chops." }
            });
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unhooked first, so later firings of the event don't build the axe again.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            // Any exception while building is caught and logged rather than thrown to the event,
            // and whatever steps came after it are skipped.
            try
            {
                mesh = Assets.LoadMesh(Model);
                if (!mesh)
                {
                    return;
                }
                string station = CraftingStations.BlackForge;
                ItemConfig config = new ItemConfig
                {
                    Name = "$item_" + PrefabName,
                    Description = "$item_" + PrefabName + "_description",
                    CraftingStation = station,
                    MinStationLevel = 3
                };
                // Each requirement gives item, amount, amount per upgrade level and whether it is
                // recovered; the scales take none per level.
                config.AddRequirement(new RequirementConfig("FlametalNew", 16, 6, true));
                config.AddRequirement(new RequirementConfig("Silver", 10, 4, true));
                config.AddRequirement(new RequirementConfig("FreezeGland", 6, 3, true));
                config.AddRequirement(new RequirementConfig("SerpentScale", 4, 0, true));
                // Setup later finds the cloned AxeIron prefab's attach, Viking_Axe, UpgraderGlow,
                // collider and trail children by name.
                CustomItem item = new CustomItem(PrefabName, "AxeIron", config);
                // The projectile is made before Setup, which points the throw at it.
                GameObject projectile = MakeProjectile();
                iceBurst = MakeIceBurst();
                Setup(item.ItemPrefab, projectile);
                ItemManager.Instance.AddItem(item);
                Plugin.OwnWeapons.Add(PrefabName);
                EpicLootThrowable.ThrowingWeapons.Add("$item_" + PrefabName);
                // Registers the axe in the plugin's own-weapon list and, by its display token,
                // with EpicLootThrowable.
                EpicLootThrowable.NoThrowableRoll.Exclude();
                // Called after Setup has made the material, so Watch's Apply reaches the emission
                // and any lamps already awake.
                Glow.Watch();
                // Deferred until items are registered; AddUpgradeIdol returns quietly if ObjectDB
                // or the recipe isn't there.
                ItemManager.OnItemsRegistered += AddUpgradeIdol;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("The Kraken Axe couldn't be made: " + e);
            }
        }

        private static Material Material()
        {
            if (material)
            {
                return material;
            }
            // Copies the iron axe's material so its shader and settings carry over; with no such
            // prefab or renderer a Standard-shader material is made instead.
            MeshRenderer source = PrefabManager.Cache.GetPrefab<GameObject>("AxeIron")?.GetComponentInChildren<MeshRenderer>(true);
            Material source2 = source ? source.sharedMaterial : null;
            material = source2 ? new Material(source2) : new Material(Shader.Find("Standard"));
            material.name = PrefabName;
            Set("_MainTex", Assets.LoadTexture(Model + "_d.png"));
            // The normal and metallic maps are loaded with the extra true argument, unlike the
            // colour and emission maps.
            Set("_BumpMap", Assets.LoadTexture(Model + "_n.png", true));
            Set("_MetallicGlossMap", Assets.LoadTexture(Model + "_m.png", true));
            Set("_EmissionMap", Assets.LoadTexture(Model + "_e.png"));
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }
            // Sets the emission at once from the current factor, since the material may be made
            // after Glow last applied.
            Glow.Apply();
            return material;
        }

        private static void Set(string property, Texture2D texture)
        {
            // A missing texture, or a shader without the property, leaves that slot as copied.
            if (texture && material.HasProperty(property))
            {
                material.SetTexture(property, texture);
            }
        }

        /// <summary>The edge's frosty glow colour.</summary>
        private static readonly Color FrostColor = new Color(0.35f, 0.75f, 1f);

        /// <summary>Sets the edge's glow: its colour times its strength and the given factor.</summary>
        internal static void ApplyGlow(float factor)
        {
            // Glow can call this before the material exists; it does nothing then.
            if (material && material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", FrostColor * GlowStrength * factor);
            }
        }

        private static void Setup(GameObject prefab, GameObject projectile)
        {
            // These edits go on the cloned prefab's shared data, so every Kraken Axe instance
            // carries them.
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_damages = new HitData.DamageTypes
            {
                m_slash = 100f,
                m_chop = 80f,
                m_frost = 40f,
                m_spirit = 20f
            };
            shared.m_damagesPerLevel = new HitData.DamageTypes
            {
                m_slash = 6f,
                m_chop = 4f,
                m_frost = 4f,
                m_spirit = 2f
            };
            shared.m_maxDurability = 300f;
            shared.m_durabilityPerLevel = 50f;
            shared.m_blockPower = 57f;
            shared.m_attackForce = 60f;
            shared.m_toolTier = 4;
            // AddUpgradeIdol may raise this to the Berserkir Axes' cap, never lower it.
            shared.m_maxQuality = 4;
            shared.m_attack.m_attackStamina = 16f;
            SetIcon(shared);
            // The iron axe's secondary is cloned before being replaced, keeping its animation for
            // the chop; the patches tell chop from throw by comparing m_attackAnimation.
            axeSpecial = shared.m_secondaryAttack.Clone();
            axeSpecial.m_attackStamina = 32f;
            // The Bronze Spear's throw, with the axe's projectile.
            throwAttack = PrefabManager.Cache.GetPrefab<GameObject>("SpearBronze").GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack.Clone();
            throwAttack.m_attackProjectile = projectile;
            // Minimum and maximum velocity are set equal, so both are 32.
            throwAttack.m_projectileVel = ThrowSpeed;
            throwAttack.m_projectileVelMin = ThrowSpeed;
            throwAttack.m_attackStamina = 18f;
            // The throw is the stored default; the StartAttack prefix swaps in the chop only while
            // Run is held.
            shared.m_secondaryAttack = throwAttack;
            // The old head is renamed, reset to the attach's origin and given the new mesh and
            // material, so the mesh's own origin places it.
            Transform attach = prefab.transform.Find("attach");
            Transform head = attach.Find("Viking_Axe");
            head.name = Model;
            head.localPosition = Vector3.zero;
            head.localRotation = Quaternion.identity;
            head.localScale = Vector3.one;
            head.GetComponent<MeshFilter>().sharedMesh = mesh;
            head.GetComponent<MeshRenderer>().sharedMaterial = Material();
            // Mesh-shaped emitters take the new mesh so their particles follow its shape, and
            // every emitter is reset to the attach's origin.
            Transform glow = attach.Find("UpgraderGlow");
            if (glow)
            {
                foreach (ParticleSystem particle in glow.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.ShapeModule shape = particle.shape;
                    if (shape.shapeType == ParticleSystemShapeType.Mesh)
                    {
                        shape.mesh = mesh;
                    }
                    particle.transform.localPosition = Vector3.zero;
                    particle.transform.localRotation = Quaternion.identity;
                    particle.transform.localScale = Vector3.one;
                }
                foreach (Light light in glow.GetComponentsInChildren<Light>(true))
                {
                    light.transform.localPosition = new Vector3(0f, 0f, LightIntensity);
                }
            }
            // The transform is reset before fitting, so the mesh bounds' center and size apply in
            // the mesh's own space.
            BoxCollider box = attach.Find("collider")?.GetComponent<BoxCollider>();
            if (box)
            {
                box.transform.localPosition = Vector3.zero;
                box.transform.localRotation = Quaternion.identity;
                box.transform.localScale = Vector3.one;
                box.center = mesh.bounds.center;
                box.size = mesh.bounds.size;
            }
            // Moves the trail's end points to the new blade: base at (0.21, 0, 0.45), tip at
            // (0.24, 0, 0.72).
            Transform trail = attach.Find("equiped/trail");
            if (trail)
            {
                Transform trailBase = trail.Find("base");
                Transform trailTip = trail.Find("tip");
                if (trailBase)
                {
                    trailBase.localPosition = new Vector3(0.21f, 0f, BalanceZ);
                }
                if (trailTip)
                {
                    trailTip.localPosition = new Vector3(0.24f, 0f, 0.72f);
                }
            }
            AddFrostLight(attach);
        }

        /// <summary>The cold light the edge gives off, as a Glow lamp.</summary>
        private static void AddFrostLight(Transform parent)
        {
            GameObject lightObject = new GameObject("frost light");
            // False keeps the new object's local values relative to the parent.
            lightObject.transform.SetParent(parent, false);
            lightObject.transform.localPosition = new Vector3(0f, 0f, LightIntensity);
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.48f, 0.8f, 1f);
            light.range = LightRange;
            light.intensity = LightIntensity;
            light.shadows = LightShadows.None;
            // The Lamp's Awake sets the intensity from Base and the Glow factor, on the prefab and
            // on each spawned copy.
            lightObject.AddComponent<Glow.Lamp>().Base = LightIntensity;
        }

        /// <summary>The thrown axe: the Bronze Spear's projectile, the axe's mesh spinning in flight.</summary>
        private static GameObject MakeProjectile()
        {
            // The clone keeps the spear projectile's behaviour; only its gravity, spin and visual
            // are changed here.
            GameObject projectile = PrefabManager.Instance.CreateClonedPrefab(ProjectileName, "bronzespear_projectile");
            Projectile clone = projectile.GetComponent<Projectile>();
            clone.m_gravity = 1.5f;
            clone.m_rotateVisual = SpinPerSecond;
            clone.m_rotateVisualY = 0f;
            clone.m_rotateVisualZ = 0f;
            if (clone.m_visual)
            {
                // The spear's visual is removed so m_visual can point at the axe model instead.
                UnityEngine.Object.DestroyImmediate(clone.m_visual);
            }
            // The spear's meshes off, its trail kept; the axe is the visual.
            foreach (Renderer renderer in projectile.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is ParticleSystemRenderer) && !(renderer is TrailRenderer))
                {
                    renderer.enabled = false;
                }
            }
            clone.m_visual = SpinningModel(projectile.transform, "kraken_visual");
            // The light hangs under the spinning root, so it travels and turns with the model.
            AddFrostLight(clone.m_visual.transform);
            PrefabManager.Instance.AddPrefab(projectile);
            return projectile;
        }

        /// <summary>Adds an upgrade idol to the Kraken Axe's recipe, in the amounts the Berserkir Axes take.</summary>
        private static void AddUpgradeIdol()
        {
            try
            {
                ObjectDB objectDb = ObjectDB.instance;
                if (!objectDb)
                {
                    return;
                }
                // Returns if the recipe is missing or already has an upgrader resource, so another
                // registration event never adds a second idol.
                Recipe recipe = objectDb.m_recipes.Find(r => r && r.m_item && r.m_item.name == PrefabName);
                if (!recipe || Array.Exists(recipe.m_resources, r => r.m_upgraderResource))
                {
                    return;
                }
                ItemDrop idol = objectDb.GetItemPrefab("Upgrader6Weapon")?.GetComponent<ItemDrop>();
                if (!idol)
                {
                    Plugin.Log.LogInfo("No upgrade idols in this game: the Kraken Axe upgrades at the forge only.");
                    return;
                }
                Recipe berserkir = objectDb.m_recipes.Find(r => r && r.m_item && r.m_item.name == "AxeBerzerkr");
                // Takes the Berserkir recipe's upgrader requirement for the amounts; without it
                // the idol costs 1, none per level, and is not recovered.
                Piece.Requirement berserkirIdol = berserkir ? Array.Find(berserkir.m_resources, r => r.m_upgraderResource) : null;
                // m_resources is an array, so a new one is built from a list with the idol
                // appended.
                List<Piece.Requirement> resources = new List<Piece.Requirement>(recipe.m_resources)
                {
                    new Piece.Requirement
                    {
                        m_resItem = idol,
                        m_amount = berserkirIdol?.m_amount ?? 1,
                        m_amountPerLevel = berserkirIdol?.m_amountPerLevel ?? 0,
                        m_recover = berserkirIdol?.m_recover ?? false,
                        m_upgraderResource = true
                    }
                };
                recipe.m_resources = resources.ToArray();
                ItemDrop axe = objectDb.GetItemPrefab(PrefabName)?.GetComponent<ItemDrop>();
                // The cap only rises: were the Berserkir cap 5, the axe's 4 would become 5; a
                // lower cap, or none, leaves 4.
                int cap = berserkir ? berserkir.m_item.m_itemData.m_shared.m_maxQuality : 0;
                if (axe && cap > axe.m_itemData.m_shared.m_maxQuality)
                {
                    axe.m_itemData.m_shared.m_maxQuality = cap;
                }
                Plugin.Log.LogInfo($"Kraken Axe: upgrade idol Upgrader6Weapon x{berserkirIdol?.m_amount ?? 1} (+{berserkirIdol?.m_amountPerLevel ?? 0} a level, {(berserkirIdol != null ? "as the Berserkir Axes" : "no Berserkir Axes recipe to copy")}), upgrade cap {axe?.m_itemData.m_shared.m_maxQuality}.");
            }
            catch (Exception e)
            {
                // Only the message is logged, as a warning, and the recipe keeps whatever was done
                // before the failure.
                Plugin.Log.LogWarning("The Kraken Axe's upgrade idol couldn't be added: " + e.Message);
            }
        }

        /// <summary>
        /// The cold the chop leaves where it lands: a frost area hit with the ice hit effect,
        /// scaled by the explosion size setting.
        /// </summary>
        private static GameObject MakeIceBurst()
        {
            GameObject burst = PrefabManager.Instance.CreateEmptyPrefab(IceBurstName);
            Aoe aoe = burst.AddComponent<Aoe>();
            aoe.m_name = "$item_" + PrefabName;
            aoe.m_useAttackSettings = false;
            aoe.m_damage = new HitData.DamageTypes { m_frost = IceBurstFrost };
            aoe.m_damagePerLevel = new HitData.DamageTypes { m_frost = IceBurstFrostPerLevel };
            aoe.m_hitEnemy = true;
            aoe.m_hitFriendly = false;
            aoe.m_hitOwner = false;
            aoe.m_hitSame = false;
            aoe.m_hitParent = false;
            aoe.m_hitCharacters = true;
            aoe.m_hitProps = false;
            aoe.m_hitTerrain = false;
            aoe.m_hitInterval = 0f;
            aoe.m_ttl = 0.5f;
            aoe.m_activationDelay = 0f;
            aoe.m_multiSpawnMin = 0;
            aoe.m_multiSpawnMax = 0;
            aoe.m_chainStartChance = 0f;
            // On the axe skill.
            aoe.m_skill = Skills.SkillType.Axes;
            aoe.m_attackForce = IceBurstFrostPerLevel;

            // The Dvergr ice caster's hit effect, scaled to the burst's radius.
            GameObject effect = PrefabManager.Cache.GetPrefab<GameObject>(IceBurstEffect);
            aoe.m_initiateEffect = new EffectList();
            aoe.m_hitEffects = new EffectList();
            if (effect)
            {
                // A clone, so scaling it leaves the shared hit effect prefab untouched.
                iceEffect = PrefabManager.Instance.CreateClonedPrefab("potato_kraken_iceburst_fx", effect);
                foreach (ParticleSystem particle in iceEffect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particle.main;
                    // Hierarchy scaling makes the particles follow the transform scale
                    // ApplyIceRadius puts on the clone.
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                iceLights = iceEffect.GetComponentsInChildren<Light>(true);
                // Read once, before any scaling, and matched to iceLights by index.
                iceLightRanges = Array.ConvertAll(iceLights, l => l.range);
                aoe.m_initiateEffect.m_effectPrefabs = new[]
                {
                    new EffectList.EffectData { m_prefab = iceEffect, m_enabled = true, m_variant = -1 }
                };
            }
            else
            {
                Plugin.Log.LogWarning("The ice effect " + IceBurstEffect + " wasn't found; the burst still hits.");
            }

            // Damage only: no colliders or meshes.
            foreach (Collider collider in burst.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }
            foreach (MeshRenderer render in burst.GetComponentsInChildren<MeshRenderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(render);
            }
            foreach (MeshFilter mesh in burst.GetComponentsInChildren<MeshFilter>(true))
            {
                UnityEngine.Object.DestroyImmediate(mesh);
            }

            PrefabManager.Instance.AddPrefab(burst);
            // Set here because ApplyIceRadius returns early while iceBurst is unset; Create stores
            // the same object again from the return value.
            KrakenAxe.iceBurst = burst;
            ApplyIceRadius();
            // Later changes to the explosion size rescale the prefab, and each burst spawned
            // afterwards copies it.
            Plugin.ExplosionSize.SettingChanged += (_, __) => ApplyIceRadius();
            return burst;
        }

        private static void ApplyIceRadius()
        {
            if (!iceBurst)
            {
                return;
            }
            // With ExplosionSize at 100 the radius is 2.9 and the scale 2.9 / 2.5 = 1.16; at 50
            // the radius is 1.45 and the scale 0.58, each light's range scaled alike.
            float radius = IceBurstRadius * Plugin.ExplosionSize.Value / 100f;
            Aoe aoe = iceBurst.GetComponent<Aoe>();
            if (aoe)
            {
                aoe.m_radius = radius;
            }
            if (!iceEffect)
            {
                return;
            }
            float scale = radius / IceLookRadius;
            iceEffect.transform.localScale = Vector3.one * scale;
            for (int index = 0; index < iceLights.Length; index++)
            {
                if (iceLights[index])
                {
                    iceLights[index].range = iceLightRanges[index] * scale;
                }
            }
        }

        /// <summary>The axe head for spinning: a root node and the turned model under it.</summary>
        internal static GameObject SpinningModel(Transform parent, string name)
        {
            // The root takes the -90° X turn, the child the 90° Z turn and the -0.45 Z offset, so
            // the root sits 0.45 along the model, matching BalanceZ, and any turn of the root
            // pivots the axe there.
            GameObject root = new GameObject(name);
            root.transform.SetParent(parent, false);
            GameObject axe = new GameObject(Model);
            axe.transform.SetParent(root.transform, false);
            axe.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            axe.transform.localPosition = new Vector3(0f, 0f, -0.45f);
            axe.AddComponent<MeshFilter>().sharedMesh = mesh;
            axe.AddComponent<MeshRenderer>().sharedMaterial = Material();
            root.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            return root;
        }

        /// <summary>Whether an item is the Kraken Axe.</summary>
        internal static bool Is(ItemDrop.ItemData item)
        {
            // An item with no drop prefab, or a null item, is not the axe.
            return item?.m_dropPrefab && item.m_dropPrefab.name == PrefabName;
        }

        private static void SetIcon(ItemDrop.ItemData.SharedData shared)
        {
            Texture2D icon = Assets.LoadTexture(Model + "_icon.png");
            if (!icon)
            {
                return;
            }
            // The sprite covers the whole texture, pivoted at its centre.
            icon.filterMode = FilterMode.Bilinear;
            shared.m_icons = new[]
            {
                Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f))
            };
        }

        /// <summary>The animation speed of the local player's throw and chop with the axe.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class ThrowAnimation
        {
            /// <summary>
            /// The last speed sent to the animator; it is sent again only when it changes, so
            /// frames with no change leave the animator alone.
            /// </summary>
            private static float current = 1f;
            /// <summary>
            /// Reads the private fields for the player's current attack and animator.
            /// </summary>
            private static readonly HarmonyAccess.FieldRef<Humanoid, Attack> Current = HarmonyAccess.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
            private static readonly HarmonyAccess.FieldRef<Character, ZSyncAnimation> Anim = HarmonyAccess.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || KrakenAxe.throwAttack == null)
                {
                    return;
                }
                Attack attack = Current(__instance);
                float speed = 1f;
                // Only while the local player is attacking with the Kraken Axe; any other state
                // brings the speed back to 1.
                if (attack != null && __instance.InAttack() && Is(attack.GetWeapon()))
                {
                    // The two attacks are told apart by animation name; if they shared one, the
                    // throw's speed would be used.
                    if (attack.m_attackAnimation == KrakenAxe.throwAttack.m_attackAnimation)
                    {
                        speed = ThrowAnimSpeed;
                    }
                    else if (axeSpecial != null && attack.m_attackAnimation == axeSpecial.m_attackAnimation)
                    {
                        speed = ChopAnimSpeed;
                    }
                }
                if (!Mathf.Approximately(speed, current))
                {
                    current = speed;
                    // A throw sets 1.49 once, and the first frame after it ends sets 1 again.
                    Anim(__instance)?.SetSpeed(speed);
                }
            }
        }

        /// <summary>
        /// The chop's stamina: the weapon skill saves more of it than it does for other attacks.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        private static class ChopStamina
        {
            private static readonly HarmonyAccess.FieldRef<Attack, Humanoid> Owner = HarmonyAccess.FieldRefAccess<Attack, Humanoid>("m_character");

            private static void Postfix(Attack __instance, ref float __result)
            {
                // Leaves the cost unchanged for every attack but the chop with the Kraken Axe.
                if (axeSpecial == null || __instance.m_attackAnimation != axeSpecial.m_attackAnimation || !Is(__instance.GetWeapon()))
                {
                    return;
                }
                Humanoid owner = Owner(__instance);
                if (!owner)
                {
                    return;
                }
                // A skill factor of 0 leaves the cost as it is; at 1 it is multiplied by 0.5 /
                // 0.67, about 0.75.
                float factor = owner.GetSkillFactor(Skills.SkillType.Axes);
                __result *= (1f - ChopSkillSaving * factor) / (1f - 0.33f * factor);
            }
        }

        /// <summary>
        /// The chop's cold: a burst sprung ahead of the local player when the chop lands,
        /// once per swing, unless the attack was cancelled.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class Chop
        {
            private static readonly HarmonyAccess.FieldRef<Attack, Humanoid> Owner = HarmonyAccess.FieldRefAccess<Attack, Humanoid>("m_character");
            private static Attack lastBurst;
            private static float lastBurstTime;

            private static void Postfix(Attack __instance)
            {
                if (!iceBurst || axeSpecial == null || __instance.m_attackAnimation != axeSpecial.m_attackAnimation || AttackCancel.IsCancelled(__instance))
                {
                    return;
                }
                // One burst per swing.
                if (__instance == lastBurst || Time.time - lastBurstTime < 0.5f)
                {
                    return;
                }
                Humanoid owner = Owner(__instance);
                // Only a chop by the local player spawns a burst.
                if (!owner || owner != Player.m_localPlayer)
                {
                    return;
                }
                ItemDrop.ItemData weapon = __instance.GetWeapon();
                if (!Is(weapon))
                {
                    return;
                }
                lastBurst = __instance;
                lastBurstTime = Time.time;
                Transform aim = owner.transform;
                // Reapplied before each spawn so the copy takes the current explosion size.
                KrakenAxe.ApplyIceRadius();
                // Spawned 1.8 ahead of the player's facing and 0.2 up, turned with the player.
                GameObject burst = UnityEngine.Object.Instantiate(iceBurst, aim.position + aim.forward * IceBurstReach + Vector3.up * 0.2f, aim.rotation);
                // Hands the burst its owner and the weapon through IProjectile, if one of its
                // components offers it.
                burst.GetComponent<IProjectile>()?.Setup(owner, Vector3.zero, -1f, null, weapon, null);
            }
        }

        /// <summary>
        /// While the axe is wielded by the local player: with Run held, the secondary attack
        /// is the chop; otherwise it is the throw.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class Attacks
        {
            private static void Prefix(Humanoid __instance, bool secondaryAttack)
            {
                if (!secondaryAttack || __instance != Player.m_localPlayer || KrakenAxe.throwAttack == null)
                {
                    return;
                }
                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                if (!Is(weapon))
                {
                    return;
                }
                // Checked when the attack starts: Run or JoyRun picks the chop. The shared data is
                // edited, so the choice stays until the next secondary attack starts.
                bool summon = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
                weapon.m_shared.m_secondaryAttack = summon ? axeSpecial : throwAttack;
            }
        }
    }
}
