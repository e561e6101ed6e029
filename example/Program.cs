// The host's part, as the game and BepInEx would do it: BepInEx's paths, the plug-in loaded as BepInEx
// loads it, a small world (items and recipes at the workbench and forge, a player at the workbench
// carrying some of them), then console lines from standard input run through the game's console.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>
/// Static fields hold the objects every helper below shares. Main calls Load before Start, so the
/// plug-in is loaded while all of these fields are still null.
/// </summary>
public static class World
{
    public static ObjectDB Db;
    public static CraftingStation Workbench;
    public static CraftingStation Forge;
    public static Player Player;
    public static InventoryGui Gui;
    public static Terminal Console;

    /// <summary>
    /// Paths must be set before LoadPlugin, because the plug-in's base constructor builds its
    /// config file path from Paths.ConfigPath.
    /// </summary>
    public static BaseUnityPlugin Load(string gameRoot)
    {
        Paths.SetRoot(gameRoot);
        return Chainloader.LoadPlugin(typeof(MiviVan.Plugin));
    }

    /// <summary>
    /// The display name is the prefab name with "$piece_" in front, so "forge" becomes
    /// "$piece_forge".
    /// </summary>
    public static CraftingStation Station(string prefab)
    {
        CraftingStation station = new GameObject(prefab).AddComponent<CraftingStation>();
        station.m_name = "$piece_" + prefab;
        return station;
    }

    /// <summary>
    /// Adds the item to Db before returning it. Start must therefore create Db first, and later
    /// Recipe calls can find the prefab by its name.
    /// </summary>
    public static ItemDrop Item(string prefab, string name, ItemType type, int maxStack = 1, int maxQuality = 1)
    {
        ItemDrop drop = new GameObject(prefab).AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = name;
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_maxQuality = maxQuality;
        Db.m_items.Add(drop.gameObject);
        return drop;
    }

    // Each requirement: ingredient prefab, amount at quality 1, amount per upgrade.
    public static Recipe Recipe(ItemDrop item, CraftingStation station, params (string prefab, int amount, int perLevel)[] reqs)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item;
        recipe.m_craftingStation = station;
        // Each ingredient is looked up in Db by prefab name, so it must already have been
        // registered with Item.
        recipe.m_resources = Array.ConvertAll(reqs, r => new Piece.Requirement
        {
            m_resItem = Db.GetItemPrefab(r.prefab).GetComponent<ItemDrop>(),
            m_amount = r.amount,
            m_amountPerLevel = r.perLevel,
        });
        Db.m_recipes.Add(recipe);
        return recipe;
    }

    // Into the given cell, or the first free one when none is given.
    public static ItemDrop.ItemData Give(string prefab, int stack = 1, int quality = 1, int x = -1, int y = -1)
    {
        return Player.GetInventory().AddItem(prefab, stack, quality, 0, Player.GetPlayerID(), Player.GetPlayerName(), new Vector2i(x, y));
    }

    public static void Start()
    {
        // Db comes first because Item and Recipe add to it. The raw materials come before the
        // recipes that name them.
        Db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        Workbench = Station("piece_workbench");
        Forge = Station("forge");
        Item("Wood", "Wood", ItemType.Material, 50);
        Item("Flint", "Flint", ItemType.Material, 50);
        Item("LeatherScraps", "Leather scraps", ItemType.Material, 50);
        Item("DeerHide", "Deer hide", ItemType.Material, 50);
        Item("Bronze", "Bronze", ItemType.Material, 50);
        Item("BoneFragments", "Bone fragments", ItemType.Material, 50);
        Item("TrophyBoar", "Boar trophy", ItemType.Trophy, 20);
        // For example, the flint axe stacks to 1 and reaches quality 3. It needs 4 Wood and 6
        // Flint at quality 1, plus 2 and 3 more for each upgrade.
        Recipe(Item("AxeFlint", "Flint axe", ItemType.OneHandedWeapon, 1, 3), Workbench, ("Wood", 4, 2), ("Flint", 6, 3));
        Recipe(Item("ArmorLeatherChest", "Leather tunic", ItemType.Chest, 1, 4), Workbench, ("DeerHide", 6, 2), ("LeatherScraps", 2, 1));
        Recipe(Item("SwordBronze", "Bronze sword", ItemType.OneHandedWeapon, 1, 4), Forge, ("Wood", 2, 0), ("Bronze", 8, 4), ("LeatherScraps", 2, 1));
        Player = new GameObject("Player").AddComponent<Player>();
        // The player gets a clone of the workbench, not the template itself, and Instantiate adds
        // "(Clone)" to the clone's name.
        Player.SetCraftingStation(UnityEngine.Object.Instantiate(Workbench));
        // Twenty wood, the axe, a quality-2 tunic and three boar trophies go into cells 0 to 3 of
        // row 1.
        Give("Wood", 20, 1, 0, 1);
        Give("AxeFlint", 1, 1, 1, 1);
        Give("ArmorLeatherChest", 1, 2, 2, 1);
        Give("TrophyBoar", 3, 1, 3, 1);
        new GameObject("Hud").AddComponent<MessageHud>();
        Gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        Console = new GameObject("Console").AddComponent<Terminal>();
    }

    public static void Main(string[] args)
    {
        // With no argument, the game root is a fenranor-example folder in the temporary directory.
        Load(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "fenranor-example"));
        Start();
        string line;
        // Reads one console line at a time until standard input ends.
        while ((line = System.Console.ReadLine()) != null)
        {
            // The buffer's length before the command marks where new output starts, so only the
            // lines this command added are printed.
            int shown = Console.m_chatBuffer.Count;
            Console.TryRunCommand(line);
            for (int i = shown; i < Console.m_chatBuffer.Count; i++) System.Console.WriteLine(Console.m_chatBuffer[i]);
        }
    }
}
