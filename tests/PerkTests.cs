/*
 * Tests the non-combat and support perks: stamina regeneration, sneaking, swimming, the steered
 * ship's hull, extra wood and ore, seed saving and harvest, fishing, food and rested duration,
 * durability, crafting refunds, projectile speed, reload, atgeir stamina, free casts, adrenaline,
 * death losses, experience rates and debug logging. Drop tests spawn items from DropTable entries
 * and count the ItemDrop instances by name.
 */
using System.Linq;
using UnityEngine;
using UsefulSkills;
using Xunit;

public class PerkTests : GameTest
{
    [Fact]
    public void Run_regenerates_stamina_faster_and_sooner()
    {
        Level(Skills.SkillType.Run, 100);
        float multiplier = 1f;
        // Run 100 raises the stamina regen multiplier to 1.2 and shortens the delay after using
        // stamina to 0.75. At Run 40 the delay stays 1.
        P.m_seman.ModifyStaminaRegen(ref multiplier);
        Assert.Equal(1.2f, multiplier, 4);
        P.UseStamina(10f);
        Assert.Equal(0.75f, P.m_staminaRegenTimer, 4);

        Level(Skills.SkillType.Run, 40);
        P.UseStamina(10f);
        Assert.Equal(1f, P.m_staminaRegenTimer);
    }

    [Fact]
    public void Sneaking_is_faster_unless_encumbered_and_harder_to_notice()
    {
        Level(Skills.SkillType.Sneak, 100);
        P.m_crouching = true;
        P.m_moveDir = new Vector3(1f, 0f, 0f);
        P.UpdateWalking(0.02f);
        // Crouched at Sneak 100, the velocity for the step is 3 while m_crouchSpeed reads 2
        // afterwards, so the speed is raised only inside the call. Stealth drops to 0.7.
        Assert.Equal(3f, P.m_currentVel.x, 4);
        Assert.Equal(2f, P.m_crouchSpeed);
        float stealth = 1f;
        P.m_seman.ModifyStealth(1f, ref stealth);
        Assert.Equal(0.7f, stealth, 4);

        // A max carry weight of 0 plus one iron makes P encumbered, and sneaking falls back to
        // speed 2.
        P.m_maxCarryWeight = 0f;
        P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Iron"), 1);
        P.UpdateWalking(0.02f);
        Assert.Equal(2f, P.m_currentVel.x, 4);
    }

    [Fact]
    public void Swimming_is_faster_for_the_call_only()
    {
        Level(Skills.SkillType.Swim, 100);
        P.m_swimming = true;
        P.m_moveDir = new Vector3(1f, 0f, 0f);
        P.UpdateSwimming(0.02f);
        // At Swim 100 the step's velocity is 3 while m_swimSpeed still reads 2 afterwards.
        Assert.Equal(3f, P.m_currentVel.x, 4);
        Assert.Equal(2f, P.m_swimSpeed);
    }

    [Fact]
    public void The_ship_the_player_steers_takes_less_damage()
    {
        var go = new GameObject("Karve");
        P.m_controlledShip = go.AddComponent<Ship>();
        WearNTear hull = go.AddComponent<WearNTear>();
        WearNTear other = new GameObject("Raft").AddComponent<WearNTear>();
        Level(ArmorSkills.Sailing, 100);
        // Both hulls take a 100 blunt hit. The one on the ship P steers loses 75, the raft 100,
        // judging by the 925 and 900 health left.
        hull.RPC_Damage(0L, new HitData { m_damage = { m_blunt = 100f } });
        other.RPC_Damage(0L, new HitData { m_damage = { m_blunt = 100f } });
        Assert.Equal(925f, hull.m_health, 3);
        Assert.Equal(900f, other.m_health, 3);
    }

    /// <summary>
    /// Counts spawned ItemDrop instances whose object name matches.
    /// </summary>
    private static int Dropped(string name) => ItemDrop.s_instances.Count(d => d.name == name);

    private DropTable Drops(params string[] items)
    {
        var table = new DropTable();
        foreach (string item in items)
            table.m_drops.Add(new DropTable.DropData { m_item = ObjectDB.instance.GetItemPrefab(item), m_stackMin = 2 });
        return table;
    }

    [Fact]
    public void A_tree_felled_by_the_player_may_drop_its_wood_twice_and_gives_stamina_back_once()
    {
        Level(Skills.SkillType.WoodCutting, 100);
        Plugin.WoodDrops.Value = 100;
        P.m_currentAttack = new Attack { m_attackStamina = 20f };
        TreeBase tree = new GameObject("Beech").AddComponent<TreeBase>();
        tree.m_dropWhenDestroyed = Drops("Wood", "Resin");
        HitData Chop() => new HitData { m_attacker = P.GetZDOID(), m_damage = { m_chop = 30f } };

        // After the chop, stamina stands at 104, and a second chop gives nothing more. The wood is
        // doubled to 4 while the resin stays at 2.
        tree.Damage(Chop());
        Assert.Equal(104f, P.m_stamina, 3);
        tree.Damage(Chop());
        Assert.Equal(104f, P.m_stamina, 3);
        Assert.Equal(4, Dropped("Wood"));
        Assert.Equal(2, Dropped("Resin"));

        TreeLog log = new GameObject("Log").AddComponent<TreeLog>();
        log.m_dropWhenDestroyed = Drops("Wood");
        // A log hit with no attacker set drops its wood plainly, so the count goes from 4 to 6.
        log.Damage(new HitData { m_damage = { m_chop = 60f } });
        Assert.Equal(6, Dropped("Wood"));
    }

    [Fact]
    public void A_rock_broken_by_the_player_may_drop_its_ore_twice_from_PerkLevel()
    {
        Plugin.OreDrops.Value = 100;
        Level(Skills.SkillType.Pickaxes, 100);
        MineRock rock = new GameObject("Rock").AddComponent<MineRock>();
        rock.m_dropItems = Drops("CopperOre", "Stone");
        // Copper ore doubles to 4 while stone stays at 2.
        rock.RPC_Hit(0L, new HitData { m_attacker = P.GetZDOID(), m_damage = { m_pickaxe = 60f } }, 0);
        Assert.Equal(4, Dropped("CopperOre"));
        Assert.Equal(2, Dropped("Stone"));

        // At Pickaxes 40, below the perk level, the vein's ore drops plainly, taking the count
        // from 4 to 6.
        Level(Skills.SkillType.Pickaxes, 40);
        MineRock5 vein = new GameObject("Vein").AddComponent<MineRock5>();
        vein.m_dropItems = Drops("CopperOre");
        vein.DamageArea(0, new HitData { m_attacker = P.GetZDOID(), m_damage = { m_pickaxe = 60f } });
        Assert.Equal(6, Dropped("CopperOre"));
    }

    [Fact]
    public void Planting_may_give_the_seed_back_and_picking_crops_yields_more()
    {
        Plugin.SeedSave.Value = 100;
        Plugin.HarvestChance.Value = 100;
        Level(Skills.SkillType.Farming, 100);
        GameObject seeds = StandInWorld.Item("CarrotSeeds", ItemDrop.ItemData.ItemType.Material);
        seeds.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 50;
        P.GetInventory().AddItem(seeds, 5);
        var sapling = new GameObject("sapling_carrot");
        sapling.AddComponent<Plant>();
        P.m_selectedPiece = sapling.AddComponent<Piece>();
        P.m_selectedPiece.m_resources = new[] { new Piece.Requirement { m_resItem = seeds.GetComponent<ItemDrop>() } };
        // SeedSave 100 gives the seed back on placing, so all 5 seeds remain.
        P.UpdatePlacement(true, 0.02f);
        Assert.Equal(5, P.GetInventory().CountItems("$item_carrotseeds"));

        Pickable crop = new GameObject("Pickable_Carrot").AddComponent<Pickable>();
        crop.m_itemPrefab = seeds;
        crop.m_pickRaiseSkill = Skills.SkillType.Farming;
        crop.m_maxLevelBonusChance = 0f;
        // HarvestChance 100 makes the pick add 2 seeds, from 5 to 7. m_maxLevelBonusChance reads 0
        // afterwards, so any change to it is undone once the call ends.
        crop.Interact(P, false, false);
        Assert.Equal(7, P.GetInventory().CountItems("$item_carrotseeds"));
        Assert.Equal(0f, crop.m_maxLevelBonusChance);
    }

    [Fact]
    public void Fish_near_the_players_float_bite_sooner()
    {
        Level(Skills.SkillType.Fishing, 100);
        FishingFloat bobber = new GameObject("FishingFloat").AddComponent<FishingFloat>();
        bobber.Setup(P, Vector3.zero, 0f, null, null, null);
        Fish fish = new GameObject("Fish1").AddComponent<Fish>();
        // With P's float out, the fish's swim timer halves from 10 to 5 and its block change
        // becomes 15. Once the float is gone, the timer is 10 again.
        fish.RandomizeWaypoint(true, 10f);
        Assert.Equal(5f, fish.m_swimTimer, 4);
        Assert.Equal(15f, fish.m_blockChange, 4);

        Object.Destroy(bobber.gameObject);
        fish.RandomizeWaypoint(true, 10f);
        Assert.Equal(10f, fish.m_swimTimer, 4);
    }

    [Fact]
    public void Food_and_rested_last_longer()
    {
        Plugin.FoodDuration.Value = 100;
        Level(Skills.SkillType.Cooking, 100);
        var food = new Player.Food { m_time = 100f };
        P.m_foods.Add(food);
        // Two updates of 1 s take the food only from 100 to 99, so it runs down at half speed.
        P.UpdateFood(1f, false);
        P.UpdateFood(1f, false);
        Assert.Equal(99f, food.m_time);

        var rested = new SE_Rested { m_character = P };
        // Cooking 100 stretches the rested TTL to 375, while m_baseTTL stays 300.
        rested.UpdateTTL();
        Assert.Equal(375f, rested.m_ttl, 3);
        Assert.Equal(300f, rested.m_baseTTL);
    }

    [Fact]
    public void Equipped_items_lose_less_durability()
    {
        Level(Skills.SkillType.Crafting, 100);
        P.m_rightItem = new ItemDrop.ItemData { m_shared = { m_durabilityDrain = 10f } };
        // At Crafting 100, a drain of 10 over 1 s takes 6, from 100 to 94, and a melee attack
        // takes another 6, down to 88.
        P.DrainEquipedItemDurability(P.m_rightItem, 1f);
        Assert.Equal(94f, P.m_rightItem.m_durability, 3);
        new Attack { m_character = P, m_weapon = P.m_rightItem }.DoMeleeAttack();
        Assert.Equal(88f, P.m_rightItem.m_durability, 3);
    }

    [Fact]
    public void An_upgrade_at_a_crafting_station_gives_back_a_share_of_the_materials()
    {
        Plugin.CraftThrifty.Value = 50;
        Level(Skills.SkillType.Crafting, 100);
        P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Iron"), 30);
        var gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        gui.m_craftRecipe = ObjectDB.instance.m_recipes.Find(r => r.name == "Recipe_ArmorIronChest");
        gui.m_craftUpgradeItem = StandInWorld.NewItem("ArmorIronChest");
        // At CraftThrifty 50 the upgrade leaves 25 of the 30 iron.
        gui.DoCrafting(P);
        Assert.Equal(25, P.GetInventory().CountItems("$item_iron"));

        P.m_currentStation = new GameObject("piece_cauldron").AddComponent<CraftingStation>();
        P.m_currentStation.m_craftingSkill = Skills.SkillType.Cooking;
        // The same upgrade at a station whose crafting skill is Cooking leaves 5 iron.
        gui.DoCrafting(P);
        Assert.Equal(5, P.GetInventory().CountItems("$item_iron"));
    }

    [Fact]
    public void Thrown_spears_and_arrows_fly_faster_and_spears_hit_harder()
    {
        Level(Skills.SkillType.Spears, 100);
        Level(Skills.SkillType.Bows, 100);
        Projectile spear = new GameObject("spear_projectile").AddComponent<Projectile>();
        HitData hit = Hit(Skills.SkillType.Spears);
        // At Spears 100 the thrown spear's speed goes from 10 to 12.5 and its hit from 100 to 120.
        // At Bows 100 an arrow's speed goes from 10 to 12.
        spear.Setup(P, new Vector3(10f, 0f, 0f), 0f, hit, Weapon(Skills.SkillType.Spears), null);
        Assert.Equal(12.5f, spear.m_vel.x, 4);
        Assert.Equal(120f, hit.m_damage.m_slash, 3);

        Projectile arrow = new GameObject("arrow_projectile").AddComponent<Projectile>();
        arrow.Setup(P, new Vector3(10f, 0f, 0f), 0f, Hit(Skills.SkillType.Bows), Weapon(Skills.SkillType.Bows), null);
        Assert.Equal(12f, arrow.m_vel.x, 4);
    }

    [Fact]
    public void Reloading_crossbows_is_shorter()
    {
        Level(Skills.SkillType.Crossbows, 100);
        ItemDrop.ItemData crossbow = Weapon(Skills.SkillType.Crossbows);
        crossbow.m_shared.m_attack.m_requiresReload = true;
        // Crossbows 100 gives a loading time of 1.6 when the weapon needs a reload, and 1 when it
        // doesn't.
        Assert.Equal(1.6f, crossbow.GetWeaponLoadingTime(), 4);
        crossbow.m_shared.m_attack.m_requiresReload = false;
        Assert.Equal(1f, crossbow.GetWeaponLoadingTime());
    }

    [Fact]
    public void The_atgeir_spin_costs_less_stamina()
    {
        Level(Skills.SkillType.Polearms, 100);
        ItemDrop.ItemData atgeir = Weapon(Skills.SkillType.Polearms, ItemDrop.ItemData.ItemType.TwoHandedWeapon);
        atgeir.m_shared.m_attack.m_attackAnimation = "atgeir_attack";
        atgeir.m_shared.m_secondaryAttack.m_attackAnimation = "atgeir_secondary";
        var spin = new Attack { m_character = P, m_weapon = atgeir, m_attackAnimation = "atgeir_secondary" };
        var thrust = new Attack { m_character = P, m_weapon = atgeir, m_attackAnimation = "atgeir_attack" };
        // At Polearms 100 the secondary atgeir attack costs 14 stamina, while the primary costs
        // 20.
        Assert.Equal(14f, spin.GetAttackStamina(), 3);
        Assert.Equal(20f, thrust.GetAttackStamina(), 3);
    }

    [Fact]
    public void An_elemental_cast_may_cost_no_eitr()
    {
        Plugin.ElementalFreeCast.Value = 100;
        Level(Skills.SkillType.ElementalMagic, 100);
        P.m_eitr = 10f;
        var cast = new Attack { m_attackEitr = 6f };
        // At ElementalFreeCast 100 the cast starts without taking eitr, but a direct TryUseEitr
        // still takes the full 6.
        Assert.True(cast.Start(P, null, null, null, null, Weapon(Skills.SkillType.ElementalMagic), null, 0f, 0f));
        Assert.Equal(10f, P.m_eitr);
        Assert.True(P.TryUseEitr(6f));
        Assert.Equal(4f, P.m_eitr);
    }

    [Fact]
    public void Parries_and_perfect_dodges_give_more_adrenaline_and_a_sword_parry_readies_the_riposte()
    {
        Level(Skills.SkillType.Blocking, 100);
        Level(Skills.SkillType.Dodge, 100);
        Level(Skills.SkillType.Swords, 100);
        P.m_rightItem = Weapon(Skills.SkillType.Swords);
        P.m_leftItem = StandInWorld.NewItem("ShieldIronBuckler");
        P.m_leftItem.m_shared.m_timedBlockBonus = 1.5f;
        P.m_leftItem.m_shared.m_perfectBlockAdrenaline = 4f;
        P.m_blockTimer = 0.1f;
        // The timed block at Blocking 100 turns the buckler's 4 adrenaline into 6 and sets the
        // riposte window to 2 s ahead.
        P.BlockAttack(Hit(Skills.SkillType.Swords), null);
        Assert.Equal(6f, P.m_adrenaline, 4);
        Assert.Equal(Time.time + 2f, Perks.RiposteUntil);

        // A hit while dodging at Dodge 100 adds 7.5 adrenaline. A plain AddAdrenaline of 4 adds
        // exactly 4, so the bonus applies only to those two sources.
        P.RPC_HitWhileDodging(0L);
        Assert.Equal(13.5f, P.m_adrenaline, 4);
        P.AddAdrenaline(4f);
        Assert.Equal(17.5f, P.m_adrenaline, 4);
    }

    [Fact]
    public void Death_softens_non_combat_losses_and_stops_at_checkpoints()
    {
        Level(Skills.SkillType.Farming, 40);
        Level(Skills.SkillType.Swords, 52);
        Level(Skills.SkillType.Axes, 60);
        Level(Skills.SkillType.Clubs, 80);
        // Axes and Clubs lose 5% (60 to 57, 80 to 76), while Farming loses 2.5% (40 to 39). Swords
        // at 52 would fall below checkpoint 50 and stops there.
        P.GetSkills().OnDeath();
        Assert.Equal(39f, P.GetSkillLevel(Skills.SkillType.Farming), 3);
        Assert.Equal(50f, P.GetSkillLevel(Skills.SkillType.Swords));
        Assert.Equal(57f, P.GetSkillLevel(Skills.SkillType.Axes), 3);
        Assert.Equal(76f, P.GetSkillLevel(Skills.SkillType.Clubs), 3);
    }

    [Fact]
    public void Slow_skills_gain_experience_at_their_rates_for_the_local_player_only()
    {
        Level(Skills.SkillType.Crafting, 10);
        Level(Skills.SkillType.Swords, 10);
        // For P, one raise adds 6 to Crafting's accumulator and 1 to Swords.
        P.RaiseSkill(Skills.SkillType.Crafting);
        P.RaiseSkill(Skills.SkillType.Swords);
        Assert.Equal(6f, P.GetSkills().GetSkill(Skills.SkillType.Crafting).m_accumulator);
        Assert.Equal(1f, P.GetSkills().GetSkill(Skills.SkillType.Swords).m_accumulator);

        // For a Player other than P, a Crafting raise adds only the plain 1.
        var go = new GameObject("Player");
        Player other = go.AddComponent<Player>();
        go.AddComponent<Skills>().GetSkill(Skills.SkillType.Crafting).m_level = 10;
        other.RaiseSkill(Skills.SkillType.Crafting);
        Assert.Equal(1f, other.GetSkills().GetSkill(Skills.SkillType.Crafting).m_accumulator);
    }

    [Fact]
    public void DebugLog_switches_the_plugins_log_lines()
    {
        Plugin.WoodDrops.Value = 100;
        Level(Skills.SkillType.WoodCutting, 100);
        Destructible stump = new GameObject("Stub").AddComponent<Destructible>();
        stump.m_destructibleType = DestructibleType.Tree;
        stump.m_dropWhenDestroyed = Drops("Wood");
        // With DebugLog off, the stump's doubled wood (4) leaves no log line. With it on, the same
        // drop logs "Woodcutting: +2 (2 dropped)".
        stump.Damage(new HitData { m_attacker = P.GetZDOID(), m_damage = { m_chop = 60f } });
        Assert.Equal(4, Dropped("Wood"));
        Assert.Empty(Logs);

        Plugin.DebugLog.Value = true;
        stump = new GameObject("Stub").AddComponent<Destructible>();
        stump.m_destructibleType = DestructibleType.Tree;
        stump.m_dropWhenDestroyed = Drops("Wood");
        stump.Damage(new HitData { m_attacker = P.GetZDOID(), m_damage = { m_chop = 60f } });
        Assert.Contains("[Info] Woodcutting: +2 (2 dropped)", Logs);
    }
}
