// Stand-in for the game's items and data (ObjectDB, ItemDrop and its ItemData, Inventory, Recipe,
// Piece.Requirement, CraftingStation, EffectList, Attack, HitData, StatusEffect, SE_Stats, SEMan,
// Skills, Localization), written from what the mod calls; plain rules, no game balance.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = other.m_items.ToList();
        m_recipes = other.m_recipes.ToList();
        m_StatusEffects = other.m_StatusEffects.ToList();
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) { return GetItemPrefab(name.GetStableHashCode()); }
    public GameObject GetItemPrefab(int hash) { return m_itemByHash.TryGetValue(hash, out GameObject p) ? p : null; }
    public StatusEffect GetStatusEffect(int nameHash) { return m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash); }
}

public class ItemDrop : MonoBehaviour, Interactable
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, AttachAtgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }

        public int m_stack = 1;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime = 1800f;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_attackStatusEffect;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public float m_blockPower = 10f;
            public bool m_useDurability;
            public GameObject m_spawnOnHit;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
        }

        public ItemData Clone()
        {
            ItemData copie = (ItemData)MemberwiseClone();
            return copie;
        }
        public Sprite GetIcon() { return m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null; }
        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.Bow || t == ItemType.Torch || t == ItemType.TwoHandedWeaponLeft;
        }
        /// <summary>
        /// Here every type but Material, Consumable, Trophy and Misc counts as equipable, so None,
        /// Customization, Fish and AmmoNonEquipable do too, which the game does not equip.
        /// </summary>
        public bool IsEquipable() { return m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Misc; }
    }

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) : null;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player joueur) || !joueur.GetInventory().AddItem(m_itemData.Clone())) return false;
        ZNetScene.instance?.Destroy(gameObject);
        return true;
    }

    /// <summary>Drops a copy of the item's prefab at a place.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool AddItem(ItemDrop.ItemData item)
    {
        // Unlike the game, there is no grid, weight or slot limit, and this always returns true.
        // An item merges only into the first partial stack of the same name, and only when that
        // stack can take all of it; otherwise it goes in whole as a new entry, even past
        // m_maxStackSize. With Resin at 45 of 50, adding 10 gives 55 > 50, so a new entry of 10 is
        // added and the 45 stays, where the game would fill the stack to 50 and put 5 in a new
        // slot.
        ItemDrop.ItemData pile = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && i.m_stack < i.m_shared.m_maxStackSize && !i.m_equipped);
        if (pile != null && pile.m_stack + item.m_stack <= pile.m_shared.m_maxStackSize)
        {
            pile.m_stack += item.m_stack;
            return true;
        }
        m_inventory.Add(item);
        return true;
    }
    /// <summary>Adds amount items of a prefab, as stacks.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        // The whole amount becomes a single entry, so 25 MeadHealthMinor, whose stack size is 10,
        // make one entry of 25 rather than the game's three stacks.
        item.m_stack = amount;
        AddItem(item);
        return item;
    }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public int CountItems(string name) { return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }
    public bool RemoveItem(ItemDrop.ItemData item) { return m_inventory.Remove(item); }
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int pris = Math.Min(i.m_stack, amount);
            i.m_stack -= pris;
            amount -= pris;
            if (i.m_stack <= 0) m_inventory.Remove(i);
            if (amount <= 0) return;
        }
    }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public List<ItemDrop.ItemData> GetEquippedItems() { return m_inventory.Where(i => i.m_equipped).ToList(); }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public string m_name = "";

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    /// <summary>A copy of each enabled effect prefab at the place, under the parent if given.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID source = default(ZDOID))
    {
        List<GameObject> crees = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            go.transform.localScale = go.transform.localScale * scale;
            crees.Add(go);
        }
        return crees.ToArray();
    }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackAngle = 90f;
    public string m_attackOriginJoint = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackDuree = 0.6f;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_trailStartEffect = new EffectList();

    public Attack Clone() { return (Attack)MemberwiseClone(); }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Flags]
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512, Physical = 31, Elemental = 224 }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        /// <summary>Each type of damage is weighed by the receiver's modifier for it.</summary>
        public void Apply(DamageModifiers m)
        {
            m_blunt *= Facteur(m.m_blunt); m_slash *= Facteur(m.m_slash); m_pierce *= Facteur(m.m_pierce); m_chop *= Facteur(m.m_chop); m_pickaxe *= Facteur(m.m_pickaxe);
            m_fire *= Facteur(m.m_fire); m_frost *= Facteur(m.m_frost); m_lightning *= Facteur(m.m_lightning); m_poison *= Facteur(m.m_poison); m_spirit *= Facteur(m.m_spirit);
        }
    }

    /// <summary>What a modifier leaves of a damage: immune and ignore none, resistant half, weak half again.</summary>
    public static float Facteur(DamageModifier m)
    {
        switch (m)
        {
            case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            default: return 1f;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>The pairs' modifiers replace those they improve on, for each type they name.</summary>
        public void Apply(List<DamageModPair> mods)
        {
            foreach (DamageModPair p in mods)
            {
                Mieux(ref m_blunt, p, DamageType.Blunt); Mieux(ref m_slash, p, DamageType.Slash); Mieux(ref m_pierce, p, DamageType.Pierce);
                Mieux(ref m_chop, p, DamageType.Chop); Mieux(ref m_pickaxe, p, DamageType.Pickaxe); Mieux(ref m_fire, p, DamageType.Fire);
                Mieux(ref m_frost, p, DamageType.Frost); Mieux(ref m_lightning, p, DamageType.Lightning); Mieux(ref m_poison, p, DamageType.Poison);
                Mieux(ref m_spirit, p, DamageType.Spirit);
            }
        }
        private static void Mieux(ref DamageModifier actuel, DamageModPair p, DamageType type)
        {
            // A pair replaces the current modifier only when its factor lets through less damage.
            // So Weak or VeryWeak never replaces Normal here, while the game lets a weakness
            // override Normal. For example, a Normal blunt meeting a Weak blunt pair stays Normal,
            // with a factor of 1 rather than 1.5.
            if ((p.m_type & type) != 0 && Facteur(p.m_modifier) < Facteur(actuel)) actuel = p.m_modifier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public float m_backstabBonus = 1f;
    public ZDOID m_attacker;
    public bool m_dodgeable;

    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }
    public Character GetAttacker()
    {
        GameObject go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public float m_ttl;
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    [NonSerialized] public float m_time;
    [NonSerialized] public Character m_character;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }
    public StatusEffect Clone() { return Object.Instantiate(this); }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) m_character.Message(m_startMessageType, m_startMessage);
    }
    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character != null) m_character.Message(m_stopMessageType, m_stopMessage);
    }
    public virtual void ModifyWalkVelocity(ref Vector3 vel) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public float GetRemaningTime() { return m_ttl - m_time; }
    public void ResetTime() { m_time = 0f; }
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public Skills.SkillType m_modifyAttackSkill = Skills.SkillType.None;
    public float m_damageModifier = 1f;
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public Vector3 m_jumpModifier;
    public float m_noiseModifier;
    public float m_stealthModifier;
    public float m_sneakStaminaUseModifier;
    public float m_healthRegenMultiplier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    public override void ModifyWalkVelocity(ref Vector3 vel) { vel *= 1f + m_speedModifier; }
    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain) { drain += baseDrain * m_runStaminaDrainModifier; }
    public override void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { staminaUse += baseStaminaUse * m_sneakStaminaUseModifier; }
    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { modifiers.Apply(m_mods); }
}

/// <summary>A character's status effects: each frame they run, and those whose time has passed stop.</summary>
public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    private readonly Character character;
    private readonly List<StatusEffect> effets = new List<StatusEffect>();

    public SEMan(Character character) { this.character = character; }

    /// <summary>
    /// itemLevel, skillLevel and variant are ignored here, while the game passes the levels on to
    /// the effect.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect present = GetStatusEffect(statusEffect.NameHash());
        if (present != null)
        {
            if (resetTime) present.ResetTime();
            return present;
        }
        StatusEffect copie = statusEffect.Clone();
        copie.name = statusEffect.name;
        effets.Add(copie);
        copie.Setup(character);
        return copie;
    }
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        StatusEffect se = ObjectDB.instance?.GetStatusEffect(nameHash);
        return se != null ? AddStatusEffect(se, resetTime) : null;
    }
    /// <summary>
    /// quiet is ignored, so Stop still shows the stop message, which the game keeps silent when
    /// quiet is set.
    /// </summary>
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        effets.Remove(se);
        se.Stop();
        return true;
    }
    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in effets.ToList())
        {
            effets.Remove(se);
            se.Stop();
        }
    }
    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }
    public StatusEffect GetStatusEffect(int nameHash) { return effets.FirstOrDefault(s => s.NameHash() == nameHash); }

    public void Update(float dt)
    {
        foreach (StatusEffect se in effets.ToList())
        {
            if (!effets.Contains(se)) continue;
            se.UpdateStatusEffect(dt);
            if (se.IsDone() && effets.Remove(se)) se.Stop();
        }
    }
    public void ModifyWalkVelocity(ref Vector3 vel)
    {
        foreach (StatusEffect se in effets.ToList()) se.ModifyWalkVelocity(ref vel);
    }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
        foreach (StatusEffect se in effets.ToList()) se.ModifyRunStaminaDrain(baseDrain, ref drain);
    }
    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in effets) se.ModifySneakStaminaUsage(baseStaminaUse, ref staminaUse);
    }
    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect se in effets) se.ModifyHealthRegen(ref regenMultiplier);
    }
    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect se in effets) se.ModifyDamageMods(ref modifiers);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Ride = 110, Dodge = 113, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }
        private float GetNextLevelRequirement() { return Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f; }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) { return Enum.IsDefined(typeof(SkillType), type); }

    private Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill s)) return s;
        SkillDef def = m_skills.FirstOrDefault(d => d != null && d.m_skill == type) ?? new SkillDef { m_skill = type };
        return m_skillData[type] = new Skill(def);
    }

    public float GetSkillLevel(SkillType type) { return type == SkillType.None ? 0f : GetSkill(type).m_level; }
    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type != SkillType.None) GetSkill(type).Raise(factor);
    }
    public List<Skill> GetSkillList() { return m_skillData.Values.ToList(); }

    /// <summary>Keeps only the valid types of a loaded profile's skills.</summary>
    public void Load(Dictionary<SkillType, (float niveau, float accumulateur)> donnees)
    {
        m_skillData.Clear();
        foreach (KeyValuePair<SkillType, (float niveau, float accumulateur)> d in donnees)
        {
            if (!IsSkillValid(d.Key)) continue;
            Skill s = GetSkill(d.Key);
            s.m_level = d.Value.niveau;
            s.m_accumulator = d.Value.accumulateur;
        }
    }
}

/// <summary>The game's words by language: $tokens are looked up in the selected language's table.</summary>
public class Localization
{
    private static Localization moi;
    private string m_language = "English";
    private Dictionary<string, string> m_translations;

    /// <summary>The game's own words, per language (the host may add).</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> MotsDuJeu = new Dictionary<string, Dictionary<string, string>>();

    public static Localization instance
    {
        get
        {
            if (moi == null)
            {
                moi = new Localization();
                moi.SetupLanguage(PlayerPrefs.GetString("language", "English"));
            }
            return moi;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations = new Dictionary<string, string>();
        if (MotsDuJeu.TryGetValue(language, out Dictionary<string, string> mots) || MotsDuJeu.TryGetValue("English", out mots))
        {
            foreach (KeyValuePair<string, string> m in mots) m_translations[m.Key] = m.Value;
        }
        return true;
    }

    public string GetSelectedLanguage() { return m_language; }

    public void AddWord(string key, string value) { m_translations[key] = value; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // A token with no word becomes its bare key here, so $item_resin with no entry reads
        // item_resin, while the game shows the key in brackets, as [item_resin].
        return Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string mot) ? mot : m.Groups[1].Value);
    }
    public string Localize(string text, params string[] words)
    {
        string t = Localize(text);
        for (int i = 0; i < words.Length; i++) t = t.Replace("$" + (i + 1), Localize(words[i]));
        return t;
    }
}
