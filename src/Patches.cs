using HarmonyLib;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace UsefulSkills;

/// <summary>
/// Shows, for a worn armor piece, its armor class, how many pieces of that class are worn, and the
/// bonuses the class grants.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
internal static class ArmorTooltipPatch
{
    private static void Postfix(ItemDrop.ItemData item, bool appending, ref string __result)
    {
        // Appended tooltips and items that don't go in an armor slot are left exactly as the game
        // built them.
        if (appending || item?.m_shared == null || !ArmorClasses.IsArmorSlot(item)) return;

        Player p = Player.m_localPlayer;
        // Unity's bool check is false both with no local player and with a destroyed one; without
        // a player there is no skill or worn set to report.
        if (!p) return;

        string block = Block(item, p);
        if (block != null) __result += block;
    }

    /// <summary>Localized name of the vanilla shield a buckler copies its block from, for the tooltip.</summary>
    private static string ShieldName(string prefab)
    {
        // Both a missing prefab name and a missing ObjectDB give null, and the tooltip then leaves
        // out the "(like the …)" part.
        GameObject shield = prefab != null && ObjectDB.instance
            ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        string key = shield ? shield.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
        return key != null ? Localization.instance.Localize(key) : null;
    }

    /// <summary>A progression fraction as a signed percentage: 0.055 → "+5.5%", -0.2 → "-20%".</summary>
    private static string Pct(float fraction) =>
        (fraction * 100f).ToString("+0.#;-0.#;0", CultureInfo.InvariantCulture) + "%";

    private static string Block(ItemDrop.ItemData item, Player p)
    {
        ArmorClass cls = ArmorClasses.Classify(item);
        var sb = new StringBuilder("\n\n<color=#FFD27F>Useful Skills</color>");

        if (cls == ArmorClass.None)
        {
            sb.Append(": doesn't count for the armor skills (no armor).");
            return sb.ToString();
        }

        // None has already returned above, so any class that is neither Medium nor Light is
        // labelled heavy here.
        string name = cls == ArmorClass.Medium ? "medium" : cls == ArmorClass.Light ? "light" : "heavy";
        Skills.SkillType skill = ArmorSkills.SkillOf(cls);
        // This is the skill factor, not the level, and every bonus below scales linearly with it.
        float level = p.GetSkillFactor(skill);
        ArmorSkills.Worn worn = ArmorSkills.GetWorn(p);
        int count = cls == ArmorClass.Medium ? worn.Medium : cls == ArmorClass.Light ? worn.Light : worn.Heavy;
        int needed = Plugin.PiecesNeeded.Value;
        // The same worn.Has check gates the real bonuses in the modifier patches, so "active"
        // matches what is applied.
        bool active = worn.Has(cls);

        sb.Append($": {name} armor, {ArmorSkills.DisplayName(skill)} {(int)p.GetSkillLevel(skill)}");
        sb.Append($"\n{count} of {needed} {name} pieces worn: bonuses ")
          .Append(active ? "<color=orange>active</color>" : "inactive");

        // The movement penalty is per piece and scaled by the skill: show this piece's resulting speed.
        float moveMod = item.m_shared.m_movementModifier;
        // Light armor has no penalty span, so a span of 0 skips the movement line.
        int span = cls == ArmorClass.Heavy ? Plugin.HeavyPenalty.Value
                 : cls == ArmorClass.Medium ? Plugin.MediumPenalty.Value : 0;
        // Only pieces that slow the player get a line; a zero or positive modifier is not shown.
        if (moveMod < 0f && span > 0)
        {
            // Example: span 50 and factor 0.4 give reduce 0.2; a -10% piece then shows -8%.
            float reduce = span / 100f * level;
            float shown = moveMod * (1f - reduce);
            if (active)
                sb.Append("\nMovement speed: <color=orange>" + Pct(shown) + "</color> (vanilla " + Pct(moveMod) + ")");
            else
                sb.Append($"\nMovement speed: {Pct(moveMod)}; {Pct(shown)} once {needed} {name} pieces are worn");
        }

        switch (cls)
        {
            case ArmorClass.Light:
                if (Plugin.LightEitrRegen.Value > 0)
                    sb.Append("\nEitr regen " + Pct(Plugin.LightEitrRegen.Value / 100f * level));
                break;

            case ArmorClass.Medium:
                if (Plugin.MediumAttackStamina.Value > 0)
                    sb.Append("\nAttack stamina " + Pct(-Plugin.MediumAttackStamina.Value / 100f * level));
                if (Plugin.MediumRunStamina.Value > 0)
                    sb.Append(", sprint stamina " + Pct(-Plugin.MediumRunStamina.Value / 100f * level));
                break;

            case ArmorClass.Heavy:
                if (Plugin.HeavyBlockChance.Value > 0)
                {
                    // The block chance comes from the skill, the block damage from the piece.
                    string prefab = ArmorClasses.PrefabName(item);
                    // A power of 0 means the piece has no buckler block, whatever the skill.
                    float power = ArmorClasses.BucklerPower(prefab, out _);
                    if (power > 0f)
                    {
                        // Example: HeavyBlockChance 20 at factor 0.5 gives 0.1, shown as "10%".
                        float chance = Plugin.HeavyBlockChance.Value / 100f * level;
                        string shield = ShieldName(ArmorClasses.BucklerShieldOf(prefab));
                        // The leading '+' is trimmed because a chance is not a change to another
                        // value.
                        sb.Append($"\nArmor block: {Pct(chance).TrimStart('+')} chance, {power:0.#} damage")
                          .Append(shield != null ? $" (like the {shield})" : "");
                    }
                    else
                        sb.Append("\nArmor block: none for this piece");
                }
                break;
        }

        return sb.ToString();
    }
}

/// <summary>
/// Applies movement speed, attack, sprint, jump and swim stamina modifiers after the game has computed its own.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateModifiers))]
internal static class EquipmentModifiersPatch
{
    // Indexes into Player.m_equipmentModifierValues.
    private const int MovementIndex = 0;
    private const int JumpStaminaIndex = 3;
    private const int AttackStaminaIndex = 4;
    private const int SwimStaminaIndex = 7;
    private const int RunStaminaIndex = 9;

    private static void Postfix(Player __instance, float[] ___m_equipmentModifierValues)
    {
        float[] mods = ___m_equipmentModifierValues;
        // Every index up to RunStaminaIndex is written, so a shorter array leaves all modifiers
        // untouched.
        if (__instance != Player.m_localPlayer || mods == null || mods.Length <= RunStaminaIndex) return;

        ArmorSkills.Worn worn = ArmorSkills.GetWorn(__instance);

        // The armor bonuses here use GetSkillFactor directly, so the PerkLevel threshold does not
        // gate them; the jump, swim and light-speed perks below use Perks.Bonus and are gated.
        if (worn.Has(ArmorClass.Heavy) && worn.HeavyPenalty < 0f && Plugin.HeavyPenalty.Value > 0)
        {
            // Scale the worn pieces' movement penalty by the Heavy armor skill so leveling it recovers
            // part of it.
            float level = __instance.GetSkillFactor(ArmorSkills.Heavy);
            // HeavyPenalty is negative, so reduce is negative and subtracting it raises speed.
            // Example: -0.15 × 50 / 100 × 0.4 = -0.03, which adds 0.03.
            float reduce = worn.HeavyPenalty * Plugin.HeavyPenalty.Value / 100f * level;
            mods[MovementIndex] -= reduce;
        }

        if (worn.Has(ArmorClass.Medium))
        {
            float level = __instance.GetSkillFactor(ArmorSkills.Medium);
            // Attack and sprint stamina costs drop with the Medium armor skill.
            mods[AttackStaminaIndex] -= Plugin.MediumAttackStamina.Value / 100f * level;
            // Subtracting lowers the cost modifier. Example: MediumRunStamina 20 at factor 0.5
            // takes 0.1 off.
            mods[RunStaminaIndex] -= Plugin.MediumRunStamina.Value / 100f * level;
            // Medium armor also softens its own per-piece movement penalty; pieces without one are
            // left untouched.
            if (worn.MediumPenalty < 0f)
                mods[MovementIndex] -= worn.MediumPenalty * Plugin.MediumPenalty.Value / 100f * level;
        }

        // Jump and swim stamina cost reductions.
        mods[JumpStaminaIndex] -= Perks.Bonus(Plugin.JumpStamina, __instance, Skills.SkillType.Jump);
        // Perks.Bonus is 0 while the perk is disabled or locked, so these subtractions then change
        // nothing.
        mods[SwimStaminaIndex] -= Perks.Bonus(Plugin.SwimStamina, __instance, Skills.SkillType.Swim);

        if (worn.Has(ArmorClass.Light))
            mods[MovementIndex] += Perks.Bonus(Plugin.LightMoveSpeed, __instance, ArmorSkills.Light);
    }
}

/// <summary>Adds Eitr regeneration while wearing enough Light armor.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentEitrRegenModifier))]
internal static class LightArmorEitrPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        if (__instance != Player.m_localPlayer || Plugin.LightEitrRegen.Value <= 0) return;
        if (!ArmorSkills.GetWorn(__instance).Has(ArmorClass.Light)) return;

        // Added to the game's regen modifier. Example: LightEitrRegen 30 at factor 0.5 adds 0.15.
        __result += Plugin.LightEitrRegen.Value / 100f * __instance.GetSkillFactor(ArmorSkills.Light);
    }
}

/// <summary>Raises stamina regeneration with the Run skill.</summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
internal static class RunRegenPatch
{
    private static void Postfix(Character ___m_character, ref float staminaMultiplier)
    {
        Player p = Player.m_localPlayer;
        if (!p || ___m_character != p || Plugin.RunRegen.Value <= 0) return;

        // Added to the multiplier, not multiplied. Example: RunRegen 20 at factor 0.5 adds 0.1.
        staminaMultiplier += Plugin.RunRegen.Value / 100f * p.GetSkillFactor(Skills.SkillType.Run);
    }
}

/// <summary>Raises swim speed with the Swimming skill.</summary>
[HarmonyPatch(typeof(Character), "UpdateSwimming")]
internal static class SwimSpeedPatch
{
    private static void Prefix(Character __instance, out float __state)
    {
        // -1 marks "unchanged" so the finalizer restores only what this prefix altered.
        __state = -1f;
        Player p = Player.m_localPlayer;
        if (!p || __instance != p || Plugin.SwimSpeed.Value <= 0) return;

        __state = __instance.m_swimSpeed;
        // The field is changed only for this call and restored in the finalizer, which runs even
        // if UpdateSwimming throws.
        __instance.m_swimSpeed *= 1f + Plugin.SwimSpeed.Value / 100f * p.GetSkillFactor(Skills.SkillType.Swim);
    }

    private static void Finalizer(Character __instance, float __state)
    {
        if (__state >= 0f) __instance.m_swimSpeed = __state;
    }
}

/// <summary>Raises crouch movement speed with the Sneak skill, unless encumbered.</summary>
[HarmonyPatch(typeof(Character), "UpdateWalking")]
internal static class SneakSpeedPatch
{
    private static void Prefix(Character __instance, out float __state)
    {
        __state = -1f;
        Player p = Player.m_localPlayer;
        if (!p || __instance != p || Plugin.SneakSpeed.Value <= 0) return;
        // Only while crouching and not encumbered; otherwise the vanilla crouch speed stays.
        if (!p.IsCrouching() || p.IsEncumbered()) return;

        __state = __instance.m_crouchSpeed;
        __instance.m_crouchSpeed *= 1f + Plugin.SneakSpeed.Value / 100f * p.GetSkillFactor(Skills.SkillType.Sneak);
    }

    private static void Finalizer(Character __instance, float __state)
    {
        if (__state >= 0f) __instance.m_crouchSpeed = __state;
    }
}

/// <summary>Trains the armor skills by the local player's movement, and feeds the sailing XP tracker.</summary>
[HarmonyPatch(typeof(Player), "FixedUpdate")]
internal static class ArmorMoveXpPatch
{
    private static void Postfix(Player __instance, Vector3 ___m_currentVel)
    {
        if (__instance != Player.m_localPlayer) return;
        // The fixed step is the time one FixedUpdate covers, so training and sailing progress
        // follow physics time.
        ArmorSkills.OnMove(__instance, ___m_currentVel, Time.fixedDeltaTime);
        SailingXp.OnFixedUpdate(__instance, Time.fixedDeltaTime);
    }
}

/// <summary>Trains the armor skills by incoming hits.</summary>
[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class ArmorHitXpPatch
{
    private static void Postfix(Character __instance, HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (!p || __instance != p || hit == null) return;
        // Only hits from enemies and players count.
        if (hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.PlayerHit) return;
        // Only when the hit actually did damage.
        if (hit.GetTotalDamage() <= 0f) return;

        ArmorSkills.OnHit(p, hit);
    }
}
