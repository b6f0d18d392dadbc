/*
 * Sorts equipped armor into light, medium or heavy and works out a block power for each heavy
 * piece. Classification tries the configured heavy, medium and light name lists first, then falls
 * back to the item's stats, and caches each result per shared item data. Block power comes from a
 * configured override or from a buckler in the game's item database chosen by recipe material; the
 * power, a source text and the shield name are cached per prefab for the current ObjectDB
 * instance. The name lists are compiled into regexes lazily by Build and re-read from config only
 * after Reset, which also empties every cache. IsWood and IsOre test prefab names against two more
 * lists and cache each answer, false ones included.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UsefulSkills;

/// <summary>
/// Its integer values also index the per-class distance array in ArmorSkills, so None is slot 0.
/// </summary>
internal enum ArmorClass
{
    None,
    Light,
    Medium,
    Heavy
}

internal static class ArmorClasses
{
    /// <summary>
    /// Each regex is null when its config list is empty, and a null regex matches nothing.
    /// </summary>
    private static Regex _light;
    private static Regex _medium;
    private static Regex _heavy;
    private static Regex _wood;
    private static Regex _ore;
    private static bool _built;
    /// <summary>
    /// Filled only when the prefab name was actually found, so a guessed name is classified again
    /// on the next call.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, ArmorClass> Cache = new();
    private static readonly Dictionary<string, bool> Wood = new();
    private static readonly Dictionary<string, bool> Ore = new();

    internal static bool IsWood(string prefab) => Matches(prefab, Wood, () => _wood);
    internal static bool IsOre(string prefab) => Matches(prefab, Ore, () => _ore);

    /// <summary>
    /// Null or empty names return false without caching. The regex comes through a delegate so the
    /// field is read after Build has filled it.
    /// </summary>
    private static bool Matches(string prefab, Dictionary<string, bool> cache, Func<Regex> regex)
    {
        if (string.IsNullOrEmpty(prefab))
        {
            return false;
        }
        if (cache.TryGetValue(prefab, out bool known))
        {
            return known;
        }
        Build();
        Regex r = regex();
        bool hit = r != null && r.IsMatch(prefab);
        cache[prefab] = hit;
        return hit;
    }

    /// <summary>
    /// One buckler shield: prefab name, the resource with the largest recipe amount, and its block
    /// power.
    /// </summary>
    private sealed class Buckler
    {
        public string Name;
        public string Material;
        public float Power;
    }

    /// <summary>
    /// Power and human-readable source per prefab. BucklerPower empties both when ObjectDB.instance
    /// changes.
    /// </summary>
    private static readonly Dictionary<string, float> Bucklers = new();
    private static readonly Dictionary<string, string> BucklerSource = new();

    // Which shield the block power came from.
    private static readonly Dictionary<string, string> BucklerShield = new();

    /// <summary>
    /// Calls BucklerPower first so a stale table from an earlier ObjectDB is cleared or filled
    /// before the lookup. Returns null when the power is zero.
    /// </summary>
    internal static string BucklerShieldOf(string prefab) =>
        BucklerPower(prefab, out _) > 0 && BucklerShield.TryGetValue(prefab, out string s) ? s : null;

    /// <summary>
    /// _built is cleared so the next Build reads the config lists again. Clearing _bucklerList
    /// forces AllBucklers to rescan.
    /// </summary>
    internal static void Reset()
    {
        Cache.Clear();
        Bucklers.Clear();
        BucklerSource.Clear();
        BucklerShield.Clear();
        Wood.Clear();
        Ore.Clear();
        _bucklerList = null;
        _built = false;
    }

    private static void Build()
    {
        if (_built)
        {
            return;
        }
        _heavy = Glob(Plugin.HeavyItems.Value);
        _medium = Glob(Plugin.MediumItems.Value);
        _light = Glob(Plugin.LightItems.Value);
        _wood = Glob(Plugin.WoodItems.Value);
        _ore = Glob(Plugin.OreItems.Value);
        _built = true;
    }

    private static List<Buckler> _bucklerList;
    /// <summary>
    /// The ObjectDB instance each cache was built for. A different instance makes the cached data
    /// invalid.
    /// </summary>
    private static ObjectDB _bucklersFor;
    private static ObjectDB _powersFor;

    /// <summary>
    /// Order: check the per-prefab cache, then configured overrides, then FindBuckler. When
    /// ObjectDB is not loaded, the result is not cached, so a later call tries again.
    /// </summary>
    internal static float BucklerPower(string prefab, out string source)
    {
        if (_powersFor != ObjectDB.instance)
        {
            _powersFor = ObjectDB.instance;
            Bucklers.Clear();
            BucklerSource.Clear();
            BucklerShield.Clear();
            _bucklerList = null;
        }
        if (Bucklers.TryGetValue(prefab, out float cached))
        {
            source = BucklerSource[prefab];
            return cached;
        }
        if (!ObjectDB.instance)
        {
            source = "game data not loaded";
            return 0;
        }
        // _shield is set as a side result by Override and FindBuckler. Clearing it here keeps a
        // shield name from an earlier prefab from being stored.
        _shield = null;
        float power = Override(prefab, out source, out bool matched);
        if (!matched)
        {
            power = FindBuckler(prefab, out source);
        }
        Bucklers[prefab] = power;
        BucklerSource[prefab] = source;
        BucklerShield[prefab] = power > 0 ? _shield : null;
        return power;
    }

    private static string _shield;

    // 'key=ShieldPrefab' or 'key=number'; the key matches any part of the
    // prefab name.
    private static float Override(string prefab, out string source, out bool matched)
    {
        matched = false;
        source = null;
        foreach (string entry in (Plugin.HeavyBucklers.Value ?? "").Split(','))
        {
            int eq = entry.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }
            string key = entry.Substring(0, eq).Trim();
            string value = entry.Substring(eq + 1).Trim();
            if (key.Length == 0 || prefab.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }
            matched = true;
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                source = "override " + key + "=" + value;
                return Mathf.Max(0, number);
            }
            ItemDrop shield = ItemPrefab(value);
            if (shield == null)
            {
                source = "override " + key + "=" + value + " (shield not found)";
                return 0;
            }
            source = "override " + value;
            _shield = value;
            return shield.m_itemData.m_shared.m_blockPower;
        }
        return 0;
    }

    /// <summary>
    /// Null unless ObjectDB is loaded and the prefab has an ItemDrop with shared data.
    /// </summary>
    private static ItemDrop ItemPrefab(string name)
    {
        GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop item = go ? go.GetComponent<ItemDrop>() : null;
        return item?.m_itemData?.m_shared != null ? item : null;
    }

    // The recipe cost with the largest amount.
    internal static string MainMaterial(string prefab)
    {
        Recipe recipe = ObjectDB.instance
            ? ObjectDB.instance.m_recipes?.Find(r => r && r.m_item && r.m_item.name == prefab)
            : null;
        if (!recipe || recipe.m_resources == null)
        {
            return null;
        }
        Piece.Requirement main = null;
        foreach (Piece.Requirement r in recipe.m_resources)
        {
            if (r?.m_resItem != null && (main == null || r.m_amount > main.m_amount))
            {
                main = r;
            }
        }
        return main?.m_resItem.name;
    }

    /// <summary>
    /// Collects shields with 'Buckler' in the prefab name that have a recipe. Callers reach it only
    /// after BucklerPower has checked that ObjectDB exists.
    /// </summary>
    private static List<Buckler> AllBucklers()
    {
        if (_bucklerList != null && _bucklersFor == ObjectDB.instance)
        {
            return _bucklerList;
        }
        _bucklersFor = ObjectDB.instance;
        _bucklerList = new List<Buckler>();
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
            if (shared == null || shared.m_itemType != ItemDrop.ItemData.ItemType.Shield ||
                go.name.IndexOf("Buckler", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }
            string material = MainMaterial(go.name);
            if (material != null)
            {
                _bucklerList.Add(new Buckler { Name = go.name, Material = material, Power = shared.m_blockPower });
            }
        }
        return _bucklerList;
    }

    // The strongest buckler of the same material. Otherwise the buckler made
    // of the material of the strongest heavy piece in the same slot that is
    // no stronger than this one; failing that, the weakest buckler.
    private static float FindBuckler(string prefab, out string source)
    {
        List<Buckler> all = AllBucklers();
        if (all.Count == 0)
        {
            source = "no bucklers in the game";
            return 0;
        }
        string material = MainMaterial(prefab);
        Buckler best = null;
        if (material != null)
        {
            foreach (Buckler s in all)
            {
                if (s.Material == material && (best == null || s.Power > best.Power))
                {
                    best = s;
                }
            }
        }
        if (best != null)
        {
            source = best.Name + " (same material, " + material + ")";
            _shield = best.Name;
            return best.Power;
        }
        ItemDrop.ItemData.SharedData shared = ItemPrefab(prefab)?.m_itemData.m_shared;
        // Starting at -1 lets pieces with 0 armor qualify as a tier.
        float tier = -1;
        string tierOf = null;
        if (shared != null)
        {
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                // The candidate is classified by name and stats directly, so Classify's per-item
                // cache is neither read nor filled.
                ItemDrop.ItemData.SharedData s = go && go.GetComponent<ItemDrop>() is { } d ? d.m_itemData?.m_shared : null;
                if (s == null || s.m_itemType != shared.m_itemType || go.name == prefab ||
                    s.m_armor > shared.m_armor || s.m_armor <= tier || Classify(go.name, s, out _) != ArmorClass.Heavy)
                {
                    continue;
                }
                string earlierMaterial = MainMaterial(go.name);
                Buckler buckler = earlierMaterial == null ? null : all.Find(b => b.Material == earlierMaterial);
                if (buckler != null)
                {
                    tier = s.m_armor;
                    best = buckler;
                    tierOf = go.name;
                }
            }
        }
        if (best != null)
        {
            source = best.Name + " (no " + (material ?? "recipe") + " buckler; earlier set " + tierOf + ")";
            _shield = best.Name;
            return best.Power;
        }
        // The list cannot be empty here, because that case returned early.
        best = all[0];
        foreach (Buckler s in all)
        {
            if (s.Power < best.Power)
            {
                best = s;
            }
        }
        source = best.Name + " (weakest; nothing earlier found)";
        _shield = best.Name;
        return best.Power;
    }

    /// <summary>
    /// Only helmet, chest and leg items count; shields, capes and other items give None.
    /// </summary>
    internal static bool IsArmorSlot(ItemDrop.ItemData item) =>
        item?.m_shared != null && (
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet ||
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Legs);

    internal static ArmorClass Classify(ItemDrop.ItemData item)
    {
        if (!IsArmorSlot(item))
        {
            return ArmorClass.None;
        }

        if (Cache.TryGetValue(item.m_shared, out ArmorClass cached))
        {
            return cached;
        }

        // When the name is not real it is the shared item name, so the result is returned but not
        // cached.
        ArmorClass result = Classify(PrefabName(item, out bool real), item.m_shared, out string _);
        if (real)
        {
            Cache[item.m_shared] = result;
        }
        return result;
    }

    internal static string PrefabName(ItemDrop.ItemData item) => PrefabName(item, out _);

    // The prefab name; 'real' is false when only the shared item name could
    // be given.
    private static string PrefabName(ItemDrop.ItemData item, out bool real)
    {
        real = true;
        if (item.m_dropPrefab)
        {
            return item.m_dropPrefab.name;
        }
        GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item.m_shared) : null;
        if (go)
        {
            return go.name;
        }
        real = false;
        return item.m_shared.m_name;
    }

    /// <summary>
    /// A name matched by several lists takes the first of heavy, medium, light. Without a list
    /// match the stats decide. No base or per-level armor gives None. A negative movement modifier
    /// gives Heavy, for example -0.05 gives 'slows you -5%'. Positive eitr regen gives Light.
    /// Anything else is Medium. shared must not be null.
    /// </summary>
    internal static ArmorClass Classify(string prefab, ItemDrop.ItemData.SharedData shared, out string why)
    {
        Build();
        if (_heavy != null && _heavy.IsMatch(prefab))
        {
            why = "Heavy armor list";
            return ArmorClass.Heavy;
        }
        if (_medium != null && _medium.IsMatch(prefab))
        {
            why = "Medium armor list";
            return ArmorClass.Medium;
        }
        if (_light != null && _light.IsMatch(prefab))
        {
            why = "Light armor list";
            return ArmorClass.Light;
        }

        if (shared.m_armor <= 0 && shared.m_armorPerLevel <= 0)
        {
            why = "no armor";
            return ArmorClass.None;
        }
        if (shared.m_movementModifier < 0)
        {
            why = $"slows you {shared.m_movementModifier * 100:0.#}%";
            return ArmorClass.Heavy;
        }
        if (shared.m_eitrRegenModifier > 0)
        {
            why = $"eitr regen +{shared.m_eitrRegenModifier * 100:0.#}%";
            return ArmorClass.Light;
        }
        why = "no speed penalty or eitr regen";
        return ArmorClass.Medium;
    }

    /// <summary>
    /// Splits on ',' or ';', escapes each entry, then turns '*' into any run of characters and '?'
    /// into one character. Example: 'Armor*Chest; Helmet?' becomes ^(?:Armor.*Chest|Helmet.)$,
    /// matched case-insensitively against the whole name. Returns null when no entries remain.
    /// </summary>
    private static Regex Glob(string list)
    {
        List<string> parts = new List<string>();
        foreach (string raw in (list ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string item = raw.Trim();
            if (item.Length > 0)
            {
                parts.Add(Regex.Escape(item).Replace("\\*", ".*").Replace("\\?", "."));
            }
        }
        return parts.Count == 0
            ? null
            : new Regex("^(?:" + string.Join("|", parts) + ")$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
