/*
 * Builds a two-handed frost weapon once vanilla prefabs are available. It clones a berserker axe,
 * fits custom axe and hammer meshes with mist and lights onto it, and makes two spinning throw
 * projectiles. The secondary attack is picked on each press: lunge, hammer throw or axe throw. A
 * thrown weapon counts as away through bits in the thrower's ZDO, and when its projectile is
 * destroyed an RPC sends a flying copy back to the thrower's hand on each client that registered
 * it. The Hands component on the equipped model moves the hammer to the left hand, or both weapons
 * to the hips, and glides copies between the two on a draw. It also installs an override animator
 * controller with mirrored throw and catch clips and takes it off once the pair is no longer
 * shown. Harmony patches pick the attack, speed up the throws, and set damage and skill by hand
 * around each attack trigger.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BelvoTec
{
    internal static class ThrymsPair
    {
        /// <summary>
        /// Is compares each item's m_dropPrefab name with this, and Hands hashes the same literal
        /// for PairHash, so the registered prefab must keep exactly this name.
        /// </summary>
        internal const string PrefabName = "potato_thryms_pair";
        private const string AxeModel = "thryms_axe";
        private const string HammerModel = "thryms_hammer";
        /// <summary>
        /// The vanilla item cloned as the base; Setup needs its attach object to have at least two
        /// children with a MeshFilter, and reads the trail from attach_skin/berzerkr/equiped/trail
        /// when that exists.
        /// </summary>
        private const string BaseItem = "AxeBerzerkr";
        private const string MaterialFrom = "Battleaxe";
        private const string IdolLike = "MaceSilver";

        /// <summary>
        /// ApplyGlow sets the emission to FrostColor × GlowStrength × factor, so a factor of 1
        /// gives (0.49, 1.05, 1.4), above 1 in green and blue, which lets the glow read as bright.
        /// </summary>
        private static readonly Color FrostColor = new Color(0.35f, 0.75f, 1f);
        private const float GlowStrength = 1.4f;

        /// <summary>
        /// Right and left hand bone offsets for the drawn pair. RightPos/RightRot also place the
        /// axe mesh on the prefab and move the axe trail points, so the held axe and its trail stay
        /// lined up.
        /// </summary>
        private static readonly Vector3 RightPos = new Vector3(0.0042f, -0.0066f, -0.0045f);
        private static readonly Quaternion RightRot = new Quaternion(0.0284f, 0.0715f, -0.0422f, 0.9961f);
        private static readonly Vector3 LeftPos = new Vector3(0.0092f, 0.0064f, -0.0222f);
        private static readonly Quaternion LeftRot = new Quaternion(-0.0276f, 0.0400f, 0.0389f, 0.9981f);
        /// <summary>
        /// HammerBeside sets the hammer next to the axe while both are still under attach. AxeHead
        /// and HammerHead are local points near each head where the mist, the light and the trail
        /// bases are placed.
        /// </summary>
        private static readonly Vector3 HammerBeside = new Vector3(-0.32f, 0f, 0f);
        private static readonly Vector3 AxeHead = new Vector3(0.08f, 0f, 0.6f);
        private static readonly Vector3 HammerHead = new Vector3(0f, 0f, 0.62f);

        // Where the axe and the hammer hang off the hip bone while stowed
        private static readonly Vector3 AxeOnHip = new Vector3(0.3461f, -0.3151f, -0.2742f);
        private static readonly Vector3 HammerOnHip = new Vector3(-0.3483f, -0.3598f, -0.2218f);
        private static readonly Quaternion AxeOnHipRot = new Quaternion(-0.2894f, -0.3511f, -0.5809f, 0.6749f);
        private static readonly Quaternion HammerOnHipRot = new Quaternion(-0.384f, -0.3208f, -0.6538f, 0.5676f);
        private const string HipsBone = "Hips";

        // Points of the equip_hip animation at which each weapon reaches the hand or the hip
        private const float DrawAxeAt = 0.23f;
        private const float DrawHammerAt = 0.20f;
        private const float PutAxeAt = 0.17f, PutHammerAt = 0.13f;
        private const float GlideTime = 0.25f;
        /// <summary>
        /// Hands.Start only glides if the draw or sheathe press noted by DrawPressed was at most
        /// this many seconds earlier; a model created without a recent press appears in place at
        /// once.
        /// </summary>
        private const float PressWindow = 0.2f;
        private static readonly int EquipHipHash = Animator.StringToHash("equip_hip");

        private const float ThrowStamina = 18f;
        private const float LungeStamina = 28f;
        private const float ThrowSpeed = 32f;
        private const float ThrowGravity = 1.5f;
        /// <summary>
        /// 792 degrees per second is 2.2 turns a second, used both for the projectile's visual spin
        /// and for the pivot of the flying return in Back.Update.
        /// </summary>
        private const float SpinPerSecond = 792f;
        /// <summary>
        /// The projectile's time to live. At the fixed 32 m/s throw speed it covers at most about
        /// 54 m before it is destroyed, which starts the return through Flight.OnDestroy.
        /// </summary>
        private const float MaxFlight = 1.7f;
        private const float ThrowAnimSpeed = 1.49f;
        private const float AxeBalance = 0.45f;
        private const float HammerBalance = 0.50f;
        private const string AxeProjectileName = "potato_thryms_axe_projectile";
        private const string HammerProjectileName = "potato_thryms_hammer_projectile";

        /// <summary>
        /// Per-hand damage that HitByHand swaps in for one attack trigger. The axe hits slash plus
        /// frost and the hammer blunt plus frost, each with its own per-level gain.
        /// </summary>
        private static readonly HitData.DamageTypes AxeDamage = new HitData.DamageTypes { m_slash = 70f, m_frost = 25f };
        private static readonly HitData.DamageTypes AxePerLevel = new HitData.DamageTypes { m_slash = 5f, m_frost = 3f };
        private static readonly HitData.DamageTypes HammerDamage = new HitData.DamageTypes { m_blunt = 70f, m_frost = 25f };
        private static readonly HitData.DamageTypes HammerPerLevel = new HitData.DamageTypes { m_blunt = 5f, m_frost = 3f };
        private static readonly HitData.DamageTypes LungeDamage = new HitData.DamageTypes { m_slash = 35f, m_blunt = 35f, m_frost = 25f };
        private static readonly HitData.DamageTypes LungePerLevel = new HitData.DamageTypes { m_slash = 2.5f, m_blunt = 2.5f, m_frost = 3f };
        /// <summary>
        /// What the item carries between triggers and shows in its tooltip. HitByHand.Postfix
        /// restores these after every trigger it changed, so the lunge values are the resting
        /// state.
        /// </summary>
        private static readonly HitData.DamageTypes ShownDamage = LungeDamage;
        private static readonly HitData.DamageTypes ShownPerLevel = LungePerLevel;

        /// <summary>
        /// Static state set once by Create and shared by every player's copy of the pair. Back
        /// reuses the meshes and materials for the flying return, and PickAttack chooses among the
        /// three attacks.
        /// </summary>
        private static Transform coldSource;
        private static Mesh axeMesh, hammerMesh;
        private static Material axeMaterial, hammerMaterial;
        private static Attack axeThrow, hammerThrow, lunge;

        // The mirrored throw and catch clips for the hammer's left arm, from an asset bundle
        private const string BundleFile = "pf_thrym_anim";
        private const string MirroredThrow = "pf_thrym_throw_left";
        private static AnimationClip mirroredClip, mirroredCatch;
        private static bool clipTried;

        // Which hand lands each hit of the primary chain, and the states of the two throws
        private static readonly bool[][] RightStrikes =
        {
            new[] { true },
            new bool[1],
            new[] { false, true },
            new[] { true, false },
        };
        /// <summary>
        /// Layer-0 state hashes that Playing checks to tell the hammer throw from the axe throw.
        /// HammerThrowState is also set as the hammer throw's m_attackAnimation in Setup.
        /// </summary>
        private static readonly int HammerThrowHash = Animator.StringToHash("axe_secondary");
        private static readonly int AxeThrowHash = Animator.StringToHash("spear_throw");
        private const string HammerThrowState = "axe_secondary";
        private const string HammerThrowGameClip = "Axe Secondary Attack";

        // Which weapons are away, kept as bits in the thrower's ZDO so every client sees them
        private const string OutKey = "potato_thrym_out";
        /// <summary>
        /// Axe only is 1, hammer only is 2 and both away is 3. The values also index awaySince, and
        /// PickAttack uses 3 as the need of attacks that need both weapons.
        /// </summary>
        private const int AxeBit = 1, HammerBit = 2;

        /// <summary>
        /// Multipliers applied in Tune over the mist values read from the mace. The frostnerMist,
        /// mistRadius and mistSize defaults are fallbacks that FindCold overwrites when the mace's
        /// mist is found.
        /// </summary>
        internal static float MistRate = 1f, MistOpacity = 0.30f, ColdSize = 1f;
        internal static bool ColdLocal;
        private static float frostnerMistRate = 5f, frostnerMistAlpha = 0.08f, mistRadius = 0.54f;
        private static Vector2 mistSize = new Vector2(1f, 2f);
        private const string MistName = "soft cloud";

        /// <summary>
        /// Registers the English name and description, then defers building until the game's
        /// prefabs can be cloned.
        /// </summary>
        internal static void Register()
        {
            var lang = LocalizationManager.Instance.GetLocalization();
            string english = "English";
            lang.AddTranslation(ref english, new Dictionary<string, string>
            {
                {"item_potato_thryms_pair", "Thrym's Pair"},
                {"item_potato_thryms_pair_description", "The frost-giant king's axe and hammer, one for each hand. The axe cuts, the hammer crushes, and both bite with cold."}
            });
            // Create removes itself from this event on its first call, so the item is built only
            // once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            try
            {
                axeMesh = Assets.LoadMesh(AxeModel);
                hammerMesh = Assets.LoadMesh(HammerModel);
                // Without both meshes the item is never added, no projectiles are made and
                // axeThrow stays null, which makes every patch below return early.
                if (!axeMesh || !hammerMesh) return;

                axeMaterial = MakeMaterial(AxeModel);
                hammerMaterial = MakeMaterial(HammerModel);
                // Called before Glow.Changed is subscribed, so the materials start at the current
                // factor.
                ApplyGlow(Glow.Factor);

                // This must run before MakeProjectile and Setup, because Cold reads coldSource and
                // the mist values to dress each model.
                FindCold();
                var axeProjectile = MakeProjectile(AxeProjectileName, axeMesh, axeMaterial, AxeBalance, false);
                var hammerProjectile = MakeProjectile(HammerProjectileName, hammerMesh, hammerMaterial, HammerBalance, true);

                var item = new ItemConfig
                {
                    Name = "$item_potato_thryms_pair",
                    Description = "$item_potato_thryms_pair_description",
                    CraftingStation = CraftingStations.Forge,
                    MinStationLevel = 3,
                };
                // Jotunn requirement: 25 Silver for the first craft and 10 more per upgrade level,
                // recovered when the item is deconstructed. The two lines below follow the same
                // pattern.
                item.AddRequirement(new RequirementConfig("Silver", 25, 10, true));
                item.AddRequirement(new RequirementConfig("FreezeGland", 8, 4, true));
                item.AddRequirement(new RequirementConfig("WolfPelt", 5, 2, true));
                var custom = new CustomItem(PrefabName, BaseItem, item);
                Setup(custom.ItemPrefab, axeProjectile, hammerProjectile);
                ItemManager.Instance.AddItem(custom);
                LevelRequirements.FromLevel(PrefabName, "Gold", 3, 5);
                LevelRequirements.FromLevel(PrefabName, "Frostwood", 3, 10);
                LevelRequirements.AddIdol(PrefabName, "Upgrader3Weapon", IdolLike);
                // Subscribed only after the whole build succeeded; later glow changes then
                // recolour the shared materials used by every copy.
                Glow.Changed += ApplyGlow;
            }
            catch (Exception e)
            {
                // Any exception leaves the item unregistered but doesn't stop the rest of the
                // plugin.
                Plugin.Log.LogError($"Thrym's Pair couldn't be made: {e}");
            }
        }

        /// <summary>
        /// Copies the Battleaxe's first mesh material so the weapons use the game's own shader, or
        /// falls back to Standard. It then sets whichever texture slots the shader has.
        /// </summary>
        private static Material MakeMaterial(string model)
        {
            var battleaxe = PrefabManager.Cache.GetPrefab<GameObject>(MaterialFrom);
            var shared = battleaxe?.transform.Find("attach")?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            var m = shared ? new Material(shared) : new Material(Shader.Find("Standard"));
            void set(string property, Texture2D texture)
            {
                // A texture that fails to load or a slot the shader lacks is skipped, so the
                // copied material keeps its own value there.
                if (texture && m.HasProperty(property)) m.SetTexture(property, texture);
            }
            m.name = "potato_" + model;
            set("_MainTex", Assets.LoadTexture(model + "_d.png"));
            set("_BumpMap", Assets.LoadTexture(model + "_n.png", true));
            set("_MetallicGlossMap", Assets.LoadTexture(model + "_m.png", true));
            set("_EmissionMap", Assets.LoadTexture(model + "_e.png"));
            // White keeps the copied tint from colouring the new diffuse texture.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // Without this keyword the _EmissionColor set by ApplyGlow would not show.
            m.EnableKeyword("_EMISSION");
            return m;
        }

        private static void ApplyGlow(float factor)
        {
            // Before Create has run both fields are null, and the guard skips them.
            foreach (var m in new[] { axeMaterial, hammerMaterial })
            {
                if (m && m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", FrostColor * GlowStrength * factor);
            }
        }

        /// <summary>
        /// Sets the stats, builds the three secondary attacks, then replaces the base model's two
        /// meshes with the axe and hammer. It copies the trail and adds Hands so equipped copies
        /// can rearrange themselves.
        /// </summary>
        private static void Setup(GameObject prefab, GameObject axeProjectile, GameObject hammerProjectile)
        {
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_damages = ShownDamage;
            shared.m_damagesPerLevel = ShownPerLevel;
            shared.m_skillType = Skills.SkillType.Axes;
            shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            // Quality runs from 1 to 4, which allows three upgrades past the craft.
            shared.m_maxQuality = 4;
            shared.m_maxDurability = 200;
            shared.m_durabilityPerLevel = 50f;
            shared.m_blockPower = 30f;
            shared.m_toolTier = 3;
            shared.m_attack.m_attackStamina = 14f;
            SetIcon(shared);

            // The lunge is a clone of the berserker axe's own secondary with more stamina.
            // PickAttack puts it in place when Alt is held.
            lunge = shared.m_secondaryAttack.Clone();
            lunge.m_attackStamina = LungeStamina;

            var spear = PrefabManager.Cache.GetPrefab<GameObject>("SpearBronze")
                .GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack;
            axeThrow = Throw(spear, axeProjectile);
            hammerThrow = Throw(spear, hammerProjectile);
            hammerThrow.m_attackAnimation = HammerThrowState;
            // The hammer is thrown from the left, so the origin joint and its offset are mirrored.
            // A joint name without "Right" keeps its joint but still gets the negated offset.
            if (hammerThrow.m_attackOriginJoint != null && hammerThrow.m_attackOriginJoint.Contains("Right"))
                hammerThrow.m_attackOriginJoint = hammerThrow.m_attackOriginJoint.Replace("Right", "Left");
            hammerThrow.m_attackOffset = -hammerThrow.m_attackOffset;
            // This is the default secondary; PickAttack overwrites this shared slot on each press
            // with the attack it picks.
            shared.m_secondaryAttack = axeThrow;

            var skin = prefab.transform.Find("attach_skin");
            var trail = skin ? skin.Find("berzerkr/equiped/trail") : null;

            var attach = prefab.transform.Find("attach");
            Transform firstMesh = null, secondMesh = null;
            // The first two children with a MeshFilter, in hierarchy order, become the axe and the
            // hammer; any further mesh children stay as they are.
            foreach (Transform child in attach)
            {
                if (child.GetComponent<MeshFilter>())
                {
                    if (!firstMesh) firstMesh = child;
                    else if (!secondMesh) secondMesh = child;
                }
            }
            // Leaves the cloned model unchanged and without Hands, so the pair then shows and
            // behaves as two base meshes under attach.
            if (!firstMesh || !secondMesh)
            {
                Plugin.Log.LogWarning("Thrym's Pair: the AxeBerzerkr model isn't as expected; left as it is");
                return;
            }
            DressMesh(firstMesh, AxeModel, axeMesh, axeMaterial, RightPos, RightRot, AxeHead);
            DressMesh(secondMesh, HammerModel, hammerMesh, hammerMaterial, HammerBeside, Quaternion.identity, HammerHead);
            Cold(firstMesh, AxeHead);
            Cold(secondMesh, HammerHead);

            // Holder for the axe trail copy, created inactive. The hammer's copy goes under a
            // separate inactive holder inside the hammer mesh, which Hands.Start turns on only
            // when the pair is held.
            var equiped = new GameObject("equiped");
            equiped.SetActive(false);
            equiped.transform.SetParent(attach, false);
            if (trail)
            {
                // This trail sits under attach, not under the axe mesh, so its points are carried
                // through the axe's RightPos/RightRot. The hammer trail lives under the hammer and
                // needs no such transform.
                BuildTrail(UnityEngine.Object.Instantiate(trail.gameObject, equiped.transform, false).transform, RightPos + RightRot * AxeTrailBase, RightPos + RightRot * AxeTrailTip);
                var trailHolder = new GameObject("hammer trail");
                trailHolder.SetActive(false);
                trailHolder.transform.SetParent(secondMesh, false);
                BuildTrail(UnityEngine.Object.Instantiate(trail.gameObject, trailHolder.transform, false).transform, HammerTrailBase, HammerTrailTip);
            }
            // Destroyed only after the trail has been copied out of it; DestroyImmediate is used
            // because this is a prefab, not a live object.
            if (skin) UnityEngine.Object.DestroyImmediate(skin.gameObject);
            attach.gameObject.AddComponent<Hands>();
        }

        private static readonly Vector3 AxeTrailBase = new Vector3(0.05f, 0f, 0.48f);
        private static readonly Vector3 AxeTrailTip = new Vector3(0.28f, 0f, 0.68f);
        private static readonly Vector3 HammerTrailBase = new Vector3(0f, 0f, 0.47f);
        private static readonly Vector3 HammerTrailTip = new Vector3(0f, 0f, 0.78f);

        /// <summary>
        /// Clones the spear's throw for each weapon. Equal minimum and maximum velocity give a
        /// fixed 32 m/s whatever the charge, and the item stays in hand because it isn't consumed.
        /// </summary>
        private static Attack Throw(Attack spear, GameObject projectile)
        {
            var attack = spear.Clone();
            attack.m_attackProjectile = projectile;
            attack.m_projectileVel = ThrowSpeed;
            attack.m_projectileVelMin = ThrowSpeed;
            attack.m_attackStamina = ThrowStamina;
            attack.m_consumeItem = false;
            return attack;
        }

        private static GameObject MakeProjectile(string name, Mesh mesh, Material material, float balance, bool hammer)
        {
            // Starts from the spear's projectile so hit logic and effects come from the game's
            // throw.
            var go = PrefabManager.Instance.CreateClonedPrefab(name, "bronzespear_projectile");
            var projectile = go.GetComponent<Projectile>();
            projectile.m_gravity = ThrowGravity;
            projectile.m_ttl = MaxFlight;
            // Nothing drops and nothing stays stuck on a hit; the return flight from Flight and
            // Back stands in for picking the weapon back up.
            projectile.m_respawnItemOnHit = false;
            projectile.m_stayAfterHitStatic = false;
            projectile.m_stayAfterHitDynamic = false;
            projectile.m_rotateVisual = SpinPerSecond;
            projectile.m_rotateVisualY = 0f;
            projectile.m_rotateVisualZ = 0f;
            // The spear's mesh would stay over what's thrown
            if (projectile.m_visual) UnityEngine.Object.DestroyImmediate(projectile.m_visual);
            // Particle and trail renderers keep working, while every other renderer left on the
            // clone is hidden behind the spinning model.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer) continue;
                r.enabled = false;
            }
            projectile.m_visual = Spinning(go.transform, "thrym_visual", mesh, material, balance, hammer ? HammerHead : AxeHead);
            // Flight marks which weapon this is, so the destroyed projectile reports the matching
            // bit.
            go.AddComponent<Flight>().Hammer = hammer;

            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        /// <summary>
        /// Builds a pivot with the mesh as a child. The mesh is rolled 90° on Z and pulled back by
        /// balance along the pivot's Z, so the pivot, and therefore the spin, sits at the balance
        /// point (0.45 along the axe, 0.50 along the hammer). The pivot is then tipped −90° on X.
        /// </summary>
        private static GameObject Spinning(Transform parent, string name, Mesh mesh, Material material,
            float balance, Vector3 head)
        {
            var pivot = new GameObject(name);
            pivot.transform.SetParent(parent, false);

            var model = new GameObject("model");
            model.transform.SetParent(pivot.transform, false);
            model.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            model.transform.localPosition = new Vector3(0f, 0f, -balance);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = material;
            Cold(model.transform, head);

            pivot.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            return pivot;
        }

        // The frost mace's own mist, so the cold looks the same here
        private static void FindCold()
        {
            // The mace prefab's attach/effects; when the mace or that path is missing, coldSource
            // stays null and Cold adds only the light.
            var idol = PrefabManager.Cache.GetPrefab<GameObject>(ColdFrom);
            coldSource = idol?.transform.Find("attach/effects");
            var mist = coldSource ? coldSource.Find(MistName)?.GetComponent<ParticleSystem>() : null;
            // The mist's rate, alpha, size range and radius become the base values that Tune
            // scales, so a weapon at default settings matches the mace's mist.
            if (mist)
            {
                frostnerMistRate = mist.emission.rateOverTime.constant;
                frostnerMistAlpha = mist.main.startColor.color.a;
                mistSize = Range(mist.main.startSize);
                mistRadius = mist.shape.radius;
            }
        }

        private static Vector2 Range(ParticleSystem.MinMaxCurve curve)
        {
            // Only the two-constants mode has a distinct range; any other mode gives its constant
            // for both ends.
            return curve.mode == ParticleSystemCurveMode.TwoConstants
                ? new Vector2(curve.constantMin, curve.constantMax)
                : new Vector2(curve.constant, curve.constant);
        }

        /// <summary>
        /// Copies the mace's mist to the head point of a model and adds a point light there. This
        /// is used for the held meshes, the projectiles and the returning copies.
        /// </summary>
        private static void Cold(Transform model, Vector3 head)
        {
            var mist = coldSource ? coldSource.Find(MistName) : null;
            if (mist)
            {
                var puff = UnityEngine.Object.Instantiate(mist.gameObject, model, false);
                puff.name = "thrym mist";
                puff.transform.localPosition = head;
                puff.transform.localRotation = mist.localRotation;
                puff.transform.localScale = mist.localScale;
                Tune(puff.GetComponent<ParticleSystem>());
            }
            else if (coldSource)
            {
                Plugin.Log.LogWarning($"Thrym's Pair: {ColdFrom} has no '{MistName}'");
            }

            // The light is added even when there is no mist, so each weapon head always glows.
            var lamp = new GameObject("frost light");
            lamp.transform.SetParent(model, false);
            lamp.transform.localPosition = head;
            var light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = LightColor;
            light.range = LightRange;
            light.intensity = LightIntensity;
            light.shadows = LightShadows.None;
            var fade = lamp.AddComponent<Glow.Lamp>();
            fade.Base = LightIntensity;
        }
        private static readonly Color LightColor = new Color(0.48f, 0.80f, 1f);
        private const float LightIntensity = 0.6f, LightRange = 3f;

        /// <summary>
        /// Applies the settings to one mist system. With the fallback values and default settings
        /// this gives 5 particles a second, an alpha of 0.08 × 0.30 = 0.024 and a size of 1 to 2.
        /// </summary>
        internal static void Tune(ParticleSystem ps)
        {
            if (!ps) return;
            var main = ps.main;
            var shape = ps.shape;
            // Local space keeps the mist with the weapon; world space lets it trail behind
            var space = ColdLocal ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
            // The system is cleared only when the space actually changes, so calling this again
            // with the same setting leaves live particles alone.
            if (main.simulationSpace != space)
            {
                main.simulationSpace = space;
                ps.Clear();
            }
            var emission = ps.emission;
            emission.rateOverTime = frostnerMistRate * MistRate;
            var c = main.startColor.color;
            c.a = frostnerMistAlpha * MistOpacity;
            main.startColor = c;
            main.startSize = new ParticleSystem.MinMaxCurve(mistSize.x * ColdSize, mistSize.y * ColdSize);
            shape.radius = mistRadius * ColdSize;
        }

        private const string MirroredCatch = "pf_thrym_catch_left";
        // The game's trigger and clip that the hammer's catch takes over
        private const string HammerCatchTrigger = "swing_hammer";
        private const string HammerCatchGameClip = "hammer_Swing";
        // The catch starts this long before the weapon reaches the hand
        private const float CatchLead = 0.3f;
        private const float ReachHold = 0.6f, ReachBack = 0.2f;
        private const string ColdFrom = "MaceSilver";

        /// <summary>
        /// Turns one base mesh child into a weapon: it renames it so Hands can find it by model
        /// name, resets its transform, fits any box collider to the new mesh bounds, and moves
        /// lights to the head in world space.
        /// </summary>
        private static void DressMesh(Transform t, string model, Mesh mesh, Material material,
            Vector3 pos, Quaternion rot, Vector3 head)
        {
            t.name = model;
            t.localPosition = pos;
            t.localRotation = rot;
            t.localScale = Vector3.one;
            t.GetComponent<MeshFilter>().sharedMesh = mesh;
            t.GetComponent<MeshRenderer>().sharedMaterials = new[] { material };
            var hit = t.GetComponent<BoxCollider>();
            if (hit)
            {
                hit.center = mesh.bounds.center;
                hit.size = mesh.bounds.size;
            }
            foreach (var ps in t.GetComponentsInChildren<ParticleSystem>(true))
            {
                var shape = ps.shape;
                // Only emitters shaped from a mesh take the new mesh, so they spawn over the new
                // weapon and not over the old shape.
                if (shape.shapeType == ParticleSystemShapeType.Mesh) shape.mesh = mesh;
            }
            foreach (var light in t.GetComponentsInChildren<Light>(true)) light.transform.position = t.TransformPoint(head);
        }

        private static void BuildTrail(Transform trail, Vector3 @base, Vector3 tip)
        {
            trail.name = "trail";
            trail.localPosition = Vector3.zero;
            trail.localRotation = Quaternion.identity;
            // A copied trail without base or tip children keeps its missing points untouched.
            var b = trail.Find("base");
            var t = trail.Find("tip");
            if (b) b.localPosition = @base;
            if (t) t.localPosition = tip;
        }

        internal static bool Is(ItemDrop.ItemData item)
        {
            // A null item or an item without a drop prefab counts as not the pair.
            return item?.m_dropPrefab && item.m_dropPrefab.name == PrefabName;
        }

        private static void SetIcon(ItemDrop.ItemData.SharedData shared)
        {
            var tex = Assets.LoadTexture("thryms_pair_icon.png");
            // If the icon file is missing, the base item's icons remain.
            if (!tex) return;
            tex.filterMode = FilterMode.Bilinear;
            shared.m_icons = new[] { Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) };
        }

        // The mirrored throw and catch, loaded once from the pf_thrym_anim bundle
        private static AnimationClip MirroredClip()
        {
            // Loading happens at most once. After a failed try, clipTried stays set and every
            // later call returns null without touching the disk.
            if (clipTried) return mirroredClip;
            clipTried = true;
            var path = System.IO.Path.Combine(Assets.Dir, BundleFile);
            if (!System.IO.File.Exists(path))
            {
                Plugin.Log.LogError($"Missing {path}: the hammer is thrown with the axe's arm");
                return null;
            }
            var bundle = AssetBundle.LoadFromFile(path);
            // Each clip is checked on its own, so a bundle with only the throw still mirrors the
            // throw, and the catch falls back to the unswapped hammer swing.
            mirroredClip = bundle ? bundle.LoadAsset<AnimationClip>(MirroredThrow) : null;
            mirroredCatch = bundle ? bundle.LoadAsset<AnimationClip>(MirroredCatch) : null;
            if (!mirroredClip) Plugin.Log.LogError($"{MirroredThrow} isn't in {path}");
            if (!mirroredCatch) Plugin.Log.LogError($"{MirroredCatch} isn't in {path}: the hammer is caught without a reach");
            return mirroredClip;
        }

        // What is out of the hands, from the character's ZDO
        internal static int Out(Character c)
        {
            // Reads 0 when the character or its network view is missing or invalid, so a weapon is
            // taken as in hand unless the ZDO says otherwise.
            var zn = c ? c.GetComponent<ZNetView>() : null;
            return zn && zn.IsValid() ? zn.GetZDO().GetInt(OutKey, 0) : 0;
        }

        private static void SetOut(Character c, int bits)
        {
            var zn = c ? c.GetComponent<ZNetView>() : null;
            // Only the owner of the ZDO writes. Calls on other clients do nothing, which is why
            // callers check for the local player.
            if (zn && zn.IsValid() && zn.IsOwner()) zn.GetZDO().Set(OutKey, bits);
        }

        // Swaps the controller and carries the float, int and bool parameter values over
        private static void AssignParams(Animator animator, RuntimeAnimatorController controller)
        {
            // Assigning a new controller resets the animator's parameters, so non-trigger values
            // are captured first and written back after. Each value is read with all three getters
            // and only the one matching its type is used.
            var values = new List<(AnimatorControllerParameter p, float f, int i, bool b)>();
            foreach (var p in animator.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Trigger) continue;
                values.Add((p, animator.GetFloat(p.nameHash), animator.GetInteger(p.nameHash), animator.GetBool(p.nameHash)));
            }
            animator.runtimeAnimatorController = controller;
            foreach (var (p, f, i, b) in values)
            {
                if (p.type == AnimatorControllerParameterType.Float) animator.SetFloat(p.nameHash, f);
                else if (p.type == AnimatorControllerParameterType.Int) animator.SetInteger(p.nameHash, i);
                else animator.SetBool(p.nameHash, b);
            }
        }

        // Assigns the controller and keeps each layer in the state or transition it was in,
        // along with the triggers that were set
        private static void AssignKeeping(Animator animator, RuntimeAnimatorController controller)
        {
            // Captures each layer's state, and its transition when one is running, plus any set
            // triggers. It then swaps the controller through AssignParams and puts each layer back
            // where it was.
            var layers = animator.layerCount;
            var cur = new AnimatorStateInfo[layers];
            var next = new AnimatorStateInfo[layers];
            var trans = new AnimatorTransitionInfo[layers];
            var inTrans = new bool[layers];
            for (int i = 0; i < layers; i++)
            {
                cur[i] = animator.GetCurrentAnimatorStateInfo(i);
                inTrans[i] = animator.IsInTransition(i);
                if (inTrans[i])
                {
                    next[i] = animator.GetNextAnimatorStateInfo(i);
                    trans[i] = animator.GetAnimatorTransitionInfo(i);
                }
            }
            var held = new List<int>();
            foreach (var p in animator.parameters)
                if (p.type == AnimatorControllerParameterType.Trigger && animator.GetBool(p.nameHash)) held.Add(p.nameHash);
            AssignParams(animator, controller);
            // Bounded by both layer counts, so a controller with fewer layers only gets back the
            // layers it has.
            for (int i = 0; i < layers && i < animator.layerCount; i++)
            {
                if (inTrans[i])
                {
                    // The transition is resumed where it was
                    var d = trans[i].durationUnit == DurationUnit.Fixed ? trans[i].duration : trans[i].duration * cur[i].length;
                    // The target state starts at its old point, converted to seconds, and the
                    // crossfade resumes at its old fraction, so the swap shows no visible jump.
                    animator.CrossFadeInFixedTime(next[i].fullPathHash, d, i, next[i].normalizedTime * next[i].length, trans[i].normalizedTime);
                }
                else
                {
                    animator.Play(cur[i].fullPathHash, i, cur[i].normalizedTime);
                }
            }
            // Triggers are set again last, because AssignParams skips them and the controller swap
            // clears them.
            foreach (int h in held) animator.SetTrigger(h);
        }

        /// <summary>
        /// Put on each throw projectile. Thrower is set only by the Away patch for the local
        /// player, so only the thrower's client reports the end of the flight.
        /// </summary>
        internal sealed class Flight : MonoBehaviour
        {
            public bool Hammer;
            internal Player Thrower;

            private void OnDestroy()
            {
                var thrower = Thrower;
                // Nothing is sent while there's no ZNetScene instance or when the thrower isn't
                // this client's player.
                if (!thrower || thrower != Player.m_localPlayer || !ZNetScene.instance) return;
                var zn = thrower.GetComponent<ZNetView>();
                if (zn && zn.IsValid())
                    zn.InvokeRPC(ZNetView.Everybody, Back.Rpc,
                        Hammer ? HammerBit : AxeBit, base.transform.position);
            }
        }

        /// <summary>
        /// A spinning copy that flies from where the projectile ended to the owner's hand. On the
        /// thrower's client it clears the away bit on arrival.
        /// </summary>
        internal sealed class Back : MonoBehaviour
        {
            internal const string Rpc = "BelvoTec_ThrymBack";
            private const float Speed = 25f;
            private const float MinTime = 0.35f, MaxTime = 1.2f;
            private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Anim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
            private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf = AccessTools.FieldRefAccess<Character, Animator>("m_animator");

            private Player player;
            private int bit;
            private Vector3 from;
            private float time, duration;
            private Transform pivot;
            private bool reached;

            /// <summary>
            /// Builds the flying copy for one weapon; bit picks the hammer or the axe mesh,
            /// material, balance and head.
            /// </summary>
            internal static void Begin(Player player, int bit, Vector3 from)
            {
                if (!player) return;
                var go = new GameObject("BelvoTec Thrym return");
                go.transform.position = from;
                var c = go.AddComponent<Back>();
                c.player = player;
                c.bit = bit;
                c.from = from;
                // Flight time is the distance at 25 m/s, clamped: 10 m gives 0.4 s, 5 m is raised
                // to 0.35 s and 40 m is cut to 1.2 s.
                c.duration = Mathf.Clamp(Vector3.Distance(from, c.Hand()) / Speed, MinTime, MaxTime);
                bool hammer = bit == HammerBit;
                c.pivot = Spinning(go.transform, "spin", hammer ? hammerMesh : axeMesh,
                    hammer ? hammerMaterial : axeMaterial, hammer ? HammerBalance : AxeBalance,
                    hammer ? HammerHead : AxeHead).transform;
            }

            // Only the local player's own arm reaches for the catch
            private void Catch()
            {
                // Other clients only watch the copy fly. The reach is also skipped while the
                // player attacks, emotes or is dead, so it can't interrupt those.
                if (player != Player.m_localPlayer || player.InAttack() || player.InEmote() || player.IsDead()) return;
                // The hammer uses the hammer swing trigger, whose clip SwapThrow may have replaced
                // with the mirrored catch; the axe uses the interact trigger.
                Anim.Invoke(player)?.SetTrigger(bit == HammerBit ? HammerCatchTrigger : "interact");
                player.StartCoroutine(SmallReach(player));
            }

            private static System.Collections.IEnumerator SmallReach(Player p)
            {
                // Works on animator layer 1 and gives up at once when there is no second layer. It
                // stops early if the animator is destroyed partway through.
                var a = p ? AnimatorOf.Invoke(p) : null;
                if (!a || a.layerCount < 2) yield break;
                float t = 0f;
                while (t < ReachHold)
                {
                    if (!a) yield break;
                    a.SetLayerWeight(1, Recall.ReachWeight);
                    yield return null;
                    t += Time.deltaTime;
                }
                t = 0f;
                while (t < ReachBack)
                {
                    if (!a) yield break;
                    // Blends linearly from Recall.ReachWeight back to 1 over ReachBack seconds,
                    // then sets exactly 1 so no partial weight is left behind.
                    a.SetLayerWeight(1, Mathf.Lerp(Recall.ReachWeight, 1f, t / ReachBack));
                    yield return null;
                    t += Time.deltaTime;
                }
                if (a) a.SetLayerWeight(1, 1f);
            }

            private Vector3 Hand()
            {
                var vis = player ? player.GetComponent<VisEquipment>() : null;
                var hand = vis ? bit == HammerBit ? vis.m_leftHand : vis.m_rightHand : null;
                // Falls back to 1.2 m above the player's root when there is no hand bone, and to
                // the start point when the player is gone.
                return hand ? hand.position : player ? player.transform.position + Vector3.up * 1.2f : from;
            }

            /// <summary>
            /// Moves the copy along an eased path to the moving hand, fires Catch once near the
            /// end, and ends the flight when p reaches 1.
            /// </summary>
            private void Update()
            {
                if (!player)
                {
                    Destroy(gameObject);
                    return;
                }
                time += Time.deltaTime;
                // p is the raw 0 to 1 progress and s its smoothstep, so the copy starts and ends
                // slowly: at p = 0.25, s = 0.15625.
                float p = Mathf.Clamp01(time / duration);
                float s = p * p * (3f - 2f * p);
                var to = Hand();
                // The hand is read again every frame so the copy follows a moving player. The sine
                // adds an arc with its top 0.6 m up at mid-flight and none at either end.
                var point = Vector3.Lerp(from, to, s) + Vector3.up * Mathf.Sin(p * Mathf.PI) * 0.6f;
                // Facing the travel direction is skipped when the copy sits on its target, where
                // LookRotation would get a near-zero vector.
                if ((to - point).sqrMagnitude > 0.0001f)
                    base.transform.rotation = Quaternion.LookRotation(to - point);
                base.transform.position = point;
                if (pivot) pivot.Rotate(SpinPerSecond * Time.deltaTime, 0f, 0f, Space.Self);
                // With the shortest flight of 0.35 s this fires after 0.05 s; with 1.2 s it fires
                // after 0.9 s.
                if (!reached && duration - time <= CatchLead)
                {
                    reached = true;
                    Catch();
                }
                if (p < 1f) return;
                if (player == Player.m_localPlayer)
                    SetOut(player, Out(player) & ~bit);
                Destroy(gameObject);
            }
        }

        // Marks the thrown weapon as away for the local thrower; the return is told to every
        // player when the flight ends
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class Away
        {
            /// <summary>
            /// Runs when any projectile is set up and only acts on the pair's projectiles launched
            /// by the local player. It marks the weapon away and notes when, for the time-out in
            /// Hands.Update.
            /// </summary>
            private static void Postfix(Projectile __instance, Character owner)
            {
                var flight = __instance.GetComponent<Flight>();
                if (!flight || owner is not Player player || player != Player.m_localPlayer) return;
                flight.Thrower = player;
                var bit = flight.Hammer ? HammerBit : AxeBit;
                SetOut(player, Out(player) | bit);
                awaySince[bit] = Time.time;
            }
        }

        /// <summary>
        /// Indexed directly by AxeBit (1) and HammerBit (2), and written only on this client for
        /// its own throws.
        /// </summary>
        private static readonly float[] awaySince = new float[3];
        private const float GiveUpAfter = 5f;

        [HarmonyPatch(typeof(Player), "Awake")]
        private static class ListenForReturn
        {
            /// <summary>
            /// Every Player object registers the handler, so each client can play the return for
            /// any player whose owner sends it.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                var zn = __instance.GetComponent<ZNetView>();
                if (zn == null) return;
                zn.Register<int, Vector3>(Back.Rpc, (_, bit, from) => Back.Begin(__instance, bit, from));
            }
        }

        // Notes when a player draws or sheathes with animation, to time the glide
        [HarmonyPatch]
        private static class DrawPressed
        {
            /// <summary>
            /// Both methods share one prefix, since a draw and a sheathe both start the glide the
            /// same way.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Humanoid), "HideHandItems");
                yield return AccessTools.Method(typeof(Humanoid), "ShowHandItems");
            }
            private static void Prefix(Humanoid __instance, bool animation)
            {
                // Only animated calls by players are noted; Hands.BeginGlide compares this time
                // against PressWindow when the new model appears.
                if (animation && __instance is Player) Hands.Drawn[__instance] = Time.time;
            }
        }

        // Puts the hammer in the left hand, or both weapons on the hips when stowed, and glides
        // them between the two on a draw
        internal sealed class Hands : MonoBehaviour
        {
            /// <summary>
            /// Held maps each VisEquipment to the Hands holding the pair in hand, for the trail
            /// patch. Drawn holds the last draw or sheathe press per humanoid. Kept holds, per
            /// player, the original controller and the override put on it.
            /// </summary>
            internal static readonly Dictionary<VisEquipment, Hands> Held = new();
            private static readonly AccessTools.FieldRef<Character, Animator> AnimatorOf = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
            internal static readonly Dictionary<Humanoid, float> Drawn = new();
            private static readonly Dictionary<Player, (RuntimeAnimatorController, AnimatorOverrideController)> Kept = new();
            private static readonly AccessTools.FieldRef<VisEquipment, int> ShownRight = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
            private static readonly AccessTools.FieldRef<VisEquipment, int> ShownRightBack = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash");
            /// <summary>
            /// Compared with the item hashes that VisEquipment keeps for the right hand and right
            /// back, so PairShown can tell whether the pair is still the shown weapon.
            /// </summary>
            private static readonly int PairHash = "potato_thryms_pair".GetStableHashCode();
            private VisEquipment vis;
            private Player player;
            private Transform axe, hammer;
            private MeleeWeaponTrail[] axeTrails = Array.Empty<MeleeWeaponTrail>();
            private MeleeWeaponTrail hammerTrail;
            private bool inHand;
            private Animator animator;
            /// <summary>
            /// Below zero means no glide is running; LateUpdate does nothing until BeginGlide sets
            /// a press time.
            /// </summary>
            private float pressedAt = -1f;

            /// <summary>
            /// Runs on each instance of the model that the game spawns. Under the right hand it
            /// sends the hammer to the left hand and sets up the throw animations; anywhere else
            /// both weapons go to the hips.
            /// </summary>
            private void Start()
            {
                vis = GetComponentInParent<VisEquipment>();
                player = GetComponentInParent<Player>();
                axe = transform.Find(AxeModel);
                hammer = transform.Find(HammerModel);
                if (!vis || !player || !axe || !hammer) { enabled = false; return; }
                // The pair counts as held only when this model's parent is the right hand bone and
                // a left hand bone exists.
                inHand = transform.parent == vis.m_rightHand && vis.m_leftHand;
                animator = AnimatorOf(player);
                if (!inHand)
                {
                    OnHips();
                    BeginGlide();
                    return;
                }
                // The hammer now lives under the left hand, outside this object, which is why
                // OnDestroy has to destroy it by hand.
                hammer.SetParent(vis.m_leftHand, false);
                hammer.localPosition = LeftPos;
                hammer.localRotation = LeftRot;
                hammer.localScale = Vector3.one;
                var trailHolder = hammer.Find("hammer trail");
                if (trailHolder)
                {
                    trailHolder.gameObject.SetActive(true);
                    hammerTrail = trailHolder.GetComponentInChildren<MeleeWeaponTrail>(true);
                }
                // Collected after the hammer left this object, so only the axe's trails are listed
                // here and the hammer's trail stays separate.
                axeTrails = GetComponentsInChildren<MeleeWeaponTrail>(true);
                Held[vis] = this;
                SwapThrow();
                BeginGlide();
            }

            // The body's hip and upper-leg bones, found by name
            private Transform Hips(out Transform leftLeg, out Transform rightLeg)
            {
                Transform hips = null;
                leftLeg = rightLeg = null;
                // Scans the skinned body's bones by name; a body without a model returns null for
                // all three.
                if (vis.m_bodyModel)
                    foreach (var bone in vis.m_bodyModel.bones)
                        if (bone)
                        {
                            if (bone.name == HipsBone) hips = bone;
                            else if (bone.name == "LeftUpLeg") leftLeg = bone;
                            else if (bone.name == "RightUpLeg") rightLeg = bone;
                        }
                return hips;
            }

            private void OnHips()
            {
                var hips = Hips(out _, out _);
                // Without a hips bone the weapons stay where the model spawned them.
                if (!hips) { Plugin.Log.LogWarning("[Thrym] no Hips bone on this body; the pair stays on the back"); return; }
                Hang(axe, hips, AxeOnHip, AxeOnHipRot);
                Hang(hammer, hips, HammerOnHip, HammerOnHipRot);
            }

            // Hung off the hip bone, undoing the body's own scale
            private static void Hang(Transform t, Transform hips, Vector3 offset, Quaternion rotation)
            {
                // Parented first, then the world pose is set from the hips' position and rotation,
                // so the offsets are applied in hip space.
                t.SetParent(hips, false);
                t.SetPositionAndRotation(hips.position + hips.rotation * offset, hips.rotation * rotation);
                // Cancels the body's scale so the weapon stays full size: a hips lossy scale of
                // 0.01 gives a local scale of 100. A zero or negative scale leaves it at 1.
                float s = hips.lossyScale.x;
                t.localScale = s > 0f ? Vector3.one / s : Vector3.one;
            }

            private void BeginGlide()
            {
                // Only the local player's own draws glide, and only if the press was at most 0.2 s
                // ago.
                if (player != Player.m_localPlayer || !Drawn.TryGetValue(player, out float t) ||
                    Time.time - t > PressWindow)
                    return;
                pressedAt = t;
                int away = Out(player);
                // A weapon that is away gets no copy, and its real mesh stays hidden.
                if ((away & AxeBit) == 0) glideAxe = Copy(axe);
                if ((away & HammerBit) == 0) glideHammer = Copy(hammer);
                // While a copy exists the real mesh is hidden, so only the moving copy is seen
                // until the glide ends.
                Show(axe, !glideAxe && (away & AxeBit) == 0);
                Show(hammer, !glideHammer && (away & HammerBit) == 0);
            }

            private static GameObject Copy(Transform model)
            {
                if (!model) return null;
                // Created with no parent, in world space, so Glide can place it freely between the
                // old and new spots. Its trail components are removed so it leaves no streak.
                var copy = UnityEngine.Object.Instantiate(model.gameObject);
                copy.name = model.name + " (drawing)";
                foreach (var trail in copy.GetComponentsInChildren<MeleeWeaponTrail>(true))
                    UnityEngine.Object.Destroy(trail);
                copy.SetActive(true);
                return copy;
            }

            private GameObject glideAxe, glideHammer;

            private void LateUpdate()
            {
                if (pressedAt < 0f) return;
                float since = Time.time - pressedAt;
                // The glide follows the draw animation's clock while it plays, else the time
                // since the press
                float t = DrawTime();
                // The clip's normalized time is used only while equip_hip plays and isn't more
                // than 0.05 ahead of the seconds since the press. Otherwise the seconds since the
                // press serve as the clock.
                bool followsClip = t >= 0f && t <= since + 0.05f;
                float clock = followsClip ? t : since;
                // Starting an attack cuts every glide short, so the real weapons show at once.
                bool cut = player.InAttack();
                var hips = Hips(out _, out _);
                glideAxe = Glide(glideAxe, axe, AxeBit, clock, cut, inHand ? DrawAxeAt : PutAxeAt,
                    hips, AxeOnHip, AxeOnHipRot, vis.m_rightHand, RightPos, RightRot);
                glideHammer = Glide(glideHammer, hammer, HammerBit, clock, cut, inHand ? DrawHammerAt : PutHammerAt,
                    hips, HammerOnHip, HammerOnHipRot, vis.m_leftHand, LeftPos, LeftRot);
                // Once both copies are gone the glide ends until the next draw.
                if (!glideAxe && !glideHammer) pressedAt = -1f;
            }

            private GameObject Glide(GameObject g, Transform real, int bit, float t, bool cut,
                float at, Transform hips, Vector3 hipPos, Quaternion hipRot, Transform hand, Vector3 handPos, Quaternion handRot)
            {
                if (!g) return null;
                // Progress is a smoothstep over GlideTime centred on the weapon's point. For the
                // hammer drawn at 0.20, k is 0 up to a clock of 0.075 and 1 from 0.325 on.
                float k = cut ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - (at - GlideTime * 0.5f)) / GlideTime));
                // At the end, or if any anchor is gone, the copy is destroyed and the real mesh is
                // shown again, unless that weapon is away.
                if (k >= 1f || !real || !hips || !hand)
                {
                    Destroy(g);
                    if (real) Show(real, (Out(player) & bit) == 0);
                    return null;
                }
                // From where the weapon was before the draw or sheathe towards where it is now
                var from = inHand ? hips.position + hips.rotation * hipPos : hand.TransformPoint(handPos);
                var fromRot = inHand ? hips.rotation * hipRot : hand.rotation * handRot;
                var fromScale = inHand ? Vector3.one : hand.lossyScale;
                g.transform.SetPositionAndRotation(Vector3.Lerp(from, real.position, k),
                    Quaternion.Slerp(fromRot, real.rotation, k));
                g.transform.localScale = Vector3.Lerp(fromScale, real.lossyScale, k);
                return g;
            }

            // Normalized time of the equip_hip state on the first two layers; -1 when it isn't playing
            private float DrawTime()
            {
                // Checks at most layers 0 and 1, and a state being entered counts before the one
                // being left.
                if (!animator || !animator.isActiveAndEnabled) return -1f;
                for (int layer = 0; layer < animator.layerCount && layer < 2; layer++)
                {
                    if (animator.IsInTransition(layer))
                    {
                        var next = animator.GetNextAnimatorStateInfo(layer);
                        if (next.shortNameHash == EquipHipHash) return next.normalizedTime;
                    }
                    var cur = animator.GetCurrentAnimatorStateInfo(layer);
                    if (cur.shortNameHash == EquipHipHash) return cur.normalizedTime;
                }
                return -1f;
            }

            private void Update()
            {
                // Tries to put back the original controller once the pair is no longer the shown
                // weapon; Release itself waits out the redraw window.
                if (player && Kept.ContainsKey(player) && !PairShown()) Release();
                var away = Out(player);
                // The shown one, or its glide's copy while one is moving
                Show(axe, !glideAxe && (away & AxeBit) == 0);
                Show(hammer, !glideHammer && (away & HammerBit) == 0);
                // An axe that is away leaves no trail
                if ((away & AxeBit) != 0)
                    foreach (var t in axeTrails)
                        if (t) t.Emit = false;
                // The away time-out runs only on the thrower's client, and only while something is
                // away.
                if (away == 0 || player != Player.m_localPlayer) return;
                foreach (int bit in new[] { AxeBit, HammerBit })
                {
                    // A weapon whose return never cleared its bit is given back after 5 s, so a
                    // lost projectile can't keep it away for good.
                    if ((away & bit) != 0 && Time.time - awaySince[bit] > GiveUpAfter)
                    {
                        Plugin.Log.LogWarning($"[Thrym] the {(bit == HammerBit ? "hammer" : "axe")} was away over {GiveUpAfter:0} s; put back in the hand");
                        SetOut(player, Out(player) & ~bit);
                    }
                }
            }

            private static void Show(Transform t, bool on)
            {
                // Writes only on a change, since this runs every frame.
                if (t && t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
            }

            private RuntimeAnimatorController before;
            private AnimatorOverrideController ours;
            private bool catchSwapped;

            /// <summary>
            /// Builds an override controller that swaps the game's axe secondary clip for the
            /// mirrored throw, and the hammer swing for the mirrored catch when it loaded. Without
            /// the throw clip nothing is changed.
            /// </summary>
            private void SwapThrow()
            {
                animator = AnimatorOf(player);
                var clip = MirroredClip();
                if (!animator || !animator.runtimeAnimatorController || !clip) return;
                // A redraw reuses the override that is still on the animator
                if (Kept.TryGetValue(player, out var keep) && keep.Item2 &&
                    animator.runtimeAnimatorController == keep.Item2)
                {
                    // The override from an earlier draw is still on the animator, so it is taken
                    // over as it is and no second override is stacked on it.
                    before = keep.Item1;
                    ours = keep.Item2;
                    catchSwapped = mirroredCatch != null;
                    controllerKept = true;
                    return;
                }
                // The current controller is stored so Release can put it back.
                before = animator.runtimeAnimatorController;
                var overrider = new AnimatorOverrideController(before) { name = "BelvoTec_Thrym" };
                var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>(overrider.overridesCount);
                overrider.GetOverrides(overrides);
                int swapped = 0;
                // Every entry named like the game's throw clip is replaced; the catch clip is
                // swapped too when it loaded.
                for (int i = 0; i < overrides.Count; i++)
                {
                    if (overrides[i].Key && overrides[i].Key.name == HammerThrowGameClip)
                    {
                        overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(overrides[i].Key, clip);
                        swapped++;
                        continue;
                    }
                    // The hammer swing used for the catch is swapped for the mirrored reach
                    if (overrides[i].Key && overrides[i].Key.name == HammerCatchGameClip && mirroredCatch)
                    {
                        overrides[i] = new KeyValuePair<AnimationClip, AnimationClip>(overrides[i].Key, mirroredCatch);
                        catchSwapped = true;
                    }
                }
                // The unapplied override is dropped and the animator keeps its controller, so the
                // hammer throw plays the unmirrored clip.
                if (swapped == 0)
                {
                    Plugin.Log.LogWarning("Thrym's Pair: the game clip 'Axe Secondary Attack' wasn't found; the hammer is thrown with the axe's arm");
                    return;
                }
                overrider.ApplyOverrides(overrides);
                ours = overrider;
                // AssignKeeping carries the current states and parameters across, so drawing
                // mid-animation doesn't reset the body.
                AssignKeeping(animator, ours);
                // Stored per player, not on this component, so a later Hands or ReleaseLater can
                // restore it after this model is gone.
                Kept[player] = (before, ours);
            }

            /// <summary>
            /// Counts as shown when the pair is in the right hand, or when the right hand is empty
            /// and the pair is on the right back, which is the sheathed pair.
            /// </summary>
            private bool PairShown() => vis && (ShownRight(vis) == PairHash ||
                (ShownRight(vis) == 0 && ShownRightBack(vis) == PairHash));

            private bool controllerKept;
            private const float RedrawWindow = 0.5f;

            // Puts the old controller back once the pair is no longer the weapon
            private void Release()
            {
                // Does nothing while the pair is still shown or no override is recorded for this
                // player.
                if (!player || !Kept.TryGetValue(player, out var keep) || PairShown()) return;
                // Within 0.5 s of a draw or sheathe press, the override stays on, so a quick
                // redraw finds it still on the animator and reuses it. Update, or ReleaseLater once
                // this component is gone, calls this again until the window passes.
                if (Drawn.TryGetValue(player, out float t) && Time.time - t < RedrawWindow) return;
                // Removed before restoring, so a failed or skipped restore doesn't repeat.
                Kept.Remove(player);
                var animator = AnimatorOf(player);
                if (!animator || !keep.Item2) return;
                // The old controller goes back only if the override is still the one installed;
                // any other controller is left alone.
                if (animator.runtimeAnimatorController == keep.Item2)
                    AssignKeeping(animator, keep.Item1);
                else
                    Plugin.Log.LogWarning($"[Thrym] the animator's controller was changed to '{animator.runtimeAnimatorController?.name}' while the pair was the weapon; left as it is");
            }

            // The hammer's trail stays off during the axe throw, the axe's during the hammer throw
            internal void Trails(bool on)
            {
                // Playing looks at layer 0, so a throw running only on another layer doesn't count
                // here.
                bool hammerThrowing = Playing(HammerThrowHash);
                bool axeThrowing = Playing(AxeThrowHash);
                if (hammerTrail) hammerTrail.Emit = on && !axeThrowing;
                if (hammerThrowing)
                    foreach (var t in axeTrails)
                        if (t) t.Emit = false;
            }

            private bool Playing(int hash)
            {
                if (!animator) return false;
                var cur = animator.GetCurrentAnimatorStateInfo(0);
                if (cur.shortNameHash == hash) return true;
                return animator.IsInTransition(0) && animator.GetNextAnimatorStateInfo(0).shortNameHash == hash;
            }

            /// <summary>
            /// Removes this from Held only if it is still the registered instance, then cleans up
            /// the weapons and copies that live outside this object.
            /// </summary>
            private void OnDestroy()
            {
                if (vis && Held.TryGetValue(vis, out var held) && held == this) Held.Remove(vis);
                // Meshes moved to the hand or the hips are no longer under this object, so they go with it
                if (hammer && hammer.parent != transform) Destroy(hammer.gameObject);
                if (axe && axe.parent != transform) Destroy(axe.gameObject);
                if (glideAxe) Destroy(glideAxe);
                if (glideHammer) Destroy(glideHammer);
                Release();
                // Within the redraw window Release leaves the override on; with this component
                // gone, the player's coroutine tries again, as Update would.
                if (player && player.isActiveAndEnabled) player.StartCoroutine(ReleaseLater());
            }

            private System.Collections.IEnumerator ReleaseLater()
            {
                // Retries every RedrawWindow seconds and stops once the override is released, the
                // pair is shown again, or the player is gone.
                while (player && Kept.ContainsKey(player) && !PairShown())
                {
                    yield return new WaitForSeconds(RedrawWindow);
                    Release();
                }
            }
        }

        // Passes the weapon trail switch on to the pair's own trails
        [HarmonyPatch(typeof(VisEquipment), "SetWeaponTrails")]
        private static class HammerTrail
        {
            private static void Postfix(VisEquipment __instance, bool enabled)
            {
                // Only pairs held in hand are in Held, so a pair on the hips never gets its trails
                // switched.
                if (Hands.Held.TryGetValue(__instance, out var held) && held) held.Trails(enabled);
            }
        }

        // The secondary attack lunges with Alt held, throws the hammer while running and the axe
        // otherwise; an attack that needs a weapon that is away doesn't start
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class PickAttack
        {
            /// <summary>
            /// Runs before any attack starts. Returning false with __result false refuses the
            /// attack when a weapon it needs is away.
            /// </summary>
            private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                // Other characters and a pair that failed to build go through untouched.
                if (__instance != Player.m_localPlayer || axeThrow is null) return true;
                var item = __instance.GetCurrentWeapon();
                if (!Is(item)) return true;
                int away = Out(__instance);
                Attack pick = null;
                // 3 covers both bits, so the primary attack and the lunge are refused while either
                // weapon is away. A throw is refused only while its own weapon is away.
                int intent = 3;
                if (secondaryAttack)
                {
                    // Alt wins over Run, so Alt with Run held still lunges.
                    bool strafe = BepInEx.UnityInput.Current.GetKey(KeyCode.LeftAlt) ||
                        BepInEx.UnityInput.Current.GetKey(KeyCode.RightAlt);
                    bool run = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
                    if (strafe) pick = lunge;
                    else if (run) { pick = hammerThrow; intent = HammerBit; }
                    else { pick = axeThrow; intent = AxeBit; }
                }
                if ((away & intent) != 0) { __result = false; return false; }
                // Writes the shared secondary slot just before the game reads it; a primary attack
                // leaves the slot as it is.
                if (pick is not null) item.m_shared.m_secondaryAttack = pick;
                return true;
            }
        }

        // Speeds up the animation of the throws
        [HarmonyPatch(typeof(Player), "Update")]
        private static class ThrowArm
        {
            private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Anim = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
            private static readonly AccessTools.FieldRef<Humanoid, Attack> Current = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
            private static float current = 1f;
            /// <summary>
            /// Tracks the last speed it set in a static, so SetSpeed is sent only when a throw
            /// starts or ends and not every frame.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || axeThrow is null) return;
                var attack = Current(__instance);
                var anim = attack?.m_attackAnimation;
                // The sped-up rate applies only while an attack from the pair is running with the
                // animation of either throw.
                float speed = attack is not null && __instance.InAttack() &&
                    Is(attack.GetWeapon()) && (anim == axeThrow.m_attackAnimation ||
                        anim == hammerThrow.m_attackAnimation) ? ThrowAnimSpeed : 1f;
                if (Mathf.Approximately(speed, current)) return;
                current = speed;
                Anim(__instance)?.SetSpeed(speed);
            }
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
        private static class ThrowClipSpeed
        {
            private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> Owner =
                AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
            private static readonly AccessTools.FieldRef<Humanoid, Attack> Current =
                AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

            /// <summary>
            /// Scales the speed from the clip's own speed events during the local player's
            /// unfinished throws, so those events don't undo the faster throw.
            /// </summary>
            private static void Prefix(CharacterAnimEvent __instance, ref float speedScale)
            {
                if (axeThrow is null || Owner(__instance) is not Player player || player != Player.m_localPlayer) return;
                var attack = Current(player);
                if (attack is null || attack.IsDone() || !Is(attack.GetWeapon())) return;
                string anim = attack.m_attackAnimation;
                if (anim != axeThrow.m_attackAnimation && anim != hammerThrow.m_attackAnimation) return;
                speedScale *= ThrowAnimSpeed;
            }
        }

        // Each hit of the primary chain lands with the axe or the hammer as RightStrikes says, and
        // each throw with its own weapon; damage and skill follow that hand. The lunge hits with
        // both and is marked so it also raises Clubs.
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class HitByHand
        {
            /// <summary>
            /// current and hit count the triggers of one primary Attack instance; a new instance
            /// resets hit to 0. InLunge is raised for the duration of a lunge trigger so
            /// LungeSkills can spot its skill gain.
            /// </summary>
            private static Attack current;
            private static int hit;
            internal static bool InLunge;
            private static readonly AccessTools.FieldRef<Attack, int> ChainLevel = AccessTools.FieldRefAccess<Attack, int>("m_currentAttackCainLevel");

            /// <summary>
            /// Picks the hand for this trigger, puts that hand's damage and skill into the shared
            /// data, and hands the same shared data to the Postfix through __state so it can be
            /// restored.
            /// </summary>
            private static void Prefix(Attack __instance, out ItemDrop.ItemData.SharedData __state)
            {
                __state = null;
                var item = __instance.GetWeapon();
                if (!Is(item)) return;
                var shared = item.m_shared;
                string anim = __instance.m_attackAnimation;
                bool rightFist;
                if (anim == shared.m_attack.m_attackAnimation)
                {
                    if (__instance != current) { current = __instance; hit = 0; }
                    // A chain level past the table uses the last row. Level 2 {false, true} lands
                    // the hammer and then the axe, and any further triggers stay on the axe.
                    int which = Mathf.Clamp(ChainLevel(__instance), 0, RightStrikes.Length - 1);
                    var strikes = RightStrikes[which];
                    rightFist = strikes[Mathf.Min(hit, strikes.Length - 1)];
                    hit++;
                }
                else if (axeThrow != null && anim == axeThrow.m_attackAnimation) { rightFist = true; }
                else if (hammerThrow != null && anim == hammerThrow.m_attackAnimation) { rightFist = false; }
                else if (lunge != null && anim == lunge.m_attackAnimation)
                {
                    // The lunge keeps the Axes skill and its mixed damage; the Clubs gain comes
                    // from LungeSkills.
                    shared.m_damages = LungeDamage;
                    shared.m_damagesPerLevel = LungePerLevel;
                    shared.m_skillType = Skills.SkillType.Axes;
                    __state = shared;
                    InLunge = true;
                    return;
                }
                else return;
                // Example: a hammer throw sets blunt 70 and frost 25 and counts under Clubs for
                // this one trigger.
                shared.m_damages = rightFist ? AxeDamage : HammerDamage;
                shared.m_damagesPerLevel = rightFist ? AxePerLevel : HammerPerLevel;
                shared.m_skillType = rightFist ? Skills.SkillType.Axes : Skills.SkillType.Clubs;
                __state = shared;
            }

            /// <summary>
            /// Clears InLunge even when nothing was changed, then restores the shown damage and
            /// Axes skill on the shared data the Prefix changed.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData.SharedData __state)
            {
                InLunge = false;
                if (__state is null) return;
                __state.m_damages = ShownDamage;
                __state.m_damagesPerLevel = ShownPerLevel;
                __state.m_skillType = Skills.SkillType.Axes;
            }
        }

        // The lunge raises Clubs alongside the Axes it is counted under
        [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
        private static class LungeSkills
        {
            private static void Postfix(Player __instance, Skills.SkillType skill, float value)
            {
                if (!HitByHand.InLunge || skill != Skills.SkillType.Axes) return;
                // Cleared before the nested call, so that call, which is also made with Clubs,
                // adds no further raise. Each lunge trigger gives Clubs at most one raise,
                // matching the first Axes gain.
                HitByHand.InLunge = false;
                __instance.RaiseSkill(Skills.SkillType.Clubs, value);
            }
        }
    }
}
