// Stand-in for the game: the Player, with its controls, stamina, skills, queued equip actions (minor actions), bow draw, crouch and custom data.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public string m_progressText = "";
        public float m_time, m_duration;
        public string m_animation = "";
        public EffectList m_startEffect;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public static int s_crouching = ZSyncAnimation.GetHash("crouching");
    public static int s_animatorTagCrouch = ZSyncAnimation.GetHash("crouch");

    public string m_playerName = "Stranger";
    public float m_maxStamina = 100f, m_stamina = 100f, m_runStaminaDrain = 10f;
    public Dictionary<string, string> m_customData = new();
    public List<MinorActionData> m_actionQueue = new();
    public string m_actionAnimation;
    public float m_queuedAttackTimer, m_queuedSecondAttackTimer;
    public ItemDrop.ItemData m_weaponLoaded;
    public bool m_crouchToggled;
    public Skills m_skills = new();
    public CraftingStation m_currentStation;
    public HashSet<string> m_shownTutorials = new();

    protected override void Awake()
    {
        base.Awake();
        // Fresh containers per player, not the prefab's.
        m_customData = new Dictionary<string, string>(m_customData);
        m_actionQueue = new List<MinorActionData>();
        m_skills = new Skills();
        m_shownTutorials = new HashSet<string>();
        m_stamina = m_maxStamina;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void OnSpawned() => m_localPlayer = this;

    // One frame of the player: the local player's input, running, crouch, attacks, the action queue, then the attack itself.
    protected override void Update()
    {
        float dt = Time.deltaTime;
        if (this == m_localPlayer && TakeInput())
            SetControls(ZInput.GetButton("Forward") ? transform.forward : Vector3.zero, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
                ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"), ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"),
                false, ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), false, false);
        if (this == m_localPlayer && TakeInput() && ZInput.GetButtonDown("Hide"))
        {
            if (m_hiddenRightItem != null || m_hiddenLeftItem != null) ShowHandItems(false, true);
            else HideHandItems(false, true);
        }
        m_running = CheckRun(m_moveDir, dt);
        float speed = m_running ? m_runSpeed : m_crouchToggled ? m_crouchSpeed : m_speed;
        if (InMinorActionSlowdown()) speed = m_walkSpeed;
        transform.position += m_moveDir * (speed * dt);
        UpdateCrouch(dt);
        PlayerAttackInput(dt);
        UpdateActionQueue(dt);
        base.Update();
    }

    protected virtual void LateUpdate()
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().SetPosition(transform.position);
    }

    /// <summary>
    /// Only jump, autoRun and dodge are dropped here, and the block press is unused too (only
    /// blockHold sets m_blocking), whereas the game's SetControls acts on them by jumping, dodging
    /// and toggling auto-run; crouch is treated as a toggle press, so passing true on two calls in
    /// a row leaves m_crouchToggled as it was.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        m_attack = attack;
        m_attackHold = attackHold;
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = blockHold;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        m_run = run;
    }

    // Sprinting needs stamina and a direction, and calls off the queued actions.
    public bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_run || moveDir.magnitude < 0.1f || m_crouchToggled || !HaveStamina()) return false;
        if (m_actionQueue.Count > 0) ClearActionQueue();
        UseStamina(m_runStaminaDrain * dt);
        return true;
    }

    // The crouch shows unless an attack or a bow draw stands the player up.
    public void UpdateCrouch(float dt)
    {
        if (m_zanim) m_zanim.SetBool(s_crouching, m_crouchToggled && !InAttack() && !IsDrawingBow());
    }

    // Presses are queued for a moment, so one made just before an attack ends still starts the next.
    public void PlayerAttackInput(float dt)
    {
        if (InPlaceMode()) return;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_bowDraw) UpdateAttackBowDraw(weapon, dt);
        else if (m_attack)
        {
            m_queuedAttackTimer = 0.5f;
            m_queuedSecondAttackTimer = 0f;
        }
        if (m_secondaryAttack)
        {
            m_queuedSecondAttackTimer = 0.5f;
            m_queuedAttackTimer = 0f;
        }
        m_queuedAttackTimer -= dt;
        m_queuedSecondAttackTimer -= dt;
        if (m_queuedAttackTimer > 0f && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
    }

    // Holding attack draws the bow; letting go shoots. A draw that was called off (time below 0) waits for the button to be let go.
    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        string state = weapon.m_shared.m_attack.m_drawAnimationState;
        if (m_blocking || InMinorAction() || IsDead())
        {
            if (m_attackDrawTime > 0f && m_zanim && !string.IsNullOrEmpty(state)) m_zanim.SetBool(state, false);
            m_attackDrawTime = -1f;
            return;
        }
        if (m_attackDrawTime < 0f)
        {
            if (!m_attackHold) m_attackDrawTime = 0f;
            return;
        }
        if (m_attackHold)
        {
            if (m_attackDrawTime == 0f && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && GetAmmoItem() == null)
            {
                Message(MessageHud.MessageType.Center, "$msg_outof " + weapon.m_shared.m_ammoType);
                m_attackDrawTime = -1f;
                return;
            }
            m_attackDrawTime += dt;
            if (m_zanim && !string.IsNullOrEmpty(state)) m_zanim.SetBool(state, true);
            if (GetAttackDrawPercentage() >= 1f) UseStamina(weapon.GetDrawStaminaDrain() * dt);
        }
        else if (m_attackDrawTime > 0f)
        {
            if (m_zanim && !string.IsNullOrEmpty(state)) m_zanim.SetBool(state, false);
            StartAttack(null, false);
            m_attackDrawTime = 0f;
        }
    }

    public override bool InAttack() => base.InAttack();
    public override bool InMinorAction() => m_actionQueue.Count > 0;

    public bool InMinorActionSlowdown() => m_actionQueue.Count > 0 &&
        m_actionQueue[0].m_type is MinorActionData.ActionType.Equip or MinorActionData.ActionType.Unequip;

    public override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) QueueUnequipAction(item);
        else QueueEquipAction(item);
        return true;
    }

    public void QueueEquipAction(ItemDrop.ItemData item) => Queue(item, MinorActionData.ActionType.Equip, "$hud_equipping ");
    public void QueueUnequipAction(ItemDrop.ItemData item) => Queue(item, MinorActionData.ActionType.Unequip, "$hud_unequipping ");

    public void QueueReloadAction(ItemDrop.ItemData weapon)
    {
        if (m_actionQueue.Exists(a => a.m_type == MinorActionData.ActionType.Reload)) return;
        m_actionQueue.Add(new MinorActionData { m_item = weapon, m_type = MinorActionData.ActionType.Reload, m_duration = weapon.m_shared.m_attack.m_reloadTime, m_progressText = "$hud_reloading " + weapon.m_shared.m_name, m_animation = "reload" });
    }

    private void Queue(ItemDrop.ItemData item, MinorActionData.ActionType type, string text)
    {
        if (item == null) return;
        if (IsEquipActionQueued(item))
        {
            RemoveEquipAction(item);
            return;
        }
        if (item.m_shared.m_equipDuration <= 0f)
        {
            if (type == MinorActionData.ActionType.Equip) EquipItem(item);
            else UnequipItem(item);
            return;
        }
        m_actionQueue.Add(new MinorActionData { m_item = item, m_type = type, m_duration = item.m_shared.m_equipDuration, m_progressText = text + item.m_shared.m_name, m_animation = "equipping", m_startEffect = m_equipStartEffects });
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_actionQueue.Exists(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);
    public void RemoveEquipAction(ItemDrop.ItemData item) => m_actionQueue.RemoveAll(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);

    public override void ClearActionQueue()
    {
        m_actionQueue.Clear();
        EndActionAnimation();
    }

    private void EndActionAnimation()
    {
        if (m_actionAnimation == null) return;
        if (m_zanim) m_zanim.SetBool(m_actionAnimation, false);
        m_actionAnimation = null;
    }

    // The first queued action runs for its duration, then is done.
    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        if (action.m_time == 0f)
        {
            if (!string.IsNullOrEmpty(action.m_animation))
            {
                if (m_zanim) m_zanim.SetBool(action.m_animation, true);
                m_actionAnimation = action.m_animation;
            }
            action.m_startEffect?.Create(transform.position, Quaternion.identity);
        }
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        EndActionAnimation();
        switch (action.m_type)
        {
            case MinorActionData.ActionType.Equip: EquipItem(action.m_item); break;
            case MinorActionData.ActionType.Unequip: UnequipItem(action.m_item); break;
            default: SetWeaponLoaded(action.m_item); break;
        }
    }

    public override bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();
    public void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_weaponLoaded = weapon;
    public override void ResetLoadedWeapon() => m_weaponLoaded = null;

    // Stamina: used and checked, not refilled by itself.
    public override bool HaveStamina(float amount = 0f) => m_stamina > 0f && m_stamina >= amount;
    public override void UseStamina(float stamina) => m_stamina = Mathf.Clamp(m_stamina - stamina, 0f, m_maxStamina);
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;

    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public override float GetRandomSkillFactor(Skills.SkillType skill) => Random.Range(Mathf.Lerp(0.4f, 1f, GetSkillFactor(skill)), 1f);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public override bool IsPlayer() => true;
    /// <summary>
    /// Only being the local player and alive are checked here, unlike the game, whose TakeInput
    /// also refuses input while chat, menus or the inventory screen are open, so this stub keeps
    /// taking input in those states.
    /// </summary>
    public override bool TakeInput() => this == m_localPlayer && !IsDead();

    // A player who dies stays where it fell.
    public override void OnDeath()
    {
        // Only the dead flag and the draw time change here; the game's OnDeath also leaves a
        // tombstone holding the inventory and lowers the player's skills.
        m_dead = true;
        m_attackDrawTime = 0f;
    }

    public string GetPlayerName() => m_playerName;
    public static List<Player> GetAllPlayers() => s_players;
    public static bool IsPlayerInRange(Vector3 point, float range) => s_players.Exists(p => p && Vector3.Distance(p.transform.position, point) < range);

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player p in s_players)
        {
            float d = p ? Vector3.Distance(p.transform.position, point) : float.MaxValue;
            if (d < best) { best = d; closest = p; }
        }
        return closest;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);

    public void ShowTutorial(string name, bool force = false)
    {
        if (!force && HaveSeenTutorial(name)) return;
        m_shownTutorials.Add(name);
        if (Tutorial.instance) Tutorial.instance.ShowText(name, force);
    }

    // Crafting: recipes without a station anywhere, the others at their station.
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>
    /// Recipes are filtered only by being enabled, having an item and matching the current
    /// station's name, unlike the game, which also leaves out recipes the player has not learned
    /// yet.
    /// </summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (!ObjectDB.instance) return;
        foreach (Recipe r in ObjectDB.instance.m_recipes)
            if (r && r.m_enabled && r.m_item && (!r.m_craftingStation || (m_currentStation && r.m_craftingStation.m_name == m_currentStation.m_name)))
                available.Add(r);
    }

    public bool HaveRequirements(Recipe recipe, int qualityLevel) =>
        System.Array.TrueForAll(recipe.m_resources, r => !r.m_resItem || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel));

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel));
    }

    // Custom data is what a character keeps between sessions.
    public void Save(ZPackage pkg)
    {
        // Only the custom data is written, as a count followed by key and value pairs, unlike the
        // game, whose Save also stores the character's health, stamina, inventory, known recipes
        // and more; Load must read back in this same order.
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_customData[pkg.ReadString()] = pkg.ReadString();
    }
}
