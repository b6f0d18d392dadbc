/*
 * Scales the forces of the ship the local player steers by its sailing skill, restoring them after
 * each physics update. Sailing skill XP comes from distance sailed. Deaths have non-combat losses
 * softened and every loss stopped at the last checkpoint reached. A message announces perks when a
 * skill hits the perk level. Config values from Plugin drive all of these.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UsefulSkills;

// The sailing skill scales the forces of the ship the local player steers. They are changed
// around the original CustomFixedUpdate and restored after it.
[HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
internal static class ShipForcePatch
{
    private static void Prefix(Ship __instance, out Vector3 __state)
    {
        // An x of -1 means nothing was changed; the Finalizer sees it and leaves the ship's forces
        // alone.
        __state = new Vector3(-1f, 0f, 0f);
        var p = Player.m_localPlayer;
        if (!p || (Plugin.SailSpeed.Value <= 0 && Plugin.SailTurn.Value <= 0)) return;
        if (p.GetControlledShip() != __instance || !__instance.IsOwner()) return;
        var lvl = p.GetSkillFactor(ArmorSkills.Sailing);
        if (lvl <= 0f) return;
        // Original forces are saved in x, y, z before they are scaled, so the Finalizer can put
        // them back.
        __state = new Vector3(__instance.m_sailForceFactor, __instance.m_backwardForce, __instance.m_stearForce);
        // With SailSpeed 20 and a skill factor of 0.5: 1 + 0.2 * 0.5 = 1.1, so forward and
        // backward force rise 10%.
        var speed = 1f + Plugin.SailSpeed.Value / 100f * lvl;
        __instance.m_sailForceFactor *= speed;
        __instance.m_backwardForce *= speed;
        __instance.m_stearForce *= 1f + Plugin.SailTurn.Value / 100f * lvl;
    }

    // Finalizer runs even if the original throws.
    private static void Finalizer(Ship __instance, Vector3 __state)
    {
        // Restoring each tick keeps the multiplication from compounding over successive fixed
        // updates.
        if (__state.x < 0f) return;
        __instance.m_sailForceFactor = __state.x;
        __instance.m_backwardForce = __state.y;
        __instance.m_stearForce = __state.z;
    }
}

// Distance sailed on a ship the player steers raises the skill.
internal static class SailingXp
{
    /// <summary>
    /// One static distance shared by every call; it is reset only when XP is paid out.
    /// </summary>
    private static float _distance;
    private static readonly AccessTools.FieldRef<Ship, Rigidbody> Body = AccessTools.FieldRefAccess<Ship, Rigidbody>("m_body");

    internal static void OnFixedUpdate(Player p, float dt)
    {
        if (Plugin.SailXpPerMeter.Value <= 0f) return;
        var ship = p.GetControlledShip();
        if (!ship || !ship.IsOwner()) return;
        var body = Body(ship);
        if (!body) return;
        // Only horizontal speed counts, so vertical bobbing adds no distance.
        var v = body.linearVelocity;
        v.y = 0f;
        var step = v.magnitude * dt;
        // A step of 5 m/s over 0.02 s is 0.1 m and counts; steps under 0.01 m or over 2 m are
        // thrown away.
        if (step < 0.01f || step > 2f) return; // at anchor, or a teleport
        _distance += step;
        if (_distance < 10f) return; // 10 m steps
        // The whole accumulated distance is paid, which can be slightly over 10: 10.05 m at 0.1 XP
        // per meter gives 1.005.
        var amount = _distance * Plugin.SailXpPerMeter.Value;
        _distance = 0f;
        p.RaiseSkill(ArmorSkills.Sailing, amount);
        Plugin.Debugf($"Sailing: +{amount:0.###} XP for 10 m");
    }
}

// Configured skill levels that a death can't drop a skill below once reached.
internal static class Checkpoints
{
    private static List<int> _levels = new List<int>();
    private static string _parsedFrom;

    internal static List<int> Levels()
    {
        var text = Plugin.Checkpoints.Value ?? "";
        // The parsed list is cached and rebuilt only when the config text changes.
        if (text == _parsedFrom) return _levels;
        _parsedFrom = text;
        _levels = new List<int>();
        // "50, 25;abc" yields [25, 50]. Empty or non-numeric parts and values outside 1..100 are
        // skipped, and duplicates are kept.
        foreach (var part in text.Split(new[] { ',', ';', ' ' }))
            if (int.TryParse(part.Trim(), out var lvl) && lvl > 0 && lvl <= 100) _levels.Add(lvl);
        _levels.Sort();
        return _levels;
    }

    internal static int Floor(float level)
    {
        var floor = 0;
        // This gives the highest checkpoint at or below the level. With [25, 50], 60 gives 50 and
        // 10 gives 0.
        foreach (var c in Levels()) if (level >= c) floor = c;
        return floor;
    }

    internal static int Next(float level)
    {
        // This gives the lowest checkpoint above the level, or 0 when none is left.
        foreach (var c in Levels()) if (level < c) return c;
        return 0;
    }
}

// Death: non-combat skills lose only a configured fraction of the vanilla loss, and no skill
// drops below the last checkpoint it had reached. The prefix remembers all levels, the
// postfix repairs them after the vanilla penalty.
[HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
internal static class DeathPenaltyPatch
{
    private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
        AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

    /// <summary>
    /// Levels are keyed by Skill object. A missing map leaves the state null, and the postfix then
    /// does nothing.
    /// </summary>
    private static void Prefix(Skills __instance, out Dictionary<Skills.Skill, float> __state)
    {
        __state = null;
        var map = SkillData(__instance);
        if (map == null) return;
        __state = new Dictionary<Skills.Skill, float>();
        foreach (var s in map.Values)
            if (s != null) __state[s] = s.m_level;
    }

    private static void Postfix(Dictionary<Skills.Skill, float> __state)
    {
        if (__state == null) return;
        // keep is the share of the vanilla loss that is applied. With 25, a skill at 40 losing 5
        // ends at 40 - 1.25 = 38.75. At 100 or above, the full loss stands.
        var keep = Plugin.NonCombatDeathLoss.Value / 100f;
        foreach (var kv in __state)
        {
            var skill = kv.Key;
            var before = kv.Value;
            // A skill without m_info is read as None.
            var type = skill.m_info != null ? skill.m_info.m_skill : Skills.SkillType.None;
            var lost = before - skill.m_level;
            // Skills that didn't drop are skipped, so a checkpoint never raises a skill that lost
            // nothing.
            if (lost <= 0f) continue;

            if (keep < 1f && IsNonCombat(type))
            {
                skill.m_level = before - lost * keep;
                Plugin.Debugf($"Death: {type} lost {lost * keep:0.##} instead of {lost:0.##} (non-combat)");
            }

            // The checkpoint comes from the level before death and is checked after the non-combat
            // reduction. For 52 dropping to 46.8 with [25, 50], the skill is set to 50.
            var checkpoint = Checkpoints.Floor(before);
            if (checkpoint > 0 && skill.m_level < checkpoint)
            {
                Plugin.Debugf($"Death: {type} stopped at checkpoint {checkpoint} instead of {skill.m_level:0.##}");
                skill.m_level = checkpoint;
            }
        }
    }

    /// <summary>
    /// Each vanilla type maps to its flag in the configured set. Sailing is checked in the default
    /// branch, and any other type counts as combat.
    /// </summary>
    private static bool IsNonCombat(Skills.SkillType type)
    {
        var set = Plugin.NonCombat.Value;
        switch (type)
        {
            case Skills.SkillType.Farming: return (set & NonCombatSkills.Farming) != 0;
            case Skills.SkillType.Cooking: return (set & NonCombatSkills.Cooking) != 0;
            case Skills.SkillType.Crafting: return (set & NonCombatSkills.Crafting) != 0;
            case Skills.SkillType.Fishing: return (set & NonCombatSkills.Fishing) != 0;
            case Skills.SkillType.WoodCutting: return (set & NonCombatSkills.WoodCutting) != 0;
            case Skills.SkillType.Pickaxes: return (set & NonCombatSkills.Pickaxes) != 0;
            case Skills.SkillType.Ride: return (set & NonCombatSkills.Ride) != 0;
            default: return type == ArmorSkills.Sailing && (set & NonCombatSkills.Sailing) != 0;
        }
    }
}

// Announces the perks a skill unlocks when it reaches the perk level.
[HarmonyPatch(typeof(Player), "OnSkillLevelup")]
internal static class PerkUnlockMessagePatch
{
    private static void Postfix(Player __instance, Skills.SkillType skill, float level)
    {
        // Only the local player, and only when the whole level equals PerkLevel.
        if (__instance != Player.m_localPlayer || (int)level != Plugin.PerkLevel.Value) return;
        var names = Descriptions.PerkNames(skill);
        if (string.IsNullOrEmpty(names)) return;
        // When DisplayName returns null, the vanilla $skill_ localization key supplies the title.
        var title = ArmorSkills.DisplayName(skill) ?? Localization.instance.Localize("$skill_" + skill.ToString().ToLowerInvariant());
        __instance.Message(MessageHud.MessageType.Center, $"{title} {(int)level}: {names} unlocked");
    }
}
