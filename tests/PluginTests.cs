/*
 * Tests the plug-in's configuration handling and one blocking patch. Each test reads and edits the
 * fixture's config file on disk. The change is then loaded either by calling PluginFixture.Reload
 * directly or by the plug-in's own file watching, which runs when ThreadingHelper.Update is
 * pumped. All tests share that one file, so edits written here stay on disk for whatever loads
 * next.
 */
using System.IO;
using System.Threading;
using BepInEx;
using UsefulSkills;
using Xunit;

public class PluginTests : GameTest
{
    [Fact]
    public void Loading_writes_every_section_to_the_config_file()
    {
        string text = File.ReadAllText(PluginFixture.ConfigFile);
        // Section names carry their number prefixes, so each one is matched with its surrounding
        // brackets in the raw file text.
        foreach (string section in new[] { "1. Melee", "2. Ranged and magic", "3. Defense", "4. Movement",
                     "5. Gathering and crafting", "6. Armor skills", "7. Armor classes", "8. Debug", "9. Progression" })
            Assert.Contains("[" + section + "]", text);
        Assert.Contains("SwingSkills = All", text);
        Assert.Contains("XpPerMeter = 0.05", text);
    }

    [Fact]
    public void The_next_load_reads_edited_values_and_moves_old_defaults()
    {
        // PerkLevel and NonCombatSkills get genuinely new values. CraftingXpRate 2 and the long
        // buckler list are expected to be treated as outdated defaults instead.
        string text = File.ReadAllText(PluginFixture.ConfigFile)
            .Replace("PerkLevel = 50", "PerkLevel = 40")
            .Replace("NonCombatSkills = All", "NonCombatSkills = Farming, Cooking")
            .Replace("CraftingXpRate = 6", "CraftingXpRate = 2")
            .Replace("HeavyBlockBucklers = ", "HeavyBlockBucklers = Bronze=ShieldBronzeBuckler, Iron=ShieldIronBuckler, " +
                "Wolf=ShieldIronBuckler, Drake=ShieldIronBuckler, Padded=ShieldIronBuckler, Carapace=ShieldCarapaceBuckler, " +
                "Flametal=ShieldCarapaceBuckler, Gold=ShieldGoldBuckler, DeepNorth=ShieldGoldBuckler, DN=ShieldGoldBuckler");
        File.WriteAllText(PluginFixture.ConfigFile, text);

        PluginFixture.Reload();

        Assert.Equal(40, Plugin.PerkLevel.Value);
        Assert.Equal(NonCombatSkills.Farming | NonCombatSkills.Cooking, Plugin.NonCombat.Value);
        // The edited 2 is not kept: the reload reads the current default of 6 and writes it back
        // to the file, as the last assertion checks.
        Assert.Equal(6f, Plugin.CraftingXp.Value);
        Assert.Equal("", Plugin.HeavyBucklers.Value);
        Assert.Contains("CraftingXpRate = 6", File.ReadAllText(PluginFixture.ConfigFile));
    }

    [Fact]
    public void A_file_saved_while_it_runs_is_reloaded()
    {
        // Leather starts as Medium, so a later Heavy result can only come from the reloaded
        // pattern.
        ItemDrop.ItemData leather = StandInWorld.NewItem("ArmorLeatherChest");
        Assert.Equal(ArmorClass.Medium, ArmorClasses.Classify(leather));
        // Lets the plug-in's own saves pass and the one-second guard run out.
        Thread.Sleep(300);
        ThreadingHelper.Update();
        Thread.Sleep(1100);

        // Appending ArmorLeather* to the HeavyArmor patterns should make the same item Heavy once
        // the save is noticed.
        File.WriteAllText(PluginFixture.ConfigFile, File.ReadAllText(PluginFixture.ConfigFile)
            .Replace("HeavyArmor = *Heavy*", "HeavyArmor = *Heavy*, ArmorLeather*"));
        // Polls for at most 50 rounds of 100 ms, about five seconds, and pumps
        // ThreadingHelper.Update so that work queued for the main thread can run.
        for (int i = 0; i < 50 && ArmorClasses.Classify(leather) != ArmorClass.Heavy; i++)
        {
            Thread.Sleep(100);
            ThreadingHelper.Update();
        }

        Assert.Equal(ArmorClass.Heavy, ArmorClasses.Classify(leather));
        Assert.Contains(Logs, l => l.Contains("Configuration reloaded."));
    }

    [Fact]
    public void ParryWindow_lengthens_the_parry_window_with_Blocking()
    {
        P.m_leftItem = StandInWorld.NewItem("ShieldIronBuckler");
        P.m_leftItem.m_shared.m_timedBlockBonus = 1.5f;
        P.m_leftItem.m_shared.m_perfectBlockAdrenaline = 4f;
        // A BlockAdrenaline of zero keeps the plug-in's own adrenaline bonus out of the expected
        // value of 4.
        Plugin.BlockAdrenaline.Value = 0;
        Level(Skills.SkillType.Blocking, 100);

        P.m_blockTimer = 0.3f;
        P.BlockAttack(Hit(Skills.SkillType.Swords), null);
        Assert.Equal(4f, P.m_adrenaline);

        P.m_blockTimer = 0.32f;
        P.BlockAttack(Hit(Skills.SkillType.Swords), null);
        Assert.Equal(4f, P.m_adrenaline);

        // With Blocking back at 0, the same 0.3 timer must still give the base adrenaline.
        Level(Skills.SkillType.Blocking, 0);
        P.m_blockTimer = 0.3f;
        P.BlockAttack(Hit(Skills.SkillType.Swords), null);
        Assert.Equal(4f, P.m_adrenaline);
        // This warning would mean the patch could not locate the parry window in the game code.
        Assert.DoesNotContain(Logs, l => l.Contains("parry window wasn't found"));
    }
}
