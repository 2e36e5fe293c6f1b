// Stand-in for the game: projectiles (flying by velocity and gravity, hitting what they sweep through or the ground) and area effects (Aoe).
using System.Collections.Generic;
using UnityEngine;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public float m_gravity, m_drag, m_ttl = 4f, m_rayRadius, m_stayTTL = 20f;
    public float m_rotateVisual, m_rotateVisualY, m_rotateVisualZ;
    public GameObject m_visual, m_hideOnHit;
    public bool m_respawnItemOnHit, m_stayAfterHitStatic, m_stayAfterHitDynamic, m_attachToClosestBone;
    public EffectList m_hitEffects = new();

    public Vector3 m_vel;
    public Character m_owner;
    public HitData m_damage;
    public ItemDrop.ItemData m_spawnItem, m_ammo;
    public float m_hitNoise, m_stayTimer;
    public bool m_didHit;
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        m_damage = hitData;
        m_spawnItem = item;
        m_ammo = ammo;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    // One step of flight: gravity and drag, then a sweep for anything in the way, else the ground.
    public void FixedUpdate()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (m_didHit)
        {
            m_stayTimer += dt;
            if (m_stayTimer >= m_stayTTL) Remove();
            return;
        }
        if (m_visual) m_visual.transform.Rotate(m_rotateVisual * dt, m_rotateVisualY * dt, m_rotateVisualZ * dt, Space.Self);
        Vector3 from = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel *= Mathf.Max(0f, 1f - m_drag * dt);
        Vector3 step = m_vel * dt;
        float length = step.magnitude;
        if (length > 0f)
        {
            List<RaycastHit> hits = new(Physics.SphereCastAll(from, Mathf.Max(0.01f, m_rayRadius), step / length, length));
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                if (!hit.collider || hit.collider.transform.IsChildOf(transform) || (m_owner && hit.collider.transform.IsChildOf(m_owner.transform))) continue;
                OnHit(hit.collider, hit.point, false, hit.normal);
                if (m_didHit) return;
            }
            Vector3 to = from + step;
            if (ZoneSystem.instance && ZoneSystem.instance.GetGroundHeight(to, out float ground) && to.y <= ground)
            {
                OnHit(null, new Vector3(to.x, ground, to.z), false, Vector3.up);
                return;
            }
            transform.position = to;
            transform.rotation = Quaternion.LookRotation(step);
        }
        m_ttl -= dt;
        if (m_ttl <= 0f) Remove();
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        // The water flag is never read here, unlike the game's Projectile, which plays separate
        // effects when it strikes water.
        if (m_didHit) return;
        GameObject hitObject = collider ? FindHitObject(collider) : null;
        IDestructible destructible = hitObject ? hitObject.GetComponent<IDestructible>() : null;
        if (destructible != null)
        {
            if (!IsValidTarget(destructible)) return;
            if (m_damage != null)
            {
                HitData hit = m_damage.Clone();
                hit.m_point = hitPoint;
                hit.m_dir = m_vel.normalized;
                destructible.Damage(hit);
            }
        }
        m_didHit = true;
        transform.position = hitPoint;
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_respawnItemOnHit) SpawnOnHit(hitObject, collider);
        if (m_hideOnHit) m_hideOnHit.SetActive(false);
        bool stay = destructible == null ? m_stayAfterHitStatic : m_stayAfterHitDynamic;
        if (!stay || m_stayTTL <= 0f || m_hideOnHit == gameObject) Remove();
    }

    // The thrown item comes back into the world where the projectile struck.
    public void SpawnOnHit(GameObject go, Collider collider)
    {
        if (m_spawnItem == null || !m_spawnItem.m_dropPrefab) return;
        ItemDrop.DropItem(m_spawnItem, 0, transform.position + Vector3.up * 0.1f, transform.rotation);
        m_spawnItem = null;
    }

    public bool IsValidTarget(IDestructible destructible)
    {
        if (destructible is not Character c) return true;
        return c != m_owner && !c.IsDead() && (!m_owner || BaseAI.IsEnemy(m_owner, c));
    }

    public static GameObject FindHitObject(Collider collider)
    {
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view ? view.gameObject : collider.gameObject;
    }

    private void Remove()
    {
        if (m_nview && m_nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

// Hits the characters within its radius once it is active, again every hit interval, until its time is up.
public class Aoe : MonoBehaviour, IProjectile
{
    public string m_name = "", m_statusEffect = "";
    public bool m_useAttackSettings = true, m_hitEnemy = true, m_hitFriendly = true, m_hitOwner, m_hitSame, m_hitParent = true, m_hitCharacters = true, m_hitProps = true, m_hitTerrain, m_placeOnGround, m_attachToCaster;
    public HitData.DamageTypes m_damage, m_damagePerLevel;
    public float m_radius = 4f, m_ttl = 4f, m_hitInterval = 1f, m_activationDelay, m_chainStartChance, m_attackForce;
    public int m_multiSpawnMin, m_multiSpawnMax;
    public Skills.SkillType m_skill;
    public EffectList m_initiateEffect = new(), m_hitEffects = new();

    public Character m_owner;
    public ItemDrop.ItemData m_itemData;
    public int m_level = 1;
    public float m_time, m_hitTimer;

    private void Start() => m_initiateEffect.Create(transform.position, transform.rotation);

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_itemData = item;
        m_level = item?.m_quality ?? 1;
        if (m_useAttackSettings && hitData != null)
        {
            m_damage = hitData.m_damage;
            m_skill = hitData.m_skill;
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        m_time += dt;
        if (m_time >= m_activationDelay)
        {
            m_hitTimer -= dt;
            if (m_hitTimer <= 0f)
            {
                m_hitTimer = m_hitInterval > 0f ? m_hitInterval : float.MaxValue;
                CheckHits();
            }
        }
        if (m_time <= m_ttl) return;
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    private void CheckHits()
    {
        // Only characters are hit here, and m_hitProps, m_hitTerrain, m_hitSame and m_hitParent
        // are never read, unlike the game's Aoe, which also damages destructible objects found in
        // its radius.
        if (!m_hitCharacters) return;
        HitData.DamageTypes damage = m_damage;
        damage.Add(m_damagePerLevel, Mathf.Max(0, m_level - 1));
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (!c || c.IsDead() || Vector3.Distance(c.GetCenterPoint(), transform.position) > m_radius + c.GetRadius()) continue;
            if (c == m_owner ? !m_hitOwner : (!m_owner || BaseAI.IsEnemy(m_owner, c)) ? !m_hitEnemy : !m_hitFriendly) continue;
            HitData hit = new()
            {
                m_damage = damage, m_point = c.GetCenterPoint(), m_dir = (c.transform.position - transform.position).normalized, m_pushForce = m_attackForce, m_skill = m_skill,
                m_hitType = m_owner && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
                m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode(),
            };
            hit.SetAttacker(m_owner);
            c.Damage(hit);
            m_hitEffects.Create(hit.m_point, Quaternion.identity);
        }
    }
}
