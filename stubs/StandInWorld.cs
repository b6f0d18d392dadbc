// Stand-in for the game's content and start-up, which can't be had here: a small world with a few
// armor pieces, bucklers and materials and their recipes, and the local player, started as the
// game starts them.
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds a small game world: an ObjectDB holding ten material prefabs, fifteen armor, cape and
/// shield prefabs and nine recipes, a ZNetScene with one piece, English localization, the terminal
/// and console, and a local player with skills and an unarmed weapon. NewItem and Wear clone item
/// data from the prefabs held by ObjectDB.instance.
/// </summary>
public static class StandInWorld
{
    public static GameObject Item(string name, ItemDrop.ItemData.ItemType type, float armor = 0f,
        float movement = 0f, float eitrRegen = 0f, float blockPower = 0f)
    {
        var go = new GameObject(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.s_instances.Remove(drop);
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_armor = armor, m_movementModifier = movement,
            m_eitrRegenModifier = eitrRegen, m_blockPower = blockPower, m_icons = new[] { new Sprite { name = name } },
            m_maxStackSize = type == ItemDrop.ItemData.ItemType.Material ? 50 : 1
        };
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    /// <summary>The item data of a prefab in the world's ObjectDB, as a new item of it.</summary>
    public static ItemDrop.ItemData NewItem(string name) =>
        ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();

    private static void Recipe(ObjectDB db, string item, string material, int amount)
    {
        var recipe = new Recipe { name = "Recipe_" + item, m_item = db.GetItemPrefab(item).GetComponent<ItemDrop>() };
        recipe.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = db.GetItemPrefab(material).GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = amount / 2 },
            new Piece.Requirement { m_resItem = db.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 2, m_amountPerLevel = 1 }
        };
        db.m_recipes.Add(recipe);
    }

    /// <summary>Starts the world and the local player as the game does, and returns the player.</summary>
    public static Player Start()
    {
        // Static lists are emptied so each call to Start begins without characters, drops or
        // messages from an earlier call.
        Character.s_characters.Clear();
        ItemDrop.s_instances.Clear();
        MessageHud.Shown.Clear();
        const ItemDrop.ItemData.ItemType Material = ItemDrop.ItemData.ItemType.Material,
            Helmet = ItemDrop.ItemData.ItemType.Helmet, Chest = ItemDrop.ItemData.ItemType.Chest,
            Legs = ItemDrop.ItemData.ItemType.Legs, Shield = ItemDrop.ItemData.ItemType.Shield;
        ObjectDB db = new GameObject("_GameMain").AddComponent<ObjectDB>();
        foreach (string material in new[] { "Wood", "Bronze", "Iron", "Silver", "DeerHide", "LinenThread", "JuteRed", "CopperOre", "Stone", "Resin" })
            db.m_items.Add(Item(material, Material));
        db.m_items.AddRange(new[]
        {
            Item("ArmorMageChest", Chest, 20f, eitrRegen: 0.2f), Item("HelmetMage", Helmet, 20f, eitrRegen: 0.1f),
            Item("ArmorEitrweaveLegs", Legs, 10f, eitrRegen: 0.1f),
            Item("ArmorBronzeChest", Chest, 8f, -0.05f), Item("ArmorIronChest", Chest, 20f, -0.05f),
            Item("HelmetIron", Helmet, 20f, -0.05f), Item("ArmorIronLegs", Legs, 20f, -0.05f),
            Item("ArmorWolfChest", Chest, 24f, -0.05f), Item("ArmorLeatherChest", Chest, 2f),
            Item("ArmorLeatherLegs", Legs, 2f), Item("HelmetLeather", Helmet, 2f), Item("CapeDeerHide", ItemDrop.ItemData.ItemType.Shoulder, 1f),
            Item("ShieldBronzeBuckler", Shield, blockPower: 32f), Item("ShieldIronBuckler", Shield, blockPower: 42f),
            Item("ShieldWood", Shield, blockPower: 16f)
        });
        Recipe(db, "ArmorBronzeChest", "Bronze", 5);
        Recipe(db, "ArmorIronChest", "Iron", 20);
        Recipe(db, "HelmetIron", "Iron", 20);
        Recipe(db, "ArmorIronLegs", "Iron", 20);
        Recipe(db, "ArmorWolfChest", "Silver", 20);
        Recipe(db, "ArmorLeatherChest", "DeerHide", 6);
        Recipe(db, "ArmorMageChest", "LinenThread", 20);
        Recipe(db, "ShieldBronzeBuckler", "Bronze", 10);
        Recipe(db, "ShieldIronBuckler", "Iron", 10);

        ZNetScene scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        var karve = new GameObject("Karve");
        karve.AddComponent<Piece>().m_icon = new Sprite { name = "Karve" };
        scene.m_prefabs.Add(karve);

        Localization.Initialize();
        Localization.instance.SetupLanguage("English");
        Terminal.InitTerminal();
        new GameObject("Console").AddComponent<Console>();

        var go = new GameObject("Player");
        Player player = go.AddComponent<Player>();
        go.AddComponent<Skills>();
        player.m_unarmedWeapon = new ItemDrop.ItemData();
        player.m_unarmedWeapon.m_shared.m_skillType = Skills.SkillType.Unarmed;
        Player.m_localPlayer = player;
        return player;
    }

    /// <summary>Puts the items on the player in their slots.</summary>
    public static void Wear(Humanoid h, params string[] items)
    {
        // Only these three slots are emptied first, so a shoulder or left-hand item from an
        // earlier call stays unless replaced.
        h.m_helmetItem = h.m_chestItem = h.m_legItem = null;
        foreach (ItemDrop.ItemData item in items.Select(NewItem))
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: h.m_helmetItem = item; break;
                case ItemDrop.ItemData.ItemType.Chest: h.m_chestItem = item; break;
                case ItemDrop.ItemData.ItemType.Legs: h.m_legItem = item; break;
                case ItemDrop.ItemData.ItemType.Shoulder: h.m_shoulderItem = item; break;
                default: h.m_leftItem = item; break;
            }
        }
    }
}
