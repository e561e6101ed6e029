using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using MiviVan;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

// Jobs 2 to 9 and 14: the Salvage tab as a player uses it, from the tab press to the inventory, the
// requirement squares and the message.
public class SalvageTests : HostTest
{
    private static InventoryGui Gui => World.Gui;
    private static string Message => MessageHud.instance.m_shown.LastOrDefault();

    // Opens the inventory at the player's station and presses the Salvage tab.
    private static void OpenSalvage()
    {
        Gui.Show(null);
        Click(SalvageTab.TabButton);
    }

    private static (string prefab, bool canCraft)[] Entries() =>
        Traverse.Create(Gui).Field("m_availableRecipes").GetValue<IList>().Cast<object>()
            .Select(e => Traverse.Create(e)).Select(e => (ScrapRules.PrefabOf(e.Property("ItemData").GetValue<ItemDrop.ItemData>()), e.Property("CanCraft").GetValue<bool>()))
            .ToArray();

    private static void Select(string prefab)
    {
        object entry = Traverse.Create(Gui).Field("m_availableRecipes").GetValue<IList>().Cast<object>()
            .First(e => ScrapRules.PrefabOf(Traverse.Create(e).Property("ItemData").GetValue<ItemDrop.ItemData>()) == prefab);
        Click(Traverse.Create(entry).Property("InterfaceElement").GetValue<GameObject>().GetComponent<Button>());
        Frames(1);
    }

    // Selects the entry, presses the craft button and runs the bar to its end.
    private static void Craft(string prefab)
    {
        Select(prefab);
        Click(Gui.m_craftButton);
        Frames(21);
    }

    private static string[] Square(int i)
    {
        Transform square = Gui.m_recipeRequirementList[i];
        return new[] { square.Find("res_name").GetComponent<TMP_Text>().text, square.Find("res_amount").GetComponent<TMP_Text>().text, square.GetComponent<UITooltip>().m_text };
    }

    private static int Count(string prefab) => Bag.GetAllItems().Where(i => ScrapRules.PrefabOf(i) == prefab).Sum(i => i.m_stack);

    // Pointer down on the craft button with the left button held, for the given frames of 0.1 s.
    private static void Hold(int frames)
    {
        Input.SetKey(KeyCode.Mouse0, true);
        foreach (IPointerDownHandler h in Gui.m_craftButton.GetComponents<IPointerDownHandler>()) h.OnPointerDown(new PointerEventData(null));
        Frames(frames);
        Input.SetKey(KeyCode.Mouse0, false);
    }

    [Fact]
    public void Tab_shows_at_a_salvage_station_enters_salvage_mode_and_the_game_tabs_leave_it()
    {
        Start();
        Gui.Show(null);
        Button tab = SalvageTab.TabButton;
        Assert.True(tab.gameObject.activeSelf);
        Assert.Equal(Gui.m_tabUpgrade.transform.GetSiblingIndex() + 1, tab.transform.GetSiblingIndex());
        Assert.All(tab.GetComponentsInChildren<TMP_Text>(true), t => Assert.Equal("SALVAGE", t.text));
        Click(tab);
        Assert.True(SalvageTab.Active);
        Assert.False(tab.interactable);
        Assert.True(Gui.m_tabCraft.interactable && Gui.m_tabUpgrade.interactable);
        Click(Gui.m_tabCraft);
        Assert.False(SalvageTab.Active);
        Assert.Equal(new[] { "AxeFlint", "ArmorLeatherChest" }, Traverse.Create(Gui).Field("m_availableRecipes").GetValue<IList>().Cast<object>()
            .Select(e => Traverse.Create(e).Property("Recipe").GetValue<Recipe>().m_item.name));
        Click(tab);
        Click(Gui.m_tabUpgrade);
        Assert.False(SalvageTab.Active);

        // A station that does not allow salvage hides the tab and leaves salvage mode before the list
        // is built: the game lists its own tab, and the craft button leaves the Wood as it was.
        Click(tab);
        Select("Wood");
        Gui.Hide();
        World.Player.SetCraftingStation(World.Station("piece_cauldron"));
        Gui.Show(null);
        Assert.False(tab.gameObject.activeSelf);
        Assert.False(SalvageTab.Active);
        Assert.Empty(Entries());
        Assert.DoesNotContain("Salvage list at piece_cauldron", Log.ToString());
        Click(Gui.m_craftButton);
        Frames(21);
        Assert.Equal(new[] { (20, 1) }, Bag.GetAllItems().Where(i => ScrapRules.PrefabOf(i) == "Wood").Select(i => (i.m_stack, i.m_quality)));
    }

    [Fact]
    public void List_holds_the_bag_items_this_station_can_take_and_follows_the_inventory()
    {
        Start();
        World.Give("SwordBronze", 1, 1, 4, 1);
        World.Give("AxeFlint", 1, 1, 0, 0);
        ItemDrop.ItemData worn = World.Give("ArmorLeatherChest", 1, 1, 5, 2);
        World.Player.EquipItem(worn);
        OpenSalvage();
        Assert.Equal(new[] { ("Wood", true), ("AxeFlint", true), ("ArmorLeatherChest", false), ("TrophyBoar", true) }, Entries());
        Assert.Contains("Salvage list at piece_workbench: Wood (Scrap) AxeFlint (Salvage) ArmorLeatherChest (Salvage) TrophyBoar (Head)", Log.ToString());

        // Equipping the axe in the bag takes it off the list on the next frame; the same list is logged once.
        World.Player.EquipItem(Bag.GetItemAt(1, 1));
        Frames(2);
        Assert.Equal(new[] { "Wood", "ArmorLeatherChest", "TrophyBoar" }, Entries().Select(e => e.prefab));
        Assert.Single(Log.ToString().Split('\n'), l => l.Contains("Salvage list at piece_workbench: Wood (Scrap) ArmorLeatherChest"));
    }

    [Fact]
    public void Forge_lists_its_own_recipes_and_no_heads_and_a_low_station_level_disables_the_craft()
    {
        Start();
        World.Player.SetCraftingStation(Object.Instantiate(World.Forge));
        World.Give("SwordBronze", 1, 2, 4, 1);
        OpenSalvage();
        Assert.Equal(new[] { ("Wood", true), ("SwordBronze", false) }, Entries());
        Select("SwordBronze");
        Assert.False(Gui.m_craftButton.interactable);
        World.Player.GetCurrentCraftingStation().m_extensions = 1;
        SalvageTab.RefreshPanel(Gui);
        Frames(1);
        Assert.True(Gui.m_craftButton.interactable);
    }

    [Fact]
    public void ExtraSlots_rows_are_not_listed()
    {
        Chainloader.PluginInfos["shudnal.ExtraSlots"] = new PluginInfo { Metadata = new BepInPlugin("shudnal.ExtraSlots", "ExtraSlots", "1.0.0") };
        Start();
        Bag.m_height = 6;
        World.Give("AxeFlint", 1, 1, 0, 4);
        OpenSalvage();
        Assert.Equal(new[] { "Wood", "AxeFlint", "ArmorLeatherChest", "TrophyBoar" }, Entries().Select(e => e.prefab));
        Assert.Equal(1, Entries().Count(e => e.prefab == "AxeFlint"));
    }

    [Fact]
    public void Preview_shows_the_returns_and_what_the_craft_button_does()
    {
        Start((".weights.txt", "DeerHide = always\n"));
        OpenSalvage();
        Select("AxeFlint");
        // Crafting 0, Salvaging 0: a best case of 0.20 and a low edge of 0.10 at weight 0.30.
        Assert.Equal(new[] { "Wood", "0 to 1", "<size=110%>Wood: 0 to 1</size>" }, Square(0));
        Assert.Equal(new[] { "Flint", "0 to 1*", "<size=110%>Flint: 0 to 1 (at least one is guaranteed)</size>" }, Square(1));
        Assert.False(Gui.m_recipeRequirementList[2].gameObject.activeSelf);
        Assert.StartsWith("<size=110%>Salvage Flint axe: ", Gui.m_craftButton.GetComponent<UITooltip>().m_text);

        Select("TrophyBoar");
        Assert.Equal(new[] { "Bone fragments", "9", "<size=110%>Bone fragments: 9</size>" }, Square(0));
        Select("Wood");
        Assert.False(Gui.m_recipeRequirementList[0].gameObject.activeSelf);
        Assert.Equal("<size=110%>Hold 1.5 seconds to scrap Wood. Nothing comes back.</size>", Gui.m_craftButton.GetComponent<UITooltip>().m_text);

        // Beside an always-returned ingredient, which already returns at least one, nothing else is guaranteed.
        Select("ArmorLeatherChest");
        Assert.Equal(new[] { "Deer hide", "8", "<size=110%>Deer hide: 8</size>" }, Square(0));
        Assert.Equal(new[] { "Leather scraps", "0 to 1", "<size=110%>Leather scraps: 0 to 1</size>" }, Square(1));

        // Leaving the tab gives the craft button back the game's own hover text.
        Click(Gui.m_tabCraft);
        Frames(1);
        Assert.Equal("", Gui.m_craftButton.GetComponent<UITooltip>().m_text);
    }

    [Fact]
    public void Craft_button_salvages_the_item_when_the_bar_finishes()
    {
        Start((".weights.txt", "DeerHide = always\nLeatherScraps = always\n"));
        OpenSalvage();
        Select("AxeFlint");
        Click(Gui.m_craftButton);
        Frames(19);
        Assert.Equal(1, Count("AxeFlint"));
        Frames(2);
        Assert.Equal(0, Count("AxeFlint"));
        Assert.Equal(1, Count("Flint"));
        string[] lines = Message.Split('\n');
        Assert.Equal("Salvaged Flint axe", lines[0]);
        Assert.NotEmpty(lines[1]);
        Assert.Equal("+1 Flint", lines.Last());
        Assert.Equal(1f, World.Player.GetSkillLevel(SalvagingSkill.Type));
        Assert.DoesNotContain("AxeFlint", Entries().Select(e => e.prefab));

        // A full bag: the tunic's slot holds one of its two materials, so nothing is taken apart.
        while (Bag.GetEmptySlots() > 0) World.Give("Wood", 50);
        World.Player.GetCurrentCraftingStation().m_extensions = 1;
        Frames(1);
        Craft("ArmorLeatherChest");
        Assert.Equal("$inventory_full", Message);
        Assert.Equal(1, Count("ArmorLeatherChest"));
        Assert.Equal(0, Count("DeerHide"));
        // A partial stack of deer hide takes its share, and the tunic's slot the leather scraps.
        Bag.RemoveItem(Bag.GetItemAt(7, 3));
        World.Give("DeerHide");
        Craft("ArmorLeatherChest");
        Assert.Equal((9, 3), (Count("DeerHide"), Count("LeatherScraps")));
    }

    [Fact]
    public void Sayings_file_gives_the_salvage_message_its_line()
    {
        Start((".sayings.txt", "# mine\nAxeFlint = Chips off the old block.\n"));
        OpenSalvage();
        Craft("AxeFlint");
        Assert.Equal("Chips off the old block.", Message.Split('\n')[1]);
    }

    [Fact]
    public void Holding_the_craft_button_scraps_and_letting_go_early_cancels()
    {
        Start();
        OpenSalvage();
        Select("Wood");
        Hold(10);
        Frames(20);
        Assert.Equal(20, Count("Wood"));
        Assert.Null(Message);

        // A plain click on a Scrap entry runs the bar but scraps nothing.
        Click(Gui.m_craftButton);
        Frames(21);
        Assert.Equal(20, Count("Wood"));

        Hold(16);
        Assert.Equal(0, Count("Wood"));
        Assert.Equal("Scrapped Wood x20", Message);

        // The release click after the hold finds nothing selected, so no other entry is salvaged.
        Click(Gui.m_craftButton);
        Frames(21);
        Assert.Equal(1, Count("AxeFlint"));
        Assert.Equal("Scrapped Wood x20", Message);
    }

    [Fact]
    public void Blacklisted_and_quest_items_are_never_scrapped()
    {
        Start((".cfg", "[Scrap]\nBlacklist = TrophyBoar\n"));
        OpenSalvage();
        Assert.Equal(new[] { "Wood", "AxeFlint", "ArmorLeatherChest" }, Entries().Select(e => e.prefab));
        Select("Wood");
        Bag.GetItemAt(0, 1).m_shared.m_questItem = true;
        Hold(16);
        Assert.Equal(20, Count("Wood"));
        Assert.Null(Message);
    }

    [Fact]
    public void Heads_turn_into_their_material_at_the_workbench_unless_it_will_not_fit()
    {
        Start();
        OpenSalvage();
        Craft("TrophyBoar");
        Assert.Equal(0, Count("TrophyBoar"));
        Assert.Equal(9, Count("BoneFragments"));
        Assert.Equal("Salvaged Boar trophy x3\n+9 Bone fragments", Message);

        // A full bag and a material that stacks by two: one head's three pieces do not fit.
        World.Give("TrophyBoar", 1, 1, 3, 1);
        while (Bag.GetEmptySlots() > 0) World.Give("AxeFlint");
        World.Db.GetItemPrefab("BoneFragments").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 2;
        Frames(1);
        Craft("TrophyBoar");
        Assert.Equal("$inventory_full", Message);
        Assert.Equal(1, Count("TrophyBoar"));
    }

    [Fact]
    public void Multi_craft_counter_sets_the_count_on_stacks_and_is_blocked_elsewhere()
    {
        Chainloader.LoadPlugin(typeof(MultiCraft.MultiCraftPlugin));
        Start();
        var mod = (MultiCraft.MultiCraftPlugin)Chainloader.PluginInfos[MultiCraftBridge.Guid].Instance;
        OpenSalvage();
        Frames(1);
        Select("AxeFlint");
        Assert.False(mod.plusButton.interactable);
        // Closing the inventory frees the buttons.
        Gui.Hide();
        Assert.True(mod.plusButton.interactable);
        OpenSalvage();
        Select("TrophyBoar");
        Assert.True(mod.plusButton.interactable);
        for (int i = 0; i < 5; i++) Click(mod.plusButton);
        SalvageTab.RefreshPanel(Gui);
        Assert.Equal(3, mod.craftAmount);
        Click(mod.minusButton);
        Frames(1);
        Assert.Equal("6", Square(0)[1]);
        Click(Gui.m_craftButton);
        Frames(21);
        Assert.Equal(1, Count("TrophyBoar"));
        Assert.Equal(6, Count("BoneFragments"));
        Assert.Equal(1, mod.craftAmount);
    }

    [Fact]
    public void Metal_bars_come_back_as_scrap_with_the_forging_mod()
    {
        Chainloader.PluginInfos[MetalScrapHook.ForgeGuid] = new PluginInfo { Metadata = new BepInPlugin(MetalScrapHook.ForgeGuid, "Forging", "1.0.0") };
        Start((".cfg", "[Return]\nFloor = 1\nCeiling = 1\nJitter = 0\n"));
        World.Item("BronzeScrap", "Bronze scrap", ItemType.Material, 50);
        World.Player.SetCraftingStation(Object.Instantiate(World.Forge));
        World.Give("SwordBronze", 1, 1, 4, 1);
        OpenSalvage();
        Select("SwordBronze");
        Assert.Equal(new[] { "Bronze scrap", "8*", "<size=110%>Bronze scrap: 8 (at least one is guaranteed)</size>" }, Square(1));
        Craft("SwordBronze");
        Assert.Equal(0, Count("Bronze"));
        Assert.Equal(8, Count("BronzeScrap"));
        Assert.Contains("\n+8 Bronze scrap", Message);
        // With no scrap item of its kind in the game, a bar stays a bar.
        Assert.Equal("Iron", MetalScrapHook.Resolve("Iron"));
    }

    [Fact]
    public void Metal_bars_stay_bars_without_the_forging_mod()
    {
        Start();
        World.Item("BronzeScrap", "Bronze scrap", ItemType.Material, 50);
        Assert.Equal("Bronze", MetalScrapHook.Resolve("Bronze"));
    }
}
