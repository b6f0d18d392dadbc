/*
 * Harmony patches that hook extra skill types into the game's skill system. At Skills.Awake they
 * are registered, and the validity check accepts them. Localization gets their words, and the
 * skills dialog gets their descriptions. The raiseskill cheat can raise them alongside or instead
 * of vanilla skills. A console command lists armor pieces by class and shows what the local player
 * wears.
 */
using System;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UsefulSkills;

// Custom skills are registered on the skill map at Awake and declared valid, so the game
// and its commands accept them.
[HarmonyPatch(typeof(Skills), "Awake")]
internal static class SkillsAwakePatch
{
    private static void Postfix(Skills __instance) => ArmorSkills.Register(__instance);
}

[HarmonyPatch(typeof(Skills), nameof(Skills.IsSkillValid))]
internal static class IsSkillValidPatch
{
    private static void Postfix(Skills.SkillType type, ref bool __result)
    {
        // Only a false result is turned true, and only for our types; vanilla's own answer stands
        // otherwise.
        if (!__result && ArmorSkills.IsOurs(type)) __result = true;
    }
}

[HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
internal static class SetupLanguagePatch
{
    private static void Postfix() => ArmorSkills.AddWords();
}

// Descriptions are filled in before the skills dialog is set up, whenever the player is known.
[HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
internal static class SkillsDialogPatch
{
    private static void Prefix(Player player)
    {
        if (player) Descriptions.Apply(player.GetSkills(), player);
    }
}

// Lets the raiseskill cheat reach our skills too.
[HarmonyPatch(typeof(Skills), nameof(Skills.CheatRaiseSkill))]
internal static class CheatRaiseSkillPatch
{
    /// <summary>
    /// Returning false skips the vanilla cheat. For "all", our four skills are raised silently and
    /// vanilla then raises its own. For a name TryParse accepts, vanilla is skipped only when Raise
    /// found the skill. Any other name goes to vanilla untouched.
    /// </summary>
    private static bool Prefix(Skills __instance, string name, float value, bool showMessage)
    {
        // A null name becomes empty, so ToLowerInvariant can't throw on it.
        var key = (name ?? "").ToLowerInvariant();
        if (key == "all")
        {
            foreach (var t in new[] { ArmorSkills.Light, ArmorSkills.Medium, ArmorSkills.Heavy, ArmorSkills.Sailing })
                Raise(__instance, t, value, false);
            return true; // the vanilla pass follows
        }
        if (!ArmorSkills.TryParse(name, out var type)) return true;
        return !Raise(__instance, type, value, showMessage);
    }

    private static bool Raise(Skills skills, Skills.SkillType type, float value, bool showMessage)
    {
        // Traverse calls the game's GetSkill by name. A null result makes Raise report false, so
        // the vanilla cheat runs instead.
        var skill = Traverse.Create(skills).Method("GetSkill", type).GetValue<Skills.Skill>();
        if (skill == null) return false;
        // Negative values lower the skill, and the result stays within 0..100: 95 + 10 gives 100,
        // 5 - 10 gives 0.
        skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
        var msg = string.Format("Skill {0} = {1:0}", ArmorSkills.DisplayName(type), skill.m_level);
        if (showMessage && Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, msg, 0, skill.m_info?.m_icon);
        Console.instance?.Print(msg);
        return true;
    }
}

[HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
internal static class TerminalPatch
{
    private static void Postfix()
    {
        new Terminal.ConsoleCommand("usefulskills", "[filter] UsefulSkills: list armor pieces by class", args => Run(args));
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        // Args[0] is the command word itself, so the filter is the first word after it; with none,
        // every armor piece is listed.
        var filter = args.Args.Length > 1 ? args.Args[1] : null;
        if (!ObjectDB.instance) { args.Context.AddString("Load a world first."); return; }

        // Entries without a GameObject or ItemDrop are dropped before classification, so Classify
        // only sees armor-slot items.
        foreach (var g in ObjectDB.instance.m_items.Select(go => go ? go.GetComponent<ItemDrop>() : null)
            .Where(d => d != null && ArmorClasses.IsArmorSlot(d.m_itemData))
            .Select(d =>
            {
                var cls = ArmorClasses.Classify(d.name, d.m_itemData.m_shared, out var reason);
                if (cls == ArmorClass.Heavy)
                {
                    // Only heavy pieces get their block power, or its absence, and its source
                    // appended to the reason.
                    var pct = ArmorClasses.BucklerPower(d.name, out var src);
                    reason += pct > 0 ? $"; blocks {pct:0.#} ({src})" : $"; doesn't block ({src})";
                }
                return (item: d.name, cls, reason, d.m_itemData.m_shared.m_itemType);
            })
            .Where(r => filter == null || r.item.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(r => r.cls).ThenBy(r => r.item).ToList()
            .GroupBy(r => r.cls))
        {
            // Rows were sorted by class and name before GroupBy, which keeps that order, so each
            // class prints once with its pieces alphabetical.
            var sb = new StringBuilder($"{g.Key} ({g.Count()}): ");
            sb.Append(string.Join(", ", g.Select(r => r.item + " [" + r.reason + "]")));
            args.Context.AddString(sb.ToString());
        }

        var player = Player.m_localPlayer;
        // The worn summary and skill levels need a local player; the item list above doesn't.
        if (!player) return;
        var worn = ArmorSkills.GetWorn(player);
        args.Context.AddString($"Wearing: light {worn.Light}, medium {worn.Medium}, heavy {worn.Heavy} " +
                               $"(needs {Plugin.PiecesNeeded.Value} of one class)");
        foreach (var t in new[] { ArmorSkills.Light, ArmorSkills.Medium, ArmorSkills.Heavy, ArmorSkills.Sailing })
            args.Context.AddString($"{ArmorSkills.DisplayName(t)}: level {player.GetSkillLevel(t):0.##}");
    }
}
