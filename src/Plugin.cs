/*
 * Declares every setting of the mod, binds each one into the BepInEx config file in Awake, applies
 * the Harmony patches and then watches that file so edits made on disk are picked up while the
 * game runs. All settings sit in internal static ConfigEntry fields that other code reads through
 * Value, so a changed setting applies at its next read. Awake keeps a fixed order: bind every
 * entry, replace a few saved values that equal fixed values, hook SettingChanged, patch, and only
 * then start the watcher. A reload from disk turns saving off while it reads, and OnDestroy stops
 * the watcher before it removes the patches.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace UsefulSkills
{
    /// <summary>
    /// BepInEx names the config file after the Guid, and the Guid is also the Harmony id below.
    /// Changing it strands saved settings, and UnpatchAll(Guid) would no longer match these patches.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Doubles as the Harmony id passed to both the Harmony constructor and UnpatchAll, so the
        /// two calls stay matched only while they share this constant.
        /// </summary>
        public const string Guid = "vh.usefulskills";
        public const string Name = "UsefulSkills";
        public const string Version = "1.1.2";

        /// <summary>
        /// Each constant is both the section name written into the config file and the category
        /// shown by ConfigurationManager. Renaming one moves its entries to a new section, so
        /// values saved under the old text are no longer read. The number prefixes keep the
        /// categories in this order when they are sorted by name.
        /// </summary>
        private const string Melee = "1. Melee";
        private const string Ranged = "2. Ranged and magic";
        private const string Defense = "3. Defense";
        private const string Movement = "4. Movement";
        private const string Gathering = "5. Gathering and crafting";
        private const string Armor = "6. Armor skills";
        private const string Classes = "7. Armor classes";
        private const string Debug = "8. Debug";
        private const string Progression = "9. Progression";

        /// <summary>
        /// Set from the plugin's Logger at the start of Awake; it stays null until then, so nothing
        /// may log through it earlier.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Integer settings, each bound once in Awake and null before that. Most hold a 0–100
        /// percent from Percent or Perk. The field name and the saved key can differ (AxesStaggered
        /// is saved as AxesStaggeredDamage, ChopStamina as ChopStaminaRefund, Durability as
        /// DurabilityLoss), and only the key decides which saved value is loaded.
        /// </summary>
        internal static ConfigEntry<int> SwingSpeed,
            SwordsRiposte, KnivesFlurry, ClubsStagger,
            SpearThrowSpeed, SpearThrowDamage,
            BowAmmo, BowArrowSpeed, CrossbowAmmo, CrossbowReload,
            ElementalDamage, ElementalFreeCast, BloodDamage, BloodExtraSummons,
            ParryWindow, BlockAdrenaline, DodgeEvade, DodgeAdrenaline,
            RunRegen, FallDamage, JumpStamina, SwimSpeed, SwimStamina,
            SneakSpeed, SneakUnseen, SailSpeed, SailTurn, WoodDrops,
            ChopStamina, OreDrops, SeedSave, BaitSave,
            FishingBiteTime, FoodDuration, RestedDuration, Durability, CraftThrifty,
            PolearmsWhirlwind, AxesStaggered, BattleaxeBerserk,
            BattleaxeFullAt, GreatswordBloodthirst, SpearPenetration,
            UnarmedBrawler, RunRegenDelay, HarvestChance, SailShipDamage;
        /// <summary>
        /// Bound with no acceptable-value list, so any value of the enum type is accepted.
        /// </summary>
        internal static ConfigEntry<SwingSkills> SwingFor;
        /// <summary>
        /// Comma-separated prefab name patterns. A change to either one is caught by the
        /// SettingChanged handler in Awake, which then calls ArmorClasses.Reset.
        /// </summary>
        internal static ConfigEntry<string> WoodItems, OreItems;
        /// <summary>
        /// LightMoveSpeed comes from Perk with a 0–100 range; NonCombatDeathLoss has its own 0–100
        /// binding.
        /// </summary>
        internal static ConfigEntry<int> LightMoveSpeed, NonCombatDeathLoss;
        internal static ConfigEntry<NonCombatSkills> NonCombat;
        /// <summary>
        /// Free text with no acceptable-value list, so it is stored exactly as typed; Bind does not
        /// check that it holds numbers.
        /// </summary>
        internal static ConfigEntry<string> Checkpoints;

        /// <summary>
        /// PiecesNeeded is limited to 1–3 and MediumCarryWeight to 0–150; the rest come from
        /// Percent or Perk.
        /// </summary>
        internal static ConfigEntry<int> LightEitrRegen, MediumAttackStamina,
            MediumRunStamina, MediumPenalty, HeavyPenalty, MediumCarryWeight,
            HeavyBlockChance, HeavyStagger, PiecesNeeded;
        /// <summary>
        /// Defaults to an empty string. Awake also clears one exact saved value, and any change to
        /// it triggers ArmorClasses.Reset.
        /// </summary>
        internal static ConfigEntry<string> HeavyBucklers;
        /// <summary>
        /// SailXpPerMeter and XpPerMeter accept 0–1 and XpPerHit accepts 0–10, so 0 is a valid
        /// setting for all three.
        /// </summary>
        internal static ConfigEntry<float> SailXpPerMeter, XpPerMeter, XpPerHit;
        /// <summary>
        /// The three class lists share one handler with the item lists, so an edit to any of them
        /// calls ArmorClasses.Reset.
        /// </summary>
        internal static ConfigEntry<string> LightItems, MediumItems, HeavyItems;

        /// <summary>
        /// Read by Debugf on every call; it is null until Awake binds it.
        /// </summary>
        internal static ConfigEntry<bool> DebugLog;

        /// <summary>
        /// Limited to 0–100. The description tells players it gates every setting marked Perk and
        /// the extra summon, but nothing in this class reads it.
        /// </summary>
        internal static ConfigEntry<int> PerkLevel;
        /// <summary>
        /// Each is bound through the XpRate local function in Awake, so all share the Progression
        /// section and the 0.1–10 range.
        /// </summary>
        internal static ConfigEntry<float> CraftingXp, CookingXp, FarmingXp, DodgeXp,
            BloodXp, SwimXp, SneakXp, RideXp;

        /// <summary>
        /// Builds the ConfigurationManager attributes for one entry. A higher Order lists the
        /// setting higher within its category, which is why some entries pass negative values to
        /// drop below the rest.
        /// </summary>
        private static ConfigurationManagerAttributes Display(string category, string name, int order)
        {
            return new ConfigurationManagerAttributes { Category = category, DispName = name, Order = order };
        }

        /// <summary>
        /// A setting measured in percent that grows with the skill's level from nothing (a quarter at 25,
        /// all of it at 100); 0 turns it off.
        /// </summary>
        private ConfigEntry<int> Percent(string section, string key, string name, int order, int value, string description)
        {
            // The 0–100 range and the text about scaling are the only things added here. Bind
            // stores the raw number, and nothing in this method scales it by level.
            return Config.Bind(section, key, value,
                new ConfigDescription(description + " Scales with the skill level " +
                    "(a quarter at 25, all of it at 100); 0 turns it off.",
                    new AcceptableValueRange<int>(0, 100),
                    Display(section, name, order)));
        }

        /// <summary>
        /// A perk of a skill: it unlocks at the Perk level setting (default 50) at half its value and
        /// reaches all of it at 100; 0 turns it off.
        /// </summary>
        private ConfigEntry<int> Perk(string section, string key, string name, int order, int value, string description)
        {
            // Identical to Percent except for the appended description text; the stored value and
            // its 0–100 range are the same.
            return Config.Bind(section, key, value,
                new ConfigDescription(description + " Perk: unlocks at the perk level " +
                    "(50 by default) at half strength and reaches this value at 100; 0 turns it off.",
                    new AcceptableValueRange<int>(0, 100),
                    Display(section, name, order)));
        }

        /// <summary>
        /// Created in Awake and used again in OnDestroy to remove the patches under the same id.
        /// </summary>
        private HarmonyLib.Harmony _harmony;
        /// <summary>
        /// Stays null if Awake throws before SetupWatcher, which is why OnDestroy uses ?. on it.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first file event always passes the one-second check
        /// in ReloadConfig.
        /// </summary>
        private DateTime _lastReload;

        /// <summary>
        /// Unity calls this once when the plugin loads. Entries must all be bound before the
        /// patches go in and before the watcher can start a reload, so the order of the steps below
        /// matters.
        /// </summary>
        private void Awake()
        {
            // Shared by the eight experience multipliers. It fixes the section to Progression and
            // the range to 0.1–10, and builds the display name from the skill name, so only the
            // key, default, order and extra text differ between them.
            ConfigEntry<float> XpRate(string key, string skill, float value, int order, string why)
            {
                return Config.Bind(Progression, key, value,
                    new ConfigDescription("Multiplier on " + skill + " experience. " + why + " Multiplies every " +
                        "gain of the skill (after the world's skill gain setting). These skills level far slower " +
                        "than the rest in vanilla; see BALANCE.md.",
                        new AcceptableValueRange<float>(0.1f, 10f),
                        Display(Progression, skill + " experience rate", order)));
            }

            // Must come first, since Debugf and the later log calls go through Log.
            Log = Logger;

            // Every value passed as order only sorts the entry within its category in
            // ConfigurationManager and has no effect on behaviour; entries that share an order are
            // listed side by side.
            SwingSpeed = Percent(Melee, "SwingSpeed", "Swing speed at 100 (%)", 7, 25,
                "How much faster you attack with a weapon whose skill is ticked below, from your level in " +
                "that skill. 25 makes every swing, combo and special attack 25% quicker at level 100, hits " +
                "land sooner and stamina per swing stays the same.");
            // Given order 6 while SwingSpeed has 7, so it is listed directly under the speed it
            // controls.
            SwingFor = Config.Bind(Melee, "SwingSkills", SwingSkills.All,
                new ConfigDescription("Weapon skills that get the swing speed bonus. Pickaxes speeds up mining too.",
                    null, Display(Melee, "Skills with faster swings", 6)));
            SwordsRiposte = Perk(Melee, "SwordsRiposte", "Swords (one-handed): riposte damage (%)", 5, 30,
                "After you parry with a one-handed sword in hand, your next sword hit within 2 seconds does " +
                "this much more damage, from your Swords level. Greatswords don't get it.");
            GreatswordBloodthirst = Perk(Melee, "GreatswordBloodthirst", "Greatswords: health from damage dealt (%)", 5, 5,
                "Share of the damage your greatsword hits deal (after the target's resistances) that comes " +
                "back to you as health, from your Swords level. 5 heals 5 of a 100 damage hit at level 100.");
            KnivesFlurry = Perk(Melee, "KnivesFlurry", "Knives: flurry (%)", 4, 25,
                "Damage bonus that builds up as you keep hitting with knives, from your Knives level: each " +
                "knife hit within 2 seconds of the last adds a fifth of this, so the sixth hit in a row and " +
                "on get all of it. Stops for 2 seconds and it starts over.");
            ClubsStagger = Perk(Melee, "ClubsStagger", "Clubs: more stagger (%)", 3, 25,
                "How much more stagger your club hits build up on enemies, from your Clubs level, so they " +
                "stagger sooner.");
            SpearThrowSpeed = Perk(Melee, "SpearThrowSpeed", "Spears: faster throws (%)", 2, 25,
                "How much faster thrown spears fly, from your Spears level: a flatter arc and easier hits.");
            SpearThrowDamage = Perk(Melee, "SpearThrowDamage", "Spears: thrown damage (%)", 1, 20,
                "How much more damage thrown spears do, from your Spears level. Stabs aren't affected.");
            SpearPenetration = Perk(Melee, "SpearPenetration", "Spears: armor penetration (%)", 1, 30,
                "Share of a creature's resistances your spear hits (stabs and throws) ignore, from your Spears " +
                "level: 30 turns a resistant ×0.5 into ×0.65 and a very resistant ×0.25 into ×0.475 at level " +
                "100. Immunities stay. On worlds with a raised world level it also ignores that share of the " +
                "enemy armor the world level adds. Not against players.");
            PolearmsWhirlwind = Perk(Melee, "PolearmsWhirlwind", "Polearms: whirlwind (%)", 0, 30,
                "How much less stamina the atgeir's secondary attack (the spin) costs, from your Polearms level.");
            AxesStaggered = Perk(Melee, "AxesStaggeredDamage", "Axes (one-handed, dual): damage to staggered (%)", -1, 20,
                "How much more damage your one-handed and dual axe hits do to a staggered enemy, from your " +
                "Axes level, on top of vanilla's own bonus against staggered enemies. Battleaxes have their " +
                "own perk.");
            BattleaxeBerserk = Perk(Melee, "BattleaxeBerserk", "Battleaxes: swing speed when hurt (%)", -1, 25,
                "Extra swing speed with a two-handed battleaxe as you lose health, added to the normal swing " +
                "speed bonus. How much it can give grows with your Axes level (25: up to +12.5% at 50, up to " +
                "+25% at 100); how much of that you get grows with the health you're missing, all of it once " +
                "you've lost the share of health below.");
            // Bound by hand instead of through Perk because its range is 10–100. A lower bound of
            // 10 keeps the missing-health share from being set to 0.
            BattleaxeFullAt = Config.Bind(Melee, "BattleaxeBerserkFullAt", 50,
                new ConfigDescription("Share of your health, in percent, that has to be missing for the whole " +
                    "battleaxe swing speed perk. 50: none at full health, half at 75% health, all of it at " +
                    "half health or less.",
                    new AcceptableValueRange<int>(10, 100), Display(Melee, "Battleaxes: full bonus at missing health (%)", -1)));
            // Bound by hand because it is a flat stamina amount limited to 0–20, not a percent,
            // even though its text describes perk scaling.
            UnarmedBrawler = Config.Bind(Melee, "UnarmedBrawler", 3,
                new ConfigDescription("Stamina you get back for each unarmed attack (fists or claws) that " +
                    "lands, once per attack, from your Unarmed level. Perk: unlocks at the perk level (50 by " +
                    "default) at half and reaches this at 100.",
                    new AcceptableValueRange<int>(0, 20),
                    Display(Melee, "Unarmed: brawler (stamina per hit)", -2)));

            BowAmmo = Percent(Ranged, "BowAmmoSave", "Bows: arrow saved chance (%)", 8, 30,
                "Chance that a shot with a bow doesn't use up the arrow, from your Bows level.");
            BowArrowSpeed = Perk(Ranged, "BowArrowSpeed", "Bows: faster arrows (%)", 7, 20,
                "How much faster your arrows fly, from your Bows level: a flatter arc and longer range, " +
                "same damage.");
            CrossbowAmmo = Percent(Ranged, "CrossbowAmmoSave", "Crossbows: bolt saved chance (%)", 6, 30,
                "Chance that a crossbow shot doesn't use up the bolt, from your Crossbows level.");
            CrossbowReload = Perk(Ranged, "CrossbowReload", "Crossbows: faster reload (%)", 5, 20,
                "How much shorter reloading is, from your Crossbows level, after vanilla's own halving at 100.");
            ElementalDamage = Percent(Ranged, "ElementalDamage", "Elemental magic: more damage (%)", 4, 15,
                "How much more damage your hits with elemental staffs do to creatures and players, from your " +
                "Elemental Magic level.");
            ElementalFreeCast = Perk(Ranged, "ElementalFreeCast", "Elemental magic: free cast chance (%)", 3, 10,
                "Chance that casting with an elemental staff costs no eitr, from your Elemental Magic level. " +
                "You still need the eitr to start the cast.");
            BloodDamage = Percent(Ranged, "BloodDamage", "Blood magic: more damage (%)", 2, 20,
                "How much more damage your hits with blood magic staffs, and the creatures you summon with " +
                "them, do to creatures and players, from your Blood Magic level. A summon gets the bonus from " +
                "your level when you summon it and keeps it.");
            // A whole count from 0 to 3 with no percent scaling, so it is bound by hand instead of
            // through Perk.
            BloodExtraSummons = Config.Bind(Ranged, "BloodExtraSummons", 1,
                new ConfigDescription("Extra creatures you can have summoned at once with a blood magic staff, " +
                    "once your Blood Magic reaches the perk level (50 by default). Not scaled: the whole extra summon " +
                    "unlocks at once.",
                    new AcceptableValueRange<int>(0, 3), Display(Ranged, "Blood magic: extra summons", 1)));

            ParryWindow = Percent(Defense, "ParryWindow", "Blocking: longer parry window (%)", 4, 25,
                "How much longer the parry window is: vanilla parries a hit that lands within 0.25 s of " +
                "raising your shield, 25 makes that 0.3125 s at Blocking 100.");
            BlockAdrenaline = Perk(Defense, "BlockAdrenaline", "Blocking: adrenaline from parries (%)", 3, 50,
                "How much more adrenaline a parry (perfect block) gives you, from your Blocking level.");
            DodgeEvade = Percent(Defense, "DodgeEvade", "Dodge: chance to evade a hit (%)", 2, 10,
                "Chance that a hit from a creature or player misses you completely, from your Dodge level. " +
                "Rolled before blocking, so an evaded hit costs no block stamina either. Fire, poison and " +
                "falls aren't hits and can't be evaded.");
            DodgeAdrenaline = Perk(Defense, "DodgeAdrenaline", "Dodge: adrenaline from perfect dodges (%)", 1, 50,
                "How much more adrenaline a perfect dodge (rolling through a hit) gives you, from your " +
                "Dodge level.");

            RunRegen = Percent(Movement, "RunStaminaRegen", "Run: faster stamina regen (%)", 11, 20,
                "How much faster stamina comes back, from your Run level. Adds to food and mead bonuses.");
            RunRegenDelay = Perk(Movement, "RunRegenDelay", "Run: shorter stamina regen delay (%)", 11, 25,
                "How much sooner stamina starts coming back after you spend it, from your Run level. " +
                "Vanilla waits 1 second.");
            SneakSpeed = Percent(Movement, "SneakSpeed", "Sneak: faster sneaking (%)", 10, 50,
                "How much faster you move while crouched, from your Sneak level. Not while overweight.");
            SneakUnseen = Perk(Movement, "SneakUnseen", "Sneak: unseen (%)", 9, 30,
                "How much harder you are to notice while crouched, from your Sneak level: your stealth " +
                "value, which creatures compare with how close you are, is lowered by this much, after " +
                "light, armor and meads.");
            SwimSpeed = Percent(Movement, "SwimSpeed", "Swim: faster swimming (%)", 8, 50,
                "How much faster you swim, from your Swim level.");
            SwimStamina = Perk(Movement, "SwimStamina", "Swim: less swim stamina (%)", 7, 30,
                "How much less stamina swimming costs, from your Swim level, after vanilla's own reduction.");
            FallDamage = Percent(Movement, "FallDamage", "Jump: less fall damage (%)", 6, 50,
                "How much less damage you take from falling, from your Jump level. 100 removes it at level 100.");
            JumpStamina = Perk(Movement, "JumpStamina", "Jump: less jump stamina (%)", 5, 30,
                "How much less stamina a jump costs, from your Jump level.");
            SailSpeed = Percent(Movement, "SailSpeed", "Sailing: more sail and paddle power (%)", 4, 20,
                "How much more push the sail and the paddles give a ship you steer, from your Sailing level. " +
                "The ship accelerates harder and its top speed rises by up to as much (water drag takes " +
                "some).");
            SailTurn = Percent(Movement, "SailTurn", "Sailing: faster turning (%)", 3, 30,
                "How much more the rudder turns a ship you steer, from your Sailing level.");
            // A float per meter in 0–1. At the default 0.08, 1,000 m of steering yields 80
            // experience.
            SailXpPerMeter = Config.Bind(Movement, "SailXpPerMeter", 0.08f,
                new ConfigDescription("Sailing experience per meter a ship you steer travels. Level 100 takes about 20,300 " +
                    "experience: at 0.08 that is about 250 km at the helm (level 50 after about 46 km).",
                    new AcceptableValueRange<float>(0f, 1f), Display(Movement, "Sailing: experience per meter", 2)));
            SailShipDamage = Perk(Movement, "SailShipDamage", "Sailing: less damage to your ship (%)", 1, 25,
                "How much less damage the ship you steer takes (rocks, beaching, creatures), from your " +
                "Sailing level.");

            WoodDrops = Percent(Gathering, "WoodDrops", "Woodcutting: more wood (%)", 14, 30,
                "How much more wood trees, logs and stumps drop when your hit breaks them, from your " +
                "Woodcutting level: each piece of wood has this chance to drop twice. Only items in 'Wood " +
                "items' count, so resin, seeds and cones don't. The drop is made by whoever's game runs " +
                "that object (you, unless another player got to the area first and is still near), so in " +
                "that case it doesn't apply.");
            // The default is a pattern list, not a single name: "*Wood*" matches any prefab
            // containing Wood, and the other two entries are exact names.
            WoodItems = Config.Bind(Gathering, "WoodItems", "*Wood*, RoundLog, ElderBark",
                new ConfigDescription("Drops that count as wood for Woodcutting. Prefab names, separated by " +
                    "commas; * matches any text, case doesn't matter. The default covers wood, fine wood, " +
                    "core wood, ancient bark, yggdrasil wood and blackwood.",
                    null, Display(Gathering, "Wood items", 13)));
            ChopStamina = Perk(Gathering, "ChopStaminaRefund", "Woodcutting: stamina back per chop (%)", 12, 20,
                "Share of a swing's stamina you get back when it hits a tree, log or stump, from your " +
                "Woodcutting level. Once per swing.");
            OreDrops = Perk(Gathering, "OreDrops", "Pickaxes: more ore (%)", 11, 20,
                "How much more ore and scrap rocks and deposits drop when your hit breaks them, from your " +
                "Pickaxes level: each piece has this chance to drop twice. Only items in 'Ore items' count. " +
                "The drop is made by whoever's game runs that object (you, unless another player got to the " +
                "area first and is still near), so in that case it doesn't apply.");
            // Each default entry has a leading *, so it matches names that end in Ore or OreNew or
            // contain Scrap.
            OreItems = Config.Bind(Gathering, "OreItems", "*Ore, *OreNew, *Scrap*",
                new ConfigDescription("Drops that count as ore for Pickaxes. Prefab names, separated by " +
                    "commas; * matches any text, case doesn't matter. The default covers copper, tin, " +
                    "silver and flametal ore and every scrap metal, but not stone, flint, obsidian or crystals.",
                    null, Display(Gathering, "Ore items", 10)));
            SeedSave = Percent(Gathering, "SeedSave", "Farming: seed saved chance (%)", 9, 25,
                "Chance that planting a crop or a sapling with the cultivator doesn't use up the seed, from " +
                "your Farming level.");
            HarvestChance = Perk(Gathering, "HarvestChance", "Farming: extra bonus harvest chance (%)", 9, 25,
                "Percentage points added to vanilla's chance of a bonus yield when you pick crops, which " +
                "vanilla already rolls from your Farming level.");
            BaitSave = Percent(Gathering, "BaitSave", "Fishing: bait saved chance (%)", 8, 50,
                "Chance that a cast doesn't use up the bait, from your Fishing level.");
            FishingBiteTime = Perk(Gathering, "FishingBiteTime", "Fishing: shorter bite time (%)", 7, 50,
                "How much sooner fish near your float go for the bait, from your Fishing level. A fish " +
                "that passes your float by waits a few seconds before it picks a new spot (and has a chance " +
                "to pick the bait again); this shortens that wait, so 50 halves it at level 100 (a quarter " +
                "shorter at 50). At most 90 takes effect. Works on fish your game runs: yours, unless " +
                "another player got to the area first and is still near.");
            FoodDuration = Percent(Gathering, "FoodDuration", "Cooking: food lasts longer (%)", 6, 30,
                "How much longer the food you eat lasts, from your Cooking level. 30 makes a 25-minute " +
                "meal last 32.5 minutes at level 100. Health and stamina still fade along the same curve, " +
                "only slower.");
            RestedDuration = Perk(Gathering, "RestedDuration", "Cooking: rested lasts longer (%)", 5, 25,
                "How much longer the Rested effect lasts, from your Cooking level. Vanilla gives 5 minutes " +
                "plus 1 per comfort level above 1.");
            Durability = Percent(Gathering, "DurabilityLoss", "Crafting: less durability loss (%)", 4, 40,
                "How much less durability your equipped weapons, tools, shields and armor lose, from your " +
                "Crafting level.");
            CraftThrifty = Perk(Gathering, "CraftThriftyUpgrades", "Crafting: thrifty upgrades (%)", 3, 20,
                "Share of each material that comes back when you upgrade an item at a workbench, forge or " +
                "other crafting station, from your Crafting level. Fractions are rolled, so 20% of 3 iron " +
                "gives 1 back 60% of the time. New items and cooking stations aren't affected.");

            LightEitrRegen = Percent(Armor, "LightEitrRegen", "Light armor: faster eitr regen (%)", 12, 20,
                "How much faster eitr comes back while you wear light armor, from your Light Armor level.");
            LightMoveSpeed = Perk(Armor, "LightMoveSpeed", "Light armor: faster movement (%)", 12, 5,
                "How much faster you walk, jog and sprint while you wear light armor, from your Light " +
                "Armor level. Works like a gear speed bonus, so sprinting, jumping and rolling also cost " +
                "that much less stamina.");
            MediumAttackStamina = Percent(Armor, "MediumAttackStamina", "Medium armor: less attack stamina (%)", 11, 10,
                "How much less stamina attacks cost while you wear medium armor, from your Medium Armor " +
                "level.");
            MediumRunStamina = Percent(Armor, "MediumRunStamina", "Medium armor: less run stamina (%)", 10, 10,
                "How much less stamina sprinting costs while you wear medium armor, from your Medium Armor " +
                "level.");
            MediumPenalty = Percent(Armor, "MediumPenaltyRemoved", "Medium armor: speed penalty removed (%)", 9, 100,
                "How much of the movement penalty of your medium armor pieces, if they have one, is removed " +
                "while you wear medium armor, from your Medium Armor level. Unlisted pieces that slow you " +
                "count as heavy, so this matters for the medium list (Ask, Deep North and gold medium sets) " +
                "and your own additions. 100 removes it " +
                "all at level 100 (half at 50). The penalty also makes sprinting, jumping and rolling cost " +
                "more stamina, so that goes too. Shields, weapons and capes keep theirs.");
            HeavyPenalty = Percent(Armor, "HeavyPenaltyRemoved", "Heavy armor: speed penalty removed (%)", 8, 100,
                "How much of the movement penalty of your heavy armor pieces is removed while you wear heavy " +
                "armor, from your Heavy Armor level. 100 removes it all at level 100 (half at 50). The " +
                "penalty also makes sprinting, jumping and rolling cost more stamina, so that goes too. " +
                "Shields, weapons and capes keep theirs.");
            HeavyBlockChance = Percent(Armor, "HeavyBlockChance", "Heavy armor: chance to block a hit (%)", 7, 25,
                "Chance that a creature or player hit is blocked by your heavy armor while you aren't holding " +
                "up a shield, from your Heavy Armor level. It blocks like a buckler of your armor's biome: " +
                "the buckler's base block power (no Blocking skill, no upgrades) comes off the hit's physical " +
                "and elemental damage. No stamina, no parry, no stagger.");
            // An empty default means no overrides. The description tells players how entries are
            // matched, but the parsing is not done here.
            HeavyBucklers = Config.Bind(Armor, "HeavyBlockBucklers", "",
                new ConfigDescription("Optional overrides for which buckler a heavy set blocks like, as " +
                "name=shield or name=number, separated by commas (e.g. Padded=ShieldSilver, Wolf=40). A " +
                "heavy piece uses the first entry whose name is part of its prefab name. Without an entry " +
                "the buckler is found from the armor itself: the buckler whose recipe has the same main " +
                "material (bronze, iron, carapace, gold), or, for a set from a biome without a buckler " +
                "(wolf, padded, flametal), the strongest buckler of an earlier set with less armor. With " +
                "pieces of different sets, the weakest one counts. Type usefulskills in the F5 console to " +
                "see each piece's buckler.",
                    null, Display(Armor, "Heavy armor: buckler overrides", 5)));
            // An earlier fixed table as the value is cleared, so the buckler is found from the armor.
            if (HeavyBucklers.Value == "Bronze=ShieldBronzeBuckler, Iron=ShieldIronBuckler, Wolf=ShieldIronBuckler, " +
                "Drake=ShieldIronBuckler, Padded=ShieldIronBuckler, Carapace=ShieldCarapaceBuckler, " +
                "Flametal=ShieldCarapaceBuckler, Gold=ShieldGoldBuckler, DeepNorth=ShieldGoldBuckler, " +
                "DN=ShieldGoldBuckler")
            {
                // Assigning Value with saving on writes the cleared value back to the file. The
                // SettingChanged handler is attached further down, so this assignment does not
                // reach ArmorClasses.Reset, and the watcher is not yet running, so it does not
                // start a reload either.
                HeavyBucklers.Value = "";
            }

            HeavyStagger = Perk(Armor, "HeavyStaggerResist", "Heavy armor: stagger resistance (%)", 4, 25,
                "How much more stagger damage it takes to stagger you while you wear heavy armor, from your " +
                "Heavy Armor level.");
            MediumCarryWeight = Config.Bind(Armor, "MediumCarryWeight", 40,
                new ConfigDescription("Extra carry weight while you wear medium armor, from your Medium " +
                    "Armor level. Perk: unlocks at the perk level (50 by default) at half and reaches this at " +
                    "100. Vanilla carries 300, the " +
                    "belt adds 150.",
                    new AcceptableValueRange<int>(0, 150), Display(Armor, "Medium armor: carry weight", 6)));
            PiecesNeeded = Config.Bind(Armor, "PiecesNeeded", 2,
                new ConfigDescription("How many of your helmet, chest and legs must be of one class for that " +
                    "armor skill to train and give its bonus. Capes never count. At 1, every class you wear " +
                    "a piece of trains.",
                    new AcceptableValueRange<int>(1, 3), Display(Armor, "Pieces of one class needed", 3)));
            XpPerMeter = Config.Bind(Armor, "XpPerMeter", 0.05f,
                new ConfigDescription("Armor skill experience per meter you walk, run or swim in it. Riding, sailing and " +
                    "being carried don't count. Level 100 takes about 20,300 experience in total (level 50 about 3,650): " +
                    "at 0.05 that is about 400 km on foot (73 km to level 50), at 0.1 half that. Hits taken add to it.",
                    new AcceptableValueRange<float>(0f, 1f), Display(Armor, "Experience per meter", 2)));
            XpPerHit = Config.Bind(Armor, "XpPerHit", 2f,
                new ConfigDescription("Armor skill experience per hit from a creature or player that gets through and " +
                    "hurts you (not fire, poison, falls, evaded or fully blocked hits), at most one every 0.3 s. Vanilla " +
                    "gives Blocking 1 per block and 2 per parry.",
                    new AcceptableValueRange<float>(0f, 10f), Display(Armor, "Experience per hit taken", 1)));
            HeavyItems = Config.Bind(Classes, "HeavyArmor", "*Heavy*",
                new ConfigDescription("Pieces that always count as heavy armor. Prefab names, separated by " +
                    "commas; * matches any text, case doesn't matter. A piece in none of the three lists is " +
                    "Heavy if it slows you down, Light if it adds eitr regen, not armor if it has no armor, " +
                    "and Medium otherwise. Type " +
                    "usefulskills in the F5 console to see how every piece is classed.",
                    null, Display(Classes, "Heavy armor pieces", 3)));
            MediumItems = Config.Bind(Classes, "MediumArmor", "*Medium*",
                new ConfigDescription("Pieces that always count as medium armor. Prefab names, separated by " +
                    "commas; * matches any text, case doesn't matter. A piece in none of the three lists is " +
                    "Heavy if it slows you down, Light if it adds eitr regen, not armor if it has no armor, " +
                    "and Medium otherwise. Type " +
                    "usefulskills in the F5 console to see how every piece is classed.",
                    null, Display(Classes, "Medium armor pieces", 2)));
            LightItems = Config.Bind(Classes, "LightArmor", "*Mage*",
                new ConfigDescription("Pieces that always count as light armor: the mage sets (Eitr-weave, Embla, " +
                    "Deep North and gold mage). Prefab names, separated by commas; * matches any " +
                    "text, case doesn't matter. A piece in none of the three lists is Heavy if it slows you " +
                    "down, Light if it adds eitr regen, not armor if it has no armor, and Medium otherwise. Type " +
                    "usefulskills in the F5 console to see how every piece is classed.",
                    null, Display(Classes, "Light armor pieces", 1)));
            // An earlier value that also listed the rag and leather sets is reset to the mage sets only.
            if (LightItems.Value == "ArmorRags*, ArmorLeather*, HelmetLeather, *Mage*")
            {
                // The comparison is exact, spacing included, so a list the player has edited in
                // any way is kept. As with the bucklers, the handler and watcher do not yet exist,
                // so this assignment reaches neither.
                LightItems.Value = "*Mage*";
            }

            // Bound after the code above, so any Debugf call made before this line would hit a
            // null entry; none is made in Awake.
            DebugLog = Config.Bind(Debug, "DebugLog", false,
                new ConfigDescription("Write armor class changes, armor and sailing experience, saved ammo and seeds, extra " +
                    "wood and ore, evades, blocks, perks firing and skill losses on death to BepInEx\\LogOutput.log. For " +
                    "troubleshooting; leave it off otherwise.", null, Display(Debug, "Debug log", 1)));

            // Bound to 0–100, so 0 lets perks apply from level 0 and 100 leaves each perk only at
            // the top level.
            PerkLevel = Config.Bind(Progression, "PerkLevel", 50,
                new ConfigDescription("Skill level at which each skill's perks unlock (the settings marked " +
                    "'Perk', and the extra blood magic summon). A perk starts at the strength for that level " +
                    "and reaches its full value at 100. The main bonus of each skill isn't gated and grows " +
                    "from level 0.",
                    new AcceptableValueRange<int>(0, 100), Display(Progression, "Perk level", 15)));

            // Each call passes the saved key, the skill name used in the description and display
            // name, the default multiplier, the order and extra text.
            CraftingXp = XpRate("CraftingXpRate", "Crafting", 6f, 13,
                "Vanilla gives 1 per craft and up to 1 per repair: about 140 hours of play to 50 even at ×2.");
            CookingXp = XpRate("CookingXpRate", "Cooking", 3f, 12,
                "Vanilla gives 1 per item cooked.");
            FarmingXp = XpRate("FarmingXpRate", "Farming", 2f, 11,
                "Vanilla gives 1 per crop planted or picked.");
            DodgeXp = XpRate("DodgeXpRate", "Dodge", 3f, 10,
                "Vanilla gives 0.1 per roll and 1 per perfect dodge, the slowest skill in the game.");
            BloodXp = XpRate("BloodMagicXpRate", "Blood Magic", 3f, 9,
                "Vanilla gives 1 per staff hit and per shield that breaks; summons' hits give nothing.");
            SwimXp = XpRate("SwimXpRate", "Swim", 2f, 8,
                "Vanilla gives 1 per second swimming.");
            SneakXp = XpRate("SneakXpRate", "Sneak", 2f, 7,
                "Vanilla gives 1 per second sneaking near an unaware enemy, 0.1 elsewhere.");
            RideXp = XpRate("RideXpRate", "Ride", 2f, 6,
                "Vanilla gives 1 per second at full riding speed.");
            // Runs after all five entries are bound, so each already holds the value read from the
            // file. Each assignment saves the file at once, before the watcher is set up. With
            // CraftingXp, a saved 2 becomes 6, while a saved 3 is kept.
            Migrate(CraftingXp, 2f, 6f);
            Migrate(CookingXp, 2f, 3f);
            Migrate(FarmingXp, 1.5f, 2f);
            // The int overload compares exactly, so a saved ElementalDamage of 20 becomes 15 and
            // 21 stays 21.
            Migrate(ElementalDamage, 20, 15);
            Migrate(ElementalFreeCast, 15, 10);
            // Limited to 0–100. The text names which skills count, but the death-loss change
            // itself is not applied here.
            NonCombatDeathLoss = Config.Bind(Progression, "NonCombatDeathLoss", 50,
                new ConfigDescription("How much of vanilla's skill loss on death the non-combat skills below " +
                    "take, in percent. 50 halves it, 100 is vanilla, 0 keeps them. Combat skills (weapons, " +
                    "magic, Blocking, Dodge, Run, Jump, Swim, Sneak and the armor skills) always take the " +
                    "vanilla loss.",
                    new AcceptableValueRange<int>(0, 100), Display(Progression, "Non-combat skills: death loss (%)", 2)));
            // Has no acceptable-value list, like SwingFor; the enum value picks which skills the
            // death loss above covers.
            NonCombat = Config.Bind(Progression, "NonCombatSkills", NonCombatSkills.All,
                new ConfigDescription("Skills that count as non-combat for the death loss above.",
                    null, Display(Progression, "Non-combat skills", 1)));
            // Stored as free text. The example in the description is all this class holds of the
            // rule; parsing and applying happen where the value is read.
            Checkpoints = Config.Bind(Progression, "Checkpoints", "50, 75",
                new ConfigDescription("Skill levels, separated by commas, that a skill can't drop below on " +
                    "death once it has reached them. With 50, 75: a skill at 60 that would fall to 57 stays at " +
                    "57, one at 52 that would fall to 49 stops at 50, one at 80 stops at 75. Applies to every " +
                    "skill, after the death loss above. Leave empty for vanilla.",
                    null, Display(Progression, "Checkpoints", 16)));

            // Attached only after every entry is bound and the fixed-value replacements are done,
            // so those assignments do not reach it. From here on it runs for any setting change,
            // whether made in ConfigurationManager or by assigning Value.
            Config.SettingChanged += (_, e) =>
            {
                // Compared by reference against the six list entries, so changes to any other
                // setting do nothing here.
                if (e.ChangedSetting == LightItems || e.ChangedSetting == MediumItems ||
                    e.ChangedSetting == HeavyItems || e.ChangedSetting == HeavyBucklers ||
                    e.ChangedSetting == WoodItems || e.ChangedSetting == OreItems)
                {
                    // Called for any of the six lists, including WoodItems and OreItems, not only
                    // the armor class lists.
                    ArmorClasses.Reset();
                }
            };

            // Uses Guid as the Harmony id so OnDestroy can remove exactly these patches with
            // UnpatchAll(Guid).
            _harmony = new HarmonyLib.Harmony(Guid);
            // Applies every Harmony patch class in this assembly. It runs after the entries are
            // bound, so patched code reading the static settings does not find them null.
            _harmony.PatchAll();
            // Runs after PatchAll, so any patch applied above is already in place when it is
            // called.
            Combat.CheckParryPatch();
            // Started last so a file change cannot trigger Config.Reload before binding and
            // patching are finished.
            SetupWatcher();

            Log.LogInfo("Loaded.");
        }

        /// <summary>
        /// Stops the watcher before removing patches, so a reload cannot start while the patches
        /// are coming off.
        /// </summary>
        private void OnDestroy()
        {
            // Disposing stops further file events; ?. covers the case where SetupWatcher never
            // ran.
            _watcher?.Dispose();
            // Removes only patches made under this plugin's id; ?. covers an Awake that failed
            // before the Harmony instance was created.
            _harmony?.UnpatchAll(Guid);
        }

        /// <summary>
        /// Moves a setting that still has its old default to the new one, so a changed default applies
        /// to saved configs as well; set a different value to keep yours.
        /// </summary>
        private static void Migrate<T>(ConfigEntry<T> entry, T oldDefault, T newDefault)
        {
            // Uses EqualityComparer<T>.Default, so it works for both the int and float entries.
            // Floats are compared exactly, which matches here because the saved default is read
            // back as the same value.
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(entry.Value, oldDefault))
            {
                // With saving on, this assignment writes the file and raises SettingChanged for
                // the entry.
                entry.Value = newDefault;
            }
        }

        /// <summary>
        /// Logs only while DebugLog is on, reading the current value on each call, so turning it on
        /// in ConfigurationManager takes effect at once. It needs Awake to have bound DebugLog
        /// first.
        /// </summary>
        internal static void Debugf(string message)
        {
            if (DebugLog.Value)
            {
                Log.LogInfo(message);
            }
        }

        private void SetupWatcher()
        {
            // Watches the BepInEx config folder with the config file's own name as the filter, so
            // changes to other plugins' files are ignored.
            _watcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(Config.ConfigFilePath));
            _watcher.Changed += ReloadConfig;
            _watcher.Created += ReloadConfig;
            // Created and Renamed are handled as well as Changed, since an editor can save by
            // writing a new file or renaming a temporary one in its place.
            _watcher.Renamed += ReloadConfig;
            // Hands the file events to BepInEx's main-thread helper, so ReloadConfig runs on
            // Unity's main thread instead of a thread-pool thread.
            _watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            // Events start flowing only after this is set, which is the last step of SetupWatcher.
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Re-reads the config file after a change on disk. It ignores events that come within a
        /// second of the last reload, turns saving off while it reads, and calls ArmorClasses.Reset
        /// after every reload that succeeds.
        /// </summary>
        private void ReloadConfig(object sender, FileSystemEventArgs e)
        {
            // One save often raises several events in a row. Events within one second of the last
            // reload are dropped: events at 0 s, 0.3 s and 1.2 s reload at 0 s and 1.2 s. The
            // existence check skips events seen while the file is briefly missing during a rename.
            if ((DateTime.Now - _lastReload).TotalSeconds < 1 || !File.Exists(Config.ConfigFilePath))
            {
                return;
            }

            // Set before the reload, not after, so the one-second window counts from when this
            // reload started, even if Reload throws.
            _lastReload = DateTime.Now;

            // Turned off so values set while reading the file are not saved back. A save would
            // change the file again and raise another watcher event.
            Config.SaveOnConfigSet = false;
            try
            {
                // A change made here to any of the six list entries can also raise SettingChanged,
                // which calls ArmorClasses.Reset on its own.
                Config.Reload();
                // Called after every reload that succeeds, whether or not a list setting changed.
                ArmorClasses.Reset();
                Log.LogInfo("Configuration reloaded.");
            }
            catch (Exception ex)
            {
                // Only the message is logged and the exception is swallowed, so a bad file does
                // not throw out of the file event.
                Log.LogError("Error reloading configuration: " + ex.Message);
            }
            finally
            {
                // Restored in finally, so saving comes back on even when Reload throws.
                Config.SaveOnConfigSet = true;
            }
        }
    }
}
