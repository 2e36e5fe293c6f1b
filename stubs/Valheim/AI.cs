// Stand-in for the game: creature behaviour (BaseAI, MonsterAI: spawn time, alert, sight, follow and flee), loot (CharacterDrop), taming, breeding and growing up.
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public EffectList m_alertedEffects = new();
    public float m_viewRange = 30f;
    public GameObject m_followTarget;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, (ZNet.instance ? ZNet.instance.GetTime() : new DateTime(2000, 1, 1)).Ticks);
    }

    // The owner thinks for the creature.
    protected virtual void Update()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_character && !m_character.IsDead()) UpdateAI(Time.deltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        if (m_followTarget) Follow(m_followTarget, dt);
        return true;
    }

    public TimeSpan GetTimeSinceSpawned()
    {
        long ticks = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) : 0L;
        return ticks == 0L || !ZNet.instance ? TimeSpan.Zero : ZNet.instance.GetTime() - new DateTime(ticks);
    }

    public bool IsAlerted() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_alert);
    public void Alert() => SetAlerted(true);

    public void SetAlerted(bool alert)
    {
        if (IsAlerted() == alert || !m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_alert, alert);
        if (alert) m_alertedEffects.Create(transform.position, Quaternion.identity);
    }

    public virtual void OnDamaged(float damage, Character attacker) => Alert();
    public bool IsEventCreature() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_eventCreature);
    public GameObject GetFollowTarget() => m_followTarget;
    public void SetFollowTarget(GameObject go) => m_followTarget = go;

    // Runs straight away from the point.
    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        MoveTowards(away.sqrMagnitude > 0.0001f ? away.normalized : transform.forward, true, dt);
        return true;
    }

    protected void Follow(GameObject go, float dt)
    {
        Vector3 to = go.transform.position - transform.position;
        to.y = 0f;
        float distance = to.magnitude;
        if (distance > 3f) MoveTowards(to / distance, distance > 10f, dt);
    }

    protected void MoveTowards(Vector3 dir, bool run, float dt)
    {
        if (!m_character) return;
        // This stub moves the transform directly every frame. In the game the AI only sets the
        // character's move direction and run flag, and the character's own physics does the
        // moving.
        transform.position += dir * ((run ? m_character.m_runSpeed : m_character.m_walkSpeed) * dt);
        transform.rotation = Quaternion.LookRotation(dir);
    }

    // Different sides are enemies; a tamed creature is on the players' side.
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        // Two players are never enemies in this stub, because both map to the same faction. The
        // game makes two players enemies when both have PvP switched on.
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction, fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }
}

// A monster notices the closest enemy in sight (and becomes alerted), and anyone who hurts it.
public class MonsterAI : BaseAI
{
    public Character m_targetCreature;

    public override bool UpdateAI(float dt)
    {
        if (!m_targetCreature || m_targetCreature.IsDead())
        {
            m_targetCreature = FindEnemy();
            if (m_targetCreature) Alert();
        }
        return base.UpdateAI(dt);
    }

    private Character FindEnemy()
    {
        Character closest = null;
        float best = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            // Only the distance against m_viewRange is checked here. The game's monster also needs
            // the target within its view angle and in line of sight.
            float d = c && !c.IsDead() && IsEnemy(m_character, c) ? Vector3.Distance(c.transform.position, transform.position) : float.MaxValue;
            if (d < best) { best = d; closest = c; }
        }
        return closest;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        if (attacker && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
        Alert();
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new();
    public Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    // What drops, by chance; a creature with stars drops twice as much for each.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> drops = new();
        int level = m_character ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (!drop.m_prefab || Random.value > drop.m_chance) continue;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount = (int)(amount * Mathf.Pow(2f, level - 1));
            if (amount > 0) drops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return drops;
    }

    public void OnDeath() => DropItems(GenerateDropList(), transform.position + Vector3.up * 0.5f, 0.5f);

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> pair in drops)
        {
            for (int left = pair.Value; left > 0;)
            {
                Vector3 at = centerPos + new Vector3(Random.Range(-dropArea, dropArea), 0f, Random.Range(-dropArea, dropArea));
                ItemDrop drop = UnityEngine.Object.Instantiate(pair.Key, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).GetComponent<ItemDrop>();
                if (!drop) break;
                drop.m_itemData.m_stack = Mathf.Min(left, Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize));
                left -= drop.m_itemData.m_stack;
                drop.Save();
            }
        }
    }
}

public class Tameable : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName) : "";
    public void SetName(string name) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamedName, name); }

    // A tamed creature with a name of its own goes by it; otherwise by its kind's name.
    public string GetHoverName()
    {
        string text = GetText();
        return m_character.IsTamed() && text.Length > 0 ? text : Localization.instance.Localize(m_character.m_name);
    }
}

// Breeding: the offspring comes into the world with the parent's level and side.
public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    public void Procreate()
    {
        // This stub spawns the offspring at once on every call. The game's Procreation first waits
        // out a pregnancy and checks for a partner and for how many creatures are already near.
        if (!m_offspring || !m_character) return;
        Character child = Instantiate(m_offspring, transform.position - transform.forward, transform.rotation).GetComponent<Character>();
        if (!child) return;
        child.SetTamed(m_character.IsTamed());
        child.SetLevel(m_character.GetLevel());
    }
}

// A youngster grows into the grown prefab once it has lived m_growTime seconds, keeping its level and side.
public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    private float m_nextCheck;

    private void Update()
    {
        if (Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 1f;
        GrowUpdate();
    }

    public void GrowUpdate()
    {
        ZNetView view = GetComponent<ZNetView>();
        BaseAI ai = GetComponent<BaseAI>();
        if (!m_grownPrefab || !view || !view.IsValid() || !view.IsOwner() || !ai || ai.GetTimeSinceSpawned().TotalSeconds < m_growTime) return;
        Character self = GetComponent<Character>(), grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (grown && self)
        {
            grown.SetTamed(self.IsTamed());
            grown.SetLevel(self.GetLevel());
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}
