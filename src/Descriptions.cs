/*
 * Builds the description text shown for each skill from the Plugin settings and, when a player is
 * given, that player's current skill data. Apply walks the skill definitions. Skills for which
 * ArmorSkills.IsOurs holds get their whole text from OwnText. Every other skill keeps the text
 * first seen for its definition, with a block from Blocks appended. Blocks gathers the scaled
 * bonuses from MainBonuses, the perks from PerkBonuses and the checkpoint levels, and prints each
 * once at its level-100 value and, with a live player, again as what it gives now. PerkNames
 * reuses the perk list with no player for the unlock message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;

namespace UsefulSkills;

// Every skill's own description: the game's original text is kept and our part is appended,
// so the base bonus still shows.
internal static class Descriptions
{
	// Every block of ours starts with this line.
	private const string Header = "<color=#FFD27F>Useful Skills</color>";
	/// <summary>
	/// Opening words of every armor skill's own text. IsOurs matches on this as well as on Header,
	/// so an armor description is still recognised when Blocks adds no block and Header never
	/// appears.
	/// </summary>
	private const string ArmorIntro = "Trains and gives its bonus while";

	// The game's original text for each skill, remembered on first sight.
	private static readonly ConditionalWeakTable<Skills.SkillDef, string> Original = new();

	// m_skillData isn't public.
	private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
		AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

	// A bonus as a description shows it.

	private sealed class Bonus
	{
		/// <summary>
		/// Shown after the dash; for a bonus with Fixed set, Describe, Current and PerkNames use
		/// Fixed instead.
		/// </summary>
		public string Name;
		public float Max;    // the bonus at level 100
		public float Now;    // the bonus at the current level
		public bool Perk;
		/// <summary>
		/// When set, Current prints the unlock level instead of Now, which PerkBonuses leaves at 0
		/// for a locked perk.
		/// </summary>
		public bool Locked;
		public string Fixed; // for those that aren't a scaled percent at all
		/// <summary>
		/// Prefixed to the number as is. An empty sign suits chances, e.g. "- chance to evade a hit
		/// 15% at level 100".
		/// </summary>
		public string Sign = "+";
		/// <summary>
		/// Empty for flat amounts such as carry weight, so a value of 150 prints as "+150" rather
		/// than "+150%".
		/// </summary>
		public string Unit = "%";
	}

	// Adds a bonus unless its setting is off.
	private static void Add(Bonus b, ref List<Bonus> list)
	{
		// Main returns null when a setting is 0 or below, so this null check is what drops
		// disabled bonuses from the list.
		if (b != null)
			list.Add(b);
	}

	// A passive perk: its skill, and the setting that names it.

	private sealed class PerkDef
	{
		public Skills.SkillType Skill;
		public ConfigEntry<int> Entry;
		public string Name;
		public string Sign;
		public string Unit = "%";
	}

	/// <summary>
	/// Filled once by AllPerks and then kept. Only the entries themselves are fixed: each entry's
	/// Value is read again on every PerkBonuses call, so changed settings show without rebuilding.
	/// </summary>
	private static List<PerkDef> _perks;

	/// <summary>
	/// Blocks puts Header at the start of every block, and OwnText starts the armor skills with
	/// ArmorIntro; null text gives false.
	/// </summary>
	internal static bool IsOurs(string text) =>
		text != null && (text.Contains(Header) || text.Contains(ArmorIntro));

	private static string Title(string text) => $"<color=#FFD27F>{text}</color>";

	/// <summary>
	/// Perks are listed in display order, and PerkBonuses keeps that order for the skill asked. A
	/// skill can have several (Swords and Axes have two, Spears three). A sign of "" is used for
	/// chances and returned amounts.
	/// </summary>
	private static List<PerkDef> AllPerks() => _perks ??=
	[
		P(Skills.SkillType.Swords, Plugin.SwordsRiposte, "one-handed swords: riposte damage after a parry", "+"),
		P(Skills.SkillType.Swords, Plugin.GreatswordBloodthirst, "greatswords: damage dealt returned as health", ""),
		P(Skills.SkillType.Knives, Plugin.KnivesFlurry, "flurry: damage after 5 knife hits in a row", "+"),
		P(Skills.SkillType.Clubs, Plugin.ClubsStagger, "stagger", "+"),
		P(Skills.SkillType.Spears, Plugin.SpearThrowSpeed, "thrown spear speed", "+"),
		P(Skills.SkillType.Spears, Plugin.SpearThrowDamage, "thrown spear damage", "+"),
		P(Skills.SkillType.Spears, Plugin.SpearPenetration, "armor penetration (resistances ignored)", ""),
		P(Skills.SkillType.Bows, Plugin.BowArrowSpeed, "arrow speed", "+"),
		P(Skills.SkillType.Crossbows, Plugin.CrossbowReload, "reload time", "-"),
		P(Skills.SkillType.ElementalMagic, Plugin.ElementalFreeCast, "chance a cast costs no eitr", ""),
		P(Skills.SkillType.Blocking, Plugin.BlockAdrenaline, "adrenaline from parries", "+"),
		P(Skills.SkillType.Dodge, Plugin.DodgeAdrenaline, "adrenaline from perfect dodges", "+"),
		P(Skills.SkillType.Sneak, Plugin.SneakUnseen, "unseen: how visible you are while crouched", "-"),
		P(Skills.SkillType.Swim, Plugin.SwimStamina, "swim stamina cost", "-"),
		P(Skills.SkillType.Jump, Plugin.JumpStamina, "jump stamina cost", "-"),
		P(Skills.SkillType.WoodCutting, Plugin.ChopStamina, "stamina back when a swing hits a tree", ""),
		P(Skills.SkillType.Pickaxes, Plugin.OreDrops, "ore and scrap from rocks", "+"),
		P(Skills.SkillType.Fishing, Plugin.FishingBiteTime, "bite time: how long fish near your float take to bite", "-"),
		P(Skills.SkillType.Cooking, Plugin.RestedDuration, "rested duration", "+"),
		P(Skills.SkillType.Crafting, Plugin.CraftThrifty, "thrifty upgrades: materials back when upgrading", ""),
		P(ArmorSkills.Heavy, Plugin.HeavyStagger, "stagger resistance", "+"),
		P(Skills.SkillType.Polearms, Plugin.PolearmsWhirlwind, "whirlwind: spin attack stamina cost", "-"),
		P(Skills.SkillType.Axes, Plugin.AxesStaggered,
			"one-handed and dual axes: damage to staggered enemies", "+"),
		P(Skills.SkillType.Axes, Plugin.BattleaxeBerserk, "battleaxes: swing speed when hurt (all of it at half health)", "+"),
		P(Skills.SkillType.Unarmed, Plugin.UnarmedBrawler, "brawler: stamina back per unarmed hit", "+", ""),
		P(Skills.SkillType.Run, Plugin.RunRegenDelay, "stamina regen delay", "-"),
		P(Skills.SkillType.Farming, Plugin.HarvestChance, "bonus harvest chance", "+"),
		P(ArmorSkills.Sailing, Plugin.SailShipDamage, "damage to the ship you steer", "-"),
		P(ArmorSkills.Light, Plugin.LightMoveSpeed, "movement speed", "+"),
	];

	/// <summary>
	/// Unit defaults to "%"; only the unarmed brawler passes "" because it gives back a flat
	/// stamina amount.
	/// </summary>
	private static PerkDef P(Skills.SkillType skill, ConfigEntry<int> entry, string name, string sign,
		string unit = "%") =>
		new() { Skill = skill, Entry = entry, Name = name, Sign = sign, Unit = unit };

	// Rewrites every skill's description; running it again is safe, as the original text
	// is remembered.
	internal static void Apply(Skills skills, Player player)
	{
		if (skills == null)
			return;
		foreach (Skills.SkillDef def in skills.m_skills)
		{
			if (def == null)
				continue;
			// Our own skills get their whole text from us.
			if (ArmorSkills.IsOurs(def.m_skill))
				def.m_description = OwnText(def.m_skill, player);
			else
			{
				// GetValue stores the description the first time a definition is seen and returns
				// that stored text afterwards. A second Apply therefore appends to the game's
				// text, not to the already extended one. An entry lasts no longer than its
				// definition.
				string basic = Original.GetValue(def, d => d.m_description);
				// extraNow is null here; only OwnText adds lines to the current section.
				string mine = Blocks(def.m_skill, player, MainBonuses(def.m_skill, player), null);
				// When there is nothing to show, Blocks gives null and the original text is put
				// back unchanged. Otherwise two line breaks separate it from our block.
				def.m_description = mine == null ? basic : basic + "\n\n" + mine;
			}
		}
	}

	// The perks a skill gives, by name only - for the message when they unlock.
	internal static string PerkNames(Skills.SkillType skill)
	{
		// With no player, PerkLocked is true and every Now is 0. That doesn't matter, as only
		// names are taken. The blood summon perk has no Name, so its Fixed text stands in.
		List<string> names = PerkBonuses(skill, null).Select(b => b.Fixed ?? b.Name).ToList();
		// Null, not an empty string, when the skill gives no enabled perk.
		return names.Count == 0 ? null : string.Join(", ", names);
	}

	private static bool Has(Player p, Skills.SkillType skill)
	{
		// The Unity bool test treats a destroyed player like null. A skill only counts as present
		// once it has an entry in m_skillData.
		Dictionary<Skills.SkillType, Skills.Skill> data = p ? SkillData(p.GetSkills()) : null;
		return data != null && data.ContainsKey(skill);
	}

	private static float BaseLevel(Player p, Skills.SkillType skill)
	{
		Dictionary<Skills.SkillType, Skills.Skill> data = p ? SkillData(p.GetSkills()) : null;
		// Reads the entry's stored m_level directly rather than calling GetSkillLevel; gives 0
		// when the player or the skill is missing.
		return data != null && data.TryGetValue(skill, out Skills.Skill s) ? s.m_level : 0f;
	}

	/// <summary>
	/// Gives 0 for a missing skill or player, so every Now value reads 0 until the skill exists.
	/// </summary>
	private static float Factor(Player p, Skills.SkillType skill) => Has(p, skill) ? p.GetSkillFactor(skill) : 0f;

	// A perk is locked until its skill reaches the perk level.
	private static bool PerkLocked(Player p, Skills.SkillType skill) =>
		!Has(p, skill) || p.GetSkillLevel(skill) < Plugin.PerkLevel.Value;

	private static Bonus Main(ConfigEntry<int> entry, string name, string sign, Player p,
		Skills.SkillType skill, string unit = "%")
	{
		// A setting of 0 or below gives null, which Add skips.
		if (entry.Value <= 0)
			return null;
		float f = Factor(p, skill);
		// Example: a setting of 20 with a factor of 0.5 gives Max 20 and Now 10.
		return new Bonus { Name = name, Sign = sign, Unit = unit, Max = entry.Value, Now = entry.Value * f };
	}

	private static List<Bonus> PerkBonuses(Skills.SkillType skill, Player p)
	{
		// Locked applies to all of a skill's perks together, as it depends only on the skill's
		// level against PerkLevel.
		bool locked = PerkLocked(p, skill);
		// A locked perk gets factor 0, so its Now is 0; Current shows the unlock level instead of
		// that number.
		float f = locked ? 0f : Factor(p, skill);
		var list = AllPerks().Where(d => d.Skill == skill && d.Entry.Value > 0)
			.Select(d => new Bonus
			{
				Name = d.Name, Sign = d.Sign, Unit = d.Unit,
				Max = d.Entry.Value, Now = d.Entry.Value * f, Perk = true, Locked = locked
			}).ToList();
		// The extra summon is a flat count, not scaled by level, so it goes into Fixed and has no
		// Max or Now.
		if (skill == Skills.SkillType.BloodMagic && Plugin.BloodExtraSummons.Value > 0)
			list.Add(new Bonus
			{
				Fixed = $"+{Plugin.BloodExtraSummons.Value} summon at once",
				Perk = true, Locked = locked
			});
		// Carry weight scales like the others but has no unit, and it keeps the default "+" sign.
		if (skill == ArmorSkills.Medium && Plugin.MediumCarryWeight.Value > 0)
			list.Add(new Bonus
			{
				Name = "carry weight", Unit = "",
				Max = Plugin.MediumCarryWeight.Value, Now = Plugin.MediumCarryWeight.Value * f,
				Perk = true, Locked = locked
			});
		return list;
	}

	// The scaled bonuses our settings give a skill.

	private static List<Bonus> MainBonuses(Skills.SkillType skill, Player p)
	{
		// A skill with no case and no armor match gets an empty list. Blocks still writes a block
		// for it when it has perks or checkpoints exist.
		var list = new List<Bonus>();
		switch (skill)
		{
			case Skills.SkillType.Swords:
			case Skills.SkillType.Knives:
			case Skills.SkillType.Clubs:
			case Skills.SkillType.Polearms:
			case Skills.SkillType.Spears:
			case Skills.SkillType.Axes:
			case Skills.SkillType.Unarmed:
			case Skills.SkillType.Pickaxes:
				// All eight weapon and tool skills share one swing speed setting. Each shows it
				// only when Combat.SwingApplies covers that skill.
				if (Combat.SwingApplies(skill))
					Add(Main(Plugin.SwingSpeed, "swing speed", "+", p, skill), ref list);
				break;
			case Skills.SkillType.Bows:
				Add(Main(Plugin.BowAmmo, "chance not to use the arrow", "", p, skill), ref list);
				break;
			case Skills.SkillType.Crossbows:
				Add(Main(Plugin.CrossbowAmmo, "chance not to use the bolt", "", p, skill), ref list);
				break;
			case Skills.SkillType.ElementalMagic:
				Add(Main(Plugin.ElementalDamage, "staff damage", "+", p, skill), ref list);
				break;
			case Skills.SkillType.BloodMagic:
				Add(Main(Plugin.BloodDamage, "staff and summon damage", "+", p, skill), ref list);
				break;
			case Skills.SkillType.Blocking:
				Add(Main(Plugin.ParryWindow, "parry window", "+", p, skill), ref list);
				break;
			case Skills.SkillType.Dodge:
				Add(Main(Plugin.DodgeEvade, "chance to evade a hit", "", p, skill), ref list);
				break;
			case Skills.SkillType.Run:
				Add(Main(Plugin.RunRegen, "stamina regen", "+", p, skill), ref list);
				break;
			case Skills.SkillType.Sneak:
				Add(Main(Plugin.SneakSpeed, "sneaking speed", "+", p, skill), ref list);
				break;
			case Skills.SkillType.Swim:
				Add(Main(Plugin.SwimSpeed, "swimming speed", "+", p, skill), ref list);
				break;
			case Skills.SkillType.Jump:
				Add(Main(Plugin.FallDamage, "fall damage", "-", p, skill), ref list);
				break;
			case Skills.SkillType.WoodCutting:
				Add(Main(Plugin.WoodDrops, "wood from trees, logs and stumps", "+", p, skill), ref list);
				break;
			case Skills.SkillType.Farming:
				Add(Main(Plugin.SeedSave, "chance not to use the seed when planting", "", p, skill), ref list);
				break;
			case Skills.SkillType.Fishing:
				Add(Main(Plugin.BaitSave, "chance not to use the bait", "", p, skill), ref list);
				break;
			case Skills.SkillType.Cooking:
				Add(Main(Plugin.FoodDuration, "food duration", "+", p, skill), ref list);
				break;
			case Skills.SkillType.Crafting:
				Add(Main(Plugin.Durability, "durability loss of your equipment", "-", p, skill), ref list);
				break;
		}
		// The armor and sailing skills are matched after the switch. Medium, Heavy and Sailing add
		// several bonuses, and each is dropped separately when its own setting is 0.
		if (skill == ArmorSkills.Light)
			Add(Main(Plugin.LightEitrRegen, "eitr regen", "+", p, skill), ref list);
		if (skill == ArmorSkills.Medium)
		{
			Add(Main(Plugin.MediumAttackStamina, "attack stamina cost", "-", p, skill), ref list);
			Add(Main(Plugin.MediumRunStamina, "sprint stamina cost", "-", p, skill), ref list);
			Add(Main(Plugin.MediumPenalty, "of your medium pieces' speed penalty removed (if any)", "",
				p, skill), ref list);
		}
		if (skill == ArmorSkills.Heavy)
		{
			Add(Main(Plugin.HeavyPenalty, "of your heavy pieces' speed penalty removed", "", p, skill), ref list);
			Add(Main(Plugin.HeavyBlockChance,
				"chance to block a hit while no shield is up", "", p, skill), ref list);
		}
		if (skill == ArmorSkills.Sailing)
		{
			Add(Main(Plugin.SailSpeed, "sail and paddle power", "+", p, skill), ref list);
			Add(Main(Plugin.SailTurn, "turning", "+", p, skill), ref list);
		}
		return list;
	}

	/// <summary>
	/// Example: Max 12.5 with sign "+" and unit "%" gives "- swing speed +12.5% at level 100". The
	/// 0.# format drops a zero decimal, so 20 prints as 20.
	/// </summary>
	private static string Describe(Bonus b) =>
		b.Fixed == null ? $"- {b.Name} {b.Sign}{b.Max:0.#}{b.Unit} at level 100" : $"- {b.Fixed}";

	// What the bonus is giving right now. A locked one says what it is still waiting for,
	// not a number that isn't in effect.
	private static string Current(Bonus b)
	{
		if (b.Locked)
			return $"- {b.Fixed ?? b.Name}: unlocks at level {Plugin.PerkLevel.Value}";
		// Example: a Now of 6.66 prints as 6.7. A Fixed bonus doesn't scale, so it shows the same
		// text in both sections.
		return b.Fixed == null ? $"- {b.Name} {b.Sign}{b.Now:0.#}{b.Unit}" : $"- {b.Fixed}";
	}

	private static string Blocks(Skills.SkillType skill, Player p, List<Bonus> main,
		List<string> extraNow)
	{
		List<Bonus> perks = PerkBonuses(skill, p);
		List<int> marks = Checkpoints.Levels();
		// Null only when there is nothing at all to add; Apply and OwnText then keep the base text
		// alone.
		if (main.Count == 0 && perks.Count == 0 && marks.Count == 0)
			return null;

		// Header opens the block so that IsOurs can find it later.
		var sb = new StringBuilder("<align=left>").Append(Header);
		foreach (Bonus b in main)
			sb.Append('\n').Append(Describe(b));
		if (perks.Count > 0)
		{
			sb.Append('\n').Append(Title($"Perks from level {Plugin.PerkLevel.Value}"));
			foreach (Bonus b in perks)
				sb.Append('\n').Append(Describe(b));
		}

		if (marks.Count > 0)
			sb.Append('\n').Append(
				$"- checkpoints at levels {string.Join(", ", marks)}: death can't take the skill below one it has reached");
		// Without a live player, only the level-100 section is written.
		if (!p)
			return sb.ToString();

		float level = BaseLevel(p, skill);
		// The cast truncates, so a level of 34.9 is headed as 34.
		sb.Append("\n\n").Append(Title($"Now (level {(int)level})"));
		// Lines from OwnText, such as the worn piece count, come first under Now.
		if (extraNow != null)
			foreach (string line in extraNow)
				sb.Append('\n').Append(line);
		foreach (Bonus b in main)
			sb.Append('\n').Append(Current(b));
		foreach (Bonus b in perks)
			sb.Append('\n').Append(Current(b));
		if (marks.Count > 0)
		{
			int reached = Checkpoints.Floor(level);
			int above = Checkpoints.Next(level);
			// A Floor of 0 reads "no checkpoint reached", and a Next of 0 adds no "next at" part.
			string note = reached > 0 ? $"- checkpoint {reached} reached" : "- no checkpoint reached";
			if (above > 0)
				note += $", next at {above}";
			sb.Append('\n').Append(note);
		}

		return sb.ToString();
	}

	// A skill of our own says what it does, and what wearing the armor gives while it trains.
	internal static string OwnText(Skills.SkillType type, Player p)
	{
		string basic;
		List<string> extra = null;
		// Sailing gains experience by the distance steered, so its text has no ArmorIntro and no
		// piece count.
		if (type == ArmorSkills.Sailing)
			basic = "Steering a ship. Experience: " +
				$"{Plugin.SailXpPerMeter.Value:0.###} per meter the ship " +
				"you steer travels.";
		else
		{
			// Any type that is neither Medium nor Light is treated as heavy here.
			string kind = type == ArmorSkills.Medium ? "medium" : type == ArmorSkills.Light ? "light" : "heavy";
			int needed = Plugin.PiecesNeeded.Value;
			basic = $"{ArmorIntro} at least {needed} of your helmet, chest and legs are {kind} armor (capes " +
				$"don't count). Experience: {Plugin.XpPerMeter.Value:0.###} per meter on foot, " +
				$"{Plugin.XpPerHit.Value:0.##} per hit taken.";
			if (p)
			{
				ArmorSkills.Worn w = ArmorSkills.GetWorn(p);
				int n = type == ArmorSkills.Medium ? w.Medium : type == ArmorSkills.Light ? w.Light : w.Heavy;
				// Example: with PiecesNeeded 2 and one medium piece worn, the line reads "-
				// wearing 1 medium piece: inactive (needs 2)". Two pieces read "bonuses active".
				extra = [$"- wearing {n} {kind} piece{(n == 1 ? "" : "s")}: " +
					(n >= needed ? "bonuses active" : $"inactive (needs {needed})")];
				// The buckler line appears only while the heavy block chance is enabled and the
				// worn armor reports a HeavyBlock above 0.
				if (type == ArmorSkills.Heavy && Plugin.HeavyBlockChance.Value > 0 && w.HeavyBlock > 0)
					extra.Add($"- a blocked hit loses {w.HeavyBlock:0.#} damage (your armor's buckler)");
			}
		}
		// extra stays null for sailing or without a player, so Blocks adds nothing before the
		// bonuses under Now.
		string text = Blocks(type, p, MainBonuses(type, p), extra);
		// The intro gets its own align tag because Blocks' tag only begins after it, which keeps
		// the intro left-aligned too.
		basic = "<align=left>" + basic;
		return text == null ? basic : basic + "\n\n" + text;
	}
}
