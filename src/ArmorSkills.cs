/*
 * Adds four custom skills and pays armor XP for walking and for taking hits while enough pieces of
 * one armor class are worn. GetWorn reads the helmet, chest and leg slots, classifies each piece
 * with ArmorClasses and counts pieces per class. Worn.Has applies the configured piece threshold
 * before OnMove or OnHit raise a skill. The walking distances, hit cooldown and last logged wear
 * summary are static, so they are shared by every player passed in. Register appends the skill
 * definitions with borrowed icons and uses AddWords to put their display names into the game's
 * localization.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UsefulSkills;

internal static class ArmorSkills
{
    /// <summary>
    /// These integers are cast into the game's skill enum, so each one behaves as an extra skill
    /// type. Sailing is not an armor skill.
    /// </summary>
    internal const Skills.SkillType Light = (Skills.SkillType)1398400001;
    internal const Skills.SkillType Medium = (Skills.SkillType)1398400002;
    internal const Skills.SkillType Heavy = (Skills.SkillType)1398400003;
    internal const Skills.SkillType Sailing = (Skills.SkillType)1398400004;

    /// <summary>
    /// Read the Humanoid's equipped slot fields by field name.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetRef =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestRef =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegsRef =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");

    /// <summary>
    /// The order in which classes gain XP.
    /// </summary>
    private static readonly ArmorClass[] AllClasses = { ArmorClass.Light, ArmorClass.Medium, ArmorClass.Heavy };
    /// <summary>
    /// Indexed by (int)ArmorClass, so index 0 (None) is never used.
    /// </summary>
    private static readonly float[] Distance = new float[4];
    // Distance walked per armor class; the XP is paid out every 10 m.

    internal static bool IsOurs(Skills.SkillType type) =>
        type == Light || type == Medium || type == Heavy || type == Sailing;

    internal static bool IsArmor(Skills.SkillType type) =>
        type == Light || type == Medium || type == Heavy;

    /// <summary>
    /// None maps to skill type None.
    /// </summary>
    internal static Skills.SkillType SkillOf(ArmorClass c) =>
        c == ArmorClass.Heavy ? Heavy : c == ArmorClass.Medium ? Medium : c == ArmorClass.Light ? Light : Skills.SkillType.None;

    /// <summary>
    /// Null for any other skill type.
    /// </summary>
    internal static string DisplayName(Skills.SkillType type) =>
        type == Sailing ? "Sailing" :
        type == Heavy ? "Heavy Armor" :
        type == Medium ? "Medium Armor" :
        type == Light ? "Light Armor" : null;

    /// <summary>
    /// For example, Light gives 'skill_1398400001'.
    /// </summary>
    internal static string LocalizationKey(Skills.SkillType type) => "skill_" + (int)type;

    /// <summary>
    /// Underscores and spaces are removed and case is ignored, so 'Heavy_Armor' and 'heavy armor'
    /// both give Heavy. Unknown names set type to 0.
    /// </summary>
    internal static bool TryParse(string name, out Skills.SkillType type)
    {
        switch ((name ?? "").Replace("_", "").Replace(" ", "").ToLowerInvariant())
        {
            case "lightarmor": type = Light; return true;
            case "mediumarmor": type = Medium; return true;
            case "heavyarmor": type = Heavy; return true;
            case "sailing": type = Sailing; return true;
            default: type = 0; return false;
        }
    }

    /// <summary>
    /// Piece counts per class in the three slots. The penalties sum only negative movement
    /// modifiers. HeavyBlock stays -1 when no heavy piece has buckler power.
    /// </summary>
    internal struct Worn
    {
        public int Light;
        public int Medium;
        public int Heavy;
        public float MediumPenalty;
        public float HeavyPenalty;
        public float HeavyBlock;

        /// <summary>
        /// None always gives false. With PiecesNeeded at 2, a heavy helmet and chest qualify; a
        /// threshold above 3 is never met.
        /// </summary>
        public bool Has(ArmorClass c)
        {
            int needed = Plugin.PiecesNeeded.Value;
            return c == ArmorClass.Light ? Light >= needed :
                   c == ArmorClass.Medium ? Medium >= needed :
                   c == ArmorClass.Heavy && Heavy >= needed;
        }
    }

    internal static Worn GetWorn(Humanoid h)
    {
        Worn worn = new Worn { HeavyBlock = -1 };
        Add(ref worn, HelmetRef(h));
        Add(ref worn, ChestRef(h));
        Add(ref worn, LegsRef(h));
        return worn;
    }

    /// <summary>
    /// An empty slot classifies as None and changes nothing.
    /// </summary>
    private static void Add(ref Worn worn, ItemDrop.ItemData item)
    {
        switch (ArmorClasses.Classify(item))
        {
            case ArmorClass.Light:
                worn.Light++;
                break;
            case ArmorClass.Medium:
                worn.Medium++;
                worn.MediumPenalty += Mathf.Min(0, item.m_shared.m_movementModifier);
                break;
            case ArmorClass.Heavy:
                worn.Heavy++;
                worn.HeavyPenalty += Mathf.Min(0, item.m_shared.m_movementModifier);
                // The weakest buckler power among the heavy pieces.
                float block = ArmorClasses.BucklerPower(ArmorClasses.PrefabName(item), out string _);
                if (block > 0 && (worn.HeavyBlock < 0 || block < worn.HeavyBlock))
                {
                    worn.HeavyBlock = block;
                }
                break;
        }
    }

    /// <summary>
    /// Logs the wear state before any early return. Only horizontal speed counts. A step over 0.5 m
    /// is dropped, so teleport-like jumps earn nothing. XP uses the whole accumulated distance:
    /// 10.1 m at 0.5 XP per meter gives 5.05 XP. A class accumulates only while Has holds for it.
    /// </summary>
    internal static void OnMove(Player p, Vector3 velocity, float dt)
    {
        Worn worn = GetWorn(p);
        LogWornChange(p, worn);

        if (Plugin.XpPerMeter.Value <= 0 || p.IsDead() || p.IsAttached() || p.IsRiding()
            || p.InDebugFlyMode() || p.IsTeleporting() || (!p.IsOnGround() && !p.IsSwimming()))
        {
            return;
        }

        velocity.y = 0;
        float distance = velocity.magnitude * dt;
        if (distance <= 0 || distance > 0.5f)
        {
            return;
        }

        foreach (ArmorClass c in AllClasses)
        {
            if (!worn.Has(c))
            {
                continue;
            }
            Distance[(int)c] += distance;
            if (Distance[(int)c] < 10)
            {
                continue;
            }
            float xp = Distance[(int)c] * Plugin.XpPerMeter.Value;
            Distance[(int)c] = 0;
            p.RaiseSkill(SkillOf(c), xp);
            Plugin.Debugf($"{DisplayName(SkillOf(c))}: +{xp:0.###} XP for 10 m on foot");
        }
    }

    /// <summary>
    /// Starts far in the past so the first hit always passes the 0.3 s cooldown.
    /// </summary>
    private static float _lastHitTime = -100;

    /// <summary>
    /// Each qualifying class gets the flat XpPerHit; the damage only appears in the log. The
    /// cooldown restarts only when some class gained XP.
    /// </summary>
    internal static void OnHit(Player p, HitData hit)
    {
        if (Plugin.XpPerHit.Value <= 0 || Time.time - _lastHitTime < 0.3f)
        {
            return;
        }

        Worn worn = GetWorn(p);
        bool gained = false;
        foreach (ArmorClass c in AllClasses)
        {
            if (!worn.Has(c))
            {
                continue;
            }
            gained = true;
            p.RaiseSkill(SkillOf(c), Plugin.XpPerHit.Value);
            Plugin.Debugf($"{DisplayName(SkillOf(c))}: +{Plugin.XpPerHit.Value:0.###} XP for a " +
                          $"{hit.GetTotalDamage():0.#} damage hit");
        }
        if (gained)
        {
            _lastHitTime = Time.time;
        }
    }

    private static string _lastWorn = "";

    // Only on a change, so the log shows what the count is based on.
    private static void LogWornChange(Player p, Worn worn)
    {
        if (!Plugin.DebugLog.Value)
        {
            return;
        }
        string text = $"light {worn.Light}, medium {worn.Medium}, heavy {worn.Heavy}";
        if (text == _lastWorn)
        {
            return;
        }
        _lastWorn = text;
        List<string> parts = new List<string>();
        foreach (ItemDrop.ItemData item in WornPieces(p))
        {
            if (item != null)
            {
                parts.Add($"{ArmorClasses.PrefabName(item)} = {ArmorClasses.Classify(item)}");
            }
        }
        Plugin.Log.LogInfo("Armor worn: " + text + " (" + string.Join(", ", parts) + ")");
    }

    /// <summary>
    /// Yields null for empty slots; callers skip them.
    /// </summary>
    internal static IEnumerable<ItemDrop.ItemData> WornPieces(Humanoid h)
    {
        yield return HelmetRef(h);
        yield return ChestRef(h);
        yield return LegsRef(h);
    }

    /// <summary>
    /// Adds names first, then finds the Blocking and Swim icons to use as fallbacks when no item or
    /// piece icon is found.
    /// </summary>
    internal static void Register(Skills skills)
    {
        AddWords();
        Sprite blockIcon = null;
        Sprite swimIcon = null;
        foreach (Skills.SkillDef def in skills.m_skills)
        {
            if (def.m_skill == Skills.SkillType.Blocking)
            {
                blockIcon = def.m_icon;
            }
            if (def.m_skill == Skills.SkillType.Swim)
            {
                swimIcon = def.m_icon;
            }
        }
        Register(skills, Light, Icon("ArmorMageChest", "ArmorMageChest_Ashlands") ?? blockIcon);
        Register(skills, Medium, Icon("ArmorTrollLeatherChest", "ArmorRootChest") ?? blockIcon);
        Register(skills, Heavy, Icon("ArmorIronChest", "ArmorBronzeChest") ?? blockIcon);
        Register(skills, Sailing, PieceIcon("Karve", "Raft", "VikingShip") ?? swimIcon ?? blockIcon);
    }

    /// <summary>
    /// Skipped when the type is already in the list, so repeated calls add no duplicates.
    /// </summary>
    private static void Register(Skills skills, Skills.SkillType type, Sprite icon)
    {
        foreach (Skills.SkillDef def in skills.m_skills)
        {
            if (def.m_skill == type)
            {
                return; // Already registered (game reload).
            }
        }
        skills.m_skills.Add(new Skills.SkillDef
        {
            m_skill = type,
            m_icon = icon,
            m_description = Descriptions.OwnText(type, null),
            m_increseStep = 1
        });
    }

    /// <summary>
    /// Returns the first listed building piece with an icon, or null when ZNetScene is not loaded.
    /// </summary>
    private static Sprite PieceIcon(params string[] prefabs)
    {
        if (!ZNetScene.instance)
        {
            return null;
        }
        foreach (string name in prefabs)
        {
            GameObject go = ZNetScene.instance.GetPrefab(name);
            Piece piece = go ? go.GetComponent<Piece>() : null;
            if (piece && piece.m_icon)
            {
                return piece.m_icon;
            }
        }
        return null;
    }

    /// <summary>
    /// Only items with at least one icon are used, checked in list order.
    /// </summary>
    private static Sprite Icon(params string[] prefabs)
    {
        if (!ObjectDB.instance)
        {
            return null;
        }
        foreach (string name in prefabs)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop item = go ? go.GetComponent<ItemDrop>() : null;
            Sprite icon = item != null && item.m_itemData?.m_shared?.m_icons?.Length > 0 ? item.m_itemData.GetIcon() : null;
            if (icon)
            {
                return icon;
            }
        }
        return null;
    }

    /// <summary>
    /// Does nothing without a Localization instance, and only warns when AddWord could not be
    /// found.
    /// </summary>
    internal static void AddWords()
    {
        Localization loc = Localization.instance;
        if (loc == null)
        {
            return;
        }
        if (AddWord == null)
        {
            Plugin.Log.LogWarning("Localization.AddWord not found; the armor skills show without names.");
            return;
        }
        foreach (Skills.SkillType type in new[] { Light, Medium, Heavy, Sailing })
        {
            AddWord(loc, LocalizationKey(type), DisplayName(type));
        }
    }

    /// <summary>
    /// Looked up once by reflection when the type is initialized; null when Localization has no
    /// AddWord(string, string).
    /// </summary>
    private static readonly Action<Localization, string, string> AddWord =
        AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) })
            is { } m
            ? AccessTools.MethodDelegate<Action<Localization, string, string>>(m)
            : null;
}
