// Stand-in for the game's content: the creatures src names (Greydwarf, Troll, the warband monsters of each biome...),
// their ragdolls, trophies and weapons, and the Player prefab with its bones, hands and animator. Blank placeholders.
using System.Collections.Generic;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;
using Faction = Character.Faction;

public static partial class Content
{
    // The bones of a body 1.8 m tall (creatures are scaled from it), where they sit at rest.
    private static readonly (string bone, string parent, Vector3 at)[] Skeleton =
    {
        ("Hips", null, new(0f, 1f, 0f)), ("Spine", "Hips", new(0f, 1.1f, 0f)), ("Spine1", "Spine", new(0f, 1.25f, 0f)), ("Spine2", "Spine1", new(0f, 1.4f, 0f)),
        ("Neck", "Spine2", new(0f, 1.55f, 0f)), ("Head", "Neck", new(0f, 1.65f, 0f)),
        ("LeftShoulder", "Spine2", new(-0.15f, 1.45f, 0f)), ("LeftArm", "LeftShoulder", new(-0.25f, 1.45f, 0f)), ("LeftForeArm", "LeftArm", new(-0.5f, 1.45f, 0f)), ("LeftHand", "LeftForeArm", new(-0.72f, 1.45f, 0f)),
        ("RightShoulder", "Spine2", new(0.15f, 1.45f, 0f)), ("RightArm", "RightShoulder", new(0.25f, 1.45f, 0f)), ("RightForeArm", "RightArm", new(0.5f, 1.45f, 0f)), ("RightHand", "RightForeArm", new(0.72f, 1.45f, 0f)),
        ("LeftUpLeg", "Hips", new(-0.1f, 0.95f, 0f)), ("LeftLeg", "LeftUpLeg", new(-0.1f, 0.5f, 0f)), ("LeftFoot", "LeftLeg", new(-0.1f, 0.08f, 0f)),
        ("RightUpLeg", "Hips", new(0.1f, 0.95f, 0f)), ("RightLeg", "RightUpLeg", new(0.1f, 0.5f, 0f)), ("RightFoot", "RightLeg", new(0.1f, 0.08f, 0f)),
    };

    // The skin's boxes: torso, hips and thighs, each on one bone.
    private static readonly (string bone, Vector3 center, Vector3 size)[] Skin =
    {
        ("Spine1", new(0f, 1.3f, 0f), new(0.4f, 0.35f, 0.25f)), ("Hips", new(0f, 1f, 0f), new(0.36f, 0.2f, 0.24f)),
        ("LeftUpLeg", new(-0.1f, 0.72f, 0f), new(0.14f, 0.45f, 0.14f)), ("RightUpLeg", new(0.1f, 0.72f, 0f), new(0.14f, 0.45f, 0.14f)),
    };

    // (name, side, health, size, trophy, loot)
    private static readonly (string name, Faction faction, float health, float size, string trophy, string loot)[] Creatures =
    {
        ("Greydwarf", Faction.ForestMonsters, 40f, 1f, "TrophyGreydwarf", "GreydwarfEye"),
        ("Greydwarf_Elite", Faction.ForestMonsters, 300f, 1.4f, "TrophyGreydwarfBrute", "GreydwarfEye"),
        ("Greydwarf_Shaman", Faction.ForestMonsters, 60f, 1f, "TrophyGreydwarfShaman", "GreydwarfEye"),
        ("Troll", Faction.ForestMonsters, 600f, 2.2f, "TrophyFrostTroll", "TrollHide"),
        ("Bjorn", Faction.ForestMonsters, 500f, 1.5f, "TrophyBjorn", null),
        ("Draugr", Faction.Undead, 100f, 1f, "TrophyDraugr", null),
        ("Draugr_Elite", Faction.Undead, 300f, 1.1f, "TrophyDraugrElite", null),
        ("Skeleton_Poison", Faction.Undead, 120f, 1f, "TrophySkeletonPoison", null),
        ("Wolf", Faction.MountainMonsters, 80f, 1f, "TrophyWolf", "WolfPelt"),
        ("Wolf_cub", Faction.MountainMonsters, 20f, 0.5f, null, null),
        ("Ulv", Faction.MountainMonsters, 160f, 1.1f, "TrophyUlv", "WolfFang"),
        ("Fenring", Faction.MountainMonsters, 300f, 1.3f, "TrophyFenring", null),
        ("Hatchling", Faction.MountainMonsters, 100f, 1f, "TrophyHatchling", "FreezeGland"),
        ("Goblin", Faction.PlainsMonsters, 175f, 1f, "TrophyGoblin", "LinenThread"),
        ("GoblinBrute", Faction.PlainsMonsters, 800f, 1.5f, "TrophyGoblinBrute", "BlackMetal"),
        ("GoblinShaman", Faction.PlainsMonsters, 100f, 1f, "TrophyGoblinShaman", null),
        ("Unbjorn", Faction.PlainsMonsters, 700f, 1.5f, "TrophyUnbjorn", null),
        ("Lox", Faction.PlainsMonsters, 1000f, 2f, "TrophyLox", "LoxPelt"),
        ("Deathsquito", Faction.PlainsMonsters, 10f, 0.5f, "TrophyDeathsquito", null),
        ("Seeker", Faction.MistlandsMonsters, 200f, 1f, "TrophySeeker", "Carapace"),
        ("SeekerBrute", Faction.MistlandsMonsters, 2000f, 1.8f, "TrophySeekerBrute", "Carapace"),
        ("Serpent", Faction.SeaMonsters, 800f, 3f, "TrophySerpent", "SerpentScale"),
        ("Wraith", Faction.Undead, 400f, 1.2f, "TrophyWraith", null),
        ("Charred_Melee", Faction.Undead, 800f, 1f, "TrophyCharredMelee", "CharredBone"),
        ("Charred_Archer", Faction.Undead, 500f, 1f, "TrophyCharredArcher", "CharredBone"),
        ("Charred_Twitcher", Faction.Undead, 300f, 1f, "TrophyCharredTwitcher", "CharredBone"),
    };

    private static RuntimeAnimatorController s_controller;

    private static void BuildCreatures()
    {
        // The Greydwarf's and Troll's weapons: a swing, a throw, and the troll's logs (a "log" model each).
        Weapon("Greydwarf_attack", Type.OneHandedWeapon, Skills.SkillType.None, ItemDrop.ItemData.AnimationState.OneHanded, Dmg(slash: 10f), default, 1).m_attack = Swing("attack", 1, 0f, 0.4f, 1f);
        Weapon("Greydwarf_throw", Type.OneHandedWeapon, Skills.SkillType.None, ItemDrop.ItemData.AnimationState.OneHanded, Dmg(blunt: 12f), default, 1).m_attack = Shot("throw", "Greydwarf_throw_projectile", "r_hand", 15f, 10f, 0f, 0.5f, 1.2f);
        Weapon("Troll_throw", Type.OneHandedWeapon, Skills.SkillType.None, ItemDrop.ItemData.AnimationState.OneHanded, Dmg(blunt: 60f), default, 1).m_attack = Shot("troll_throw", "troll_throw_projectile", "r_hand", 20f, 15f, 0f, 0.8f, 2f);
        Weapon("troll_log_swing_v", Type.TwoHandedWeapon, Skills.SkillType.None, ItemDrop.ItemData.AnimationState.TwoHanded, Dmg(blunt: 70f), default, 1, model: "log", size: new Vector3(0.3f, 0.3f, 2f)).m_attack = Swing("troll_log_v", 1, 0f, 0.7f, 1.8f, 3.5f, 40f, Attack.AttackType.Vertical);
        Weapon("troll_log_swing_h", Type.TwoHandedWeapon, Skills.SkillType.None, ItemDrop.ItemData.AnimationState.TwoHanded, Dmg(blunt: 60f), default, 1, model: "log", size: new Vector3(0.3f, 0.3f, 2f)).m_attack = Swing("troll_log_h", 1, 0f, 0.7f, 1.8f, 3.5f, 180f);
        s_controller = Controller();

        foreach ((string name, Faction faction, float health, float size, string trophy, string loot) in Creatures) Creature(name, faction, health, size, trophy, loot);

        Humanoid greydwarf = Get("Greydwarf").GetComponent<Humanoid>();
        greydwarf.m_defaultItems = new[] { Get("Greydwarf_throw"), Get("Greydwarf_attack") };
        Model(greydwarf.transform.Find("Visual"), "Plane", new Vector3(0.1f, 0.05f, 0.01f), "greydwarf_eyes", new Vector3(0f, 1.6f, 0.12f));
        Alerts(greydwarf, "sfx_greydwarf_alerted");
        Corpse(greydwarf, 1f);

        Humanoid troll = Get("Troll").GetComponent<Humanoid>();
        troll.m_defaultItems = new[] { Get("Troll_throw") };
        troll.m_randomSets = new[] { new Humanoid.ItemSet { m_name = "Log", m_items = new[] { Get("troll_log_swing_v"), Get("troll_log_swing_h") } } };
        Alerts(troll, "sfx_troll_alerted");
        Corpse(troll, 2.2f);

        // Wolves breed; their cubs grow up into wolves.
        Get("Wolf").AddComponent<Tameable>();
        Get("Wolf").AddComponent<Procreation>().m_offspring = Get("Wolf_cub");
        Get("Wolf_cub").AddComponent<Tameable>();
        Growup growup = Get("Wolf_cub").AddComponent<Growup>();
        growup.m_grownPrefab = Get("Wolf");
        growup.m_growTime = 60f;
    }

    private static void Alerts(Humanoid h, string sound) => h.GetComponent<MonsterAI>().m_alertedEffects = Effects(sound);

    // A monster: ZNetView, a collider, its animated body, Humanoid, MonsterAI and its drops (a trophy among them).
    private static Humanoid Creature(string name, Faction faction, float health, float size, string trophy, string loot)
    {
        GameObject go = Body(name, size);
        Humanoid h = go.AddComponent<Humanoid>();
        h.m_name = "$enemy_" + name.ToLowerInvariant();
        h.m_faction = faction;
        h.m_health = health;
        h.m_critHitEffects = Effects("fx_crit");
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_bodyModel = go.GetComponentInChildren<SkinnedMeshRenderer>(true);
        Transform[] all = go.GetComponentsInChildren<Transform>(true);
        vis.m_rightHand = System.Array.Find(all, t => t.name == "r_hand");
        vis.m_leftHand = System.Array.Find(all, t => t.name == "l_hand");
        go.AddComponent<MonsterAI>();
        CharacterDrop drop = go.AddComponent<CharacterDrop>();
        if (trophy != null)
        {
            Item(trophy, Type.Trophy, stack: 20, weight: 2f);
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(trophy), m_chance = 0.1f, m_levelMultiplier = false });
        }
        if (loot != null) drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(loot), m_amountMin = 1, m_amountMax = 2, m_chance = 0.5f });
        // Stars from level 2 on: the creature grows a little with each setup.
        LevelEffects levels = go.transform.Find("Visual").gameObject.AddComponent<LevelEffects>();
        for (int i = 1; i <= 2; i++) levels.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = size * (1f + 0.05f * i), m_hue = 0.05f * i });
        return h;
    }

    // What dies leaves its body: a ragdoll with the same bones, named after its owner.
    private static void Corpse(Character owner, float size)
    {
        GameObject go = Prefab(owner.name + "_ragdoll");
        go.AddComponent<ZNetView>();
        go.AddComponent<Ragdoll>().m_ttl = 30f;
        Visual(go, owner.name, size, "l_hand", "r_hand", false);
        owner.m_deathEffects = Effects(go.name);
    }

    // The parts every character has: ZNetView, a capsule, ZSyncTransform, ZSyncAnimation and its visual.
    private static GameObject Body(string name, float size, string leftHand = "l_hand", string rightHand = "r_hand")
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f * size;
        capsule.height = 1.8f * size;
        capsule.center = new Vector3(0f, 0.9f * size, 0f);
        go.AddComponent<ZSyncTransform>();
        go.AddComponent<ZSyncAnimation>();
        Visual(go, name, size, leftHand, rightHand, true);
        return go;
    }

    // "Visual": the bones under "Armature", the skinned "body" on them, and (if animated) the Animator with its events.
    private static void Visual(GameObject owner, string name, float size, string leftHand, string rightHand, bool animated)
    {
        GameObject visual = Child(owner, "Visual");
        visual.transform.localScale = Vector3.one * size;
        if (animated)
        {
            visual.AddComponent<Animator>().runtimeAnimatorController = s_controller;
            visual.AddComponent<CharacterAnimEvent>();
        }
        Transform armature = Child(visual, "Armature").transform;
        string Named(string bone) => bone == "LeftHand" ? leftHand : bone == "RightHand" ? rightHand : bone;
        Dictionary<string, Transform> bones = new();
        Dictionary<string, Vector3> rest = new();
        foreach ((string bone, string parent, Vector3 at) in Skeleton)
        {
            Transform t = Child(parent == null ? armature : bones[parent], Named(bone), at - (parent == null ? Vector3.zero : rest[parent])).transform;
            bones[bone] = t;
            rest[bone] = at;
        }

        SkinnedMeshRenderer body = Child(visual, "body").AddComponent<SkinnedMeshRenderer>();
        body.bones = System.Array.ConvertAll(Skeleton, b => bones[b.bone]);
        body.rootBone = bones["Hips"];
        body.sharedMaterial = Mat(name.ToLowerInvariant());
        List<Vector3> vertices = new();
        List<int> triangles = new();
        List<BoneWeight> weights = new();
        foreach ((string bone, Vector3 center, Vector3 boxSize) in Skin)
        {
            triangles.AddRange(BoxTriangles(vertices.Count));
            vertices.AddRange(Box("", center, boxSize).vertices);
            int index = System.Array.FindIndex(Skeleton, b => b.bone == bone);
            for (int i = 0; i < 8; i++) weights.Add(new BoneWeight { boneIndex0 = index, weight0 = 1f });
        }
        Mesh mesh = new() { name = name.ToLowerInvariant() + "_body" };
        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.boneWeights = weights.ToArray();
        mesh.bindposes = System.Array.ConvertAll(body.bones, b => b.worldToLocalMatrix * body.transform.localToWorldMatrix);
        body.sharedMesh = mesh;
    }

    // The Player: its bones with the hands' and the back's attach points, VisEquipment on them, and the bare hand as its
    // unarmed weapon.
    private static void BuildPlayer()
    {
        GameObject go = Body("Player", 1f, "LeftHand", "RightHand");
        Transform[] all = go.GetComponentsInChildren<Transform>(true);
        Transform Bone(string name) => System.Array.Find(all, t => t.name == name);
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_faction = Faction.Players;
        player.m_health = 25f;
        player.m_unarmedWeapon = Get("PlayerUnarmed").GetComponent<ItemDrop>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_bodyModel = go.GetComponentInChildren<SkinnedMeshRenderer>(true);
        vis.m_leftHand = Child(Bone("LeftHand"), "LeftHand_Attach", new Vector3(-0.08f, 0f, 0f)).transform;
        vis.m_rightHand = Child(Bone("RightHand"), "RightHand_Attach", new Vector3(0.08f, 0f, 0f)).transform;
        Transform back = Bone("Spine2");
        vis.m_backShield = Child(back, "BackShield_attach", new Vector3(0f, -0.1f, -0.2f)).transform;
        vis.m_backMelee = Child(back, "BackOneHanded_attach", new Vector3(0.15f, -0.4f, -0.15f)).transform;
        vis.m_backTwohandedMelee = Child(back, "BackTwohanded_attach", new Vector3(0f, -0.05f, -0.2f)).transform;
        vis.m_backBow = Child(back, "BackBow_attach", new Vector3(0f, -0.05f, -0.22f)).transform;
    }

    // One controller for every humanoid: movement, crouch, drawing and sheathing, interact, and a state for each attack
    // the items have (tagged "attack", entered by its trigger, back to Movement when its clip ends); the upper body
    // layer holds the staff and bow poses.
    private static RuntimeAnimatorController Controller()
    {
        // Unity's RuntimeAnimatorController cannot be built in code. It has no public constructor
        // and no way to add layers, states, triggers, exits or parameters. Those are authored in
        // the editor as an AnimatorController asset. This stub builds the whole controller in code
        // instead.
        RuntimeAnimatorController c = new("humanoid");
        HashSet<string> made = new();
        void State(int layer, string name, float length, string tag = null, bool trigger = false, string clip = null, bool loop = false)
        {
            if (!made.Add(layer + name)) return;
            // Unity's AnimationClip has only a parameterless constructor. There, its length and
            // looping come from its curves and settings rather than from arguments, unlike this
            // stub's three-argument clip.
            RuntimeAnimatorController.State s = c.AddState(layer, name, new AnimationClip(clip ?? name, length, loop), tag);
            if (!trigger) return;
            s.trigger = name;
            s.exitTo = layer == 0 ? "Movement" : "None";
            c.AddParameter(name, AnimatorControllerParameterType.Trigger);
        }
        c.AddLayer("Base Layer");
        c.AddLayer("upperbody", 1f);
        State(0, "Movement", 1f, loop: true);
        State(0, "Crouch", 1f, "crouch", loop: true);
        State(0, "equip_hip", 0.8f, trigger: true);
        State(0, "interact", 0.8f, trigger: true);
        State(0, "swing_hammer", 0.8f, trigger: true, clip: "hammer_Swing");
        foreach (GameObject item in Items)
        {
            ItemDrop.ItemData.SharedData s = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            foreach (Attack a in new[] { s.m_attack, s.m_secondaryAttack })
                for (int link = 0; link < Mathf.Max(1, a.m_attackChainLevels) && !string.IsNullOrEmpty(a.m_attackAnimation); link++)
                    State(0, link > 0 ? a.m_attackAnimation + link : a.m_attackAnimation, a.m_duration, "attack", true, a.m_attackAnimation == "axe_secondary" ? "Axe Secondary Attack" : null);
        }
        State(1, "None", 1f, loop: true);
        State(1, "staff_charge_loop", 1f, clip: "Charge Staff Loop", loop: true);
        State(1, "bow_aim_idle", 1f, clip: "Bow Aim Idle 01", loop: true);
        State(1, "bow_aim_recoil", 0.6f, clip: "Bow Aim Recoil");
        foreach (string flag in new[] { "crouching", "bow_aim", "equipping", "reload", "blocking" }) c.AddParameter(flag, AnimatorControllerParameterType.Bool);
        return c;
    }
}
