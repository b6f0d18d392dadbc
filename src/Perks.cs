using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;

namespace UsefulSkills;

/// <summary>Shared state and helpers for the skill perks.</summary>
internal static class Perks
{
    /// <summary>Swords riposte window: Time.time until which the riposte is ready.</summary>
    internal static float RiposteUntil;

    internal static bool Parrying;
    internal static float PerfectBlockAdrenaline;
    internal static bool ParryAdrenalineDone;
    internal static bool Dodging;
    internal static bool FreeCast;
    internal static float CraftThrifty;

    /// <summary>
    /// Unity's null check makes a missing player count as locked.
    /// </summary>
    internal static bool Unlocked(Player p, Skills.SkillType skill) =>
        p && p.GetSkillLevel(skill) >= Plugin.PerkLevel.Value;

    /// <summary>
    /// Below PerkLevel the factor is 0, so a perk does not grow from zero; it starts at the full
    /// factor once unlocked.
    /// </summary>
    internal static float Factor(Player p, Skills.SkillType skill) =>
        Unlocked(p, skill) ? p.GetSkillFactor(skill) : 0f;

    /// <summary>A perk's configured percentage scaled by the skill factor; zero when disabled or locked.</summary>
    internal static float Bonus(ConfigEntry<int> percent, Player p, Skills.SkillType skill) =>
        percent.Value > 0 ? percent.Value / 100f * Factor(p, skill) : 0f;

    /// <summary>True when the hit was caused by the local player (attacker ZDO matches).</summary>
    internal static bool FromLocal(HitData hit, Player p) =>
        hit != null && p && hit.m_attacker == p.GetZDOID();

    /// <summary>Puts a bonus item into the inventory; when full, drops it at the player.</summary>
    internal static void Give(Player p, GameObject prefab, int amount)
    {
        if (!prefab || amount <= 0) return;
        // AddItem fails when the inventory has no room, and the item is then dropped instead of
        // lost.
        if (p.GetInventory().AddItem(prefab, amount)) return;

        Transform t = p.transform;
        // Spawned one unit in front of the player and one unit up.
        GameObject drop = UnityEngine.Object.Instantiate(prefab, t.position + t.forward + Vector3.up, Quaternion.identity);
        ItemDrop.OnCreateNew(drop);
        ItemDrop item = drop.GetComponent<ItemDrop>();
        if (item) item.SetStack(amount);
        Plugin.Debugf($"Inventory full: dropped {amount} {prefab.name}");
    }
}

/// <summary>
/// Remembers whether a block by the local player is a perfect block, so the AddAdrenaline prefix can
/// recognize the perfect block adrenaline and scale it, and readies the Swords riposte after a perfect
/// block with a sword.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
internal static class ParryPerksPatch
{
    private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
        AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
    private static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker =
        AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
            AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));

    private static void Prefix(Humanoid __instance, out bool __state)
    {
        __state = false;
        Player p = Player.m_localPlayer;
        if (!p || __instance != p) return;

        // A perfect block: the timed window is still open and the blocker has a timed block bonus.
        ItemDrop.ItemData shield = CurrentBlocker(p);
        float timer = BlockTimer(p);
        // Perfect means the blocker has a timed block bonus and the block timer is still inside
        // the parry window; a negative timer means no block is timed.
        __state = shield?.m_shared != null && shield.m_shared.m_timedBlockBonus > 1f
                  && timer >= 0f && timer < Combat.ParryWindow(p);

        Perks.Parrying = __state;
        // Reset on every block so each perfect block gets one scaled adrenaline grant.
        Perks.ParryAdrenalineDone = false;
        // This amount is kept so AddAdrenaline can tell the perfect-block grant apart from others.
        Perks.PerfectBlockAdrenaline = __state ? shield.m_shared.m_perfectBlockAdrenaline : 0f;
    }

    private static void Postfix(bool __result, bool __state)
    {
        // Nothing happens unless the block was perfect and actually succeeded.
        if (!__state || !__result) return;

        Player p = Player.m_localPlayer;
        // Only with a sword, and not with a greatsword.
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        // Bare hands count as not a sword.
        bool notSword = weapon == null || weapon.m_shared?.m_skillType != Skills.SkillType.Swords;
        if (notSword || Combat.IsGreatsword(weapon)) return;

        if (Perks.Bonus(Plugin.SwordsRiposte, p, Skills.SkillType.Swords) > 0f)
        {
            // The riposte window is measured in Time.time, so it runs out two seconds after the
            // parry.
            Perks.RiposteUntil = Time.time + 2f;
            Plugin.Debugf("Parry: riposte ready for 2 s");
        }
    }

    /// <summary>
    /// Cleared even when BlockAttack throws, so adrenaline granted later is never mistaken for a
    /// parry grant.
    /// </summary>
    private static void Finalizer() => Perks.Parrying = false;
}

/// <summary>Marks perfect dodges of the local player for the duration of RPC_HitWhileDodging.</summary>
[HarmonyPatch(typeof(Player), "RPC_HitWhileDodging")]
internal static class PerfectDodgePatch
{
    /// <summary>
    /// Assigned unconditionally, so a dodge RPC for another player clears the flag.
    /// </summary>
    private static void Prefix(Player __instance) => Perks.Dodging = __instance == Player.m_localPlayer;
    private static void Finalizer() => Perks.Dodging = false;
}

/// <summary>
/// Scales the adrenaline a perfect block or perfect dodge grants:
/// - perfect block: only the amount equal to the blocker's m_perfectBlockAdrenaline captured in
///   BlockAttack, once per block, scaled by the Blocking skill;
/// - perfect dodge: adrenaline granted during RPC_HitWhileDodging, scaled by the Dodge skill.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.AddAdrenaline))]
internal static class AdrenalinePatch
{
    private static void Prefix(Player __instance, ref float v)
    {
        if (v <= 0f || __instance != Player.m_localPlayer) return;

        if (Perks.Parrying && !Perks.ParryAdrenalineDone
            && Mathf.Abs(v - Perks.PerfectBlockAdrenaline) < 0.001f)
        {
            Perks.ParryAdrenalineDone = true;
            v *= 1f + Perks.Bonus(Plugin.BlockAdrenaline, __instance, Skills.SkillType.Blocking);
        }
        // During a dodge every grant is scaled, and it stacks with the parry scaling if both flags
        // are set.
        if (Perks.Dodging)
            v *= 1f + Perks.Bonus(Plugin.DodgeAdrenaline, __instance, Skills.SkillType.Dodge);
    }
}
