/*
 * Tests the combat perks: faster swings, riposte after a parry, healing, flurry and stagger
 * bonuses, spear penetration, stamina refund, arrow saving, magic and summon damage, dodge
 * evasion, heavy-armor blocking and fall damage. Each test sets skill levels on P and builds
 * weapons, hits and 1000-health creatures through GameTest's helpers. It then reads the outcome as
 * health lost, an animator speed, stamina, adrenaline or an inventory count.
 */
using System.Linq;
using UnityEngine;
using UsefulSkills;
using Xunit;

public class CombatTests : GameTest
{
    /// <summary>
    /// Runs one 0.02 s step of a CharacterAnimEvent bound to P, adding the component on first use,
    /// and returns the animator speed that step leaves, which is where the swing bonus shows.
    /// </summary>
    private float Swing()
    {
        CharacterAnimEvent anim = P.gameObject.GetComponent<CharacterAnimEvent>() ?? P.gameObject.AddComponent<CharacterAnimEvent>();
        anim.m_character = P;
        anim.CustomFixedUpdate(0.02f);
        return anim.m_animator.speed;
    }

    /// <summary>The damage a creature takes from the hit.</summary>
    private static float Dealt(Character target, HitData hit)
    {
        float before = target.m_health;
        target.Damage(hit);
        return before - target.m_health;
    }

    [Fact]
    public void Attacks_with_a_ticked_weapon_skill_run_faster()
    {
        Level(Skills.SkillType.Swords, 100);
        P.m_rightItem = Weapon(Skills.SkillType.Swords);
        // With no current attack the speed stays 1. During an attack, Swords 100 gives 1.25, and
        // taking Swords out of SwingFor brings it back to 1.
        Assert.Equal(1f, Swing());
        P.m_currentAttack = new Attack();
        Assert.Equal(1.25f, Swing(), 4);
        Plugin.SwingFor.Value = SwingSkills.All & ~SwingSkills.Swords;
        Assert.Equal(1f, Swing());
    }

    [Fact]
    public void A_battleaxe_swings_faster_as_health_runs_low()
    {
        // SwingSpeed 0 removes the general swing bonus, so what is left depends on health: full
        // health gives 1, 75 health 1.125 and 20 health 1.25.
        Plugin.SwingSpeed.Value = 0;
        Level(Skills.SkillType.Axes, 100);
        P.m_rightItem = Weapon(Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        P.m_rightItem.m_shared.m_name = "$item_battleaxe";
        P.m_currentAttack = new Attack();
        Assert.Equal(1f, Swing());
        P.m_health = 75f;
        Assert.Equal(1.125f, Swing(), 4);
        P.m_health = 20f;
        Assert.Equal(1.25f, Swing(), 4);
    }

    [Fact]
    public void The_next_sword_hit_after_a_parry_does_riposte_damage_once()
    {
        Level(Skills.SkillType.Swords, 100);
        P.m_rightItem = Weapon(Skills.SkillType.Swords);
        P.m_leftItem = StandInWorld.NewItem("ShieldIronBuckler");
        P.m_leftItem.m_shared.m_timedBlockBonus = 1.5f;
        P.m_blockTimer = 0.1f;
        // A timed block with the buckler arms the riposte. The next sword hit does 130 instead of
        // 100, and the one after it 100 again.
        P.BlockAttack(Hit(Skills.SkillType.Swords), null);
        Character troll = Creature();
        Assert.Equal(130f, Dealt(troll, Hit(Skills.SkillType.Swords)), 3);
        Assert.Equal(100f, Dealt(troll, Hit(Skills.SkillType.Swords)), 3);

        // A riposte armed 2.5 s before the hit has run out, so the hit does the plain 100.
        P.BlockAttack(Hit(Skills.SkillType.Swords), null);
        Time.time += 2.5f;
        Assert.Equal(100f, Dealt(troll, Hit(Skills.SkillType.Swords)), 3);
    }

    [Fact]
    public void Greatsword_hits_heal_a_share_of_the_damage_dealt()
    {
        Level(Skills.SkillType.Swords, 100);
        P.m_rightItem = Weapon(Skills.SkillType.Swords, ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        // At 50 health, a 100-slash greatsword hit on a slash-resistant troll heals P by 2.5, to
        // 52.5.
        P.m_health = 50f;
        Character troll = Creature();
        troll.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant;
        troll.Damage(Hit(Skills.SkillType.Swords));
        Assert.Equal(52.5f, P.m_health, 3);
    }

    [Fact]
    public void Knife_hits_in_a_row_build_up_the_flurry()
    {
        Level(Skills.SkillType.Knives, 100);
        Character troll = Creature();
        // Across seven knife hits in a row, each hit adds 5% up to 125%. After 2.5 s without a hit
        // the flurry starts over at 100.
        troll.m_staggerDamageFactor = 100f;
        float[] dealt = Enumerable.Range(0, 7).Select(_ => Dealt(troll, Hit(Skills.SkillType.Knives))).ToArray();
        Assert.Equal(new[] { 100f, 105f, 110f, 115f, 120f, 125f, 125f }, dealt.Select(d => (float)System.Math.Round(d, 2)));
        Time.time += 2.5f;
        Assert.Equal(100f, Dealt(troll, Hit(Skills.SkillType.Knives)), 3);
    }

    [Fact]
    public void Club_hits_build_more_stagger()
    {
        Level(Skills.SkillType.Clubs, 100);
        Character troll = Creature();
        troll.Damage(Hit(Skills.SkillType.Clubs));
        // Clubs 100 turns the 100-slash hit into 125 stagger damage.
        Assert.Equal(125f, troll.m_staggerDamage, 3);
    }

    [Fact]
    public void Spear_hits_ignore_a_share_of_creature_resistances_and_world_level_armor()
    {
        Level(Skills.SkillType.Spears, 100);
        Character troll = Creature();
        // Against slash resistant, pierce very resistant and fire immune, a spear hit with 100 of
        // each deals 112.5 in total.
        troll.m_damageModifiers.m_slash = HitData.DamageModifier.Resistant;
        troll.m_damageModifiers.m_pierce = HitData.DamageModifier.VeryResistant;
        troll.m_damageModifiers.m_fire = HitData.DamageModifier.Immune;
        HitData hit = Hit(Skills.SkillType.Spears);
        hit.m_damage.m_pierce = hit.m_damage.m_fire = 100f;
        Assert.Equal(112.5f, Dealt(troll, hit), 3);

        try
        {
            // At world level 1 a sword hit deals 90 and a spear hit 93. The finally block restores
            // the static world level so later tests start at 0.
            Game.m_worldLevel = 1;
            Assert.Equal(93f, Dealt(Creature(), Hit(Skills.SkillType.Spears)), 3);
            Assert.Equal(90f, Dealt(Creature(), Hit(Skills.SkillType.Swords)), 3);
        }
        finally
        {
            Game.m_worldLevel = 0;
        }
    }

    [Fact]
    public void One_handed_axes_do_more_to_staggered_enemies_but_battleaxes_dont()
    {
        Level(Skills.SkillType.Axes, 100);
        Character troll = Creature();
        troll.m_staggering = true;
        P.m_rightItem = Weapon(Skills.SkillType.Axes);
        // Against a staggering troll a one-handed axe deals 240. A battleaxe deals only the 200
        // that the same hit comes to without the perk.
        Assert.Equal(240f, Dealt(troll, Hit(Skills.SkillType.Axes)), 3);
        P.m_rightItem = Weapon(Skills.SkillType.Axes, ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        P.m_rightItem.m_shared.m_name = "$item_battleaxe";
        Assert.Equal(200f, Dealt(troll, Hit(Skills.SkillType.Axes)), 3);
    }

    [Fact]
    public void An_unarmed_attack_that_lands_gives_stamina_back_once_from_PerkLevel()
    {
        Level(Skills.SkillType.Unarmed, 100);
        P.m_currentAttack = new Attack();
        Character troll = Creature();
        // Two landed hits during one attack refund stamina once, to 103. At Unarmed 40, below the
        // perk level, a new attack refunds nothing more.
        troll.Damage(Hit(Skills.SkillType.Unarmed));
        troll.Damage(Hit(Skills.SkillType.Unarmed));
        Assert.Equal(103f, P.m_stamina, 3);

        Level(Skills.SkillType.Unarmed, 40);
        P.m_currentAttack = new Attack();
        troll.Damage(Hit(Skills.SkillType.Unarmed));
        Assert.Equal(103f, P.m_stamina, 3);
    }

    [Fact]
    public void A_bow_shot_may_keep_its_arrow()
    {
        GameObject arrows = StandInWorld.Item("ArrowWood", ItemDrop.ItemData.ItemType.Ammo);
        arrows.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        arrows.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 100;
        // Ten arrows go into the inventory. At BowAmmo 100 and Bows 100 the shot still returns the
        // arrow item but takes none away; at BowAmmo 0 one arrow is used.
        P.GetInventory().AddItem(arrows, 10);
        ItemDrop.ItemData bow = Weapon(Skills.SkillType.Bows, ItemDrop.ItemData.ItemType.Bow);
        bow.m_shared.m_ammoType = "$ammo_arrows";
        var shot = new Attack { m_character = P, m_weapon = bow };
        Plugin.BowAmmo.Value = 100;
        Level(Skills.SkillType.Bows, 100);
        Assert.True(shot.UseAmmo(out ItemDrop.ItemData ammo));
        Assert.NotNull(ammo);
        Assert.Equal(10, P.GetInventory().CountItems("$item_arrowwood"));

        Plugin.BowAmmo.Value = 0;
        shot.UseAmmo(out _);
        Assert.Equal(9, P.GetInventory().CountItems("$item_arrowwood"));
    }

    [Fact]
    public void Elemental_staff_hits_do_more_damage()
    {
        Level(Skills.SkillType.ElementalMagic, 100);
        // Elemental magic 100 makes a 100 hit deal 115.
        Assert.Equal(115f, Dealt(Creature(), Hit(Skills.SkillType.ElementalMagic)), 3);
    }

    private Character[] Summon(ItemDrop.ItemData staff)
    {
        // Casts the staff's SpawnAbility with one Character prefab and returns every tamed
        // character, so the result counts the summons alive after this cast.
        var skeleton = new GameObject("Skelett");
        skeleton.AddComponent<Character>();
        var cast = new GameObject("staff_skeleton_projectile").AddComponent<SpawnAbility>();
        cast.m_spawnPrefab = new[] { skeleton };
        cast.Setup(P, Vector3.zero, 0f, null, staff, null);
        return Character.s_characters.Where(c => c.IsTamed()).ToArray();
    }

    [Fact]
    public void Blood_magic_hits_and_summons_do_more_damage_summons_as_when_summoned()
    {
        Level(Skills.SkillType.BloodMagic, 100);
        // Blood magic 100 adds 20% to P's own hit. A summon keeps the bonus it had when summoned,
        // so its 100 bite still deals 120 after the skill drops to 0.
        Assert.Equal(120f, Dealt(Creature(), Hit(Skills.SkillType.BloodMagic)), 3);

        Character summon = Summon(Weapon(Skills.SkillType.BloodMagic)).Single();
        Level(Skills.SkillType.BloodMagic, 0);
        var bite = new HitData { m_damage = { m_slash = 100f } };
        bite.SetAttacker(summon);
        Assert.Equal(120f, Dealt(Creature(), bite), 3);
    }

    [Fact]
    public void From_PerkLevel_blood_magic_keeps_more_summons_at_once()
    {
        ItemDrop.ItemData staff = Weapon(Skills.SkillType.BloodMagic);
        Level(Skills.SkillType.BloodMagic, 40);
        // At level 40 a second summon still leaves one alive, and at 50 two are kept.
        Summon(staff);
        Assert.Single(Summon(staff));

        Level(Skills.SkillType.BloodMagic, 50);
        Summon(staff);
        Assert.Equal(2, Summon(staff).Length);
    }

    [Fact]
    public void Dodge_may_evade_a_creature_hit_but_not_fire()
    {
        // DodgeEvade 100 at Dodge 100 evades the 50 blunt creature hit entirely, but a burning hit
        // of 10 still lands.
        Plugin.DodgeEvade.Value = 100;
        Level(Skills.SkillType.Dodge, 100);
        P.Damage(new HitData { m_damage = { m_blunt = 50f } });
        Assert.Equal(100f, P.m_health);
        P.Damage(new HitData { m_hitType = HitData.HitType.Burning, m_damage = { m_fire = 10f } });
        Assert.Equal(90f, P.m_health, 3);
    }

    [Fact]
    public void Heavy_armor_may_block_a_hit_with_its_buckler_power()
    {
        // At chance 100 the 50 blunt hit is blocked for 42, so 8 lands and 92 health is left. With
        // Iron=0 in the overrides nothing is blocked and the full 50 lands.
        Plugin.HeavyBlockChance.Value = 100;
        Level(ArmorSkills.Heavy, 100);
        StandInWorld.Wear(P, "HelmetIron", "ArmorIronChest");
        P.Damage(new HitData { m_damage = { m_blunt = 50f } });
        Assert.Equal(92f, P.m_health, 3);

        Plugin.HeavyBucklers.Value = "Iron=0";
        P.Damage(new HitData { m_damage = { m_blunt = 50f } });
        Assert.Equal(42f, P.m_health, 3);
    }

    [Fact]
    public void Jump_lowers_fall_damage()
    {
        Plugin.FallDamage.Value = 100;
        Level(Skills.SkillType.Jump, 50);
        float damage = 40f;
        // Jump 50 with FallDamage 100 halves 40 fall damage to 20.
        P.m_seman.ModifyFallDamage(40f, ref damage);
        Assert.Equal(20f, damage, 3);
    }
}
