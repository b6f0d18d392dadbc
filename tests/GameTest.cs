/*
 * Shared setup for every test class. A fixture loads the plug-in once through BepInEx's
 * Chainloader, into a config folder of its own. GameTest then, before each test, resets every
 * plug-in setting, moves Unity time forward, starts a world with a player and collects the
 * plug-in's log lines. Tests run one at a time because they share static game and plug-in state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Loads the plug-in once, as the example host does, into a temporary config folder.</summary>
public sealed class PluginFixture
{
    public static BaseUnityPlugin Plugin;

    public PluginFixture()
    {
        // The folder name carries a new GUID, so no config file from an earlier run is read.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "usefulskills-tests-" + Guid.NewGuid().ToString("N"));
        Reload();
    }

    public static string ConfigFile => Path.Combine(Paths.ConfigPath, UsefulSkills.Plugin.Guid + ".cfg");

    /// <summary>Quits the plug-in, as the game does on exit, and loads it again.</summary>
    public static void Reload()
    {
        // Destroys the running plug-in object first, then loads the first plug-in found in the
        // assembly again.
        if (Plugin) UnityEngine.Object.Destroy(Plugin);
        Plugin = Chainloader.LoadPlugins(typeof(UsefulSkills.Plugin).Assembly)[0];
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<PluginFixture> { }

/// <summary>Each test starts a new world with every setting at its default.</summary>
[Collection("game")]
public abstract class GameTest : IDisposable
{
    protected readonly Player P;
    protected readonly List<string> Logs = new();

    protected GameTest()
    {
        // Sets every static config entry of Plugin back to its default, so a value changed by one
        // test can't carry into the next.
        foreach (FieldInfo f in typeof(UsefulSkills.Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            if (f.GetValue(null) is ConfigEntryBase e) e.BoxedValue = e.DefaultValue;
        // Moving Time.time forward by 100 s lets time windows set in a previous test, such as the
        // riposte or the hit gap, run out.
        Time.time += 100f;
        Time.frameCount++;
        P = StandInWorld.Start();
        // The handler is removed in Dispose, so Logs holds only this test's lines.
        UsefulSkills.Plugin.Log.LogEvent += OnLog;
    }

    private void OnLog(object sender, LogEventArgs e) => Logs.Add(e.ToString());

    public void Dispose() => UsefulSkills.Plugin.Log.LogEvent -= OnLog;

    /// <summary>
    /// Writes the level directly, without touching the accumulator or raising any level-up event.
    /// </summary>
    protected void Level(Skills.SkillType skill, float level) => P.GetSkills().GetSkill(skill).m_level = level;

    protected static ItemDrop.ItemData Weapon(Skills.SkillType skill,
        ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.OneHandedWeapon)
    {
        // A bare item with only the skill and item type set.
        var item = new ItemDrop.ItemData();
        item.m_shared.m_skillType = skill;
        item.m_shared.m_itemType = type;
        return item;
    }

    /// <summary>A hit of the local player's with this skill.</summary>
    protected HitData Hit(Skills.SkillType skill, float slash = 100f)
    {
        var hit = new HitData { m_skill = skill };
        hit.m_damage.m_slash = slash;
        // SetAttacker marks the hit as coming from P, which the perks that apply to the local
        // player's hits rely on.
        hit.SetAttacker(P);
        return hit;
    }

    protected static Character Creature(float health = 1000f)
    {
        Character c = new GameObject("Troll").AddComponent<Character>();
        c.m_health = c.m_maxHealth = health;
        return c;
    }
}
