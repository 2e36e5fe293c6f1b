// Stand-in for the game: an Attack, copied from a weapon's shared data when it starts. It runs on the animation's clock (faster when the animation is sped up): the hit (or the shot) comes at m_triggerTime, the attack is done at m_duration.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations, m_attackChainLevels;
    public bool m_consumeItem, m_requiresReload, m_bowDraw;
    public float m_reloadTime = 2f, m_drawDuration = 1f, m_drawStaminaDrain;
    public string m_drawAnimationState = "";
    public float m_attackStamina = 20f, m_attackEitr;
    public float m_speedFactor = 0.2f, m_speedFactorRotation = 0.2f;
    public float m_attackRange = 1.5f, m_attackHeight = 0.6f, m_attackOffset, m_attackAngle = 90f, m_attackRayWidth;
    public string m_attackOriginJoint = "";
    public float m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f, m_lastChainDamageMultiplier = 2f;
    public HitData.HitType m_specialHitType;
    public Skills.SkillType m_specialHitSkill;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f, m_projectileVelMin = 2f, m_projectileAccuracy = 10f, m_projectileAccuracyMin = 20f, m_launchAngle;
    public bool m_useCharacterFacing, m_useCharacterFacingYAim;
    public int m_projectiles = 1, m_projectileBursts = 1;
    public GameObject m_spawnOnTrigger, m_spawnOnHit;
    public float m_spawnOnHitChance;
    public EffectList m_startEffect = new(), m_hitEffect = new(), m_triggerEffect = new();
    public float m_triggerTime = 0.3f, m_duration = 0.8f;

    // The running attack.
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon, m_ammoItem;
    public ZSyncAnimation m_zanim;
    public VisEquipment m_visEquipment;
    public float m_time, m_attackDrawPercentage;
    public int m_currentAttackCainLevel;
    public bool m_wasTriggered, m_abortAttack, m_done;

    public Attack Clone() => (Attack)MemberwiseClone();
    public ItemDrop.ItemData GetWeapon() => m_weapon;
    public bool IsDone() => m_done;

    public bool Start(Humanoid character, ZSyncAnimation zanim, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_zanim = zanim;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        if (m_requiresReload && !character.IsWeaponLoaded())
        {
            if (character is Player player) player.QueueReloadAction(weapon);
            return false;
        }
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            m_ammoItem = character.GetAmmoItem();
            if (m_ammoItem == null) return false;
        }
        // This stub checks and spends only stamina and never uses m_attackEitr. The game also
        // requires and drains eitr.
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina))
        {
            if (character == Player.m_localPlayer && Hud.instance) Hud.instance.StaminaBarEmptyFlash();
            return false;
        }
        character.UseStamina(stamina);
        // A swing started soon after the same one ended goes on to the next link of the chain.
        if (m_attackChainLevels > 1 && previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation && timeSinceLastAttack < 0.5f)
            m_currentAttackCainLevel = (previousAttack.m_currentAttackCainLevel + 1) % m_attackChainLevels;
        if (zanim) zanim.SetTrigger(m_currentAttackCainLevel > 0 ? m_attackAnimation + m_currentAttackCainLevel : m_attackAnimation);
        m_startEffect.Create(character.transform.position, character.transform.rotation, character.transform);
        if (visEquipment) visEquipment.SetWeaponTrails(true);
        return true;
    }

    public void Update(float dt)
    {
        if (m_done) return;
        m_time += dt * (m_zanim ? m_zanim.GetSpeed() : 1f);
        // In this stub the hit and the end come from timers on m_time. In the game the attack
        // trigger is an animation event that reaches the attack through CharacterAnimEvent.
        if (!m_wasTriggered && m_time >= m_triggerTime)
        {
            m_wasTriggered = true;
            if (!m_abortAttack) OnAttackTrigger();
        }
        if (m_time >= m_duration) Stop();
    }

    public void Stop()
    {
        if (m_done) return;
        m_done = true;
        if (m_visEquipment) m_visEquipment.SetWeaponTrails(false);
    }

    public void Abort() => m_abortAttack = true;

    public float GetAttackStamina()
    {
        if (m_attackStamina <= 0f) return 0f;
        return m_attackStamina * (1f - 0.33f * m_character.GetSkillFactor(m_weapon.m_shared.m_skillType));
    }

    // 1 at level 1, half again a star.
    public float GetLevelDamageFactor() => 1f + Mathf.Max(0, m_character.GetLevel() - 1) * 0.5f;

    public void OnAttackTrigger()
    {
        Transform self = m_character.transform;
        m_triggerEffect.Create(self.position, self.rotation, self);
        if (m_attackType is AttackType.Projectile or AttackType.TriggerProjectile) FireProjectileBurst();
        else if (m_attackType != AttackType.None) DoMeleeAttack();
        if (m_spawnOnTrigger)
        {
            GameObject spawned = Object.Instantiate(m_spawnOnTrigger, self.position, self.rotation);
            spawned.GetComponent<IProjectile>()?.Setup(m_character, Vector3.zero, -1f, MakeHit(), m_weapon, m_ammoItem);
        }
        // A thrown weapon leaves the hand and the inventory (one of a stack).
        if (m_consumeItem)
        {
            if (m_weapon.m_stack > 1) m_character.GetInventory().RemoveOneItem(m_weapon);
            else
            {
                m_character.UnequipItem(m_weapon, false);
                m_character.GetInventory().RemoveItem(m_weapon);
            }
        }
    }

    private HitData MakeHit()
    {
        HitData hit = new();
        hit.m_damage = m_weapon.GetDamage();
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
        hit.m_damage.Modify(m_damageMultiplier * GetLevelDamageFactor());
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_itemLevel = (short)m_weapon.m_quality;
        hit.m_skillLevel = m_character.GetSkillFactor(hit.m_skill) * 100f;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        return hit;
    }

    // Hits every other character in reach and within the swing's angle in front.
    public void DoMeleeAttack()
    {
        Vector3 center = m_character.transform.position + Vector3.up * m_attackHeight;
        bool hitAny = false;
        // Only characters are tested here, by distance and angle. The game casts against
        // colliders, so trees, rocks and other destructibles are hit as well, and it scales damage
        // by the random skill factor.
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (!target || target == m_character || target.IsDead()) continue;
            Vector3 to = target.GetCenterPoint() - center;
            if (to.magnitude > m_attackRange + target.GetRadius()) continue;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            if (flat.sqrMagnitude > 0.0001f && Vector3.Angle(m_character.transform.forward, flat) > m_attackAngle * 0.5f) continue;
            HitData hit = MakeHit();
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = to.normalized;
            Skills.SkillType skill = hit.m_skill;
            m_character.GetSEMan().ModifyAttack(skill, ref hit);
            target.Damage(hit);
            m_weapon.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.identity, null);
            m_hitEffect.Create(hit.m_point, Quaternion.identity, null);
            hitAny = true;
        }
        if (hitAny) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }

    // Shots: the weapon's projectile (or its ammo's), sped by the draw (the ammo's own speed on top), spread by the accuracy; the ammo is used up.
    public void FireProjectileBurst()
    {
        GameObject prefab = m_ammoItem != null && m_ammoItem.m_shared.m_attack.m_attackProjectile ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (!prefab) return;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        float pct = m_bowDraw ? m_attackDrawPercentage : 1f;
        // All m_projectiles shots leave at once, and m_projectileBursts is not used here. The game
        // fires that many volleys, spaced in time.
        for (int i = 0; i < m_projectiles; i++)
        {
            float spread = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, pct);
            Vector3 dir = Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * Quaternion.LookRotation(aimDir) * Vector3.forward;
            if (m_launchAngle != 0f) dir = Quaternion.AngleAxis(m_launchAngle, Vector3.Cross(dir, Vector3.up).normalized) * dir;
            float speed = Mathf.Lerp(m_projectileVelMin, m_projectileVel, pct) + (m_ammoItem != null ? m_ammoItem.m_shared.m_attack.m_projectileVel : 0f);
            HitData hit = MakeHit();
            hit.m_ranged = true;
            Skills.SkillType skill = hit.m_skill;
            m_character.GetSEMan().ModifyAttack(skill, ref hit);
            GameObject shot = Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(dir));
            shot.GetComponent<IProjectile>()?.Setup(m_character, dir * speed, -1f, hit, m_weapon, m_ammoItem);
        }
        if (m_ammoItem != null && m_ammoItem != m_weapon) m_character.GetInventory().RemoveOneItem(m_ammoItem);
        if (m_requiresReload) m_character.ResetLoadedWeapon();
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
    }

    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform origin = GetAttackOrigin(), self = m_character.transform;
        spawnPoint = origin.position + self.up * m_attackHeight + self.forward * m_attackRange + self.right * m_attackOffset;
        aimDir = m_character.GetAimDir(spawnPoint);
        if (m_useCharacterFacing)
        {
            Vector3 forward = Vector3.forward;
            if (m_useCharacterFacingYAim) forward.y = aimDir.y;
            aimDir = self.TransformDirection(forward);
        }
    }

    public Transform GetAttackOrigin()
    {
        Transform joint = string.IsNullOrEmpty(m_attackOriginJoint) ? null : Utils.FindChild(m_character.transform, m_attackOriginJoint);
        return joint ? joint : m_character.transform;
    }
}
