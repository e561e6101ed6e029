/*
 * Tests the plug-in's sorting through the stub GUI and input. Begin lays out a known bag. Click,
 * Press and Frames drive the buttons, the hotkey and the controller button. Row and Shown read
 * back the grid and the last message. Some tests load ExtraSlots, or a plug-in under its GUID,
 * before Begin, so the plug-in sees it when it starts.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

// Jobs 15 to 19: the Sort button, hotkey and controller button, the container buttons, Take All, the
// hotbar reserve and ExtraSlots, then the branches they rest on.
public class SortTests : HostTest
{
    /// <summary>
    /// The top row Begin leaves: the four items it puts there, then four empty cells of the 8-wide
    /// bag. Row prints an empty cell as an empty name.
    /// </summary>
    private const string TopRow = "Wood,Flint axe,Leather tunic,Boar trophy,,,,";

    // Another plug-in under ExtraSlots' GUID, whose assembly has no ExtraSlots API.
    [BepInPlugin("shudnal.ExtraSlots", "NotExtraSlots", "1.0.0")]
    public class NotExtraSlots : BaseUnityPlugin
    {
    }

    // The world with the player's things where the game puts them: on the top row, in the order taken.
    private void Begin(string cfg = "")
    {
        Start((".cfg", cfg));
        // Clears what the player started with, so only the four items put below are in the bag.
        Bag.GetAllItems().Clear();
        Put(Bag, "Wood", 0, 0, 20);
        Put(Bag, "AxeFlint", 1, 0);
        Put(Bag, "ArmorLeatherChest", 2, 0);
        Put(Bag, "TrophyBoar", 3, 0, 3);
    }

    /// <summary>
    /// The last message the stub hud recorded, or null when nothing was shown.
    /// </summary>
    private static string Shown => MessageHud.instance.m_shown.LastOrDefault();

    private static ItemDrop.ItemData Put(Inventory inv, string prefab, int x, int y, int stack = 1) =>
        inv.AddItem(prefab, stack, 1, 0, 0L, "", new Vector2i(x, y));

    /// <summary>
    /// One name per column of row y, joined by commas. An empty cell gives null, and string.Join
    /// prints it as nothing.
    /// </summary>
    private static string Row(Inventory inv, int y) =>
        string.Join(",", Enumerable.Range(0, inv.GetWidth()).Select(x => inv.GetItemAt(x, y)?.m_shared.m_name));

    /// <summary>
    /// Searches inactive buttons too, so hidden buttons can be found and checked. Single fails if
    /// no tooltip matches or if more than one does.
    /// </summary>
    private static Button Button(string tooltip) => World.Gui.GetComponentsInChildren<Button>(true)
        .Single(b => b.GetComponent<UITooltip>() != null && b.GetComponent<UITooltip>().m_text.Contains(tooltip));

    // Holds the keys for one frame, then lets them go.
    private static void Press(params KeyCode[] keys)
    {
        foreach (KeyCode k in keys) Input.SetKey(k, true);
        // One frame with the keys held lets Update see the press. Releasing them afterwards makes
        // the next Press a fresh key-down.
        Frames(1);
        foreach (KeyCode k in keys) Input.SetKey(k, false);
    }

    private static Container Window(string name, GameObject parent = null)
    {
        GameObject go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        // ZNetView goes on first because Container.Awake looks it up when the Container is added.
        // In the other order, IsOwner would stay false for good.
        go.AddComponent<ZNetView>();
        return go.AddComponent<Container>();
    }

    /// <summary>
    /// A fresh world copy is picked up through the stub Humanoid.Pickup, which adds it to the bag
    /// and destroys the copy.
    /// </summary>
    private static void Pickup(string prefab) => World.Player.Pickup(UnityEngine.Object.Instantiate(World.Db.GetItemPrefab(prefab)));

    [Fact]
    public void Sort_button_hotkey_and_controller_button_sort_the_bag()
    {
        Begin();
        ItemDrop.ItemData sword = Put(Bag, "SwordBronze", 7, 3);
        Put(Bag, "Flint", 3, 2, 5);
        World.Gui.Show(null);
        // The sword starts at (7, 3) and the Flint at (3, 2), out of order, so the sort has
        // something to move.
        Click(Button("Sort inventory"));
        // Equipment before materials; all but the axe leave the hotbar, after the sorted items.
        Assert.Equal(",Flint axe,,,,,,", Row(Bag, 0));
        Assert.Equal("Bronze sword,Flint,Wood,Leather tunic,Boar trophy,,,", Row(Bag, 1));
        Assert.Equal("Inventory sorted", Shown);

        Action[] presses =
        {
            () => Press(KeyCode.LeftControl, KeyCode.S),
            () => { ZInput.m_gamepadActive = true; Press(KeyCode.JoystickButton9); ZInput.m_gamepadActive = false; },
        };
        foreach (Action press in presses)
        {
            // Moves the sword back to the bottom-right corner, so each press has something to sort
            // again.
            sword.m_gridPos = new Vector2i(7, 3);
            press();
            Assert.Equal("Bronze sword,Leather tunic,Flint,Wood,Boar trophy,,,", Row(Bag, 1));
        }
        // Button, hotkey and controller button each showed one "Inventory sorted".
        Assert.Equal(3, MessageHud.instance.m_shown.Count);
    }

    [Fact]
    public void Container_buttons_stand_in_one_column_and_sort_and_drop_into_the_chest()
    {
        Begin();
        Container chest = Window("Chest");
        Put(chest.GetInventory(), "TrophyBoar", 0, 0);
        Put(chest.GetInventory(), "Wood", 4, 1, 10);
        Put(chest.GetInventory(), "Flint", 2, 0, 5);
        Put(Bag, "Bronze", 2, 2, 5);
        World.Player.EquipItem(Put(Bag, "SwordBronze", 6, 3));
        World.Gui.Show(chest);
        // Two frames let the plug-in place its buttons before their positions are read.
        Frames(2);
        Button take = World.Gui.m_takeAllButton, stack = World.Gui.m_stackAllButton;
        Button sort = Button("Sort this container"), drop = Button("Move everything");
        Assert.Equal("Take", take.GetComponentInChildren<TMP_Text>().text);
        Assert.Equal("Stack", stack.GetComponentInChildren<TMP_Text>().text);
        // Swap exists but stays hidden for a plain chest.
        Assert.False(Button("Swap the gear").gameObject.activeSelf);
        Vector3[] at = new[] { take, stack, sort, drop }.Select(b => b.transform.position).ToArray();
        // All four buttons stand in one column, top to bottom: Take, Stack, Sort, Drop.
        Assert.All(at, p => Assert.Equal(at[0].x, p.x));
        Assert.True(at[0].y > at[1].y && at[1].y > at[2].y && at[2].y > at[3].y);

        Click(sort);
        Assert.Equal("Flint,Wood,Boar trophy,,", Row(chest.GetInventory(), 0));
        Assert.Equal("Container sorted", Shown);
        Click(drop);
        // Only the bronze goes; the hotbar and the worn sword stay. The chest is sorted again.
        Assert.Equal("Dropped 1 item", Shown);
        Assert.Equal("Bronze,Flint,Wood,Boar trophy,", Row(chest.GetInventory(), 0));
        Assert.Equal(TopRow, Row(Bag, 0));
        Assert.Equal(",,,,,,,", Row(Bag, 2));
        Assert.Equal(",,,,,,Bronze sword,", Row(Bag, 3));
    }

    [Fact]
    public void A_stand_window_shows_Take_Drop_and_Swap_and_Swap_trades_the_worn_gear()
    {
        Begin();
        World.Item("ArmorBronzeChest", "Bronze plate", ItemType.Chest);
        World.Item("HelmetLeather", "Leather helmet", ItemType.Helmet);
        GameObject stand = new GameObject("ArmorStand");
        stand.AddComponent<StandWindow>();
        // The window is built like a stand's: a child of an object carrying StandWindow, under
        // that name.
        Container window = Window("Enigma_StandWindow", stand);
        ItemDrop.ItemData plate = Put(window.GetInventory(), "ArmorBronzeChest", 0, 0);
        // The cell at (2, 0) holds the leather tunic, so the player wears it before the swap.
        World.Player.EquipItem(Bag.GetItemAt(2, 0));
        World.Player.EquipItem(Put(Bag, "HelmetLeather", 5, 1));
        World.Gui.Show(window);
        Frames(2);
        Button swap = Button("Swap the gear");
        var buttons = new[] { World.Gui.m_takeAllButton, Button("Move everything"), swap, World.Gui.m_stackAllButton, Button("Sort this container") };
        // The stand window shows Take, Drop and Swap but hides Stack and Sort.
        Assert.Equal(new[] { true, true, true, false, false }, buttons.Select(b => b.gameObject.activeSelf));

        Click(swap);
        // The tunic trades places with the plate; the helmet goes onto the stand's empty helmet place.
        Assert.Equal(new[] { "Leather tunic", "Leather helmet" }, window.GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
        // The plate from the stand is now in the bag and worn.
        Assert.True(Bag.ContainsItem(plate) && plate.m_equipped);
    }

    [Fact]
    public void Take_all_sorts_the_inventory_afterwards()
    {
        Begin();
        Container chest = Window("Chest");
        Put(chest.GetInventory(), "Flint", 0, 0, 5);
        Put(chest.GetInventory(), "Bronze", 1, 0, 5);
        World.Gui.Show(chest);
        Click(World.Gui.m_takeAllButton);
        Assert.Empty(chest.GetInventory().GetAllItems());
        // The taken Bronze and Flint are sorted in among the rest, and the sort's message is
        // shown.
        Assert.Equal("Bronze,Flint,Wood,Leather tunic,Boar trophy,,,", Row(Bag, 1));
        Assert.Equal("Inventory sorted", Shown);
    }

    [Fact]
    public void Picked_up_and_taken_items_keep_off_the_hotbar_until_the_bag_is_full()
    {
        // SortAfterTakeAll is off, so the rows show only where picked up and taken items were
        // placed, with no sort after.
        Begin("[Sort]\nSortAfterTakeAll = false\n");
        Pickup("DeerHide");
        Pickup("AxeFlint");
        Container chest = Window("Chest");
        Put(chest.GetInventory(), "Bronze", 0, 0, 5);
        World.Gui.Show(chest);
        Click(World.Gui.m_takeAllButton);
        Assert.Equal("Wood,Flint axe,Leather tunic,Boar trophy,Flint axe,,,", Row(Bag, 0));
        Assert.Equal("Deer hide,Bronze,,,,,,", Row(Bag, 1));

        // Fills every empty cell of rows 1 to 3 with one Flint. Index i maps to x = i % 8, y = i /
        // 8, so i = 8 is (0, 1) and i = 31 is (7, 3). After that only top-row cells are free.
        for (int i = 8; i < 32; i++)
            if (Bag.GetItemAt(i % 8, i / 8) == null) Put(Bag, "Flint", i % 8, i / 8);
        Pickup("LeatherScraps");
        // With the bag full below, the scraps land in the first free top-row cell, (5, 0).
        Assert.Equal("Wood,Flint axe,Leather tunic,Boar trophy,Flint axe,Leather scraps,,", Row(Bag, 0));
    }

    [Fact]
    public void Sort_with_ExtraSlots_fills_its_empty_slots_equips_armour_and_leaves_its_rows()
    {
        // Loaded before Begin so the plug-in finds ExtraSlots when it starts, and the bag has the
        // extra rows 4 and 5.
        Chainloader.LoadPlugin(typeof(ExtraSlots.ExtraSlotsPlugin));
        Begin();
        World.Item("Honey", "Honey", ItemType.Consumable, 50);
        Frames(1);
        Put(Bag, "Honey", 3, 2, 4);
        Put(Bag, "Flint", 5, 5, 5);
        World.Gui.Show(null);
        Click(Button("Sort inventory"));
        // Row 4 starts with the helmet and chest slots, row 5 with three food slots; (5, 5) is a quick slot.
        Assert.Equal(",Leather tunic,,,,,,", Row(Bag, 4));
        Assert.Equal("Honey,,,,,Flint,,", Row(Bag, 5));
        Assert.True(Bag.GetItemAt(1, 4).m_equipped);
        Assert.Equal("Wood,Boar trophy,,,,,,", Row(Bag, 1));
        Assert.Equal("Inventory sorted", Shown);
    }

    [Fact]
    public void Category_order_skips_unknown_and_repeated_names_fills_columns_and_merges_stacks()
    {
        // Bogus is an unknown category and MATERIALS repeats Materials in other case; both are
        // skipped. FillDirection Columns fills down each column before the next.
        Begin("[Sort]\nCategoryOrder = Bogus, Materials, Trophies, MATERIALS\nFillDirection = Columns\n");
        Put(Bag, "Flint", 7, 3, 30);
        Put(Bag, "Flint", 6, 1, 30);
        Put(Bag, "SwordBronze", 0, 3);
        Put(Bag, "TrophyBoar", 4, 2, 2);
        World.Gui.Show(null);
        Click(Button("Sort inventory"));
        // Materials, then trophies, then the rest in the default order, top to bottom a column.
        Assert.Equal("Flint,Bronze sword,Boar trophy,,,,,", Row(Bag, 1));
        Assert.Equal("Flint,Wood,,,,,,", Row(Bag, 2));
        Assert.Equal("Boar trophy,Leather tunic,,,,,,", Row(Bag, 3));
        // The two stacks of 30 Flint regroup as one of 50 and one of 10.
        Assert.Equal(new[] { 50, 10 }, new[] { Bag.GetItemAt(0, 1).m_stack, Bag.GetItemAt(0, 2).m_stack });
    }

    [Fact]
    public void A_dragged_item_blocks_the_sort_and_chat_focus_blocks_the_hotkey()
    {
        Begin();
        World.Gui.Show(null);
        FieldInfo drag = typeof(InventoryGui).GetField("m_dragItem", BindingFlags.NonPublic | BindingFlags.Instance);
        // Sets the GUI's private drag item by reflection, so the click happens while an item seems
        // to be dragged.
        drag.SetValue(World.Gui, Bag.GetItemAt(0, 0));
        Click(Button("Sort inventory"));
        drag.SetValue(World.Gui, null);
        // With chat focused, Ctrl+S must not sort either. The unchanged top row and the empty
        // message list prove that neither attempt sorted.
        new GameObject("Chat").AddComponent<Chat>().m_focused = true;
        Press(KeyCode.LeftControl, KeyCode.S);
        Assert.Equal(TopRow, Row(Bag, 0));
        Assert.Empty(MessageHud.instance.m_shown);
    }

    [Fact]
    public void An_ExtraSlots_without_the_expected_API_disables_the_sort()
    {
        // A plug-in under ExtraSlots' GUID that lacks its API makes the sort button do nothing: no
        // change and no message.
        Chainloader.LoadPlugin(typeof(NotExtraSlots));
        Begin();
        World.Gui.Show(null);
        Click(Button("Sort inventory"));
        Assert.Equal(TopRow, Row(Bag, 0));
        Assert.Empty(MessageHud.instance.m_shown);
    }

    [Fact]
    public void SortEnabled_off_makes_no_buttons()
    {
        Begin("[Sort]\nSortEnabled = false\n");
        // The search includes inactive objects, so even a hidden sort button would fail this.
        Assert.DoesNotContain(World.Gui.GetComponentsInChildren<Button>(true), b => b.name == "EnigmaSortButton");
    }
}
