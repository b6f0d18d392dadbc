using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UsefulSkills;

/// <summary>Adds the projectile speed and damage bonuses of the Spears and Bows perks.</summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class ProjectilePerksPatch
{
    private static void Prefix(Character owner, ref Vector3 velocity, HitData hitData, ItemDrop.ItemData item)
    {
        Player p = Player.m_localPlayer;
        if (!p || owner != p || item?.m_shared == null) return;

        switch (item.m_shared.m_skillType)
        {
            case Skills.SkillType.Spears:
                velocity *= 1f + Perks.Bonus(Plugin.SpearThrowSpeed, p, Skills.SkillType.Spears);
                // Spears gain both speed and damage; bows gain only speed.
                hitData?.m_damage.Modify(1f + Perks.Bonus(Plugin.SpearThrowDamage, p, Skills.SkillType.Spears));
                break;

            case Skills.SkillType.Bows:
                velocity *= 1f + Perks.Bonus(Plugin.BowArrowSpeed, p, Skills.SkillType.Bows);
                break;
        }
    }
}

/// <summary>Shortens the reload of crossbows with the Crossbows skill; reloadable crossbows only.</summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
internal static class CrossbowReloadPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        Player p = Player.m_localPlayer;
        if (!p || __instance.m_shared == null || __instance.m_shared.m_skillType != Skills.SkillType.Crossbows)
            return;
        if (__instance.m_shared.m_attack == null || !__instance.m_shared.m_attack.m_requiresReload) return;

        // Example: a bonus of 0.3 makes the reload 0.7 times as long.
        __result *= 1f - Perks.Bonus(Plugin.CrossbowReload, p, Skills.SkillType.Crossbows);
    }
}

/// <summary>Chance for a free Elemental cast, rolled per attack with an Elemental magic weapon.</summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
internal static class FreeCastRollPatch
{
    private static void Prefix(Humanoid character, ItemDrop.ItemData weapon)
    {
        Perks.FreeCast = false;
        Player p = Player.m_localPlayer;
        if (!p || character != p || weapon == null || weapon.m_shared?.m_skillType != Skills.SkillType.ElementalMagic)
            return;

        // Random.value lies in 0..1, so a bonus of 0 never frees a cast and a bonus of 0.25 frees
        // about one in four.
        Perks.FreeCast = Random.value < Perks.Bonus(Plugin.ElementalFreeCast, p, Skills.SkillType.ElementalMagic);
    }

    /// <summary>
    /// Cleared when Start ends, so only TryUseEitr calls made inside Start can use the roll.
    /// </summary>
    private static void Finalizer() => Perks.FreeCast = false;
}

/// <summary>
/// Applies the rolled free cast: the attack's eitr check succeeds without spending eitr. The roll lives in
/// Attack.Start, so this only acts during an attack.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.TryUseEitr))]
internal static class FreeCastPatch
{
    private static bool Prefix(Character __instance, float eitrUse, ref bool __result)
    {
        // A zero eitr use passes through without spending the roll.
        if (!Perks.FreeCast || __instance != Player.m_localPlayer || eitrUse <= 0f) return true;

        // The roll is spent before the eitr check, so a failed check still uses up this attack's
        // chance.
        Perks.FreeCast = false;
        if (!__instance.HaveEitr(eitrUse)) return true; // let vanilla handle not having enough eitr

        Plugin.Debugf($"Free cast: kept {eitrUse:0.#} eitr");
        __result = true;
        // Skipping the original reports success without deducting any eitr.
        return false;
    }
}

/// <summary>
/// Refunds the Woodcutting skill's share of an attack's stamina cost when the attack chops trees, logs or
/// tree-type destructibles. At most one refund per attack.
/// </summary>
[HarmonyPatch]
internal static class ChopStaminaPatch
{
    /// <summary>
    /// All three methods take a HitData named hit, so one prefix serves all of them.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(TreeBase), nameof(TreeBase.Damage));
        yield return AccessTools.Method(typeof(TreeLog), nameof(TreeLog.Damage));
        yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.Damage));
    }

    private static readonly System.Func<Attack, float> AttackStamina =
        AccessTools.MethodDelegate<System.Func<Attack, float>>(
            AccessTools.Method(typeof(Attack), "GetAttackStamina"));

    /// <summary>At most one refund per attack, whatever the number of targets it hits.</summary>
    private static Attack _refunded;

    private static void Prefix(object __instance, HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (!p || hit == null || Plugin.ChopStamina.Value <= 0) return;
        // Only chopping hits that the local player dealt earn a refund.
        if (hit.m_damage.m_chop <= 0f || !Perks.FromLocal(hit, p)) return;
        // Destructibles count only when they are trees.
        if (__instance is Destructible dest && dest.GetDestructibleType() != DestructibleType.Tree) return;

        Attack attack = Combat.CurrentAttack(p);
        // A swing that hits several targets shares one Attack, and that Attack is refunded only
        // once.
        if (attack == null || attack == _refunded) return;

        float percent = Perks.Bonus(Plugin.ChopStamina, p, Skills.SkillType.WoodCutting);
        if (percent <= 0f) return;

        // The attack is marked before the refund is computed, so even a zero refund uses up the
        // attack.
        _refunded = attack;
        // Example: an attack costing 20 stamina with a bonus of 0.25 gives 5 back.
        float refund = AttackStamina(attack) * percent;
        if (refund <= 0f) return;

        p.AddStamina(refund);
        Plugin.Debugf($"Chop: {refund:0.#} stamina back");
    }
}

/// <summary>Raises stagger resistance while wearing enough Heavy armor.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.GetStaggerTreshold))]
internal static class StaggerResistPatch
{
    private static void Postfix(Character __instance, ref float __result)
    {
        Player p = Player.m_localPlayer;
        if (!p || __instance != p || Plugin.HeavyStagger.Value <= 0) return;
        if (!ArmorSkills.GetWorn(p).Has(ArmorClass.Heavy)) return;

        // Example: HeavyStagger 50 at factor 0.6 raises the threshold by 30%.
        __result *= 1f + Perks.Bonus(Plugin.HeavyStagger, p, ArmorSkills.Heavy);
    }
}

/// <summary>Extra carry weight while wearing enough Medium armor.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
internal static class CarryWeightPatch
{
    /// <summary>Bonus kilos, computed once per frame: the getter runs for every encumbrance check.</summary>
    private static int _frame = -1;
    private static float _bonus;

    private static void Postfix(Player __instance, ref float __result)
    {
        if (__instance != Player.m_localPlayer || Plugin.MediumCarryWeight.Value <= 0) return;

        // Computed on the first call in a frame; later calls in the same frame reuse that value,
        // so armor or config changes take effect from the next frame.
        if (_frame != Time.frameCount)
        {
            _frame = Time.frameCount;
            _bonus = ArmorSkills.GetWorn(__instance).Has(ArmorClass.Medium)
                ? Plugin.MediumCarryWeight.Value * Perks.Factor(__instance, ArmorSkills.Medium) : 0f;
        }
        __result += _bonus;
    }
}

/// <summary>
/// Shortens the wait until the next fish bite with the Fishing skill, for fish near the local player's
/// float: both the swim timer and the time until the next change are scaled, by at most 90%.
/// </summary>
[HarmonyPatch(typeof(Fish), nameof(Fish.RandomizeWaypoint))]
internal static class BiteTimePatch
{
    private static void Postfix(Fish __instance, bool canHook, float timeNow, bool __result,
        FishingFloat ___m_waypointFF, FishingFloat ___m_failedBait, ref float ___m_swimTimer,
        ref float ___m_blockChange)
    {
        // Only a successful pick that can hook, and that is not already heading to a float, is
        // shortened.
        if (!__result || !canHook || ___m_waypointFF || Plugin.FishingBiteTime.Value <= 0) return;
        FishingFloat local = LocalFloatPatch.Local;
        // A float that failed this fish, is out of water or already holds a catch gets no help.
        if (!local || local == ___m_failedBait || !local.IsInWater() || local.GetCatch()) return;
        if (Vector3.Distance(__instance.transform.position, local.transform.position) > local.m_range) return;

        // Capped at 0.9, so the factor never drops below 0.1. Example: a bonus of 0.4 gives a
        // factor of 0.6.
        float factor = 1f - Mathf.Min(0.9f, Perks.Bonus(Plugin.FishingBiteTime, Player.m_localPlayer,
            Skills.SkillType.Fishing));
        if (factor >= 1f) return;

        ___m_swimTimer *= factor;
        // Only the time left is scaled: a change due at timeNow + 10 moves to timeNow + 6 at a
        // factor of 0.6.
        ___m_blockChange = timeNow + (___m_blockChange - timeNow) * factor;
    }
}

/// <summary>
/// Remembers the local player's fishing float when the game sets it up for its owner. Once the float
/// is gone, Unity's bool check makes it count as none.
/// </summary>
[HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Setup))]
internal static class LocalFloatPatch
{
    internal static FishingFloat Local;

    private static void Postfix(FishingFloat __instance, Character owner)
    {
        if (owner && owner == Player.m_localPlayer) Local = __instance;
    }
}

/// <summary>Lengthens the Rested effect with the Cooking skill.</summary>
[HarmonyPatch(typeof(SE_Rested), "UpdateTTL")]
internal static class RestedPatch
{
    private static void Prefix(SE_Rested __instance, out Vector2 __state)
    {
        __state = new Vector2(-1f, -1f);
        Player p = Player.m_localPlayer;
        if (!p || __instance.m_character != p || Plugin.RestedDuration.Value <= 0) return;

        float factor = 1f + Perks.Bonus(Plugin.RestedDuration, p, Skills.SkillType.Cooking);
        // When the factor is 1, nothing is stored, and the finalizer leaves the fields alone.
        if (factor <= 1f) return;

        // Both durations are saved together; x = -1 means they were not changed.
        __state = new Vector2(__instance.m_baseTTL, __instance.m_TTLPerComfortLevel);
        __instance.m_baseTTL *= factor;
        __instance.m_TTLPerComfortLevel *= factor;
    }

    /// <summary>
    /// Runs even when UpdateTTL throws, so the scaled durations never outlive the call.
    /// </summary>
    private static void Finalizer(SE_Rested __instance, Vector2 __state)
    {
        if (__state.x < 0f) return;

        __instance.m_baseTTL = __state.x;
        __instance.m_TTLPerComfortLevel = __state.y;
    }
}

/// <summary>Lowers the stamina cost of the polearm secondary attack with the Polearms skill.</summary>
[HarmonyPatch(typeof(Attack), "GetAttackStamina")]
internal static class WhirlwindPatch
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Character =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

    private static void Postfix(Attack __instance, ref float __result)
    {
        if (__result <= 0f || Plugin.PolearmsWhirlwind.Value <= 0) return;

        Player p = Player.m_localPlayer;
        if (!p || Character(__instance) != p) return;

        ItemDrop.ItemData.SharedData shared = Weapon(__instance)?.m_shared;
        if (shared == null || shared.m_skillType != Skills.SkillType.Polearms || shared.m_secondaryAttack == null)
            return;

        // Only the secondary attack, recognized by its animation.
        string animation = __instance.m_attackAnimation;
        // If the primary attack uses the same animation, the two can't be told apart, so no
        // reduction is applied.
        if (string.IsNullOrEmpty(animation) || animation != shared.m_secondaryAttack.m_attackAnimation
            || animation == shared.m_attack?.m_attackAnimation) return;

        __result *= 1f - Perks.Bonus(Plugin.PolearmsWhirlwind, p, Skills.SkillType.Polearms);
    }
}

/// <summary>Lowers the player's noticeability while crouching with the Sneak skill.</summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStealth))]
internal static class UnseenPatch
{
    private static void Postfix(Character ___m_character, ref float stealth)
    {
        Player p = Player.m_localPlayer;
        if (!p || ___m_character != p || Plugin.SneakUnseen.Value <= 0 || !p.IsCrouching()) return;

        // Example: a bonus of 0.3 multiplies stealth by 0.7, and only while crouching.
        stealth *= 1f - Perks.Bonus(Plugin.SneakUnseen, p, Skills.SkillType.Sneak);
    }
}

/// <summary>Shortens the delay before stamina regenerates after using stamina, with the Run skill.</summary>
[HarmonyPatch(typeof(Player), "RPC_UseStamina")]
internal static class RegenDelayPatch
{
    private static void Postfix(Player __instance, ref float ___m_staminaRegenTimer)
    {
        if (__instance != Player.m_localPlayer || Plugin.RunRegenDelay.Value <= 0) return;

        // Scales the timer the RPC has just set. Example: a bonus of 0.4 leaves 60% of the delay.
        ___m_staminaRegenTimer *= 1f - Perks.Bonus(Plugin.RunRegenDelay, __instance, Skills.SkillType.Run);
    }
}

/// <summary>
/// Raises the chance of a bonus harvest when picking something that trains the Farming skill, once the
/// Farming perk is unlocked.
/// </summary>
[HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
internal static class HarvestPatch
{
    private static void Prefix(Pickable __instance, Humanoid character, out float __state)
    {
        __state = -1f;
        Player p = Player.m_localPlayer;
        if (!p || character != p || Plugin.HarvestChance.Value <= 0) return;
        // The perk level only unlocks this bonus; the chance added is flat and does not grow with
        // the skill factor.
        if (__instance.m_pickRaiseSkill != Skills.SkillType.Farming || !Perks.Unlocked(p, Skills.SkillType.Farming))
            return;

        __state = __instance.m_maxLevelBonusChance;
        // Clamped to 1 and restored by the finalizer, so the Pickable's stored chance never keeps
        // the bonus.
        __instance.m_maxLevelBonusChance = Mathf.Min(1f, __state + Plugin.HarvestChance.Value / 100f);
    }

    private static void Finalizer(Pickable __instance, float __state)
    {
        if (__state >= 0f) __instance.m_maxLevelBonusChance = __state;
    }
}

/// <summary>Reduces damage to the ship the local player is steering, with the Sailing skill.</summary>
[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class ShipDamagePatch
{
    private static void Prefix(WearNTear __instance, HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (!p || hit == null || Plugin.SailShipDamage.Value <= 0) return;
        Ship ship = p.GetControlledShip();
        // The game objects are compared, so only damage to the ship this player is steering is
        // reduced.
        if (!ship || ship.gameObject != __instance.gameObject) return;

        // Example: a bonus of 0.3 scales every damage type by 0.7.
        hit.m_damage.Modify(1f - Perks.Bonus(Plugin.SailShipDamage, p, ArmorSkills.Sailing));
    }
}
