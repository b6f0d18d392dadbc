using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UsefulSkills;

/// <summary>Shared rules of the combat bonuses: which weapons they apply to and the parry window.</summary>
internal static class Combat
{
    /// <summary>The game's parry window: a block within this long of raising the shield is a parry.</summary>
    internal const float VanillaParryWindow = 0.25f;

    /// <summary>Set by the parry window patch when it found the game's window in BlockAttack.</summary>
    internal static bool ParryPatched;

    /// <summary>The attack a humanoid is in, null between attacks.</summary>
    internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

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

    /// <summary>A two-handed axe whose name says battleaxe; dual axes are two-handed too.</summary>
    internal static bool IsBattleaxe(ItemDrop.ItemData item) =>
        item?.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Axes
        && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
        && ArmorClasses.PrefabName(item).IndexOf("Battleaxe", System.StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// The battleaxe berserk swing speed: the perk x the share of health missing / FullAt%, at most
    /// all of it. With FullAt 50, 75% health gives half the perk and half health or less all of it.
    /// </summary>
    internal static float Berserk(Player p, ItemDrop.ItemData weapon)
    {
        if (!IsBattleaxe(weapon)) return 0f;
        float missing = 1f - p.GetHealthPercentage();
        return Perks.Bonus(Plugin.BattleaxeBerserk, p, Skills.SkillType.Axes)
               * Mathf.Clamp01(missing / (Plugin.BattleaxeFullAt.Value / 100f));
    }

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
            if (ins.opcode == OpCodes.Ldc_R4 && ins.operand is float f && Mathf.Abs(f - Combat.VanillaParryWindow) < 1e-6f)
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

/// <summary>
/// Speeds up the local player's attack animation, which the game sets each physics step: SwingSpeed
/// for the weapon skills SwingSkills ticks, plus the battleaxe berserk perk. Hits land sooner and
/// stamina per swing stays.
/// </summary>
[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
internal static class SwingSpeedPatch
{
    /// <summary>The attack last logged, so the debug line comes once per attack, not every step.</summary>
    private static Attack _logged;

    private static void Postfix(Character ___m_character, Animator ___m_animator)
    {
        Player p = Player.m_localPlayer;
        Attack attack = p ? Combat.CurrentAttack(p) : null;
        if (attack == null || ___m_character != p || ___m_animator == null) return;
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        if (weapon?.m_shared == null) return;

        Skills.SkillType skill = weapon.m_shared.m_skillType;
        float bonus = Combat.SwingApplies(skill) ? Plugin.SwingSpeed.Value / 100f * p.GetSkillFactor(skill) : 0f;
        // The berserk part is added, not multiplied: 25 + 12.5 makes x1.375.
        bonus += Combat.Berserk(p, weapon);
        if (bonus <= 0f) return;

        ___m_animator.speed *= 1f + bonus;
        if (_logged == attack) return;
        _logged = attack;
        Plugin.Debugf($"Swing speed: +{bonus * 100f:0.#}% ({skill})");
    }
}

/// <summary>
/// Swords riposte: after a parry with a one-handed sword, the next sword hit within 2 s does more
/// damage. It is used up by that hit, or by the first sword hit after the window.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class RipostePatch
{
    private static void Prefix(HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (Perks.RiposteUntil <= 0f || hit?.m_skill != Skills.SkillType.Swords || !Perks.FromLocal(hit, p)) return;
        if (Combat.IsGreatsword(p.GetCurrentWeapon())) return;

        bool ready = Time.time <= Perks.RiposteUntil;
        Perks.RiposteUntil = 0f;
        float bonus = Perks.Bonus(Plugin.SwordsRiposte, p, Skills.SkillType.Swords);
        if (!ready || bonus <= 0f) return;

        hit.m_damage.Modify(1f + bonus);
        Plugin.Debugf($"Riposte: +{bonus * 100f:0.#}% damage");
    }
}

/// <summary>Greatsword bloodthirst: heals the local player a share of the damage dealt, after resistances.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class BloodthirstPatch
{
    private static void Postfix(Character __instance, HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (__instance == p || hit?.m_skill != Skills.SkillType.Swords || !Perks.FromLocal(hit, p)) return;
        if (!Combat.IsGreatsword(p.GetCurrentWeapon())) return;

        // ApplyDamage gets the hit after the target's resistances, so this is the damage dealt.
        float heal = hit.GetTotalDamage() * Perks.Bonus(Plugin.GreatswordBloodthirst, p, Skills.SkillType.Swords);
        if (heal <= 0f) return;

        p.Heal(heal);
        Plugin.Debugf($"Bloodthirst: healed {heal:0.#}");
    }
}

/// <summary>
/// Knives flurry: each knife hit within 2 s of the last adds a fifth of the perk, so the sixth hit in
/// a row and on get all of it. A longer pause starts over.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class FlurryPatch
{
    private static float _lastHit = -100f;
    private static int _streak;

    private static void Prefix(HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (hit?.m_skill != Skills.SkillType.Knives || !Perks.FromLocal(hit, p)) return;

        // The hits before this one in the row: 0 for the first, 5 from the sixth on.
        _streak = Time.time - _lastHit <= 2f ? Mathf.Min(_streak + 1, 5) : 0;
        _lastHit = Time.time;
        float bonus = Perks.Bonus(Plugin.KnivesFlurry, p, Skills.SkillType.Knives) * _streak / 5f;
        if (bonus <= 0f) return;

        hit.m_damage.Modify(1f + bonus);
        Plugin.Debugf($"Flurry: hit {_streak + 1} in a row, +{bonus * 100f:0.#}% damage");
    }
}

/// <summary>Club hits build more stagger on the target.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class ClubStaggerPatch
{
    private static void Prefix(HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (hit?.m_skill != Skills.SkillType.Clubs || !Perks.FromLocal(hit, p)) return;
        float bonus = Perks.Bonus(Plugin.ClubsStagger, p, Skills.SkillType.Clubs);
        if (bonus <= 0f) return;

        hit.m_staggerMultiplier *= 1f + bonus;
        Plugin.Debugf($"Clubs: +{bonus * 100f:0.#}% stagger");
    }
}

/// <summary>
/// Spear hits on creatures ignore a share of their resistances: each resisted damage type is raised
/// beforehand so that the game's multiplier m comes out as m + (1 - m) x share. Immunities stay. For
/// the hit, that share of the armor the world level adds is ignored too (WorldArmorPenetrationPatch).
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class SpearPenetrationPatch
{
    /// <summary>The share in force while the game takes this hit; 0 outside it.</summary>
    internal static float Share;

    private static void Prefix(Character __instance, HitData hit)
    {
        Share = 0f;
        Player p = Player.m_localPlayer;
        if (__instance.IsPlayer() || hit?.m_skill != Skills.SkillType.Spears || !Perks.FromLocal(hit, p)) return;
        float share = Perks.Bonus(Plugin.SpearPenetration, p, Skills.SkillType.Spears);
        if (share <= 0f) return;

        HitData.DamageModifiers mods = __instance.GetDamageModifiers();
        Penetrate(ref hit.m_damage.m_blunt, mods.m_blunt, share);
        Penetrate(ref hit.m_damage.m_slash, mods.m_slash, share);
        Penetrate(ref hit.m_damage.m_pierce, mods.m_pierce, share);
        Penetrate(ref hit.m_damage.m_fire, mods.m_fire, share);
        Penetrate(ref hit.m_damage.m_frost, mods.m_frost, share);
        Penetrate(ref hit.m_damage.m_lightning, mods.m_lightning, share);
        Penetrate(ref hit.m_damage.m_poison, mods.m_poison, share);
        Penetrate(ref hit.m_damage.m_spirit, mods.m_spirit, share);
        Share = share;
        Plugin.Debugf($"Spear penetration: {share * 100f:0.#}% of resistances ignored");
    }

    private static void Penetrate(ref float damage, HitData.DamageModifier mod, float share)
    {
        // Only the resistances; weaknesses, immunities and normal damage are left as they are.
        float m = mod switch
        {
            HitData.DamageModifier.SlightlyResistant => 0.75f,
            HitData.DamageModifier.Resistant => 0.5f,
            HitData.DamageModifier.VeryResistant => 0.25f,
            _ => 1f
        };
        if (m < 1f) damage *= (m + (1f - m) * share) / m;
    }

    /// <summary>Cleared even when RPC_Damage throws, so no other armor is ever lowered.</summary>
    private static void Finalizer() => Share = 0f;
}

/// <summary>Lowers the world level's enemy armor during a penetrating spear hit.</summary>
[HarmonyPatch(typeof(HitData), nameof(HitData.ApplyArmor))]
internal static class WorldArmorPenetrationPatch
{
    private static void Prefix(ref float ac) => ac *= 1f - SpearPenetrationPatch.Share;
}

/// <summary>
/// One-handed and dual axe hits do more to a staggered enemy, on top of the game's own bonus, which
/// RPC_Damage applies after this prefix. Battleaxes have their own perk.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class AxesStaggeredPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (!__instance.IsStaggering() || hit?.m_skill != Skills.SkillType.Axes || !Perks.FromLocal(hit, p)) return;
        if (Combat.IsBattleaxe(p.GetCurrentWeapon())) return;
        float bonus = Perks.Bonus(Plugin.AxesStaggered, p, Skills.SkillType.Axes);
        if (bonus <= 0f) return;

        hit.m_damage.Modify(1f + bonus);
        Plugin.Debugf($"Axes: +{bonus * 100f:0.#}% damage to a staggered enemy");
    }
}

/// <summary>Unarmed brawler: stamina back for each unarmed attack that lands, once per attack.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class BrawlerPatch
{
    /// <summary>At most one refund per attack, whatever the number of targets it hits.</summary>
    private static Attack _refunded;

    private static void Prefix(HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (hit?.m_skill != Skills.SkillType.Unarmed || !Perks.FromLocal(hit, p)) return;
        Attack attack = Combat.CurrentAttack(p);
        if (attack == null || attack == _refunded) return;

        // Flat stamina points, not a percent, so the factor is applied to the value itself.
        float stamina = Plugin.UnarmedBrawler.Value * Perks.Factor(p, Skills.SkillType.Unarmed);
        if (stamina <= 0f) return;

        _refunded = attack;
        p.AddStamina(stamina);
        Plugin.Debugf($"Brawler: {stamina:0.#} stamina back");
    }
}

/// <summary>
/// Bow, crossbow and fishing ammo saved: rolled where the attack takes its ammo (UseAmmo); a saved
/// shot still gets the ammo, but the inventory keeps it (AmmoKeepPatch).
/// </summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
internal static class AmmoSavePatch
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> Character =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> Weapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

    /// <summary>True while this UseAmmo's shot is saved, until the ammo would be removed.</summary>
    internal static bool Saving;

    private static void Prefix(Attack __instance)
    {
        Saving = false;
        Player p = Player.m_localPlayer;
        if (!p || Character(__instance) != p || Weapon(__instance)?.m_shared == null) return;

        Skills.SkillType skill = Weapon(__instance).m_shared.m_skillType;
        ConfigEntry<int> setting = skill switch
        {
            Skills.SkillType.Bows => Plugin.BowAmmo,
            Skills.SkillType.Crossbows => Plugin.CrossbowAmmo,
            Skills.SkillType.Fishing => Plugin.BaitSave,
            _ => null
        };
        if (setting == null || setting.Value <= 0) return;
        Saving = Random.value < setting.Value / 100f * p.GetSkillFactor(skill);
    }

    /// <summary>Cleared even when UseAmmo throws, so no later removal is skipped.</summary>
    private static void Finalizer() => Saving = false;
}

/// <summary>Keeps the ammo in the inventory when the shot being taken was saved.</summary>
[HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), typeof(ItemDrop.ItemData), typeof(int))]
internal static class AmmoKeepPatch
{
    private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
    {
        if (!AmmoSavePatch.Saving) return true;

        // One removal per saved shot.
        AmmoSavePatch.Saving = false;
        Plugin.Debugf($"Ammo saved: {item?.m_shared?.m_name}");
        __result = true;
        return false;
    }
}

/// <summary>Hits with elemental staffs do more damage to creatures and players.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class ElementalDamagePatch
{
    private static void Prefix(HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (hit?.m_skill != Skills.SkillType.ElementalMagic || Plugin.ElementalDamage.Value <= 0 || !Perks.FromLocal(hit, p)) return;

        float bonus = Plugin.ElementalDamage.Value / 100f * p.GetSkillFactor(Skills.SkillType.ElementalMagic);
        hit.m_damage.Modify(1f + bonus);
        Plugin.Debugf($"Elemental magic: +{bonus * 100f:0.#}% damage");
    }
}

/// <summary>
/// Marks the creatures a blood magic cast of the local player's summons, with the damage bonus of the
/// level at which they came: creatures that awake in a step of the cast's spawning are its summons.
/// </summary>
[HarmonyPatch]
internal static class SummonBonusPatch
{
    internal static readonly ConditionalWeakTable<Character, StrongBox<float>> Summons = new();
    internal static float Spawning;

    // Spawn is a coroutine: the creatures come in the steps of its enumerator, after Spawn has returned.
    private static MethodBase TargetMethod() =>
        AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SpawnAbility), nameof(SpawnAbility.Spawn)));

    private static void Prefix(object __instance)
    {
        Spawning = 0f;
        Player p = Player.m_localPlayer;
        // The enumerator holds the cast it spawns for.
        SpawnAbility cast = Traverse.Create(__instance).Field<SpawnAbility>("<>4__this").Value;
        if (!p || cast.m_owner != p || cast.m_weapon?.m_shared?.m_skillType != Skills.SkillType.BloodMagic) return;
        Spawning = Plugin.BloodDamage.Value / 100f * p.GetSkillFactor(Skills.SkillType.BloodMagic);
    }

    private static void Finalizer() => Spawning = 0f;
}

[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
internal static class SummonAwakePatch
{
    private static void Postfix(Character __instance)
    {
        if (SummonBonusPatch.Spawning > 0f)
            SummonBonusPatch.Summons.Add(__instance, new StrongBox<float>(SummonBonusPatch.Spawning));
    }
}

/// <summary>Hits with blood magic staffs, and hits of the local player's summons, do more damage.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class BloodDamagePatch
{
    private static void Prefix(HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (hit == null || Plugin.BloodDamage.Value <= 0 || !p) return;

        float bonus;
        if (hit.m_skill == Skills.SkillType.BloodMagic && Perks.FromLocal(hit, p))
            bonus = Plugin.BloodDamage.Value / 100f * p.GetSkillFactor(Skills.SkillType.BloodMagic);
        // A summon keeps the bonus of the level at which it was summoned.
        else if (hit.GetAttacker() is { } summon && SummonBonusPatch.Summons.TryGetValue(summon, out StrongBox<float> kept))
            bonus = kept.Value;
        else
            return;
        if (bonus <= 0f) return;

        hit.m_damage.Modify(1f + bonus);
        Plugin.Debugf($"Blood magic: +{bonus * 100f:0.#}% damage");
    }
}

/// <summary>Once Blood Magic reaches PerkLevel, a blood magic cast may keep more creatures summoned at once.</summary>
[HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
internal static class ExtraSummonsPatch
{
    private static void Prefix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
    {
        Player p = Player.m_localPlayer;
        if (!p || owner != p || Plugin.BloodExtraSummons.Value <= 0 || item?.m_shared?.m_skillType != Skills.SkillType.BloodMagic)
            return;
        // Not scaled: the whole count unlocks at once.
        if (!Perks.Unlocked(p, Skills.SkillType.BloodMagic)) return;

        __instance.m_maxSpawned += Plugin.BloodExtraSummons.Value;
        Plugin.Debugf($"Blood magic: up to {__instance.m_maxSpawned} summoned at once");
    }
}

/// <summary>
/// Dodge evade: a creature or player hit may miss the local player completely. Rolled first, before
/// blocking, so an evaded hit costs no block stamina, does no damage and trains no armor.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
[HarmonyPriority(Priority.First)]
internal static class EvadePatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        Player p = Player.m_localPlayer;
        if (!p || __instance != p || hit == null || Plugin.DodgeEvade.Value <= 0) return true;
        // Fire, poison and falls aren't hits and can't be evaded.
        if (hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.PlayerHit) return true;
        if (Random.value >= Plugin.DodgeEvade.Value / 100f * p.GetSkillFactor(Skills.SkillType.Dodge)) return true;

        Plugin.Debugf($"Evaded a {hit.GetTotalDamage():0.#} damage hit");
        return false;
    }
}

/// <summary>
/// Heavy armor block: while the local player wears heavy armor and holds no shield up, a creature or
/// player hit may be blocked by the armor's buckler power. No stamina, no parry, no stagger.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class HeavyBlockPatch
{
    private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
    {
        Player p = Player.m_localPlayer;
        // An evaded hit isn't blocked as well.
        if (!__runOriginal || !p || __instance != p || hit == null || Plugin.HeavyBlockChance.Value <= 0 || p.IsBlocking()) return;
        if (hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.PlayerHit) return;
        ArmorSkills.Worn worn = ArmorSkills.GetWorn(p);
        // Pieces with no buckler power leave HeavyBlock at -1 and don't block.
        if (!worn.Has(ArmorClass.Heavy) || worn.HeavyBlock <= 0f) return;
        if (Random.value >= Plugin.HeavyBlockChance.Value / 100f * p.GetSkillFactor(ArmorSkills.Heavy)) return;

        float blocked = Mathf.Min(hit.GetTotalBlockableDamage(), worn.HeavyBlock);
        hit.BlockDamage(blocked);
        Plugin.Debugf($"Heavy armor blocked {blocked:0.#} damage");
    }
}

/// <summary>Lowers the local player's fall damage with the Jump skill.</summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyFallDamage))]
internal static class FallDamagePatch
{
    private static void Postfix(Character ___m_character, ref float damage)
    {
        Player p = Player.m_localPlayer;
        if (!p || ___m_character != p || Plugin.FallDamage.Value <= 0) return;

        float bonus = Plugin.FallDamage.Value / 100f * p.GetSkillFactor(Skills.SkillType.Jump);
        damage *= 1f - bonus;
        Plugin.Debugf($"Fall damage: -{bonus * 100f:0.#}%");
    }
}
