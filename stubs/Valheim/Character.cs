// Stand-in for the game: characters (health, level, faction, damage and death), hits, status effects and skills. Plain state, no game rules beyond what the mod reads.
using System.Collections.Generic;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }

    private static readonly List<Character> s_characters = new();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public float m_speed = 4f, m_walkSpeed = 2f, m_runSpeed = 6f, m_crouchSpeed = 2f, m_swimSpeed = 2f, m_flySlowSpeed = 5f, m_flyFastSpeed = 12f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new(), m_critHitEffects = new(), m_deathEffects = new();

    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public BaseAI m_baseAI;
    public SEMan m_seman;
    // Controls as SetControls leaves them.
    public Vector3 m_moveDir;
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_blocking, m_run, m_running;
    public bool m_dead;
    public int m_level = 1;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
        }
        SetupMaxHealth();
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public virtual bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed); }
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;

    public string GetHoverName()
    {
        string name = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_overrideHoverName) : "";
        return name.Length > 0 ? name : Localization.instance.Localize(m_name);
    }

    // Level: kept in the ZDO, health follows it.
    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
        GetComponentInChildren<LevelEffects>()?.SetupLevelVisualization(level);
    }

    public virtual float GetMaxHealthBase() => m_health;
    public void SetupMaxHealth() => SetMaxHealth(GetMaxHealthBase() * GetLevel());

    public void SetMaxHealth(float health)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        else m_maxHealth = health;
        if (GetHealth() > health) SetHealth(health);
    }

    private float m_maxHealth, m_currentHealth = -1f;
    public float GetMaxHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_maxHealth;
    // A health never set is full.
    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_currentHealth < 0f ? GetMaxHealth() : m_currentHealth;

    public void SetHealth(float health)
    {
        health = Mathf.Max(0f, health);
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_currentHealth = health;
    }

    public float GetHealthPercentage() => GetHealth() / Mathf.Max(1f, GetMaxHealth());
    /// <summary>
    /// showText is ignored in this stub. When it is set, the game shows the healed amount as
    /// floating text.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (!IsDead()) SetHealth(Mathf.Min(GetMaxHealth(), GetHealth() + hp)); }

    // Damage goes to the owner, here always this machine.
    public void Damage(HitData hit)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        // This stub skips much of the game's hit handling, such as stagger, backstab and the
        // floating damage numbers.
        if (IsDead() || !m_nview.IsOwner()) return;
        Character attacker = hit.GetAttacker();
        if (BlockAttack(hit, attacker)) return;
        hit.ApplyResistance(m_damageModifiers);
        float damage = hit.GetTotalDamage();
        if (damage > 0f)
        {
            SetHealth(GetHealth() - damage);
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        if (hit.m_statusEffectHash != 0) m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
        if (m_baseAI && attacker) m_baseAI.OnDamaged(damage, attacker);
        if (GetHealth() <= 0f) OnDeath();
    }

    public virtual bool BlockAttack(HitData hit, Character attacker) => false;

    // Death: the death effects (a ragdoll among them is set up), the drops, then the object goes.
    public virtual void OnDeath()
    {
        m_dead = true;
        foreach (GameObject made in m_deathEffects.Create(transform.position, transform.rotation, transform))
            made.GetComponent<Ragdoll>()?.Setup(m_moveDir);
        GetComponent<CharacterDrop>()?.OnDeath();
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    public float GetRadius() => GetComponent<CapsuleCollider>() is { } c ? c.radius * transform.lossyScale.x : 0.5f;
    public Vector3 GetCenterPoint() => GetComponent<Collider>() is { } c ? c.bounds.center : transform.position + Vector3.up;
    public Vector3 GetLookDir() => transform.forward;
    public virtual Vector3 GetAimDir(Vector3 fromPoint) => GetLookDir();

    // What the character is doing: none of these states exist in the stand-in unless a subclass says so.
    public virtual bool InAttack() => false;
    public virtual bool InMinorAction() => false;
    public virtual bool TakeInput() => true;
    public bool InDodge() => false;
    public bool InEmote() => false;
    public bool IsStaggering() => false;
    public virtual bool InPlaceMode() => false;
    public virtual bool IsEncumbered() => false;
    public bool IsRunning() => m_running;
    /// <summary>
    /// This is fixed to true in this stub. The game tracks ground contact from the character's
    /// collisions.
    /// </summary>
    public bool IsOnGround() => true;
    public virtual bool IsBlocking() => m_blocking && !InAttack();

    public int GetNextOrCurrentAnimHash()
    {
        if (!m_animator) return 0;
        return m_animator.IsInTransition(0) ? m_animator.GetNextAnimatorStateInfo(0).tagHash : m_animator.GetCurrentAnimatorStateInfo(0).tagHash;
    }

    // Stamina and skills: only the player has them.
    public virtual ItemDrop.ItemData GetAmmoItem() => null;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => 1f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
}

public class HitData
{
    [System.Flags] public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Self }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier; m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public static float Factor(DamageModifier modifier) => modifier switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f,
            DamageModifier.Immune or DamageModifier.Ignore => 0f, _ => 1f,
        };
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f, m_skillLevel;
    public Skills.SkillType m_skill;
    public short m_toolTier, m_itemLevel;
    public HitType m_hitType;
    public bool m_ranged, m_blockable = true;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        GameObject go = m_attacker.IsNone() || !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();

    public void ApplyResistance(DamageModifiers mods)
    {
        m_damage.m_blunt *= DamageModifiers.Factor(mods.m_blunt); m_damage.m_slash *= DamageModifiers.Factor(mods.m_slash);
        m_damage.m_pierce *= DamageModifiers.Factor(mods.m_pierce); m_damage.m_chop *= DamageModifiers.Factor(mods.m_chop);
        m_damage.m_pickaxe *= DamageModifiers.Factor(mods.m_pickaxe); m_damage.m_fire *= DamageModifiers.Factor(mods.m_fire);
        m_damage.m_frost *= DamageModifiers.Factor(mods.m_frost); m_damage.m_lightning *= DamageModifiers.Factor(mods.m_lightning);
        m_damage.m_poison *= DamageModifiers.Factor(mods.m_poison); m_damage.m_spirit *= DamageModifiers.Factor(mods.m_spirit);
    }
}

// A character's running status effects, each a copy of ObjectDB's.
public class SEMan
{
    public Character m_character;
    public ZNetView m_nview;
    public readonly List<StatusEffect> m_statusEffects = new();

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect known = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return known ? AddStatusEffect(known, resetTime, itemLevel, skillLevel) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect running = GetStatusEffect(statusEffect.NameHash());
        if (running)
        {
            if (resetTime) running.ResetTime();
            return running;
        }
        StatusEffect copy = Object.Instantiate(statusEffect);
        copy.name = statusEffect.name;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s && s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash);
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public bool RemoveStatusEffect(int nameHash)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (!se) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (!se.IsDone()) continue;
            se.Stop();
            m_statusEffects.RemoveAt(i);
        }
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new(), m_stopEffects = new();
    public Character m_character;
    public float m_time;
    private GameObject[] m_startEffectInstances = new GameObject[0];

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_time = 0f;
        if (character) m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }

    public virtual void Stop()
    {
        foreach (GameObject go in m_startEffectInstances)
            if (go) Object.Destroy(go);
        if (m_character) m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation);
    }
}

// The player's skill levels, 0 to 100.
public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Crossbows, Unarmed, Pickaxes, WoodCutting, Run, Jump, Sneak, Swim }

    public readonly Dictionary<SkillType, float> m_levels = new();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / 100f;
    /// <summary>
    /// This stub adds factor straight to the level. The game builds up an accumulator scaled by the
    /// skill's learn rate and raises the level by one when it fills.
    /// </summary>
    public void RaiseSkill(SkillType skill, float factor = 1f) { if (skill != SkillType.None) m_levels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + factor); }
    public void SetSkillLevel(SkillType skill, float level) => m_levels[skill] = Mathf.Clamp(level, 0f, 100f);
}
