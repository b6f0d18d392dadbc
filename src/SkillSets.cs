using System;

namespace UsefulSkills;

/// <summary>The weapon skills that can get the swing speed bonus.</summary>
[Flags]
internal enum SwingSkills
{
    None = 0,
    Swords = 1,
    Knives = 2,
    Clubs = 4,
    Polearms = 8,
    Spears = 16,
    Axes = 32,
    Unarmed = 64,
    Pickaxes = 128,
    All = 255
}

/// <summary>The skills that count as non-combat for the death loss.</summary>
[Flags]
internal enum NonCombatSkills
{
    None = 0,
    Farming = 1,
    Cooking = 2,
    Crafting = 4,
    Fishing = 8,
    WoodCutting = 16,
    Pickaxes = 32,
    Ride = 64,
    Sailing = 128,
    All = 255
}
