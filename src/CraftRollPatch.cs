using HarmonyLib;

namespace UsefulSkills;

/// <summary>
/// Thrifty crafting: while upgrading an item at a Crafting-skill station (or without a station), records the
/// share of the materials to give back for the duration of DoCrafting.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
internal static class CraftRollPatch
{
    private static void Prefix(Player player, ItemDrop.ItemData ___m_craftUpgradeItem)
    {
        Perks.CraftThrifty = 0f;
        Player p = Player.m_localPlayer;
        // With no upgrade item set, the chance stays 0.
        if (!p || player != p || ___m_craftUpgradeItem == null || Plugin.CraftThrifty.Value <= 0) return;

        CraftingStation station = p.GetCurrentCraftingStation();
        // Crafting with no station counts; a station that trains another skill gets no chance.
        if (station && station.m_craftingSkill != Skills.SkillType.Crafting) return;

        Perks.CraftThrifty = Perks.Bonus(Plugin.CraftThrifty, p, Skills.SkillType.Crafting);
    }

    /// <summary>
    /// Reset even when DoCrafting throws, so the chance never applies outside it.
    /// </summary>
    private static void Finalizer() => Perks.CraftThrifty = 0f;
}
