/*
 * Tests the armor side of the plug-in. They cover how items are sorted into heavy, medium and
 * light classes, first by configured glob lists and otherwise by their stats, and which buckler
 * power heavy armor borrows. They also cover the console command, the registration and saving of
 * the added skills, and how walking, hits and steering train the armor and sailing skills. The
 * rest check the bonuses, tooltips and skill-dialog text that follow from these skills. Each test
 * runs on a fresh world from GameTest, so settings changed here are back at their defaults in the
 * next test, and P is the player that world starts with.
 */
using System.Linq;
using UnityEngine;
using UsefulSkills;
using Xunit;

public class ArmorTests : GameTest
{
    /// <summary>
    /// Classify takes the prefab name together with this shared data, which is read from a new item
    /// of that prefab built by StandInWorld.NewItem.
    /// </summary>
    private static ItemDrop.ItemData.SharedData Shared(string prefab) => StandInWorld.NewItem(prefab).m_shared;

    [Fact]
    public void Lists_decide_heavy_first_by_glob_and_stats_decide_the_rest()
    {
        // The heavy glob matches ArmorMageChest despite the different letter case, and the heavy
        // list is checked before the medium one. So the chest is heavy even though *Mage* in the
        // medium list also matches it.
        Plugin.HeavyItems.Value = "armor*CHEST";
        Plugin.MediumItems.Value = "*Mage*";
        Assert.Equal(ArmorClass.Heavy, ArmorClasses.Classify("ArmorMageChest", Shared("ArmorMageChest"), out _));
        // HelmetMage misses the heavy glob and so is classed by the medium list.
        Assert.Equal(ArmorClass.Medium, ArmorClasses.Classify("HelmetMage", Shared("HelmetMage"), out _));

        // With all three lists empty, the class comes from the item's stats. The reason string
        // names the stat that decided it: the iron helmet's -5% movement penalty makes it heavy.
        Plugin.HeavyItems.Value = Plugin.MediumItems.Value = Plugin.LightItems.Value = "";
        Assert.Equal(ArmorClass.Heavy, ArmorClasses.Classify("HelmetIron", Shared("HelmetIron"), out string why));
        Assert.Equal("slows you -5%", why);
        // With no lists, the mage helmet lands in light and the leather helmet in medium, by stats
        // alone.
        Assert.Equal(ArmorClass.Light, ArmorClasses.Classify("HelmetMage", Shared("HelmetMage"), out _));
        Assert.Equal(ArmorClass.Medium, ArmorClasses.Classify("HelmetLeather", Shared("HelmetLeather"), out _));
        // An item without armor is class None, with the reason "no armor".
        Assert.Equal(ArmorClass.None, ArmorClasses.Classify("Wood", Shared("Wood"), out why));
        Assert.Equal("no armor", why);
    }

    [Fact]
    public void Buckler_power_comes_from_override_then_material_then_an_earlier_heavy_piece_then_the_weakest()
    {
        // Registers a helmet whose name has no material entry in the override list, so its power
        // comes from the fallback chain.
        ObjectDB.instance.m_items.Add(StandInWorld.Item("HelmetDrake", ItemDrop.ItemData.ItemType.Helmet, 5f, -0.05f));
        // Entries have the form Material=prefab or Material=number. For Iron the first entry, 55,
        // wins over the later one, and Wolf takes the power of ShieldBronzeBuckler, 32.
        Plugin.HeavyBucklers.Value = "Wolf=ShieldBronzeBuckler, Iron=55, Iron=ShieldBronzeBuckler";
        Assert.Equal(32f, ArmorClasses.BucklerPower("ArmorWolfChest", out _));
        Assert.Equal(55f, ArmorClasses.BucklerPower("ArmorIronChest", out _));

        // Without overrides the iron chest gets 42. The wolf chest has no match of its own and
        // takes the 42 of an earlier heavy set, ArmorIronChest, while the drake helmet has neither
        // and falls to the weakest power, 32.
        Plugin.HeavyBucklers.Value = "";
        Assert.Equal(42f, ArmorClasses.BucklerPower("ArmorIronChest", out _));
        Assert.Equal(42f, ArmorClasses.BucklerPower("ArmorWolfChest", out string source));
        Assert.Contains("earlier set ArmorIronChest", source);
        Assert.Equal(32f, ArmorClasses.BucklerPower("HelmetDrake", out source));
        Assert.Contains("weakest", source);
    }

    [Fact]
    public void The_usefulskills_command_lists_pieces_by_class_and_the_worn_summary()
    {
        // Two iron pieces make the worn summary count two heavy pieces.
        StandInWorld.Wear(P, "HelmetIron", "ArmorIronChest");
        // The argument Iron filters the listing. The first chat line groups the three heavy pieces
        // with each piece's reason and block power, the next gives the worn counts with the
        // threshold of 2 pieces of one class, and the last the sailing level.
        Console.instance.TryRunCommand("usefulskills Iron");
        string[] lines = Console.instance.m_chatBuffer.ToArray();
        Assert.StartsWith("Heavy (3): ArmorIronChest [slows you -5%; blocks 42", lines[0]);
        Assert.Equal("Wearing: light 0, medium 0, heavy 2 (needs 2 of one class)", lines[1]);
        Assert.Equal("Sailing: level 0", lines.Last());

        // Without an ObjectDB the command prints a hint instead of a listing.
        ObjectDB.instance = null;
        Console.instance.TryRunCommand("usefulskills");
        Assert.Equal("Load a world first.", Console.instance.m_chatBuffer.Last());
    }

    [Fact]
    public void The_four_skills_register_with_names_icons_and_texts_and_load()
    {
        // The added skills sit in the game's own skill list. Heavy uses the iron chest prefab as
        // its icon and has a left-aligned description, Sailing uses the Karve, and each name is
        // localized under $skill_ plus the skill's number.
        Skills.SkillDef heavy = P.GetSkills().m_skills.Single(d => d.m_skill == ArmorSkills.Heavy);
        Assert.Equal("ArmorIronChest", heavy.m_icon.name);
        Assert.StartsWith("<align=left>Trains and gives its bonus while at least 2", heavy.m_description);
        Assert.Equal("Karve", P.GetSkills().m_skills.Single(d => d.m_skill == ArmorSkills.Sailing).m_icon.name);
        Assert.Equal("Sailing", Localization.instance.Localize("$skill_" + (int)ArmorSkills.Sailing));

        // A hand-built skill save: a leading 1, then the Medium skill's number, level 12 and 0.5.
        // Loading it must accept the added skill's number and set the level to 12.
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write((int)ArmorSkills.Medium);
        pkg.Write(12f);
        pkg.Write(0.5f);
        pkg.SetPos(0);
        P.GetSkills().Load(pkg);
        Assert.Equal(12f, P.GetSkillLevel(ArmorSkills.Medium));
    }

    [Fact]
    public void Levels_are_kept_in_custom_data_and_restored_when_the_save_lacks_them()
    {
        // Saving copies the added skills' levels into the player's custom data under
        // SkillStore.Key. With Heavy at 20, the entry reads the skill's number, then 20, then 0,
        // joined by colons.
        Level(ArmorSkills.Heavy, 20);
        P.Save(new ZPackage());
        Assert.Equal("1398400003:20:0", P.m_customData[SkillStore.Key]);

        // A save from a game without the plug-in: its copy is there, the skill list lacks them.
        var pkg = new ZPackage();
        // One custom-data entry holding two colon-separated records joined by a semicolon, then a
        // zero. After Load the levels come back from that entry (33.5 for Heavy, 7 for Sailing),
        // though the skill list in the save never named them.
        pkg.Write(1);
        pkg.Write(SkillStore.Key);
        pkg.Write("1398400003:33.5:2;1398400004:7:0");
        pkg.Write(0);
        pkg.SetPos(0);
        P.Load(pkg);
        Assert.Equal(33.5f, P.GetSkillLevel(ArmorSkills.Heavy));
        Assert.Equal(7f, P.GetSkillLevel(ArmorSkills.Sailing));
    }

    [Fact]
    public void Raiseskill_reaches_the_armor_and_sailing_skills()
    {
        // raiseskill finds an added skill by a lowercase name with no space, through "all", and by
        // the name with an underscore. Levels clamp at 100, so Heavy ends at 100 after 20 + 10 +
        // 200, Sailing at 5 + 10 = 15, and Swords at 10 from "all" alone.
        Console.instance.TryRunCommand("raiseskill heavyarmor 20");
        Assert.Equal("Skill Heavy Armor = 20", Console.instance.m_chatBuffer.Last());
        Console.instance.TryRunCommand("raiseskill sailing 5");
        Console.instance.TryRunCommand("raiseskill all 10");
        Console.instance.TryRunCommand("raiseskill Heavy_Armor 200");
        Assert.Equal(100f, P.GetSkillLevel(ArmorSkills.Heavy));
        Assert.Equal(15f, P.GetSkillLevel(ArmorSkills.Sailing));
        Assert.Equal(10f, P.GetSkillLevel(Skills.SkillType.Swords));
    }

    [Fact]
    public void Walking_in_enough_pieces_of_a_class_trains_its_skill()
    {
        // The iron helmet and chest are two heavy pieces, while the leather legs are one medium
        // piece, below the threshold. So only Heavy trains.
        StandInWorld.Wear(P, "HelmetIron", "ArmorIronChest", "ArmorLeatherLegs");
        Level(ArmorSkills.Heavy, 10);
        Time.fixedDeltaTime = 0.1f;
        // The vertical speed of -20 doesn't stop the training. Twenty steps of 0.1 s at horizontal
        // speed 5 cover 5 × 0.1 × 20 = 10 m, and the test expects 0.5 in the accumulator from
        // them.
        P.m_currentVel = new Vector3(5f, -20f, 0f);
        for (int i = 0; i < 20; i++) P.FixedUpdate();
        Assert.Equal(0.5f, P.GetSkills().GetSkill(ArmorSkills.Heavy).m_accumulator, 3);
        Assert.Equal(0f, P.GetSkills().GetSkill(ArmorSkills.Medium).m_accumulator);
    }

    [Fact]
    public void Long_steps_riding_and_falling_earn_nothing()
    {
        StandInWorld.Wear(P, "HelmetIron", "ArmorIronChest");
        Level(ArmorSkills.Heavy, 10);
        Time.fixedDeltaTime = 0.1f;
        // A horizontal speed of 6 earns nothing, and neither does speed 5 while riding or while
        // off the ground, so the accumulator stays at exactly 0.
        P.m_currentVel = new Vector3(6f, 0f, 0f);
        for (int i = 0; i < 20; i++) P.FixedUpdate();
        P.m_currentVel = new Vector3(5f, 0f, 0f);
        P.m_riding = true;
        for (int i = 0; i < 20; i++) P.FixedUpdate();
        P.m_riding = false;
        P.m_onGround = false;
        for (int i = 0; i < 20; i++) P.FixedUpdate();
        Assert.Equal(0f, P.GetSkills().GetSkill(ArmorSkills.Heavy).m_accumulator);
    }

    [Fact]
    public void Hits_that_hurt_train_the_worn_class_at_most_every_0_3_s()
    {
        StandInWorld.Wear(P, "HelmetIron", "ArmorIronChest");
        Level(ArmorSkills.Heavy, 10);
        // Block chance 0 keeps the armor's own block from taking the hits.
        Plugin.HeavyBlockChance.Value = 0;
        // The burning hit adds nothing. The first blunt hit adds 2 and the second, at the same
        // Time.time, adds none; after 0.35 s, past the 0.3 s gap, a further hit adds 2 more.
        P.Damage(new HitData { m_hitType = HitData.HitType.Burning, m_damage = { m_fire = 5f } });
        P.Damage(new HitData { m_damage = { m_blunt = 5f } });
        P.Damage(new HitData { m_damage = { m_blunt = 5f } });
        Assert.Equal(2f, P.GetSkills().GetSkill(ArmorSkills.Heavy).m_accumulator);
        Time.time += 0.35f;
        P.Damage(new HitData { m_damage = { m_blunt = 5f } });
        Assert.Equal(4f, P.GetSkills().GetSkill(ArmorSkills.Heavy).m_accumulator);
    }

    [Fact]
    public void Steering_scales_the_ship_forces_for_the_step_and_sailing_trains()
    {
        // A ship that P steers, with Sailing at 100. One step of 0.02 s leaves the applied forces
        // and the sail force factor at the values the test expects.
        var go = new GameObject("Karve");
        Ship ship = go.AddComponent<Ship>();
        ship.m_body = go.AddComponent<Rigidbody>();
        P.m_controlledShip = ship;
        Level(ArmorSkills.Sailing, 100);

        ship.CustomFixedUpdate(0.02f);
        Assert.Equal(0.12f, ship.m_appliedForces.x, 4);
        Assert.Equal(1.2f, ship.m_appliedForces.y, 4);
        Assert.Equal(0.65f, ship.m_appliedForces.z, 4);
        Assert.Equal(0.1f, ship.m_sailForceFactor);

        // At Sailing 10, ten steps of 0.1 s with the ship moving 3 up and 10 forward give 0.8 in
        // the accumulator.
        Level(ArmorSkills.Sailing, 10);
        Time.fixedDeltaTime = 0.1f;
        ship.m_body.linearVelocity = new Vector3(0f, 3f, 10f);
        for (int i = 0; i < 10; i++) P.FixedUpdate();
        Assert.Equal(0.8f, P.GetSkills().GetSkill(ArmorSkills.Sailing).m_accumulator, 3);
    }

    [Fact]
    public void Worn_armor_changes_the_equipment_modifiers()
    {
        // Heavy pieces at Heavy 100 leave entry 0 of m_equipmentModifierValues at 0.
        StandInWorld.Wear(P, "HelmetIron", "ArmorIronChest");
        Level(ArmorSkills.Heavy, 100);
        P.UpdateModifiers();
        Assert.Equal(0f, P.m_equipmentModifierValues[0], 4);

        // Medium pieces at Medium 100, with Jump 100 and Swim 40, set entries 4, 9 and 3 to the
        // asserted values and leave entry 7 at exactly 0.
        StandInWorld.Wear(P, "HelmetLeather", "ArmorLeatherChest");
        Level(ArmorSkills.Medium, 100);
        Level(Skills.SkillType.Jump, 100);
        Level(Skills.SkillType.Swim, 40);
        P.UpdateModifiers();
        Assert.Equal(-0.1f, P.m_equipmentModifierValues[4], 4);
        Assert.Equal(-0.1f, P.m_equipmentModifierValues[9], 4);
        Assert.Equal(-0.3f, P.m_equipmentModifierValues[3], 4);
        Assert.Equal(0f, P.m_equipmentModifierValues[7]);

        // Light pieces at Light 100 set entry 0 to 0.05 and the eitr regeneration modifier to 0.5.
        StandInWorld.Wear(P, "HelmetMage", "ArmorMageChest");
        Level(ArmorSkills.Light, 100);
        P.UpdateModifiers();
        Assert.Equal(0.05f, P.m_equipmentModifierValues[0], 4);
        Assert.Equal(0.5f, P.GetEquipmentEitrRegenModifier(), 4);
    }

    [Fact]
    public void Medium_armor_carries_more_and_heavy_armor_resists_stagger_from_PerkLevel()
    {
        // Carry weight stays 300 at Medium 40, below the perk level, and reaches 340 at 100.
        // Time.frameCount is advanced before the second read so the new level shows.
        StandInWorld.Wear(P, "HelmetLeather", "ArmorLeatherChest");
        Level(ArmorSkills.Medium, 40);
        Assert.Equal(300f, P.GetMaxCarryWeight());
        Level(ArmorSkills.Medium, 100);
        Time.frameCount++;
        Assert.Equal(340f, P.GetMaxCarryWeight());

        StandInWorld.Wear(P, "HelmetIron", "ArmorIronChest");
        // At Heavy 100 with two heavy pieces, the stagger threshold is 50.
        Level(ArmorSkills.Heavy, 100);
        Assert.Equal(50f, P.GetStaggerTreshold(), 3);
    }

    [Fact]
    public void An_armor_tooltip_shows_its_class_pieces_worn_and_bonuses()
    {
        StandInWorld.Wear(P, "HelmetIron", "ArmorIronChest");
        Level(ArmorSkills.Heavy, 50);
        // At Heavy 50 the worn chest's tooltip shows its class, 2 of 2 heavy pieces with bonuses
        // active, and the movement penalty cut from -5% to -2.5%. It also shows an armor block of
        // 12.5% chance for 42 damage; with the last argument true, the tooltip carries no Useful
        // Skills text at all.
        string tip = ItemDrop.ItemData.GetTooltip(P.m_chestItem, 1, false, 0f, -1, false);
        Assert.Contains(": heavy armor, Heavy Armor 50\n2 of 2 heavy pieces worn: bonuses <color=orange>active</color>", tip);
        Assert.Contains("Movement speed: <color=orange>-2.5%</color> (vanilla -5%)", tip);
        Assert.Contains("Armor block: 12.5% chance, 42 damage", tip);
        Assert.DoesNotContain("Useful Skills", ItemDrop.ItemData.GetTooltip(P.m_chestItem, 1, false, 0f, -1, true));
    }

    [Fact]
    public void The_skills_dialog_adds_one_block_of_bonuses_perks_and_checkpoints()
    {
        // Setup is called twice, yet the description holds a single Useful Skills block, so a
        // repeated Setup replaces the block rather than adding another.
        Level(Skills.SkillType.Swords, 60);
        var dialog = new GameObject("Skills").AddComponent<SkillsDialog>();
        dialog.Setup(P);
        dialog.Setup(P);
        string text = P.GetSkills().m_skills.Single(d => d.m_skill == Skills.SkillType.Swords).m_description;
        Assert.StartsWith("$skill_swords_description\n\n<align=left><color=#FFD27F>Useful Skills</color>\n- swing speed +25% at level 100", text);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "Useful Skills"));
        Assert.Contains("- one-handed swords: riposte damage after a parry +18%", text);
        Assert.Contains("- checkpoint 50 reached, next at 75", text);
        // The dialog's elements carry the same text as the skill definition's description.
        Assert.Contains(text, dialog.m_elements);

        // At Swords 10 the perk line shows that it unlocks at level 50.
        Level(Skills.SkillType.Swords, 10);
        dialog.Setup(P);
        Assert.Contains("- one-handed swords: riposte damage after a parry: unlocks at level 50",
            P.GetSkills().m_skills.Single(d => d.m_skill == Skills.SkillType.Swords).m_description);
    }

    [Fact]
    public void Reaching_PerkLevel_announces_the_perks_it_unlocks()
    {
        // A large raise from Clubs 49 reaches 50, and the HUD message names the perk that unlocks
        // there.
        Level(Skills.SkillType.Clubs, 49);
        P.RaiseSkill(Skills.SkillType.Clubs, 1000f);
        Assert.Contains("Clubs 50: stagger unlocked", MessageHud.Shown);
    }
}
