using HarmonyLib;
using UnityEngine;

namespace UsefulSkills
{
    /// <summary>
    /// Hooks the base game's resource consumption on an upgrade and refunds part of the
    /// materials spent when the Thrifty bonus is active.
    /// </summary>
    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    static class CraftRefundPatch
    {
        /// <summary>
        /// Runs after the game has already removed the materials.
        /// </summary>
        static void Postfix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        {
            float refundFraction = Perks.CraftThrifty;
            if (refundFraction <= 0f
                || __instance != Player.m_localPlayer    // Thrifty refunds the local player only
                || requirements == null)
                return;

            // Single-use: clear before refunding.
            Perks.CraftThrifty = 0f;

            foreach (var req in requirements)
            {
                if (req == null || req.m_resItem == null)
                    continue;
                // A multiplier of zero or less counts as one. For example, amount 5, multiplier 2
                // and fraction 0.25 give 2.5.
                float spent = req.GetAmount(qualityLevel) * Mathf.Max(1, multiplier) * refundFraction;
                int refund = Mathf.FloorToInt(spent);
                // Stochastic rounding keeps the average refund equal to spent: 2.4 gives 2, or 3
                // with a 40% chance.
                if (Random.value < spent - refund)
                    refund++;                    // fractional remainder is rounded up by chance
                if (refund > 0)
                {
                    Perks.Give(__instance, req.m_resItem.gameObject, refund);
                    Plugin.Debugf("Thrifty upgrade: gave back " + refund + " " + req.m_resItem.name);
                }
            }
        }
    }
}
