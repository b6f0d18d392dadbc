// Stand-in for the game Valheim (assembly_valheim), which can't be had here: its characters, the
// local player and the skills. Plain bodies, public as in the publicized assembly; where the
// plug-in patches across a call, the call is made as the game makes it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID z && Equals(z);
    public override int GetHashCode() => (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class Character : MonoBehaviour
{
    private static uint s_nextID = 1;
    public static readonly List<Character> s_characters = new();

    public ZDOID m_zdoid;
    public SEMan m_seman;
    public float m_health = 100f, m_maxHealth = 100f;
    public float m_eitr, m_stamina = 100f;
    public float m_swimSpeed = 2f, m_crouchSpeed = 2f, m_speed = 4f;
    public float m_staggerDamageFactor = 0.4f, m_staggerDamage;
    public bool m_staggering, m_crouching, m_swimming, m_onGround = true, m_dead, m_tamed;
    public Vector3 m_moveDir, m_currentVel;
    public HitData.DamageModifiers m_damageModifiers;

    public virtual void Awake()
    {
        m_zdoid = new ZDOID(1, s_nextID++);
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    public void OnDestroy() => s_characters.Remove(this);

    public ZDOID GetZDOID() => m_zdoid;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public bool IsCrouching() => m_crouching;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;
    public bool IsStaggering() => m_staggering;
    public bool IsTamed() => m_tamed;
    public virtual bool IsEncumbered() => false;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public float GetHealthPercentage() => m_health / m_maxHealth;
    /// <summary>
    /// The showText argument is ignored here; the game can show the healed amount when it is set.
    /// </summary>
    public void Heal(float hp, bool showText = true) => m_health = Mathf.Min(m_maxHealth, m_health + hp);
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public virtual bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public virtual void UseEitr(float eitr) => m_eitr -= eitr;
    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;

    public bool TryUseEitr(float eitrUse = 0f)
    {
        if (!HaveEitr(eitrUse)) return false;
        UseEitr(eitrUse);
        return true;
    }

    public void UpdateSwimming(float dt)
    {
        if (IsSwimming()) m_currentVel = m_moveDir * m_swimSpeed;
    }

    public void UpdateWalking(float dt)
    {
        m_currentVel = m_moveDir * (IsCrouching() ? m_crouchSpeed : m_speed);
    }

    public float GetStaggerTreshold() => GetMaxHealth() * m_staggerDamageFactor;

    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < GetStaggerTreshold()) return;
        m_staggerDamage = 0f;
        // Nothing in this stub clears the flag or lets stagger damage fade, unlike the game, where
        // the stagger ends and the damage decays over time.
        m_staggering = true;
    }

    /// <summary>A hit sent to this character, which its owner takes in RPC_Damage.</summary>
    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        if (this is Humanoid h && h.IsBlocking()) h.BlockAttack(hit, hit.GetAttacker());
        // Staggered creatures take double damage.
        if (IsStaggering() && !IsPlayer()) hit.ApplyModifier(2f);
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        if (!IsPlayer() && Game.m_worldLevel > 0) hit.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
        AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir);
        ApplyDamage(hit, true, true, mod);
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) m_dead = true;
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem,
        m_shoulderItem, m_utilityItem, m_trinketItem;
    public ItemDrop.ItemData m_unarmedWeapon;
    public Attack m_currentAttack;
    public bool m_blocking;
    /// <summary>Seconds since the shield went up; -1 while it is down.</summary>
    public float m_blockTimer = -1f;
    public Inventory m_inventory = new();

    public Inventory GetInventory() => m_inventory;
    public bool IsBlocking() => m_blocking;
    public bool InAttack() => m_currentAttack != null;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedWeapon;
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        bool parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer != -1f && m_blockTimer < 0.25f;
        float power = blocker.m_shared.m_blockPower * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        hit.BlockDamage(Mathf.Min(hit.GetTotalBlockableDamage(), power));
        blocker.m_durability -= blocker.m_shared.m_durabilityDrain;
        if (parry && this is Player p) p.AddAdrenaline(blocker.m_shared.m_perfectBlockAdrenaline);
        return true;
    }

    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt) =>
        item.m_durability -= item.m_shared.m_durabilityDrain * dt;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new();
    public float[] m_equipmentModifierValues = new float[10];
    public float m_adrenaline, m_perfectDodgeAdrenaline = 5f;
    public float m_staminaRegenTimer, m_staminaRegenDelay = 1f;
    public float m_maxCarryWeight = 300f;
    public float m_foodUpdateTimer;
    public List<Food> m_foods = new();
    public int m_comfortLevel = 1;
    public bool m_attached, m_riding, m_debugFly, m_teleporting;
    public Ship m_controlledShip;
    public Piece m_selectedPiece;
    public CraftingStation m_currentStation;
    private Skills m_skills;

    public class Food
    {
        public string m_name;
        public float m_time;
    }

    public override bool IsPlayer() => true;
    public Skills GetSkills() => m_skills ??= GetComponent<Skills>();
    public override float GetSkillFactor(Skills.SkillType skill) => GetSkills().GetSkillFactor(skill);
    public float GetSkillLevel(Skills.SkillType skill) => GetSkills().GetSkillLevel(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => GetSkills().RaiseSkill(skill, value);
    public bool IsAttached() => m_attached;
    public bool IsRiding() => m_riding;
    public bool InDebugFlyMode() => m_debugFly;
    public bool IsTeleporting() => m_teleporting;
    public Ship GetControlledShip() => m_controlledShip;
    public Piece GetSelectedPiece() => m_selectedPiece;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public void AddStamina(float v) => m_stamina += v;
    public void AddAdrenaline(float v) => m_adrenaline += v;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > GetMaxCarryWeight();
    /// <summary>
    /// The game sends this over the network when another client owns the player; here
    /// RPC_UseStamina always runs directly.
    /// </summary>
    public void UseStamina(float v) => RPC_UseStamina(0L, v);

    /// <summary>
    /// Only adds the text to MessageHud.Shown and ignores type, amount and icon; the game shows the
    /// message on its HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        MessageHud.Shown.Add(msg);

    public IEnumerable<ItemDrop.ItemData> GetEquipment() =>
        new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem }
            .Where(i => i != null);

    /// <summary>Sums the equipped items' modifiers; index 0 is movement.</summary>
    public void UpdateModifiers()
    {
        m_equipmentModifierValues = new float[10];
        foreach (ItemDrop.ItemData item in GetEquipment())
            m_equipmentModifierValues[0] += item.m_shared.m_movementModifier;
    }

    public float GetEquipmentEitrRegenModifier() => GetEquipment().Sum(i => i.m_shared.m_eitrRegenModifier);

    /// <summary>
    /// Only moves by the current velocity; the game's FixedUpdate runs the whole player update.
    /// </summary>
    public void FixedUpdate()
    {
        transform.position += m_currentVel * Time.fixedDeltaTime;
    }

    public void RPC_UseStamina(long sender, float v)
    {
        // The game holds stamina at zero here; this stub lets it go negative.
        m_stamina -= v;
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    /// <summary>A perfect dodge: a hit that lands while rolling.</summary>
    public void RPC_HitWhileDodging(long sender)
    {
        AddAdrenaline(m_perfectDodgeAdrenaline);
        RaiseSkill(Skills.SkillType.Dodge);
    }

    /// <summary>Places the selected piece, paying its resources and wearing the tool.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!takeInput || !m_selectedPiece) return;
        ConsumeResources(m_selectedPiece.m_resources, 0);
        if (m_rightItem != null) m_rightItem.m_durability -= m_rightItem.m_shared.m_durabilityDrain;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
            if (req.m_resItem)
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier);
    }

    /// <summary>Each food loses a second of its time for each second on the food timer.</summary>
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt * Game.m_foodRate;
        if (m_foodUpdateTimer < 1f && !forceUpdate) return;
        m_foodUpdateTimer -= 1f;
        // Foods whose time runs out stay in the list here; the game removes them.
        foreach (Food food in m_foods) food.m_time -= 1f;
    }

    public void DamageArmorDurability(HitData hit)
    {
        if (m_chestItem != null) m_chestItem.m_durability -= hit.GetTotalDamage() * 0.1f;
    }

    public void OnSkillLevelup(Skills.SkillType skill, float level) =>
        Message(MessageHud.MessageType.TopLeft, "Skill improved " + skill + " " + level);

    /// <summary>
    /// Writes only custom data and skills; the game's player save holds far more, such as a
    /// version, stats and inventory, so the two formats don't match.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        GetSkills().Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        GetSkills().Load(pkg);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106,
        Crafting = 107, Dodge = 108, Ride = 110, All = 999
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;
        public Skill(SkillDef info) => m_info = info;

        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;

        /// <summary>Adds experience; true when that makes a new level.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
    }

    public float m_DeathLowerFactor = 0.05f;
    public List<SkillDef> m_skills = Enum.GetValues(typeof(SkillType)).Cast<SkillType>()
        .Where(t => t != SkillType.None && t != SkillType.All)
        .Select(t => new SkillDef { m_skill = t, m_description = "$skill_" + t.ToString().ToLowerInvariant() + "_description" })
        .ToList();
    public Dictionary<SkillType, Skill> m_skillData = new();
    public Player m_player;

    public void Awake() => m_player = GetComponent<Player>();

    public static bool IsSkillValid(SkillType type) => Enum.IsDefined(typeof(SkillType), type);

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = m_skills.Find(d => d.m_skill == skillType);
        if (def == null) return null;
        return m_skillData[skillType] = new Skill(def);
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType)?.m_level ?? 0f;
    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        if (skill != null && skill.Raise(factor)) m_player.OnSkillLevelup(skillType, skill.m_level);
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        bool all = name.ToLowerInvariant() == "all";
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (type == SkillType.None || type == SkillType.All || !all && type.ToString().ToLowerInvariant() != name.ToLowerInvariant())
                continue;
            Skill skill = GetSkill(type);
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            if (showMessage) m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + type + ": " + (int)skill.m_level);
            Console.instance?.Print("Skill " + type + " = " + skill.m_level);
            if (!all) return;
        }
        if (!all) Console.instance?.Print("Skill not found " + name);
    }

    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * m_DeathLowerFactor;
            skill.m_accumulator = 0f;
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> kv in m_skillData)
        {
            pkg.Write((int)kv.Key);
            pkg.Write(kv.Value.m_level);
            pkg.Write(kv.Value.m_accumulator);
        }
    }

    /// <summary>Keeps only the skills the game knows.</summary>
    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle(), accumulator = pkg.ReadSingle();
            if (!IsSkillValid(type) || GetSkill(type) is not Skill skill) continue;
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}

/// <summary>The status effects of one character; the modifiers pass through the effects it has (none here).</summary>
public class SEMan
{
    public Character m_character;
    public SEMan(Character character) => m_character = character;
    public void ModifyStaminaRegen(ref float staminaMultiplier) { }
    public void ModifyStealth(float baseStealth, ref float stealth) { }
    public void ModifyFallDamage(float baseDamage, ref float damage) { }
}

public class StatusEffect
{
    public Character m_character;
    public float m_ttl;
}

public class SE_Rested : StatusEffect
{
    public float m_baseTTL = 300f, m_TTLPerComfortLevel = 60f;

    public void UpdateTTL()
    {
        int comfort = m_character is Player p ? p.m_comfortLevel : 1;
        m_ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
    }
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static readonly List<string> Shown = new();
}

public class Game
{
    public static Game instance = new();
    public static float m_foodRate = 1f;
    public static int m_worldLevel;
    public float m_worldLevelEnemyBaseAC = 10f;
}
