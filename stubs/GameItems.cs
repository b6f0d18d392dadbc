// Stand-in for the game Valheim (assembly_valheim), which can't be had here: items, inventory,
// recipes, attacks and hits. Plain bodies; where the plug-in patches across a call, the call is
// made as the game makes it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new();
    public ItemData m_itemData = new();

    public void Awake() => s_instances.Add(this);
    public void OnDestroy() => s_instances.Remove(this);

    /// <summary>A new drop gets its own item data rather than the prefab's.</summary>
    public static void OnCreateNew(GameObject go)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop) drop.m_itemData = drop.m_itemData.Clone();
    }

    public void SetStack(int stack) => m_itemData.m_stack = stack;

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Legs = 11,
            TwoHandedWeapon = 14, Torch, Shoulder = 17, Tool = 19, Utility = 18, Trinket = 24
        }

        public SharedData m_shared = new();
        public GameObject m_dropPrefab;
        public int m_stack = 1, m_quality = 1, m_variant;
        public float m_durability = 100f;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons[m_variant];

        public float GetWeaponLoadingTime() => m_shared.m_attack.m_requiresReload ? m_shared.m_attack.m_reloadTime : 1f;

        /// <summary>
        /// Only the name, armor and movement are written, and the quality, crafting, world level
        /// and stack arguments are ignored; the game's tooltip uses them and shows far more.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
        {
            var sb = new StringBuilder(item.m_shared.m_name);
            if (item.m_shared.m_armor > 0f) sb.Append("\nArmor: ").Append(item.m_shared.m_armor);
            if (item.m_shared.m_movementModifier != 0f) sb.Append("\nMovement: ").Append(item.m_shared.m_movementModifier * 100f).Append('%');
            return sb.ToString();
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public Skills.SkillType m_skillType;
            public float m_weight = 1f, m_armor, m_armorPerLevel, m_movementModifier, m_eitrRegenModifier;
            public float m_blockPower, m_timedBlockBonus = 1f, m_perfectBlockAdrenaline;
            public float m_durabilityDrain = 1f;
            public int m_maxStackSize = 1;
            public string m_ammoType = "";
            public Attack m_attack = new(), m_secondaryAttack = new();
        }
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new();
    public int m_width = 8, m_height = 4;

    /// <summary>Stacks onto items of the same name first; false when the rest finds no free slot.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == data.m_shared.m_name))
        {
            int add = Mathf.Max(0, (int)Mathf.Min(amount, data.m_shared.m_maxStackSize - item.m_stack));
            item.m_stack += add;
            amount -= add;
        }
        while (amount > 0)
        {
            // Items here have no grid positions, so room is only the count of stacks against width
            // times height; the game places each item in a grid slot.
            if (m_inventory.Count >= m_width * m_height) return false;
            ItemDrop.ItemData item = data.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = (int)Mathf.Min(amount, data.m_shared.m_maxStackSize);
            amount -= item.m_stack;
            m_inventory.Add(item);
        }
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = (int)Mathf.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);
    public ItemDrop.ItemData GetAmmoItem(string ammoName) => m_inventory.Find(i => i.m_shared.m_ammoType == ammoName && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    public void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(go => go.name == name);
    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) =>
        m_items.Find(go => go.GetComponent<ItemDrop>()?.m_itemData.m_shared == shared);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public Skills.SkillType m_craftingSkill = Skills.SkillType.Crafting;
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Plant : MonoBehaviour { }

public class InventoryGui : MonoBehaviour
{
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;

    /// <summary>Crafts the selected recipe, or upgrades the selected item by a quality level, and pays for it.</summary>
    public void DoCrafting(Player player)
    {
        // No check is made here that the player holds the resources or has room, which the game
        // makes before crafting.
        if (m_craftRecipe == null) return;
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (m_craftUpgradeItem != null) m_craftUpgradeItem.m_quality = quality;
        else player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount);
        player.ConsumeResources(m_craftRecipe.m_resources, quality);
        player.RaiseSkill(m_craftRecipe.m_craftingStation ? m_craftRecipe.m_craftingStation.m_craftingSkill : Skills.SkillType.Crafting);
    }
}

public class ZSyncAnimation { }
public class VisEquipment { }

/// <summary>Drives the character's animation each physics step.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    public Animator m_animator = new();
    public Character m_character;

    public void CustomFixedUpdate(float fixedDeltaTime) => m_animator.speed = 1f;
}

public class Attack
{
    public string m_attackAnimation = "";
    public bool m_requiresReload;
    public float m_reloadTime = 2f, m_attackStamina = 20f, m_attackEitr;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent,
        VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack,
        float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        if (m_attackEitr > 0f && !character.TryUseEitr(m_attackEitr)) return false;
        // The game refuses the attack when stamina runs short; this stub only subtracts it, so
        // stamina can go negative.
        character.m_stamina -= GetAttackStamina();
        return true;
    }

    public float GetAttackStamina() => m_attackStamina;

    /// <summary>Takes one of the weapon's ammo from the attacker's inventory.</summary>
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ammoItem = m_character.GetInventory().GetAmmoItem(m_weapon.m_shared.m_ammoType);
        if (ammoItem == null) return false;
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        return true;
    }

    private void WearWeapon() => m_weapon.m_durability -= m_weapon.m_shared.m_durabilityDrain;
    public void DoMeleeAttack() => WearWeapon();
    public void DoAreaAttack() => WearWeapon();
    public void ProjectileAttackTriggered() => WearWeapon();
    public void DoNonAttack() => WearWeapon();
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalElementalDamage() => m_fire + m_frost + m_lightning;
        public float GetTotalBlockableDamage() => GetTotalPhysicalDamage() + GetTotalElementalDamage() + m_poison + m_spirit;
        public float GetTotalDamage() => m_damage + m_chop + m_pickaxe + GetTotalBlockableDamage();
        public float GetTotalStaggerDamage() => GetTotalPhysicalDamage() + m_lightning;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        private static float Apply(float damage, float ac) =>
            ac < damage / 2f ? damage - ac : Mathf.Clamp01(damage / (ac * 4f)) * damage;

        public void ApplyArmor(float ac)
        {
            float total = GetTotalBlockableDamage();
            if (ac <= 0f || total <= 0f) return;
            Modify(Apply(total, ac) / total);
        }
    }

    public DamageTypes m_damage;
    public HitType m_hitType = HitType.EnemyHit;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_dir, m_point;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);
    public Character GetAttacker() => Character.s_characters.Find(c => c.GetZDOID() == m_attacker);
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    /// <summary>Takes the blocked amount off the blockable damage, each type in its share.</summary>
    public void BlockDamage(float damage)
    {
        float total = GetTotalBlockableDamage();
        if (total <= 0f) return;
        float keep = Mathf.Max(0f, total - damage) / total;
        m_damage.m_blunt *= keep; m_damage.m_slash *= keep; m_damage.m_pierce *= keep; m_damage.m_fire *= keep;
        m_damage.m_frost *= keep; m_damage.m_lightning *= keep; m_damage.m_poison *= keep; m_damage.m_spirit *= keep;
    }

    private static float Multiplier(DamageModifier mod) => mod switch
    {
        DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.SlightlyResistant => 0.75f,
        DamageModifier.Weak => 1.5f, DamageModifier.VeryWeak => 2f, DamageModifier.SlightlyWeak => 1.25f,
        DamageModifier.Immune or DamageModifier.Ignore => 0f, _ => 1f
    };

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        // Always Normal in this stub; the game reports the modifier that most changed the hit.
        significantModifier = DamageModifier.Normal;
        m_damage.m_blunt *= Multiplier(modifiers.m_blunt);
        m_damage.m_slash *= Multiplier(modifiers.m_slash);
        m_damage.m_pierce *= Multiplier(modifiers.m_pierce);
        m_damage.m_chop *= Multiplier(modifiers.m_chop);
        m_damage.m_pickaxe *= Multiplier(modifiers.m_pickaxe);
        m_damage.m_fire *= Multiplier(modifiers.m_fire);
        m_damage.m_frost *= Multiplier(modifiers.m_frost);
        m_damage.m_lightning *= Multiplier(modifiers.m_lightning);
        m_damage.m_poison *= Multiplier(modifiers.m_poison);
        m_damage.m_spirit *= Multiplier(modifiers.m_spirit);
    }
}

/// <summary>The game's network package: values written in order and read back in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void SetPos(int pos) => m_stream.Position = pos;
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
}
