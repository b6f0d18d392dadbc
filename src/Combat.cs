using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace UsefulSkills;

/// <summary>Shared rules of the combat bonuses: which weapons they apply to and the parry window.</summary>
internal static class Combat
{
    /// <summary>The game's parry window: a block within this long of raising the shield is a parry.</summary>
    private const float VanillaParryWindow = 0.25f;

    /// <summary>Set by the parry window patch when it found the game's window in BlockAttack.</summary>
    internal static bool ParryPatched;

    /// <summary>Whether SwingSkills ticks this weapon skill; skills it doesn't list never do.</summary>
    internal static bool SwingApplies(Skills.SkillType skill)
    {
        SwingSkills flag = skill switch
        {
            Skills.SkillType.Swords => SwingSkills.Swords,
            Skills.SkillType.Knives => SwingSkills.Knives,
            Skills.SkillType.Clubs => SwingSkills.Clubs,
            Skills.SkillType.Polearms => SwingSkills.Polearms,
            Skills.SkillType.Spears => SwingSkills.Spears,
            Skills.SkillType.Axes => SwingSkills.Axes,
            Skills.SkillType.Unarmed => SwingSkills.Unarmed,
            Skills.SkillType.Pickaxes => SwingSkills.Pickaxes,
            _ => SwingSkills.None
        };
        return (Plugin.SwingFor.Value & flag) != 0;
    }

    internal static bool IsGreatsword(ItemDrop.ItemData item) =>
        item?.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Swords
        && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;

    /// <summary>
    /// The parry window of this blocker: the local player's is lengthened by ParryWindow% at Blocking
    /// 100 (25 makes 0.3125 s); everyone else keeps the game's.
    /// </summary>
    internal static float ParryWindow(Humanoid h)
    {
        Player p = Player.m_localPlayer;
        if (!p || h != p) return VanillaParryWindow;
        return VanillaParryWindow * (1f + Plugin.ParryWindow.Value / 100f * p.GetSkillFactor(Skills.SkillType.Blocking));
    }

    /// <summary>Warns when the game's parry window wasn't found, so the setting can't work.</summary>
    internal static void CheckParryPatch()
    {
        if (!ParryPatched)
            Plugin.Log.LogWarning("The parry window wasn't found in Humanoid.BlockAttack; ParryWindow has no effect.");
    }
}

/// <summary>Replaces the game's fixed parry window in BlockAttack with Combat.ParryWindow(this).</summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
internal static class ParryWindowPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        Combat.ParryPatched = false;
        foreach (CodeInstruction ins in code)
        {
            if (ins.opcode == OpCodes.Ldc_R4 && ins.operand is float f && Mathf.Abs(f - 0.25f) < 1e-6f)
            {
                Combat.ParryPatched = true;
                // The humanoid that blocks is the method's own instance.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(ins);
                yield return CodeInstruction.Call(typeof(Combat), nameof(Combat.ParryWindow));
                continue;
            }
            yield return ins;
        }
    }
}
