using HarmonyLib;

namespace UsefulSkills;

[HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
internal static class XpRatePatch
{
    /// <summary>
    /// m_player is the private field Harmony injects. Only the local player's gains are scaled, and
    /// a factor of 1 leaves a skill unchanged.
    /// </summary>
    private static void Prefix(Player ___m_player, Skills.SkillType skillType, ref float factor)
    {
        if (!___m_player || ___m_player != Player.m_localPlayer) return;

        switch ((int)skillType)
        {
            case 107: factor *= Plugin.CraftingXp.Value; break; // Crafting
            case 105: factor *= Plugin.CookingXp.Value; break;  // Cooking
            case 106: factor *= Plugin.FarmingXp.Value; break;  // Farming
            case 108: factor *= Plugin.DodgeXp.Value; break;    // Dodge
            case 10: factor *= Plugin.BloodXp.Value; break;     // BloodMagic
            case 103: factor *= Plugin.SwimXp.Value; break;     // Swim
            case 101: factor *= Plugin.SneakXp.Value; break;    // Sneak
            case 110: factor *= Plugin.RideXp.Value; break;     // Ride
            // These ids, and any id not listed, pass through at the vanilla rate.
            case 102: case 104: case 109: break;
        }
    }
}
