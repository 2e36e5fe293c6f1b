// Stand-in for the game's content: the vanilla items, recipes and crafting stations src looks up by name, as prefabs
// with the children, components and values src reads. Blank placeholders (box meshes, a 1x1 icon), plain values.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Type = ItemDrop.ItemData.ItemType;
using Skill = Skills.SkillType;

public static partial class Content
{
    public static readonly List<GameObject> Prefabs = new(), Items = new();
    public static readonly List<Recipe> Recipes = new();
    public static readonly List<StatusEffect> StatusEffects = new();
    public static AudioMixerGroup Mixer;
    private static readonly Dictionary<string, GameObject> s_byName = new();
    private static readonly Dictionary<string, Material> s_materials = new();
    private static Transform s_holder;
    private static Sprite s_icon;

    // Everything is made under the holder, which is never active, so nothing on the prefabs wakes.
    public static void Build(Transform holder)
    {
        Prefabs.Clear(); Items.Clear(); Recipes.Clear(); StatusEffects.Clear(); s_byName.Clear(); s_materials.Clear();
        s_holder = holder;
        // Unity has no public constructor for an AudioMixerGroup: a group comes from an AudioMixer
        // asset. This stub makes one from a name alone.
        Mixer = new AudioMixerGroup("SFX");
        s_icon = Sprite.Create(new Texture2D(1, 1) { name = "icon" }, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
        BuildEffects();
        BuildProjectiles();
        BuildItems();
        BuildRecipes();
        BuildCreatures();
        BuildPlayer();
    }

    public static GameObject Get(string name) => name != null && s_byName.TryGetValue(name, out GameObject go) ? go : null;

    // ---- building blocks

    private static GameObject Prefab(string name)
    {
        GameObject go = Child(s_holder, name);
        Prefabs.Add(go);
        s_byName[name] = go;
        return go;
    }

    // Parented before anything is added, so nothing added wakes.
    private static GameObject Child(Transform parent, string name, Vector3 at = default)
    {
        GameObject go = new(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 at = default) => Child(parent.transform, name, at);

    private static Material Mat(string name)
    {
        if (!s_materials.TryGetValue(name, out Material m)) s_materials[name] = m = new Material(Shader.Find("Standard")) { name = name };
        return m;
    }

    // A box-shaped mesh: the placeholder of every model.
    private static Mesh Box(string name, Vector3 center, Vector3 size)
    {
        Vector3 h = size * 0.5f;
        Mesh mesh = new() { name = name };
        Vector3[] v = new Vector3[8];
        for (int i = 0; i < 8; i++) v[i] = center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z);
        mesh.vertices = v;
        mesh.triangles = BoxTriangles(0);
        return mesh;
    }

    private static int[] BoxTriangles(int first)
    {
        int[] t = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        for (int i = 0; i < t.Length; i++) t[i] += first;
        return t;
    }

    // A model: mesh filter and renderer, its box running along z from the origin.
    private static GameObject Model(Transform parent, string name, Vector3 size, string material, Vector3 at = default)
    {
        GameObject go = Child(parent, name, at);
        go.AddComponent<MeshFilter>().sharedMesh = Box(name, new Vector3(0f, 0f, size.z * 0.4f), size);
        go.AddComponent<MeshRenderer>().sharedMaterial = Mat(material);
        return go;
    }

    private static ParticleSystem Particles(Transform parent, string name, float rate = 10f)
    {
        GameObject go = Child(parent, name);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        go.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat("particle");
        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = rate;
        return ps;
    }

    private static Light Lamp(Transform parent, string name, Color color, float range, float intensity = 1f)
    {
        Light light = Child(parent, name).AddComponent<Light>();
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        return light;
    }

    // A sound: its source (through the game's sound effects group) and ZSFX.
    private static void Sound(GameObject go, float seconds = 1f)
    {
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = AudioClip.Create(go.name, (int)(44100 * seconds), 1, 44100, false);
        source.outputAudioMixerGroup = Mixer;
        source.playOnAwake = false;
        go.AddComponent<ZSFX>();
    }

    private static EffectList Effects(params string[] prefabs)
    {
        EffectList list = new() { m_effectPrefabs = new List<EffectList.EffectData>() };
        foreach (string name in prefabs) list.m_effectPrefabs.Add(new EffectList.EffectData { m_prefab = Get(name) });
        return list;
    }

    // ---- items

    // An item: its drop in the world (ZNetView, ItemDrop) and the "attach" model a hand or the back shows.
    private static ItemDrop.ItemData.SharedData Item(string name, Type type, Skill skill = Skill.None, int stack = 1, float weight = 1f, string model = "model", Vector3? size = null)
    {
        GameObject go = Prefab(name);
        Items.Add(go);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        ItemDrop.ItemData.SharedData s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_description = s.m_name + "_description";
        s.m_itemType = type;
        s.m_skillType = skill;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_icons = new[] { s_icon };
        s.m_attack = new Attack { m_attackType = Attack.AttackType.None, m_attackStamina = 0f };
        s.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None, m_attackStamina = 0f };
        if (model != null) Model(Child(go, "attach").transform, model, size ?? new Vector3(0.1f, 0.1f, 0.3f), name.ToLowerInvariant());
        return s;
    }

    private static Transform Attach(string item) => Get(item).transform.Find("attach");

    // A weapon: an item with its damage, upgrades and durability.
    private static ItemDrop.ItemData.SharedData Weapon(string name, Type type, Skill skill, ItemDrop.ItemData.AnimationState anim, HitData.DamageTypes damage, HitData.DamageTypes perLevel,
        int quality = 4, float durability = 200f, float block = 20f, string model = "model", Vector3? size = null)
    {
        ItemDrop.ItemData.SharedData s = Item(name, type, skill, 1, 2f, model, size ?? new Vector3(0.12f, 0.08f, 0.8f));
        s.m_animationState = anim;
        s.m_damages = damage;
        s.m_damagesPerLevel = perLevel;
        s.m_maxQuality = quality;
        s.m_maxDurability = durability;
        s.m_durabilityPerLevel = 50f;
        s.m_blockPower = block;
        s.m_equipDuration = 0.5f;
        return s;
    }

    // A melee swing: its animation (chain links add 1, 2...), stamina, when the hit lands and when it is over.
    private static Attack Swing(string anim, int chain, float stamina, float trigger, float duration, float range = 2f, float angle = 90f, Attack.AttackType type = Attack.AttackType.Horizontal) => new()
    {
        m_attackType = type, m_attackAnimation = anim, m_attackChainLevels = chain, m_attackStamina = stamina,
        m_triggerTime = trigger, m_duration = duration, m_attackRange = range, m_attackAngle = angle, m_attackHeight = 1f,
    };

    // A shot or a throw from a joint: the projectile, its speed and spread.
    private static Attack Shot(string anim, string projectile, string joint, float velocity, float minVelocity, float stamina, float trigger, float duration, float accuracy = 2f) => new()
    {
        m_attackType = Attack.AttackType.Projectile, m_attackAnimation = anim, m_attackProjectile = Get(projectile), m_attackOriginJoint = joint,
        m_projectileVel = velocity, m_projectileVelMin = minVelocity, m_projectileAccuracy = accuracy, m_projectileAccuracyMin = accuracy * 10f,
        m_attackStamina = stamina, m_triggerTime = trigger, m_duration = duration, m_attackHeight = 0f, m_attackRange = 0.3f, m_attackOffset = 0.1f,
    };

    private static HitData.DamageTypes Dmg(float slash = 0f, float pierce = 0f, float blunt = 0f, float chop = 0f, float fire = 0f, float frost = 0f, float spirit = 0f, float poison = 0f, float lightning = 0f) =>
        new() { m_slash = slash, m_pierce = pierce, m_blunt = blunt, m_chop = chop, m_fire = fire, m_frost = frost, m_spirit = spirit, m_poison = poison, m_lightning = lightning };

    private static readonly string[] Materials =
    {
        "Wood", "Silver", "FreezeGland", "SerpentScale", "WolfPelt", "Gold", "Frostwood", "DeerHide", "LeatherScraps", "Bronze", "GreydwarfEye", "TrollHide",
        "Iron", "ElderBark", "WolfFang", "LoxPelt", "BlackMetal", "LinenThread", "Carapace", "YggdrasilWood", "Copper", "AskHide", "CharredBone", "FlametalNew", "MooseHide",
    };

    // (bow, draw seconds, pierce)
    private static readonly (string name, float draw, float pierce)[] Bows =
    {
        ("Bow", 1f, 22f), ("BowFineWood", 0.95f, 32f), ("BowHuntsman", 0.9f, 42f), ("BowDraugrFang", 0.85f, 47f),
        ("BowSpineSnap", 0.8f, 62f), ("BowAshlands", 0.75f, 72f), ("BowGold", 0.7f, 82f),
    };

    // (ammo, type, pierce, projectile)
    private static readonly (string name, string type, float pierce, string projectile)[] Ammo =
    {
        ("ArrowWood", "$ammo_arrows", 22f, "bow_projectile"), ("ArrowFlint", "$ammo_arrows", 26f, "bow_projectile"), ("ArrowObsidian", "$ammo_arrows", 52f, "bow_projectile"),
        ("ArrowCarapace", "$ammo_arrows", 62f, "bow_projectile_carapace"), ("BoltBone", "$ammo_bolts", 32f, "arbalest_projectile"), ("BoltCarapace", "$ammo_bolts", 62f, "arbalest_projectile"),
    };

    private static void BuildItems()
    {
        foreach (string name in Materials) Item(name, Type.Material, stack: 50, weight: 0.5f);
        Item("Upgrader3Weapon", Type.Material, stack: 10, weight: 5f);

        // The iron axe: its model, the upgrade glow, the hitbox and the trail a swing shows.
        ItemDrop.ItemData.SharedData s = Weapon("AxeIron", Type.OneHandedWeapon, Skill.Axes, ItemDrop.ItemData.AnimationState.OneHanded, Dmg(slash: 40f, chop: 40f), Dmg(slash: 6f, chop: 6f), durability: 175f, model: "Viking_Axe");
        s.m_toolTier = 2;
        s.m_attack = Swing("swing_axe", 3, 12f, 0.35f, 0.9f);
        s.m_secondaryAttack = Swing("axe_secondary", 1, 16f, 0.5f, 1.2f, angle: 180f);
        Transform attach = Attach("AxeIron");
        ParticleSystem glow = Particles(Child(attach, "UpgraderGlow").transform, "glow", 6f);
        ParticleSystem.ShapeModule shape = glow.shape;
        shape.shapeType = ParticleSystemShapeType.Mesh;
        shape.mesh = attach.Find("Viking_Axe").GetComponent<MeshFilter>().sharedMesh;
        Lamp(glow.transform.parent, "Point light", new Color(1f, 0.8f, 0.5f), 2f, 0.5f);
        BoxCollider hitbox = Child(attach, "collider", new Vector3(0f, 0f, 0.4f)).AddComponent<BoxCollider>();
        hitbox.size = new Vector3(0.12f, 0.1f, 0.8f);
        Trail(Child(attach, "equiped").transform, new Vector3(0.2f, 0f, 0.4f), new Vector3(0.2f, 0f, 0.7f));

        // Berserker axes: two axe models in the hands, their trail on the skinned part.
        s = Weapon("AxeBerzerkr", Type.TwoHandedWeapon, Skill.Axes, ItemDrop.ItemData.AnimationState.DualAxes, Dmg(slash: 65f, chop: 25f), Dmg(slash: 6f), model: "berzerkr_axe_r");
        s.m_attack = Swing("dualaxes", 4, 14f, 0.3f, 0.8f);
        s.m_secondaryAttack = Swing("dualaxes_secondary", 1, 28f, 0.5f, 1.2f, 2.5f, 360f);
        attach = Attach("AxeBerzerkr");
        GameObject left = Model(attach, "berzerkr_axe_l", new Vector3(0.12f, 0.08f, 0.8f), "axeberzerkr", new Vector3(-0.3f, 0f, 0f));
        foreach (Transform axe in new[] { attach.Find("berzerkr_axe_r"), left.transform }) axe.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.12f, 0.1f, 0.8f);
        Trail(Child(Child(Child(Get("AxeBerzerkr"), "attach_skin"), "berzerkr"), "equiped").transform, new Vector3(0.1f, 0f, 0.45f), new Vector3(0.25f, 0f, 0.7f));

        // The bronze spear: its throw flies as bronzespear_projectile and the spear leaves the hand.
        s = Weapon("SpearBronze", Type.OneHandedWeapon, Skill.Spears, ItemDrop.ItemData.AnimationState.OneHanded, Dmg(pierce: 35f), Dmg(pierce: 6f), model: "spear", size: new Vector3(0.06f, 0.06f, 1.8f));
        s.m_attack = Swing("spear_poke", 1, 10f, 0.3f, 0.7f, 2.5f, 30f, Attack.AttackType.Vertical);
        s.m_secondaryAttack = Shot("spear_throw", "bronzespear_projectile", "RightHand", 30f, 30f, 15f, 0.45f, 1.1f, 0f);
        s.m_secondaryAttack.m_consumeItem = true;
        Trail(Child(Attach("SpearBronze"), "equiped").transform, new Vector3(0f, 0f, 1.2f), new Vector3(0f, 0f, 1.5f));

        s = Weapon("Battleaxe", Type.TwoHandedWeapon, Skill.Axes, ItemDrop.ItemData.AnimationState.TwoHanded, Dmg(slash: 70f, chop: 60f), Dmg(slash: 6f, chop: 6f), model: "battleaxe", size: new Vector3(0.2f, 0.1f, 1.2f));
        s.m_toolTier = 2;
        s.m_attack = Swing("battleaxe_attack", 3, 18f, 0.45f, 1.1f, 2.5f, 180f);
        s.m_secondaryAttack = Swing("battleaxe_secondary", 1, 25f, 0.5f, 1.3f, 2.5f, 60f, Attack.AttackType.Vertical);

        // The frost mace: its cold mist lies on the model's "effects".
        s = Weapon("MaceSilver", Type.OneHandedWeapon, Skill.Clubs, ItemDrop.ItemData.AnimationState.OneHanded, Dmg(blunt: 75f, frost: 30f, spirit: 20f), Dmg(blunt: 6f, frost: 3f), model: "mace");
        s.m_attack = Swing("mace_attack", 3, 14f, 0.4f, 1f);
        s.m_secondaryAttack = Swing("mace_secondary", 1, 20f, 0.5f, 1.2f, 2f, 60f, Attack.AttackType.Vertical);
        ParticleSystem mist = Particles(Child(Attach("MaceSilver"), "effects").transform, "soft cloud", 8f);
        mist.transform.localPosition = new Vector3(0f, 0f, 0.6f);
        ParticleSystem.MainModule main = mist.main;
        main.startColor = new Color(0.8f, 0.9f, 1f, 0.1f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
        shape = mist.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.4f;

        // Bows draw while attack is held and shoot their arrow; none has a secondary attack.
        foreach ((string name, float draw, float pierce) in Bows)
        {
            s = Weapon(name, Type.Bow, Skill.Bows, ItemDrop.ItemData.AnimationState.Bow, Dmg(pierce: pierce), Dmg(pierce: 4f), model: "bow", size: new Vector3(0.05f, 1.3f, 0.1f));
            s.m_ammoType = "$ammo_arrows";
            s.m_attack = Shot("bow_fire", null, "LeftHand", 60f, 2f, 0f, 0f, 0.3f);
            s.m_attack.m_bowDraw = true;
            s.m_attack.m_drawDuration = draw;
            s.m_attack.m_drawStaminaDrain = 4f;
            s.m_attack.m_drawAnimationState = "bow_aim";
        }
        s = Weapon("CrossbowArbalest", Type.Bow, Skill.Crossbows, ItemDrop.ItemData.AnimationState.Crossbow, Dmg(pierce: 100f), Dmg(pierce: 5f), model: "crossbow");
        s.m_ammoType = "$ammo_bolts";
        s.m_attack = Shot("crossbow_fire", null, "RightHand", 200f, 200f, 0f, 0f, 0.3f, 0f);
        s.m_attack.m_requiresReload = true;
        s.m_attack.m_reloadTime = 3.4f;

        foreach ((string name, string type, float pierce, string projectile) in Ammo)
        {
            s = Item(name, Type.Ammo, Skill.None, 100, 0.1f, "arrow", new Vector3(0.03f, 0.03f, 0.8f));
            s.m_ammoType = type;
            s.m_damages = Dmg(pierce: pierce);
            s.m_attack.m_attackProjectile = Get(projectile);
        }

        // The bare hand: a punch, and a kick as its secondary attack.
        s = Weapon("PlayerUnarmed", Type.OneHandedWeapon, Skill.Unarmed, ItemDrop.ItemData.AnimationState.Unarmed, Dmg(blunt: 8f), default, 1, 0f, 4f, null);
        s.m_attack = Swing("punch", 2, 6f, 0.25f, 0.6f, 1.5f);
        s.m_secondaryAttack = Swing("kick", 1, 10f, 0.35f, 0.8f, 1.8f, 60f);

        Weapon("ShieldWood", Type.Shield, Skill.Blocking, ItemDrop.ItemData.AnimationState.Shield, default, default, 3, 100f, 16f, "shield", new Vector3(0.6f, 0.6f, 0.05f));
        s = Weapon("Torch", Type.Torch, Skill.Clubs, ItemDrop.ItemData.AnimationState.Torch, Dmg(blunt: 4f, fire: 18f), default, 1, 20f, 4f, "torch");
        s.m_attack = Swing("mace_attack", 3, 6f, 0.4f, 1f);
        Weapon("Hammer", Type.Tool, Skill.None, ItemDrop.ItemData.AnimationState.OneHanded, default, default, 1, 100f, 0f, "hammer");
        s = Item("ArmorPaddedCuirass", Type.Chest, weight: 10f, model: null);
        s.m_maxQuality = 4;
        Child(Get("ArmorPaddedCuirass"), "attach_skin").AddComponent<SkinnedMeshRenderer>().sharedMaterial = Mat("armorpaddedcuirass");
    }

    // A weapon trail: MeleeWeaponTrail with the points it runs between.
    private static void Trail(Transform equiped, Vector3 from, Vector3 to)
    {
        equiped.gameObject.SetActive(false);
        GameObject trail = Child(equiped, "trail");
        trail.AddComponent<MeleeWeaponTrail>();
        Child(trail, "base", from);
        Child(trail, "tip", to);
    }

    // ---- crafting stations and recipes

    private static CraftingStation Station(string name, string token)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = token;
        CraftingStation station = go.AddComponent<CraftingStation>();
        station.m_name = token;
        Model(go.transform, "model", new Vector3(1.5f, 1f, 1f), name);
        return station;
    }

    private static Recipe AddRecipe(string item, CraftingStation station, int level, params (string item, int amount, int perLevel)[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = Get(item).GetComponent<ItemDrop>();
        recipe.m_craftingStation = recipe.m_repairStation = station;
        recipe.m_minStationLevel = level;
        recipe.m_resources = System.Array.ConvertAll(resources, r => new Piece.Requirement { m_resItem = Get(r.item).GetComponent<ItemDrop>(), m_amount = r.amount, m_amountPerLevel = r.perLevel });
        Recipes.Add(recipe);
        return recipe;
    }

    private static void BuildRecipes()
    {
        CraftingStation workbench = Station("piece_workbench", "$piece_workbench"), forge = Station("forge", "$piece_forge"), blackforge = Station("blackforge", "$piece_blackforge");
        AddRecipe("ArrowWood", workbench, 1, ("Wood", 8, 0)).m_amount = 20;
        AddRecipe("Bow", workbench, 1, ("Wood", 10, 5), ("LeatherScraps", 8, 4));
        AddRecipe("BowFineWood", workbench, 2, ("Wood", 10, 5), ("Bronze", 2, 1), ("DeerHide", 2, 1));
        AddRecipe("BowHuntsman", forge, 1, ("Wood", 10, 5), ("Iron", 20, 10), ("ElderBark", 10, 5));
        AddRecipe("BowDraugrFang", forge, 3, ("Wood", 10, 5), ("Silver", 20, 10), ("WolfFang", 10, 5));
        AddRecipe("ArmorPaddedCuirass", forge, 4, ("Iron", 5, 2), ("LinenThread", 20, 10));
        AddRecipe("BowSpineSnap", blackforge, 1, ("YggdrasilWood", 10, 5), ("Carapace", 10, 5), ("Copper", 4, 2));
        AddRecipe("BowAshlands", blackforge, 2, ("CharredBone", 10, 5), ("FlametalNew", 8, 4), ("AskHide", 4, 2));
        AddRecipe("BowGold", blackforge, 3, ("Frostwood", 10, 5), ("Gold", 6, 3), ("MooseHide", 4, 2));
        AddRecipe("AxeIron", forge, 2, ("Wood", 4, 2), ("Iron", 20, 10));
        AddRecipe("Battleaxe", forge, 2, ("Wood", 20, 10), ("Iron", 30, 15));
        AddRecipe("SpearBronze", forge, 1, ("Wood", 4, 2), ("Bronze", 6, 3));
        AddRecipe("AxeBerzerkr", blackforge, 2, ("Wood", 10, 5), ("FlametalNew", 20, 10), ("CharredBone", 10, 5));
        // The frost mace's upgrades also ask for a battle idol a level.
        Recipe mace = AddRecipe("MaceSilver", forge, 3, ("Wood", 4, 2), ("Silver", 20, 10), ("FreezeGland", 5, 3));
        mace.m_resources = new List<Piece.Requirement>(mace.m_resources)
        {
            new() { m_resItem = Get("Upgrader3Weapon").GetComponent<ItemDrop>(), m_amount = 0, m_amountPerLevel = 1, m_recover = false, m_upgraderResource = true },
        }.ToArray();
    }
}
