// Stand-in for the game's content: the effects (fx_, vfx_, sfx_ prefabs), status effects and projectiles src looks up
// by name, with the particle systems, lights and sound sources src reads. Blank placeholders, plain values.
using UnityEngine;

public static partial class Content
{
    // An effect: particles on its root, its named parts (a part whose name starts with "sfx" is a sound), gone after
    // ttl seconds (0: it stays, as a status effect's look does).
    private static GameObject Fx(string name, float ttl, Color light, params string[] parts)
    {
        GameObject go = Prefab(name);
        if (ttl > 0f)
        {
            go.AddComponent<ZNetView>();
            go.AddComponent<TimedDestruction>().m_timeout = ttl;
        }
        Particles(go.transform, "particles");
        foreach (string part in parts)
            if (part.StartsWith("sfx")) Sound(Child(go, part));
            else Particles(go.transform, part);
        if (light.a > 0f) Lamp(go.transform, "Point light", light, 4f);
        return go;
    }

    private static GameObject Sfx(string name, float seconds = 1f)
    {
        GameObject go = Prefab(name);
        Sound(go, seconds);
        go.AddComponent<TimedDestruction>().m_timeout = seconds + 0.5f;
        return go;
    }

    private static StatusEffect Status(string name, float ttl, params string[] looks)
    {
        StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
        se.name = name;
        se.m_name = "$se_" + name.ToLowerInvariant() + "_name";
        se.m_icon = s_icon;
        se.m_ttl = ttl;
        se.m_startEffects = Effects(looks);
        StatusEffects.Add(se);
        return se;
    }

    private static void BuildEffects()
    {
        Color none = default, fire = new(1f, 0.5f, 0.1f), ice = new(0.5f, 0.8f, 1f), spark = new(0.6f, 0.8f, 1f), green = new(0.4f, 1f, 0.3f);
        foreach (string name in new[] { "sfx_imp_fireball_explode", "sfx_wraith_death", "sfx_ghost_death", "sfx_blob_attack", "sfx_greydwarf_alerted", "sfx_troll_alerted" }) Sfx(name);

        Fx("fx_DvergerMage_Ice_hit", 2f, ice, "ice_shards", "sfx_ice_hit");
        GameObject nova = Fx("fx_fireskeleton_nova", 3f, fire, "flames", "sfx_nova");
        nova.AddComponent<CamShaker>();
        foreach (ParticleSystem ps in nova.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Shape;
        }
        // The ice nova bursts three times, and has two sounds of its own.
        nova = Fx("fx_fenring_icenova", 3f, ice, "ice_ring", "sfx_2", "sfx_3");
        foreach (ParticleSystem ps in nova.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)30, (short)30, 3, 0.3f) });
        }
        Fx("fx_himminafl_aoe", 2f, spark, "sparks");
        Fx("vfx_wraith_death", 3f, none, "mist");
        Fx("vfx_ghost_death", 3f, none, "wisps", "smoke_expl");
        Fx("vfx_blob_attack", 2f, green, "cloud");
        Fx("fx_crit", 1f, none, "flash");

        // Status effects, each with the look it wears on the character.
        Status("Burning", 5f, Fx("vfx_Burning", 0f, fire, "flames", "smoke").name);
        Status("Frost", 5f, Fx("vfx_Frosted", 0f, none, "frost").name);
        Status("Lightning", 3f, Fx("vfx_Lightning", 0f, spark, "sparks").name);
        Status("Smoked", 2f, Fx("vfx_Smoked", 0f, none, "smoke").name);
        Status("Poison", 10f, Fx("vfx_Poisoned", 0f, green, "drips").name);
        Status("Spirit", 3f, Fx("vfx_Spirit", 0f, none, "wisps").name);
    }

    // A projectile: it flies with its visual (and a trail), and may stay where it strikes.
    private static Projectile Missile(string name, Vector3 size, float gravity, bool stay)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        Projectile p = go.AddComponent<Projectile>();
        p.m_visual = Model(go.transform, "visual", size, name);
        p.m_visual.transform.localPosition = new Vector3(0f, 0f, -size.z * 0.4f);
        p.m_gravity = gravity;
        p.m_rayRadius = 0.05f;
        p.m_stayAfterHitStatic = stay;
        p.m_stayAfterHitDynamic = stay;
        Child(go, "trail").AddComponent<TrailRenderer>().sharedMaterial = Mat("trail");
        return p;
    }

    private static void BuildProjectiles()
    {
        Vector3 arrow = new(0.03f, 0.03f, 0.8f);
        Missile("bow_projectile", arrow, 5f, true);
        Missile("bow_projectile_carapace", arrow, 5f, true);
        Missile("arbalest_projectile", new Vector3(0.04f, 0.04f, 0.5f), 3f, true);
        // The thrown spear comes back into the world as the spear where it strikes.
        Projectile spear = Missile("bronzespear_projectile", new Vector3(0.06f, 0.06f, 1.8f), 5f, false);
        spear.m_respawnItemOnHit = true;
        Particles(spear.transform, "sparks", 5f);
        Missile("Greydwarf_throw_projectile", new Vector3(0.2f, 0.2f, 0.2f), 9f, false);
        Missile("troll_throw_projectile", new Vector3(0.8f, 0.8f, 0.8f), 9f, false);
    }
}
