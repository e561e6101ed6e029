/*
 * Adds a Salvage mode to the crafting panel and carries out its actions when the craft bar
 * finishes. On each panel refresh, ApplyTabStates works out the tab button's visibility and
 * interactable state from the current crafting station. Pressing the button sets Active and
 * switches the panel group. A Scrap needs a pointer-down hold: BeginHold writes the game's private
 * craft fields and sets Holding and HoldCount. DoFinished later reads those fields and dispatches
 * by entry mode to DoScrap, DoHead or DoSalvage, each of which rechecks the item and, where
 * materials come back, checks for room before refreshing the panel. SyncMultiCraft ties the
 * multi-craft amount to the selected stack through the shared static fields.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiviVan
{
    // The Salvage tab beside the crafting panel's Craft and Upgrade tabs.
    internal static class SalvageTab
    {
        /// <summary>
        /// True while Salvage is the chosen tab; the tab button sets it, and it is cleared by the
        /// Craft and Upgrade tab prefixes and by ApplyTabStates when the station no longer allows
        /// salvage.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// Assigned by the Awake patch once the cloned tab exists; ApplyTabStates does nothing
        /// while it is null.
        /// </summary>
        public static Button TabButton;

        /// <summary>
        /// Private InventoryGui methods resolved once by reflection, matched by name and parameter
        /// types so one overload is fixed.
        /// </summary>
        private static readonly MethodInfo SetActiveGroupM =
            AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(UIGroupHandler), typeof(bool) });

        private static readonly MethodInfo UpdateCraftingPanelM =
            AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new[] { typeof(bool) });

        internal static readonly MethodInfo AddRecipeToListM =
            AccessTools.Method(typeof(InventoryGui), "AddRecipeToList");

        // Where an item sits, as seen by the salvage tab.
        public enum Place
        {
            Main,       // the rows a player carries as the inventory
            Equipped,   // worn or wielded
            Hotbar,     // the top row
            Hidden      // below the last row the player carries as the inventory
        }

        /// <summary>
        /// -1 means not yet computed; PlaceOf fills it on first use with 3 or int.MaxValue and
        /// never resets it, so the plugin list is consulted only once.
        /// </summary>
        private static int _lastMainRow = -1;

        // Left button held over Scrap, so that releasing the craft bar finishes the scrap.
        public static bool Holding;

        // How many items of the stack the current hold scraps.
        private static int HoldCount = int.MaxValue;

        // Tells the selection changed between refreshes, so a stale hold cannot
        // carry its count over to another item.
        private static ItemDrop.ItemData _lastSelected;

        public static int LastSignature;

        public static string LastListLog;

        /// <summary>
        /// Equipped is checked first, so an equipped item in any row counts as Equipped. Otherwise
        /// the row decides: with ExtraSlots, a row of 4 or more is Hidden, row 0 is Hotbar and rows
        /// 1 to 3 are Main; without it no row is Hidden. Example: an unequipped item at row 2 is
        /// Main.
        /// </summary>
        public static Place PlaceOf(ItemDrop.ItemData item)
        {
            if (item.m_equipped)
            {
                return Place.Equipped;
            }

            if (_lastMainRow < 0)
            {
                // With ExtraSlots installed, the rows past the third hold its extra slots.
                _lastMainRow = Chainloader.PluginInfos.ContainsKey("shudnal.ExtraSlots") ? 3 : int.MaxValue;
            }

            if (item.m_gridPos.y > _lastMainRow)
            {
                return Place.Hidden;
            }

            return item.m_gridPos.y <= 0 ? Place.Hotbar : Place.Main;
        }

        public static bool InMainInventory(ItemDrop.ItemData item)
        {
            return PlaceOf(item) == Place.Main;
        }

        /// <summary>
        /// True only with a local player at a crafting station and the item in the Main place, so
        /// equipped, hotbar and hidden items are never actionable. Recipes for which
        /// ScrapRules.IsStandIn is true pass at any station level; others need GetLevel(true) to
        /// reach the level the recipe requires for the item's quality.
        /// </summary>
        public static bool CanNow(Recipe recipe, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            CraftingStation station = player == null ? null : player.GetCurrentCraftingStation();

            if (station == null || PlaceOf(item) != Place.Main)
            {
                return false;
            }

            if (ScrapRules.IsStandIn(recipe))
            {
                return true;
            }

            return station.GetLevel(true) >= recipe.GetRequiredStationLevel(item.m_quality);
        }

        /// <summary>
        /// The counter applies only to Scrap and Head entries on a stack of two or more, and only
        /// when MultiCraftBridge reports the other mod present.
        /// </summary>
        internal static bool UsesCounter(EntryMode mode, ItemDrop.ItemData item)
        {
            return item != null && item.m_stack > 1 &&
                (mode == EntryMode.Scrap || mode == EntryMode.Head) &&
                MultiCraftBridge.Present;
        }

        // The multi-craft amount, but only on a stack that uses the counter.
        internal static int CountFor(EntryMode mode, ItemDrop.ItemData item)
        {
            // A stack of 0 or less is treated as 1.
            int stack = Math.Max(1, item.m_stack);
            // Example: with the counter in use, an Amount of 10 on a stack of 4 clamps to 4;
            // without the counter the whole stack is acted on.
            return UsesCounter(mode, item)
                ? Mathf.Clamp(MultiCraftBridge.Amount, 1, stack) : stack;
        }

        // Keeps the multi-craft mod's amount within the selected stack, and its
        // buttons usable only where Scrap or Head can use the counter.
        internal static void SyncMultiCraft(InventoryGui gui)
        {
            if (!MultiCraftBridge.Present)
            {
                return;
            }

            // Any running repeat is stopped on every sync, before the selection is read.
            MultiCraftBridge.StopRepeat();

            Recipe recipe;
            ItemDrop.ItemData item;
            bool canSalvage;
            ItemDrop.ItemData selected = null;
            EntryMode selectedMode = EntryMode.None;
            // With nothing selected, selected stays null and the mode None; this still counts as a
            // change if an item was selected before.
            if (GetSelected(gui, out recipe, out item, out canSalvage))
            {
                selected = item;
                selectedMode = ScrapRules.ModeOfRecipe(recipe, item);
            }

            // Any new selection, including none, resets the counter, so one item's amount never
            // carries over to another.
            if (selected != _lastSelected)
            {
                _lastSelected = selected;
                MultiCraftBridge.Reset();
            }

            // The counter is not applied while a hold runs, so the count fixed at press time stays
            // as it was.
            bool blocked = selected != null && !Holding && UsesCounter(selectedMode, selected);
            if (blocked)
            {
                MultiCraftBridge.ClearStaleRequirements();
                // An amount above the stack is cut to the stack size; for example, 12 on a stack
                // of 5 becomes 5.
                if (MultiCraftBridge.Amount > selected.m_stack)
                {
                    MultiCraftBridge.SetAmount(selected.m_stack);
                }
            }

            // Passes the inverse, so the bridge's buttons are unblocked exactly when the counter
            // applies to the selection and no hold is running.
            MultiCraftBridge.SetButtonsBlocked(!blocked);
        }

        // Closing the inventory forgets the selection and frees the multi-craft buttons.
        internal static void OnGuiHidden()
        {
            _lastSelected = null;

            // Buttons are released here only when the inventory closes from the Salvage tab.
            if (Active && MultiCraftBridge.Present)
            {
                MultiCraftBridge.SetButtonsBlocked(false);
            }
        }

        // Left button or bottom face button.
        internal static bool HeldDown()
        {
            return ZInput.GetMouseButton(0) || ZInput.GetButton("JoyButtonA");
        }

        // Pointer down on the crafting button while Scrap is the chosen action.
        internal static void BeginHold(InventoryGui gui)
        {
            // Ignored outside the Salvage tab and while a hold already runs, so a second press
            // cannot restart the craft state.
            if (!Active || Holding)
            {
                return;
            }

            Recipe recipe;
            ItemDrop.ItemData item;
            bool canSalvage;
            if (!GetSelected(gui, out recipe, out item, out canSalvage))
            {
                return;
            }

            // Only Scrap entries are armed here; DoFinished runs Head and ordinary salvage whether
            // or not a hold was made.
            if (ScrapRules.ModeOfRecipe(recipe, item) != EntryMode.Scrap)
            {
                return;
            }

            // Checks the button's own interactable state as well as CanNow, so a press the game
            // would refuse arms nothing.
            if (!gui.m_craftButton.interactable || !CanNow(recipe, item))
            {
                return;
            }

            // The craft state the game's own crafting would set, with the timer at zero.
            Traverse t = Traverse.Create(gui);
            // These are the fields DoFinished and DoSalvage read back to decide what to act on.
            t.Field("m_craftRecipe").SetValue(recipe);
            t.Field("m_craftUpgradeItem").SetValue(item);
            t.Field("m_multiCrafting").SetValue(false);
            t.Field("m_craftTimer").SetValue(0f);

            // The count is fixed at press time; later counter changes do not reach this hold.
            HoldCount = CountFor(EntryMode.Scrap, item);
            Holding = true;
        }

        // A signature of where every item sits and whether it is equipped.
        public static int PlacementSignature(Player p)
        {
            // Seed 17 and multiplier 31 are folded over the items in inventory order, and the sum
            // wraps on overflow in the default unchecked context. Example: one unequipped item at
            // x 2, y 1 gives 17*31 + 0 + 2 + 128 = 657.
            int s = 17;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                s = s * 31 + (item.m_equipped ? 1 : 0) + item.m_gridPos.y * 2 + item.m_gridPos.x * 64;
            }

            return s;
        }

        /// <summary>
        /// Returns null when there is no local player or no station; otherwise the station object's
        /// name passed through SalvageEngine.NormalizeStation, the form later compared with
        /// WorkbenchName and the allowed list.
        /// </summary>
        public static string CurrentStationName()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return null;
            }

            CraftingStation station = player.GetCurrentCraftingStation();
            return station == null
                ? null
                : SalvageEngine.NormalizeStation(station.gameObject.name);
        }

        internal static void RefreshPanel(InventoryGui gui)
        {
            // Calls the game's private panel refresh with false; the SalvageTab_UpdatePanel prefix
            // therefore runs ApplyTabStates before the list is built.
            UpdateCraftingPanelM.Invoke(gui, new object[] { false });
        }

        // The selected entry of the crafting list, read by its property names.
        internal static bool GetSelected(InventoryGui gui, out Recipe recipe, out ItemDrop.ItemData item, out bool canSalvage)
        {
            recipe = null;
            item = null;
            canSalvage = false;

            // The selected entry's type is not referenced directly, so its Recipe, ItemData and
            // CanCraft properties are read by reflection.
            object selected = Traverse.Create(gui).Field("m_selectedRecipe").GetValue();
            if (selected == null)
            {
                return false;
            }

            Type type = selected.GetType();
            recipe = type.GetProperty("Recipe").GetValue(selected, null) as Recipe;
            item = type.GetProperty("ItemData").GetValue(selected, null) as ItemDrop.ItemData;
            canSalvage = (bool)type.GetProperty("CanCraft").GetValue(selected, null);

            // Returns false if either the recipe or the item is missing, although the out values
            // keep whatever was read.
            return recipe != null && item != null;
        }

        internal static void OnSalvageTabPressed(InventoryGui gui)
        {
            // Any hold in progress is dropped and the counter reset before the panel switches.
            Active = true;
            Holding = false;
            MultiCraftBridge.Reset();

            // Shows the panel group at index 3 through the private SetActiveGroup.
            SetActiveGroupM.Invoke(gui, new object[] { gui.m_uiGroups[3], true });

            // The other two tabs become clickable and only the Salvage tab is disabled, marking it
            // as the current one.
            gui.m_tabCraft.interactable = true;
            gui.m_tabUpgrade.interactable = true;
            TabButton.interactable = false;

            RefreshPanel(gui);
        }

        // Copies the upgrade tab's text style onto the Salvage tab.
        private static void StyleTab(InventoryGui gui)
        {
            // Text components are paired by index, and the loop stops at the shorter list; each
            // copied text is also set to SALVAGE, replacing the Salvage text set at creation.
            TMP_Text[] source = gui.m_tabUpgrade.GetComponentsInChildren<TMP_Text>(true);
            TMP_Text[] texts = TabButton.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length && i < source.Length; i++)
            {
                texts[i].font = source[i].font;
                texts[i].fontSharedMaterial = source[i].fontSharedMaterial;
                texts[i].fontSize = source[i].fontSize;
                texts[i].fontStyle = source[i].fontStyle;
                texts[i].enableAutoSizing = source[i].enableAutoSizing;
                texts[i].fontSizeMin = source[i].fontSizeMin;
                texts[i].fontSizeMax = source[i].fontSizeMax;
                texts[i].color = source[i].color;
                texts[i].alignment = source[i].alignment;
                texts[i].text = "SALVAGE";
            }
        }

        internal static void ApplyTabStates(InventoryGui gui)
        {
            if (TabButton == null)
            {
                return;
            }

            string station = CurrentStationName();
            // Usable only at a station whose normalized name SalvageEngine allows; with no
            // station, the tab is hidden.
            bool usable = station != null && SalvageEngine.IsStationAllowed(station);

            TabButton.gameObject.SetActive(usable);
            // Restyling runs on every refresh, even while the tab is hidden.
            StyleTab(gui);

            // Leaving an allowed station while on Salvage drops the mode. The buttons are
            // released, and one of the game's tabs is disabled as the current one: Craft if it is
            // shown, otherwise Upgrade.
            if (Active && !usable)
            {
                Active = false;
                MultiCraftBridge.SetButtonsBlocked(false);
                TabButton.interactable = true;
                if (gui.m_tabCraft.gameObject.activeSelf)
                {
                    gui.m_tabCraft.interactable = false;
                }
                else
                {
                    gui.m_tabUpgrade.interactable = false;
                }
                return;
            }

            // When Salvage is not active, only its own button is enabled, and the Craft and
            // Upgrade tabs are left as the game set them.
            if (Active)
            {
                gui.m_tabCraft.interactable = true;
                gui.m_tabUpgrade.interactable = true;
                TabButton.interactable = false;
            }
            else
            {
                TabButton.interactable = true;
            }
        }

        private static void AddStacks(Player player, string prefabName, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            // An unknown prefab or one without an ItemDrop counts as stack size 1, and a max stack
            // below 1 is raised to 1, so the loop always advances.
            int perStack = drop == null ? 1 : Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);

            // Adds in chunks no larger than the max stack, one AddItem call each, at grid position
            // (-1, -1). Example: a max stack of 50 and 120 units give 50, 50 and 20. A
            // non-positive amount adds nothing.
            while (amount > 0)
            {
                int add = Math.Min(amount, perStack);
                player.GetInventory().AddItem(
                    prefabName, add, 1, 0, player.GetPlayerID(), player.GetPlayerName(), new Vector2i(-1, -1), false, false, true);
                amount -= add;
            }
        }

        internal static void DoSalvage(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            Traverse tr = Traverse.Create(gui);

            // Works from the craft fields set when the bar started, not from the current
            // selection.
            ItemDrop.ItemData item = tr.Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
            Recipe recipe = tr.Field("m_craftRecipe").GetValue<Recipe>();

            // Rechecked at finish, because the item may have left the inventory or moved out of
            // the Main place while the bar ran.
            if (player == null || item == null || recipe == null ||
                !player.GetInventory().ContainsItem(item) || !CanNow(recipe, item))
            {
                return;
            }

            // A fresh Random is created for each salvage, and both the crafting and the salvaging
            // skill factors feed the outcome.
            SalvageOutcome outcome = SalvageEngine.Compute(
                recipe,
                item.m_quality,
                player.GetSkillFactor(Skills.SkillType.Crafting),
                SalvagingSkill.Factor(player),
                new System.Random());

            // Refused outright if the materials will not fit.
            if (!SalvageHasRoom(player, item, outcome))
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }

            // The name is read before the item is removed.
            string salvagedName = Localization.instance.Localize(item.m_shared.m_name);

            // The item comes off before anything goes in, so its slot is free for the materials.
            player.UnequipItem(item);
            player.GetInventory().RemoveItem(item);

            StringBuilder msg = new StringBuilder();
            foreach (SalvageLine line in outcome.Lines)
            {
                // Lines marked Skipped, or with nothing to give, are left out of both the
                // inventory and the message.
                if (line.Skipped != null || line.Amount <= 0)
                {
                    continue;
                }

                // The same MetalScrapHook.Resolve mapping is used in SalvageHasRoom, so the room
                // check and the grant look at the same prefab.
                string prefabName = MetalScrapHook.Resolve(line.Ingredient);
                AddStacks(player, prefabName, line.Amount);

                GameObject p = ObjectDB.instance.GetItemPrefab(prefabName);
                ItemDrop d = p == null ? null : p.GetComponent<ItemDrop>();
                // Falls back to the line's own name when the resolved prefab has no ItemDrop.
                string shown = d != null ? d.m_itemData.m_shared.m_name : line.Name;

                msg.Append("\n+" + line.Amount + " ").Append(Localization.instance.Localize(shown));
            }

            // When no material was given, the message says nothing came back instead of showing an
            // empty list.
            player.Message(MessageHud.MessageType.Center, "Salvaged " + salvagedName + "\n" + Sayings.For(item) + (msg.Length > 0 ? msg.ToString() : "\nnothing came back"));

            // The skill gain happens whenever the item is destroyed, even if nothing came back.
            SalvagingSkill.Gain(player);

            // Same effect the game uses whenever something is made at the bench.
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station != null)
            {
                station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
            }

            RefreshPanel(gui);
        }

        // Runs when the craft bar finishes. Scrap only completes when it was started by a hold.
        internal static void DoFinished(InventoryGui gui)
        {
            Traverse tr = Traverse.Create(gui);
            ItemDrop.ItemData item = tr.Field("m_craftUpgradeItem").GetValue<ItemDrop.ItemData>();
            Recipe recipe = tr.Field("m_craftRecipe").GetValue<Recipe>();
            // Holding is read and cleared first, so every path out of this method ends the hold.
            bool held = Holding;
            Holding = false;

            if (item == null || recipe == null)
            {
                return;
            }

            EntryMode mode = ScrapRules.ModeOfRecipe(recipe, item);
            if (mode == EntryMode.Scrap)
            {
                // A Scrap that finished without a hold does nothing, so the craft bar alone cannot
                // destroy items.
                if (held)
                {
                    DoScrap(gui, recipe, item);
                }
            }
            else if (mode == EntryMode.Head)
            {
                DoHead(gui, recipe, item);
            }
            else
            {
                // Every other mode, including None, goes to DoSalvage.
                DoSalvage(gui);
            }

            MultiCraftBridge.Reset();
        }

        // Destroys the held count of items and returns nothing. Blacklisted items are kept.
        private static void DoScrap(InventoryGui gui, Recipe recipe, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !player.GetInventory().ContainsItem(item) || !CanNow(recipe, item))
            {
                return;
            }

            // Blacklisted items stay in the inventory, and no message is shown.
            if (ScrapRules.IsBlacklisted(item))
            {
                return;
            }

            string name = Localization.instance.Localize(item.m_shared.m_name);
            // Uses the count fixed in BeginHold, at least 1 and at most the stack. Example: a
            // HoldCount of 3 on a stack of 10 removes 3; the initial int.MaxValue removes the
            // whole stack.
            int count = Math.Min(Math.Max(1, HoldCount), item.m_stack);

            // A full count removes the item object itself rather than a quantity.
            if (count >= item.m_stack)
            {
                player.GetInventory().RemoveItem(item);
            }
            else
            {
                player.GetInventory().RemoveItem(item, count);
            }

            player.Message(MessageHud.MessageType.Center, "Scrapped " + name + (count > 1 ? " x" + count : ""));

            CraftingStation station = player.GetCurrentCraftingStation();
            if (station != null)
            {
                station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
            }

            RefreshPanel(gui);
        }

        // Turns items into a fixed amount of one material, only at the workbench.
        // One "Salvaged" line for the whole count.
        private static void DoHead(InventoryGui gui, Recipe recipe, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !player.GetInventory().ContainsItem(item) || !CanNow(recipe, item))
            {
                return;
            }

            // Runs only at the station whose normalized name equals WorkbenchName, although CanNow
            // accepts any station.
            if (CurrentStationName() != SalvageEngine.WorkbenchName)
            {
                return;
            }

            string given; int amount;
            // TryHead supplies the material prefab name and the amount per item.
            if (!ScrapRules.TryHead(item, out given, out amount) || ScrapRules.IsBlacklisted(item))
            {
                return;
            }

            // The count is read from the counter at finish time, unlike Scrap, which uses the
            // count fixed at press.
            int count = CountFor(EntryMode.Head, item);

            // Refused outright if the whole result will not fit.
            if (!HeadHasRoom(player, item, given, amount, count))
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }

            string name = Localization.instance.Localize(item.m_shared.m_name);
            // Example: 2 per item with a count of 3 gives 6 of the material.
            int total = amount * count;

            if (count >= item.m_stack)
            {
                player.GetInventory().RemoveItem(item);
            }
            else
            {
                player.GetInventory().RemoveItem(item, count);
            }

            AddStacks(player, given, total);

            GameObject p = ObjectDB.instance.GetItemPrefab(given);
            ItemDrop d = p == null ? null : p.GetComponent<ItemDrop>();
            // Falls back to the raw prefab name when it has no ItemDrop.
            string shown = d != null ? Localization.instance.Localize(d.m_itemData.m_shared.m_name) : given;

            player.Message(MessageHud.MessageType.Center, "Salvaged " + name + (count > 1 ? " x" + count : "") + "\n+" + total + " " + shown);

            CraftingStation station = player.GetCurrentCraftingStation();
            if (station != null)
            {
                station.m_craftItemDoneEffects.Create(player.transform.position, Quaternion.identity);
            }

            RefreshPanel(gui);
        }

        // Room for the result in empty slots and in partial stacks of the same material.
        internal static bool HeadHasRoom(Player player, ItemDrop.ItemData item, string given, int amountPerHead, int count)
        {
            GameObject p = ObjectDB.instance.GetItemPrefab(given);
            ItemDrop d = p == null ? null : p.GetComponent<ItemDrop>();
            // An unknown material prefab means no room, so DoHead refuses the action.
            if (d == null)
            {
                return false;
            }

            int perStack = Math.Max(1, d.m_itemData.m_shared.m_maxStackSize);
            // Computed as long, so the product of amount and count cannot overflow.
            long needed = (long)amountPerHead * count;

            // Using up the whole stack frees its slot as well.
            long room = ((long)player.GetInventory().GetEmptySlots() + (count >= item.m_stack ? 1 : 0)) * perStack;
            foreach (ItemDrop.ItemData existing in player.GetInventory().GetAllItems())
            {
                // Skips the item being consumed, other materials and full stacks; each partial
                // stack adds its free space. Example: a max stack of 50, 2 empty slots and a stack
                // of 30 give 2*50 + 20 = 120.
                if (ReferenceEquals(existing, item) ||
                    existing.m_shared.m_name != d.m_itemData.m_shared.m_name ||
                    existing.m_stack >= perStack)
                {
                    continue;
                }

                room += perStack - existing.m_stack;
            }

            return room >= needed;
        }

        // Slots for every material that partial stacks of the same material cannot take: the empty
        // ones and the one the salvaged item frees.
        internal static bool SalvageHasRoom(Player player, ItemDrop.ItemData item, SalvageOutcome outcome)
        {
            long slots = 0;
            foreach (SalvageLine line in outcome.Lines)
            {
                GameObject p = ObjectDB.instance.GetItemPrefab(MetalScrapHook.Resolve(line.Ingredient));
                ItemDrop d = p == null ? null : p.GetComponent<ItemDrop>();
                // Skipped lines, empty lines and unknown prefabs need no slot.
                if (line.Skipped != null || line.Amount <= 0 || d == null)
                {
                    continue;
                }

                int perStack = Math.Max(1, d.m_itemData.m_shared.m_maxStackSize);
                long left = line.Amount;
                foreach (ItemDrop.ItemData existing in player.GetInventory().GetAllItems())
                {
                    if (!ReferenceEquals(existing, item) && existing.m_shared.m_name == d.m_itemData.m_shared.m_name && existing.m_stack < perStack)
                    {
                        // Each partial stack of the same material, other than the salvaged item,
                        // takes part of the amount first.
                        left -= perStack - existing.m_stack;
                    }
                }

                // What is left is rounded up to whole stacks. Example: 75 left with a max stack of
                // 50 needs (75 + 49) / 50 = 2 slots.
                slots += left > 0 ? (left + perStack - 1) / perStack : 0;
            }

            // The +1 counts the salvaged item's own slot, which DoSalvage frees before adding.
            return slots <= player.GetInventory().GetEmptySlots() + 1;
        }
    }

    // Left button down on the crafting button starts a Scrap hold.
    internal class ScrapHoldInput : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler
    {
        /// <summary>
        /// Assigned by the Awake patch when this component is added to the craft button.
        /// </summary>
        public InventoryGui Gui;

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Acts only when attached to that InventoryGui's own craft button object.
            if (Gui == null || Gui.m_craftButton == null ||
                gameObject != Gui.m_craftButton.gameObject)
            {
                return;
            }

            // Only the left button starts a hold.
            if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left)
            {
                SalvageTab.BeginHold(Gui);
            }
        }
    }
}
