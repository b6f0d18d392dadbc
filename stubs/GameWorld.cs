// Stand-in for the game Valheim (assembly_valheim), which can't be had here: the world's trees,
// rocks, fish, crops, ships and projectiles, the console, the language and the skills dialog.
// Plain bodies; where the plug-in patches across a call, the call is made as the game makes it.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class DropTable
{
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
    }

    public List<DropData> m_drops = new();

    public List<GameObject> GetDropList()
    {
        // Every entry always drops exactly m_stackMin copies here, with no roll of chance or stack
        // size, unlike the game's drop table.
        var list = new List<GameObject>();
        foreach (DropData drop in m_drops)
            for (int i = 0; i < drop.m_stackMin; i++) list.Add(drop.m_item);
        return list;
    }

    /// <summary>Spawns the drops where the object stood, as each destroyed object does.</summary>
    public void DropAll(Transform at)
    {
        foreach (GameObject item in GetDropList()) Object.Instantiate(item, at.position, Quaternion.identity);
    }
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

public class TreeBase : MonoBehaviour
{
    public float m_health = 50f;
    public DropTable m_dropWhenDestroyed = new();

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= hit.m_damage.m_chop;
        if (m_health > 0f) return;
        m_dropWhenDestroyed.DropAll(transform);
        Destroy(gameObject);
    }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 50f;
    public DropTable m_dropWhenDestroyed = new();

    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit)
    {
        m_dropWhenDestroyed.DropAll(transform);
        Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public DropTable m_dropWhenDestroyed = new();

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        m_dropWhenDestroyed.DropAll(transform);
        Destroy(gameObject);
    }
}

public class MineRock : MonoBehaviour
{
    public float m_health = 50f;
    public DropTable m_dropItems = new();

    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        m_health -= hit.m_damage.m_pickaxe;
        if (m_health > 0f) return;
        m_dropItems.DropAll(transform);
        Destroy(gameObject);
    }
}

public class MineRock5 : MonoBehaviour
{
    public float m_health = 50f;
    public DropTable m_dropItems = new();

    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        m_health -= hit.m_damage.m_pickaxe;
        if (m_health > 0f) return false;
        m_dropItems.DropAll(transform);
        return true;
    }
}

public class FishingFloat : MonoBehaviour
{
    public float m_range = 10f;
    public bool m_inWater = true;
    public Fish m_catch;
    public Character m_owner;

    public bool IsInWater() => m_inWater;
    public Fish GetCatch() => m_catch;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo) =>
        m_owner = owner;
}

public class Fish : MonoBehaviour
{
    public FishingFloat m_waypointFF, m_failedBait;
    public float m_swimTimer, m_blockChange, m_waypointTime = 10f;

    /// <summary>Picks a new spot to swim to and waits there before the next change.</summary>
    public bool RandomizeWaypoint(bool canHook, float timeNow)
    {
        m_swimTimer = m_waypointTime;
        m_blockChange = timeNow + m_waypointTime;
        return true;
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1, m_bonusYieldAmount = 1;
    public Skills.SkillType m_pickRaiseSkill;
    public float m_maxLevelBonusChance = 0.25f;

    /// <summary>Picks: the bonus yield is rolled from the chance at the skill's level.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        int amount = m_amount;
        if (Random.value < m_maxLevelBonusChance * character.GetSkillFactor(m_pickRaiseSkill)) amount += m_bonusYieldAmount;
        character.GetInventory().AddItem(m_itemPrefab, amount);
        character.RaiseSkill(m_pickRaiseSkill);
        return true;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 1000f;
    public void RPC_Damage(long sender, HitData hit) => m_health -= hit.GetTotalDamage();
}

public class Ship : MonoBehaviour
{
    public float m_sailForceFactor = 0.1f, m_backwardForce = 1f, m_stearForce = 0.5f;
    public Rigidbody m_body;
    public bool m_owner = true;
    /// <summary>The forces of the last step: sail, backward, rudder.</summary>
    public Vector3 m_appliedForces;

    public bool IsOwner() => m_owner;

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_appliedForces = new Vector3(m_sailForceFactor, m_backwardForce, m_stearForce);
        m_body.linearVelocity += transform.forward * (m_sailForceFactor * fixedDeltaTime);
    }
}

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public Vector3 m_vel;
    public HitData m_originalHitData;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
    }
}

/// <summary>A cast that summons creatures, up to m_maxSpawned of each kind at once.</summary>
public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public int m_maxSpawned = 1;
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        StartCoroutine(Spawn());
    }

    // A coroutine, as in the game: the creatures come in its steps, after Setup has returned.
    public IEnumerator Spawn()
    {
        foreach (GameObject prefab in m_spawnPrefab)
        {
            if (Character.s_characters.Count(c => c.name == prefab.name && c.IsTamed()) >= m_maxSpawned) continue;
            Instantiate(prefab, m_owner.transform.position, Quaternion.identity).GetComponent<Character>().m_tamed = true;
            yield return null;
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    public void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(go => go.name == name);
}

public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> m_translations = new();

    public static void Initialize() => instance = new Localization();

    public void SetupLanguage(string language)
    {
        m_translations.Clear();
        foreach (Skills.SkillType type in System.Enum.GetValues(typeof(Skills.SkillType)))
            AddWord("skill_" + type.ToString().ToLowerInvariant(), type.ToString());
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces each $key with its words; unknown keys stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public class SkillsDialog : MonoBehaviour
{
    /// <summary>The text of each skill's entry, as the dialog shows it.</summary>
    public List<string> m_elements = new();

    public void Setup(Player player)
    {
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().m_skillData.Values)
            m_elements.Add(Localization.instance.Localize(skill.m_info.m_description));
    }
}

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    public List<string> m_chatBuffer = new();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        private readonly ConsoleEvent m_action;

        /// <summary>A new command registers itself.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    /// <summary>Registers the game's own commands.</summary>
    public static void InitTerminal()
    {
        new ConsoleCommand("raiseskill", "[skill] [amount]", args =>
        {
            if (args.Length > 2) Player.m_localPlayer.GetSkills().CheatRaiseSkill(args[1], float.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture));
            else args.Context.AddString("Syntax: raiseskill [skill] [amount]");
        }, true);
    }

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Runs the command named by the line's first word.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
            command.RunAction(new ConsoleEventArgs { Args = words, FullLine = text, Context = this });
        else
            AddString("Unknown command " + words[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public void Awake() => instance = this;
    public void Print(string text) => AddString(text);
}
