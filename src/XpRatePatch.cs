/*
 * Before each RaiseSkill, multiplies the XP factor of listed vanilla skills by their configured
 * rate, only for the local player.
 */
using HarmonyLib;

namespace UsefulSkills;

[HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
internal static class XpRatePatch
{
    private static void Prefix(Player ___m_player, Skills.SkillType skillType, ref float factor)
    {
        // Skills of other players pass through with their factor unchanged.
        if (!___m_player || ___m_player != Player.m_localPlayer) return;

        switch (skillType)
        {
            case Skills.SkillType.Crafting: factor *= Plugin.CraftingXp.Value; break;
            case Skills.SkillType.Cooking: factor *= Plugin.CookingXp.Value; break;
            case Skills.SkillType.Farming: factor *= Plugin.FarmingXp.Value; break;
            case Skills.SkillType.Dodge: factor *= Plugin.DodgeXp.Value; break;
            case Skills.SkillType.BloodMagic: factor *= Plugin.BloodXp.Value; break;
            case Skills.SkillType.Swim: factor *= Plugin.SwimXp.Value; break;
            case Skills.SkillType.Sneak: factor *= Plugin.SneakXp.Value; break;
            case Skills.SkillType.Ride: factor *= Plugin.RideXp.Value; break;
            // Run, Fishing and type 109 are listed but leave the factor unchanged, as does any
            // type not named here.
            case Skills.SkillType.Run: case Skills.SkillType.Fishing: case (Skills.SkillType)109: break;
        }
    }
}
