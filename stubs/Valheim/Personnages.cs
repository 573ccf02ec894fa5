// Stand-in for the game's characters (Character, Humanoid, Player, BaseAI, MonsterAI, Tameable,
// Procreation, CharacterDrop, ZSyncAnimation, CharacterAnimEvent, VisEquipment, Ragdoll) and for
// the game's session (Game, PlayerProfile), written from what the mod calls; plain rules only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.Players;
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public bool m_tamed;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected CharacterAnimEvent m_animEvent;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected Vector3 m_currentVel;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    protected bool m_walk;
    protected bool m_dead;
    protected float m_staggerTimer;
    protected HitData m_lastHit;
    protected int m_level = 1;
    protected Vector3 m_rootMotion;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = m_animator != null ? m_animator.GetComponent<CharacterAnimEvent>() : null;
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        if (m_nview != null && m_nview.GetZDO() != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            if (m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f) SetMaxHealth(m_health);
            if (m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) SetHealth(m_health);
            if (m_tamed) SetTamed(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Start() { }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void FixedUpdate()
    {
        if (m_dead || m_nview == null || !m_nview.IsValid()) return;
        float dt = Time.fixedDeltaTime;
        m_seman.Update(dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        UpdateMotion(dt);
    }

    /// <summary>The movement of one step: the move direction becomes the walk velocity, the body's
    /// velocity starts from it and the status effects modify it, then root motion is added.</summary>
    protected virtual void UpdateMotion(float dt)
    {
        float vitesse = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        if (this is Player joueur && joueur.InMinorActionSlowdown()) vitesse *= 0.5f;
        Vector3 vel = m_moveDir * vitesse;
        m_currentVel = vel;
        m_seman.ModifyWalkVelocity(ref vel);
        // An attack's animation carries the body forward (root motion, as a velocity).
        m_rootMotion = InAttack() ? transform.forward * 2f : Vector3.zero;
        AddRootMotion(ref vel);
        transform.position += vel * dt;
        // Nothing holds a body up: off the ground and not rising, it falls back to it.
        if (vel.y <= 0f && transform.position.y > Physics.Sol) transform.position = new Vector3(transform.position.x, Mathf.Max(Physics.Sol, transform.position.y - 10f * dt), transform.position.z);
        if (m_moveDir.sqrMagnitude > 0.01f) m_lookDir = m_moveDir.normalized;
        if (m_zanim != null)
        {
            Vector3 local = transform.InverseTransformDirection(m_currentVel);
            m_zanim.SetFloat(Character.s_forwardSpeed, local.z);
            m_zanim.SetFloat(Character.s_turnSpeed, 0f);
        }
    }

    public static readonly int s_forwardSpeed = Animator.StringToHash("forward_speed");
    public static readonly int s_turnSpeed = Animator.StringToHash("turn_speed");

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void AddRootMotion(ref Vector3 vel) { vel += m_rootMotion; }

    /// <summary>The local player takes the keys unless a menu, the store or a text input holds them.</summary>
    protected bool TakeInput()
    {
        return this == Player.m_localPlayer && !InventoryGui.IsVisible() && !Menu.IsVisible() && !StoreGui.IsVisible() && !Console.IsVisible()
            && !TextInput.IsVisible() && !Minimap.InTextInput() && !(Chat.instance != null && Chat.instance.HasFocus());
    }

    public static List<Character> GetAllCharacters() { return s_characters.Where(c => c && !c.m_dead).ToList(); }

    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public SEMan GetSEMan() { return m_seman; }
    public virtual bool IsPlayer() { return false; }
    public bool IsBoss() { return m_boss; }
    public virtual bool IsDead() { return m_dead; }
    public bool IsTamed() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed; }
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        m_nview?.GetZDO()?.Set(ZDOVars.s_tamed, tamed);
    }
    public int GetLevel() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level) : m_level; }
    public void SetLevel(int level)
    {
        m_level = level;
        m_nview?.GetZDO()?.Set(ZDOVars.s_level, level);
        SetMaxHealth(GetMaxHealthBase() * level);
        SetHealth(GetMaxHealth());
    }
    public float GetHealth() { return m_nview?.GetZDO()?.GetFloat(ZDOVars.s_health, m_health) ?? m_health; }
    public void SetHealth(float health) { m_nview?.GetZDO()?.Set(ZDOVars.s_health, Mathf.Min(health, GetMaxHealth())); }
    public float GetMaxHealth() { return m_nview?.GetZDO()?.GetFloat(ZDOVars.s_maxHealth, m_health) ?? m_health; }
    public void SetMaxHealth(float health) { m_nview?.GetZDO()?.Set(ZDOVars.s_maxHealth, health); }
    public float GetMaxHealthBase() { return m_health; }
    public float GetHealthPercentage() { return GetHealth() / GetMaxHealth(); }
    /// <summary>
    /// showText is ignored here. In the game, healing with it set shows a floating heal number over
    /// the character.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        if (hp > 0f && !m_dead) SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }
    public virtual string GetHoverName() { return Localization.instance.Localize(m_name); }
    public virtual string GetHoverText() { return GetHoverName(); }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up * (GetHeight() * 0.5f); }
    /// <summary>
    /// Radius and height are fixed here at 0.5 and 1.8 for every body, so GetCenterPoint is always
    /// 0.9 above the feet. In the game both are read from the character's capsule collider.
    /// </summary>
    public float GetRadius() { return 0.5f; }
    public float GetHeight() { return 1.8f; }
    public Vector3 GetLookDir() { return m_lookDir; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public virtual bool IsOnGround() { return transform.position.y <= Physics.Sol + 0.05f; }
    /// <summary>
    /// Swimming is always false in this stub, so every check on it passes as if on land. In the
    /// game it follows how deep the character stands in water.
    /// </summary>
    public bool IsSwimming() { return false; }
    public bool IsRunning() { return m_run && m_moveDir.sqrMagnitude > 0.01f; }
    public bool IsEncumbered() { return false; }
    public bool IsTeleporting() { return false; }
    public virtual bool IsAttached() { return false; }
    public virtual void AttachStop() { }
    public virtual bool InAttack() { return false; }
    public bool IsStaggering() { return m_staggerTimer > 0f; }
    public void Stagger(Vector3 forceDirection) { m_staggerTimer = 1f; }
    public bool InCutscene() { return false; }
    /// <summary>
    /// Noise is dropped here, so no AI ever hears the character. In the game this raises the
    /// character's noise range, which monsters use to notice it.
    /// </summary>
    public void AddNoise(float range) { }
    public GameObject GetVisual() { return transform.Find("Visual")?.gameObject; }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public virtual bool HaveStamina(float amount = 0f) { return true; }
    public virtual void UseStamina(float stamina) { }
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual float GetSkillLevel(Skills.SkillType skill) { return 0f; }

    /// <summary>Damage reaches the character through its RPC, as over the network.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || GetHealth() <= 0f) return;
        // A dodgeable blow misses a player while the dodge keeps her out of reach.
        if (hit.m_dodgeable && this is Player joueur && joueur.IsDodgeInvincible()) return;
        m_lastHit = hit;
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman.ModifyDamageMods(ref mods);
        hit.m_damage.Apply(mods);
        float degats = hit.GetTotalDamage();
        if (hit.m_pushForce > 0f && hit.m_dir != Vector3.zero) transform.position += hit.m_dir.normalized * (hit.m_pushForce * 0.01f);
        if (degats * hit.m_staggerMultiplier > GetMaxHealth() * 0.4f) Stagger(hit.m_dir);
        SetHealth(GetHealth() - degats);
        if (GetHealth() <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation, transform);
        GetComponent<CharacterDrop>()?.OnDeath();
        ZNetScene.instance?.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_consumeItemEffects = new EffectList();
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected Attack m_currentAttack;
    protected float m_finAttaque;
    protected float m_finActionMineure;

    public Inventory GetInventory() { return m_inventory; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        // Only weapons and shields, torches and tools take a hand slot here. Any other equipable
        // item is just flagged as equipped. The game also gives armour and utility items their own
        // slots and handles two-handed weapons, none of which this stub does.
        if (item.IsWeapon()) { if (m_rightItem != null) m_rightItem.m_equipped = false; m_rightItem = item; }
        else if (item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool) { if (m_leftItem != null) m_leftItem.m_equipped = false; m_leftItem = item; }
        item.m_equipped = true;
        if (triggerEquipEffects) m_finActionMineure = Time.time + 0.5f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) UnequipItem(item, false);
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && item.m_equipped; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        if (item.m_dropPrefab != null) ItemDrop.DropItem(item, amount, transform.position + transform.forward, Quaternion.identity);
        item.m_stack -= amount;
        if (item.m_stack <= 0) inventory.RemoveItem(item);
        return true;
    }

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_rightItem != null) { ItemDrop.ItemData d = m_rightItem; UnequipItem(d, false); m_hiddenRightItem = d; }
        if (!onlyRightHand && m_leftItem != null) { ItemDrop.ItemData g = m_leftItem; UnequipItem(g, false); m_hiddenLeftItem = g; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_hiddenRightItem != null) { EquipItem(m_hiddenRightItem, false); m_hiddenRightItem = null; }
        if (!onlyRightHand && m_hiddenLeftItem != null) { EquipItem(m_hiddenLeftItem, false); m_hiddenLeftItem = null; }
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory = inventory ?? m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && this is Player p) { p.ConsumeItem(inventory, item, true); return; }
        if (!item.IsEquipable()) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    /// <summary>Starts the current weapon's attack (or secondary attack); it lasts a moment.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || this is Player joueur && joueur.InMinorAction()) return false;
        ItemDrop.ItemData arme = GetCurrentWeapon();
        if (arme == null) return false;
        Attack attaque = secondaryAttack ? arme.m_shared.m_secondaryAttack : arme.m_shared.m_attack;
        if (attaque == null) return false;
        if (!HaveStamina(attaque.m_attackStamina)) return false;
        UseStamina(attaque.m_attackStamina);
        m_currentAttack = attaque;
        m_finAttaque = Time.time + attaque.m_attackDuree;
        m_zanim?.SetTrigger(attaque.m_attackAnimation);
        return true;
    }
    public override bool InAttack() { return m_currentAttack != null && Time.time < m_finAttaque; }
}

/// <summary>The game's saved character: its name, custom data and skills outlive the player object.</summary>
public class PlayerProfile
{
    public string m_playerName = "Viking";
    public long m_playerID = 1L;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Dictionary<Skills.SkillType, (float niveau, float accumulateur)> m_skills = new Dictionary<Skills.SkillType, (float, float)>();
    public PlayerProfile(string name) { m_playerName = name; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public EffectList m_dodgeEffects = new EffectList();
    public float m_maxStamina = 100f;
    public float m_dodgeStaminaUsage = 10f;
    public bool m_autoRun;
    public string m_nomJoueur = "Viking";
    public long m_playerID = 1L;
    private bool m_crouchToggled;
    private Ragdoll m_ragdoll;
    private float m_stamina = 100f;
    private float m_finEsquive;
    private Skills m_skills;
    private CraftingStation m_currentStation;
    private readonly List<Food> m_foods = new List<Food>();

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public bool CanEatAgain() { return m_time < m_item.m_shared.m_foodBurnTime / 2f; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() { return s_players.Where(p => p).ToList(); }
    public static Player GetPlayer(long playerID) { return s_players.FirstOrDefault(p => p && p.m_playerID == playerID); }
    public override bool IsPlayer() { return true; }
    public string GetPlayerName() { return m_nomJoueur; }
    public long GetPlayerID() { return m_playerID; }
    /// <summary>What the player was told (its own peer's HUD); the local player's also reach this HUD.</summary>
    public readonly List<string> Recus = new List<string>();
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Recus.Add(msg);
        if (this == m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }
    public Skills GetSkills() { return m_skills; }
    public override float GetSkillLevel(Skills.SkillType skill) { return m_skills != null ? m_skills.GetSkillLevel(skill) : 0f; }
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills?.RaiseSkill(skill, value); }
    public override bool HaveStamina(float amount = 0f) { return m_stamina >= amount; }
    public override void UseStamina(float stamina) { m_stamina = Mathf.Max(0f, m_stamina - stamina); }
    public float GetStamina() { return m_stamina; }
    public float GetDodgeStaminaUse() { return m_dodgeStaminaUsage; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }
    public Heightmap.Biome GetCurrentBiome() { return EnvMan.Biome; }
    public List<Food> GetFoods() { return m_foods; }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_dead) return;
        float dt = Time.fixedDeltaTime;
        foreach (Food f in m_foods.ToList())
        {
            f.m_time -= dt;
            if (f.m_time <= 0f) m_foods.Remove(f);
        }
        // Running or sneaking while moving costs stamina, through the effects' modifiers; stamina
        // comes back only while none is spent. Health comes back at its rate times the effects'.
        float cout = 0f;
        if (IsRunning()) { float baseCout = 10f * dt; cout = baseCout; m_seman.ModifyRunStaminaDrain(baseCout, ref cout); }
        else if (IsCrouching() && m_moveDir.sqrMagnitude > 0.01f) { float baseCout = 5f * dt; cout = baseCout; m_seman.ModifySneakStaminaUsage(baseCout, ref cout); }
        if (cout > 0f) UseStamina(cout);
        else if (!InAttack() && !InDodge()) m_stamina = Mathf.Min(m_maxStamina, m_stamina + 6f * dt);
        float regen = 1f;
        m_seman.ModifyHealthRegen(ref regen);
        Heal(0.5f * regen * dt);
    }

    /// <summary>The frame's input: move direction, attacks, block, jump, crouch, run and dodge.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir;
        m_run = run;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
        if (dodge && IsOnGround() && !InAttack() && !InMinorAction() && HaveStamina(m_dodgeStaminaUsage))
        {
            UseStamina(m_dodgeStaminaUsage);
            m_finEsquive = Time.time + 0.6f;
        }
        if (jump && IsOnGround()) transform.position += Vector3.up * 0.01f;
        m_blocking = blockHold;
    }
    private bool m_blocking;
    public bool IsBlocking() { return m_blocking; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCrouching() { return m_crouchToggled; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InDodge() { return Time.time < m_finEsquive; }
    /// <summary>
    /// The dodge and its invincibility share one 0.6 s timer here. In the game, animation events
    /// open and close invincibility, so it covers only part of the dodge.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsDodgeInvincible() { return Time.time < m_finEsquive; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InMinorAction() { return Time.time < m_finActionMineure; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InMinorActionSlowdown() { return Time.time < m_finActionMineure; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetHoverText() { return GetPlayerName(); }
    public override string GetHoverName() { return GetPlayerName(); }

    /// <summary>Calls Interact on the interactable found in the object's parents.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        Interactable cible = go != null ? go.GetComponentInParent<Interactable>() : null;
        return cible != null && cible.Interact(this, hold, alt);
    }

    /// <summary>
    /// showMessages is ignored here, so a refused meal tells the player nothing. In the game, a
    /// refusal with showMessages set shows a message to the player.
    /// </summary>
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        return m_foods.Count < 3 && !m_foods.Any(f => f.m_item.m_shared.m_name == item.m_shared.m_name && !f.CanEatAgain());
    }
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f) return false;
        m_foods.RemoveAll(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        m_foods.Add(new Food { m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name, m_item = item, m_time = item.m_shared.m_foodBurnTime, m_health = item.m_shared.m_food, m_stamina = item.m_shared.m_foodStamina });
        return true;
    }

    /// <summary>Eats or drinks one of the item: its status effect goes on, its food is eaten.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item.m_shared.m_food > 0f && !(CanEat(item, false) && EatFood(item))) return false;
        inventory.RemoveOneItem(item);
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        m_finActionMineure = Time.time + 0.5f;
        return true;
    }

    /// <summary>A loaded character puts its equipped items on again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipInventoryItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().Where(i => i.m_equipped).ToList()) EquipItem(item, false);
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetAllItems().FirstOrDefault(i => i.m_gridPos.y == 0 && i.m_gridPos.x == index - 1);
        if (item != null) UseItem(null, item, false);
    }

    /// <summary>
    /// The player is moved at once here, and distantTeleport is ignored. In the game, a teleport
    /// puts the player into a teleporting state and moves them only after the target area has
    /// loaded.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    /// <summary>
    /// Death here only plays effects, clears status effects and saves skills to the profile
    /// unchanged. The game also leaves a tombstone holding the inventory and lowers the skills as a
    /// death penalty.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
        CreateDeathEffects();
        m_seman.RemoveAllStatusEffects();
        Game.instance?.Mort(this);
        ZNetScene.instance?.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDeathEffects()
    {
        foreach (GameObject effet in m_deathEffects.Create(transform.position, transform.rotation, transform))
        {
            Ragdoll r = effet.GetComponent<Ragdoll>();
            if (r != null) m_ragdoll = r;
        }
    }

    /// <summary>Loads the profile: its custom data is the player's, its skills are kept.</summary>
    public void Load(PlayerProfile profil)
    {
        m_customData = profil.m_customData;
        m_nomJoueur = profil.m_playerName;
        m_playerID = profil.m_playerID;
        m_skills?.Load(profil.m_skills);
        EquipInventoryItems();
    }
}

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> BaseAIInstances = new List<BaseAI>();
    protected Character m_character;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        BaseAIInstances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }
    protected virtual void OnDestroy() { BaseAIInstances.Remove(this); }

    protected virtual void Update()
    {
        if (m_nview != null && m_nview.IsValid()) UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool UpdateAI(float dt) { return true; }

    /// <summary>Moves the character away from a place.</summary>
    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 d = m_character.transform.position - from;
        d.y = 0f;
        m_character.SetMoveDir(d.normalized);
        m_character.SetRun(true);
        return true;
    }

    /// <summary>Hostility by faction: tamed creatures side with the players.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }
}

public class MonsterAI : BaseAI
{
    private GameObject m_follow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        if (m_follow != null && m_character != null)
        {
            Vector3 d = m_follow.transform.position - m_character.transform.position;
            d.y = 0f;
            m_character.SetMoveDir(d.magnitude > 3f ? d.normalized : Vector3.zero);
        }
        else if (m_character != null) m_character.SetMoveDir(Vector3.zero);
        return true;
    }
    public void MakeTame()
    {
        m_character.SetTamed(true);
    }
    public void SetFollowTarget(GameObject go) { m_follow = go; }
    public GameObject GetFollowTarget() { return m_follow; }
}

public class Tameable : MonoBehaviour, Interactable
{
    public float m_fedDuration = 600f;
    private ZNetView m_nview;
    private double m_nourri = double.MinValue;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool IsHungry() { return ZNet.instance.GetTimeSeconds() - m_nourri > m_fedDuration; }
    /// <summary>The animal has eaten: it is fed for m_fedDuration seconds.</summary>
    public void OnConsumedItem(ItemDrop item) { m_nourri = ZNet.instance.GetTimeSeconds(); }
    /// <summary>
    /// Interacting here only reports whether the creature is tamed and changes nothing. In the
    /// game, using a tamed animal toggles whether it follows the user.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) { return GetComponent<Character>()?.IsTamed() ?? false; }
}

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public EffectList m_birthEffects = new EffectList();
    public EffectList m_loveEffects = new EffectList();
    private ZNetView m_nview;
    private Character m_character;
    private Tameable m_tameable;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        if (m_nview != null && m_nview.IsValid()) InvokeRepetee();
    }
    private void InvokeRepetee() { Invoke("Procreate", m_updateInterval); }

    /// <summary>The game's own mating of two tamed creatures: love points, then offspring.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        Invoke("Procreate", m_updateInterval);
        if (!m_nview.IsValid() || !ReadyForProcreation()) return;
        Character partenaire = Character.GetAllCharacters().FirstOrDefault(c => c != m_character && c.IsTamed()
            && Utils.GetPrefabName(c.gameObject) == Utils.GetPrefabName(gameObject) && Vector3.Distance(c.transform.position, transform.position) < m_partnerCheckRange);
        if (partenaire == null) return;
        int points = m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints) + 1;
        m_loveEffects.Create(transform.position, transform.rotation, null);
        if (points < m_requiredLovePoints)
        {
            m_nview.GetZDO().Set(ZDOVars.s_lovePoints, points);
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_lovePoints, 0);
        GameObject petit = Object.Instantiate(m_offspring, transform.position - transform.forward * m_spawnOffset, Quaternion.identity);
        petit.GetComponent<Character>()?.SetTamed(true);
        m_birthEffects.Create(petit.transform.position, Quaternion.identity, null);
    }

    public bool ReadyForProcreation()
    {
        return m_character != null && m_character.IsTamed() && (m_tameable == null || !m_tameable.IsHungry());
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    /// <summary>Rolls each entry and drops the items at the character's place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int nombre = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax);
            ItemDrop modele = d.m_prefab.GetComponent<ItemDrop>();
            if (nombre <= 0) continue;
            if (modele != null)
            {
                ItemDrop lache = Object.Instantiate(d.m_prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity).GetComponent<ItemDrop>();
                lache.m_itemData.m_stack = nombre;
            }
            else
            {
                for (int i = 0; i < nombre; i++) Object.Instantiate(d.m_prefab, transform.position, Quaternion.identity);
            }
        }
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() { m_animator = GetComponentInChildren<Animator>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFloat(int hash, float value) { if (m_animator != null) m_animator.SetFloat(hash, value); }
    public void SetFloat(string name, float value) { SetFloat(Animator.StringToHash(name), value); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
}

public class CharacterAnimEvent : MonoBehaviour { }

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
}

public class Ragdoll : MonoBehaviour
{
    public Vector3 m_vitesse;
    /// <summary>
    /// Only the velocity is kept here. In the game, the hue, saturation and value recolour the
    /// ragdoll, and a given CharacterDrop drops its items when the ragdoll is removed.
    /// </summary>
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        m_vitesse = velocity;
    }
}

/// <summary>The session: spawns the local player from the profile, and again after death.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    public PlayerProfile m_profile = new PlayerProfile("Viking");

    private void Awake() { instance = this; }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        Player joueur = Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = joueur;
        joueur.Load(m_profile);
        return joueur;
    }

    internal void Mort(Player joueur)
    {
        if (joueur.GetSkills() == null) return;
        foreach (Skills.Skill s in joueur.GetSkills().GetSkillList()) m_profile.m_skills[s.m_info.m_skill] = (s.m_level, s.m_accumulator);
    }
}
