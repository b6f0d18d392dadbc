/*
 * Keeps a copy of our skills' level and accumulator in the player's custom data. Player.Save
 * writes the copy first, and Skills.Load records which of our types the saved skill list held.
 * Player.Load then restores from the copy only the types that list lacked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;

namespace UsefulSkills;

// Level and accumulator of our skills are also kept in Player.m_customData. At load, the
// stored values fill in those of our skills that the loaded skill list didn't hold.
internal static class SkillStore
{
    /// <summary>
    /// Key under which the copy sits in m_customData.
    /// </summary>
    internal const string Key = "vh.usefulskills.skills";
    /// <summary>
    /// Invariant culture keeps the decimal separator the same on every locale, so writing and
    /// parsing agree.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
        AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
    private static readonly System.Func<Skills, Skills.SkillType, Skills.Skill> GetSkill =
        AccessTools.MethodDelegate<System.Func<Skills, Skills.SkillType, Skills.Skill>>(
            AccessTools.Method(typeof(Skills), "GetSkill", new[] { typeof(Skills.SkillType) }));

    // Our types found in the skill map right after Skills.Load.
    private static Skills _loadedFor;
    /// <summary>
    /// Holds only for the Skills instance in _loadedFor; Restore ignores it for any other instance.
    /// </summary>
    private static readonly HashSet<Skills.SkillType> LoadedFromList = new HashSet<Skills.SkillType>();

    internal static void AfterSkillsLoad(Skills skills)
    {
        _loadedFor = skills;
        LoadedFromList.Clear();
        var map = SkillData(skills);
        if (map == null) return;
        foreach (var t in map.Keys) if (ArmorSkills.IsOurs(t)) LoadedFromList.Add(t);
    }

    // "type:level:accumulator;type:level:accumulator"
    internal static void Restore(Player player)
    {
        var skills = player.GetSkills();
        var cd = player.m_customData;
        if (!skills || cd == null || !cd.TryGetValue(Key, out var blob)) return;

        // The loaded skill list wins over the stored copy.
        var fromList = _loadedFor == skills ? LoadedFromList : null;
        // Clearing it makes a later Restore without a fresh Skills.Load apply every stored value.
        _loadedFor = null;

        foreach (var (type, level, acc) in Parse(blob))
        {
            if (fromList != null && fromList.Contains(type)) continue;
            var skill = GetSkill(skills, type);
            if (skill == null) continue;
            skill.m_level = level;
            skill.m_accumulator = acc;
            // Only non-zero restored values are logged.
            if (level > 0f || acc > 0f)
                Plugin.Log.LogInfo($"{ArmorSkills.DisplayName(type)} restored to level {level:0.##} from the " +
                    "mod's copy: the character was saved without UsefulSkills since.");
        }
    }

    internal static void Write(Player player)
    {
        var skills = player.GetSkills();
        var cd = player.m_customData;
        var map = skills ? SkillData(skills) : null;
        if (cd == null || map == null) return;

        var sb = new StringBuilder();
        foreach (var kv in map)
        {
            if (!ArmorSkills.IsOurs(kv.Key) || kv.Value == null) continue;
            if (sb.Length > 0) sb.Append(';');
            // The "R" format writes floats so they parse back to the same value.
            sb.Append(((int)kv.Key).ToString(Inv)).Append(':')
              .Append(kv.Value.m_level.ToString("R", Inv)).Append(':')
              .Append(kv.Value.m_accumulator.ToString("R", Inv));
        }
        // With none of our skills in the map, the key is removed rather than left stale.
        if (sb.Length > 0) cd[Key] = sb.ToString();
        else cd.Remove(Key);
    }

    private static IEnumerable<(Skills.SkillType type, float level, float acc)> Parse(string text)
    {
        foreach (var pair in (text ?? "").Split(';'))
        {
            var parts = pair.Split(':');
            // A malformed entry is skipped on its own; the rest of the string still parses.
            if (parts.Length != 3) continue;
            if (!int.TryParse(parts[0], NumberStyles.Integer, Inv, out var id)) continue;
            var type = (Skills.SkillType)id;
            if (!ArmorSkills.IsOurs(type)) continue;
            if (!float.TryParse(parts[1], NumberStyles.Float, Inv, out var level)) continue;
            if (!float.TryParse(parts[2], NumberStyles.Float, Inv, out var acc)) continue;
            if (float.IsNaN(level) || float.IsNaN(acc)) continue;
            // "…:120:-3" gives level 100 and accumulator 0; NaN entries were already dropped.
            level = Math.Max(0f, Math.Min(100f, level));
            yield return (type, level, Math.Max(0f, acc));
        }
    }
}

[HarmonyPatch(typeof(Skills), nameof(Skills.Load))]
internal static class SkillsLoadPatch
{
    private static void Postfix(Skills __instance) => SkillStore.AfterSkillsLoad(__instance);
}

[HarmonyPatch(typeof(Player), nameof(Player.Load))]
internal static class PlayerLoadPatch
{
    private static void Postfix(Player __instance) => SkillStore.Restore(__instance);
}

[HarmonyPatch(typeof(Player), nameof(Player.Save))]
internal static class PlayerSavePatch
{
    private static void Prefix(Player __instance) => SkillStore.Write(__instance);
}
