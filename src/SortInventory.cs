/*
 * Adds inventory sorting and a column of container buttons to the game's inventory window. Bind
 * registers the settings. CheckInput and the cloned buttons call Run, RunContainer, RunDrop and
 * RunSwap, and each of these first checks that the feature is on and the window is visible.
 * RunSort builds a list of target cells, merges partial stacks and, when ExtraSlots is present,
 * fills its free slots through reflection. It then orders the items by category rank and name,
 * writes new grid positions and raises the inventory's change notification once. CreateButtons
 * clears the shared static layout state and clones the buttons; MirrorChestButton then fills that
 * state in once and reuses it on later calls.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace MiviVan
{
    // Sort Inventory: a button in the inventory window, a hotkey and a controller button that
    // groups your items into categories. Category names that are not known sort by the default
    // order, so nothing is lost.
    internal static class SortInventory
    {
        /// <summary>
        /// Read at the start of every action; CheckInput and CreateButtons treat a null entry,
        /// before Bind has run, as off.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<KeyboardShortcut> Hotkey;
        /// <summary>
        /// Passed as a button name to ZInput.GetButtonDown; an empty value skips the controller
        /// check entirely.
        /// </summary>
        public static ConfigEntry<string> GamepadButton;
        /// <summary>
        /// Parsed fresh on every sort by BuildRanks, comma separated and case-insensitive.
        /// </summary>
        public static ConfigEntry<string> CategoryOrder;
        /// <summary>
        /// Only the exact value "Columns" switches RunSort to column filling; any other value fills
        /// by rows.
        /// </summary>
        public static ConfigEntry<string> FillDirection;
        public static ConfigEntry<bool> FillExtraSlots;
        /// <summary>
        /// Within this method set, it only decides whether RunSort moves non-hotbar items off row 0
        /// into free bag cells.
        /// </summary>
        public static ConfigEntry<bool> ReserveHotbar;
        public static ConfigEntry<bool> SortAfterTakeAll;
        /// <summary>
        /// Both offsets are added only to the player panel Sort button, through PlaceUnder in
        /// CreateButtons.
        /// </summary>
        public static ConfigEntry<float> ButtonOffsetX;
        public static ConfigEntry<float> ButtonOffsetY;

        // Default order, first category first. Anything a setting leaves out falls back to this.
        private static readonly string[] DefaultOrder =
        {
            "Equipment", "Ammo", "Trinkets", "Tools", "Materials", "Trophies", "Food"
        };

        /// <summary>
        /// Handles to non-public game members, looked up once. Any of them may be null when the
        /// member is not found; every use below checks for null and skips that step.
        /// </summary>
        private static readonly MethodInfo ChangedM = AccessTools.Method(typeof(Inventory), "Changed");
        private static readonly FieldInfo DragItemF = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo CurrentContainerF = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo ContainerNViewF = AccessTools.Field(typeof(Container), "m_nview");
        private static readonly MethodInfo ToggleEquippedM = AccessTools.Method(typeof(Player), "ToggleEquipped", new Type[] { typeof(ItemDrop.ItemData) });
        /// <summary>
        /// Buttons that PlaceBehind has moved beside the container window; MirrorChestButton shows
        /// or hides each of them on every call.
        /// </summary>
        private static readonly List<RectTransform> SideButtons = new List<RectTransform>();

        /// <summary>
        /// The player Sort button and the player window (_playerWindow) are the reference that the
        /// container buttons are lined up from.
        /// </summary>
        private static RectTransform _playerBtn;
        private static RectTransform _chestBtn;
        /// <summary>
        /// _chestBtn, _dropBtn and _swapBtn are cloned buttons; _takeRt and _stackRt are the game's
        /// own Take all and Stack all buttons, which are moved as well.
        /// </summary>
        private static RectTransform _dropBtn;
        private static RectTransform _swapBtn;
        private static RectTransform _playerWindow;
        /// <summary>
        /// Set once the one-time layout in MirrorChestButton has been tried, whether it worked or
        /// failed, so it is not attempted again until CreateButtons resets it.
        /// </summary>
        private static bool _mirrored;
        private static RectTransform _takeRt;
        private static RectTransform _stackRt;
        /// <summary>
        /// Saved by MirrorChestButton so StackSideButtons can place the visible buttons again on
        /// later calls: left offset, top of the first button (both relative to the window's
        /// top-left) and button height.
        /// </summary>
        private static float _layoutX;
        private static float _layoutTopY;
        private static float _layoutH;
        private static bool _layoutReady;
        /// <summary>
        /// Makes the "buttons reach the weight readout" warning appear at most once per
        /// CreateButtons cycle.
        /// </summary>
        private static bool _warnedTight;

        /// <summary>
        /// Must run before the other members are used: every ConfigEntry field stays null until
        /// then. All keys go into the "Sort" section.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Sort", "SortEnabled", true,
                "Turns the Sort Inventory feature (button, hotkey and controller button) on or off.");
            Hotkey = cfg.Bind("Sort", "SortHotkey", new KeyboardShortcut(KeyCode.S, KeyCode.LeftControl),
                "Keyboard shortcut that sorts your inventory while the inventory window is open. Default is Ctrl+S.");
            GamepadButton = cfg.Bind("Sort", "SortGamepadButton", "JoyRStick",
                "Controller button that sorts your inventory while the inventory window is open. Default is a click of the right stick. Leave empty to turn it off. Untested with a controller.");
            CategoryOrder = cfg.Bind("Sort", "CategoryOrder", string.Join(", ", DefaultOrder),
                "Order the bag is arranged in, first category first. Names: Equipment, Ammo, Trinkets, Tools, Materials, Trophies, Food. " +
                "Any name left out is placed last in the default order.");
            FillDirection = cfg.Bind("Sort", "FillDirection", "Rows", new ConfigDescription(
                "How sorted items fill the grid. Rows: left to right, then the next row down (like the game). Columns: top to bottom, then the next column to the right.",
                new AcceptableValueList<string>("Rows", "Columns")));
            FillExtraSlots = cfg.Bind("Sort", "FillExtraSlots", true,
                "When ExtraSlots is installed, Sort also fills its empty slots (armor, trinket, food, ammo and misc) with the best matching items from your bag and equips armor. Slots that already hold an item are never changed.");
            ReserveHotbar = cfg.Bind("Sort", "ReserveHotbar", true,
                "Keeps your hotbar (top row) for weapons, tools, shields, torches, bows, food and ammo. Armor, materials, trophies and everything else only land there when the rest of the bag is full. Applies to Take All and to picking things up.");
            SortAfterTakeAll = cfg.Bind("Sort", "SortAfterTakeAll", true,
                "After Take All, your inventory is sorted automatically (including filling ExtraSlots if that setting is on).");
            ButtonOffsetX = cfg.Bind("Sort", "ButtonOffsetX", 0f,
                "Moves the Sort button on the player inventory panel left (negative) or right (positive), in pixels.");
            ButtonOffsetY = cfg.Bind("Sort", "ButtonOffsetY", 0f,
                "Moves the Sort button on the player inventory panel down (negative) or up (positive), in pixels.");
        }

        /// <summary>
        /// Looked up in the loaded plugin table on each access, not cached.
        /// </summary>
        private static bool ExtraSlotsLoaded => BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ExtraSlotsGuid);

        // ExtraSlots is read through its API by reflection, so no direct reference is needed.
        private const string ExtraSlotsGuid = "shudnal.ExtraSlots";
        /// <summary>
        /// Bag height without ExtraSlots. Row 0 is the hotbar, so rows 1 to 3 form the bag.
        /// </summary>
        private const int VanillaRows = 4;
        /// <summary>
        /// _esResolved records that the lookup was attempted; the two MethodInfo fields hold its
        /// result.
        /// </summary>
        private static bool _esResolved;
        private static MethodInfo _esIsSlot;
        private static MethodInfo _esHeightPlayer;
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Returns true when ExtraSlots is not loaded, since there is nothing to resolve. Otherwise
        /// it looks up the two API methods and returns whether both were found. Callers abort when
        /// it returns false, so no item moves while the slot layout is unknown.
        /// </summary>
        private static bool ResolveExtraSlots()
        {
            if (!ExtraSlotsLoaded) return true;
            if (_esResolved) return _esIsSlot != null && _esHeightPlayer != null;
            // Set before the lookup so a failed attempt is not repeated; every later call returns
            // the cached outcome.
            _esResolved = true;
            try
            {
                var api = BepInEx.Bootstrap.Chainloader.PluginInfos[ExtraSlotsGuid].Instance.GetType().Assembly.GetType("ExtraSlots.API");
                if (api == null) return false;
                _esIsSlot = api.GetMethod("IsGridPositionASlot", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Vector2i) }, null);
                _esHeightPlayer = api.GetMethod("GetInventoryHeightPlayer", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Sort: could not read the ExtraSlots API, Sort is disabled. " + e.Message);
                _esIsSlot = null; _esHeightPlayer = null;
            }
            if (_esIsSlot == null || _esHeightPlayer == null)
                Plugin.Log.LogWarning("Sort: ExtraSlots is installed but its API did not match what Sort expects. Sort is disabled so no item is moved by mistake.");
            return _esIsSlot != null && _esHeightPlayer != null;
        }

        // Weapons, tools, shields, torches, bows, food and ammo belong on the hotbar.
        public static bool HotbarItem(ItemDrop.ItemData item)
        {
            // IsWeapon is checked first, so weapon types not in the list below still count as
            // hotbar items.
            if (item.IsWeapon()) return true;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return true;
                default:
                    return false;
            }
        }

        // One free bag cell below the hotbar, skipping ExtraSlots cells.
        public static bool TryFindBagCell(Inventory inv, out Vector2i cell)
        {
            // The out value stays (-1,-1) on every path that returns false.
            cell = new Vector2i(-1, -1);
            if (!ResolveExtraSlots()) return false;
            // Without ExtraSlots an inventory of height 4 gives bagRows 4, so rows 1 to 3 are
            // scanned. With ExtraSlots, its own player height is used, capped at the real
            // inventory height.
            int bagRows = Math.Min(inv.GetHeight(), VanillaRows);
            if (ExtraSlotsLoaded) bagRows = Math.Min((int)_esHeightPlayer.Invoke(null, null), inv.GetHeight());
            Vector2i c;
            // y starts at 1 so the hotbar is never chosen. The scan goes row by row, left to
            // right: in an 8-wide bag with (0,1) and (1,1) occupied, the result is (2,1).
            for (int y = 1; y < bagRows; y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    c = new Vector2i(x, y);
                    // Cells that ExtraSlots treats as slots are skipped even when they are empty.
                    if (ExtraSlotsLoaded && (bool)_esIsSlot.Invoke(null, new object[] { c })) continue;
                    if (inv.GetItemAt(x, y) == null) { cell = c; return true; }
                }
            return false;
        }

        internal static void ChangedNow(Inventory inv)
        {
            // Raises the inventory's change notification after positions or stacks were written
            // directly, passing false for both arguments. Nothing happens when the method was not
            // found.
            if (ChangedM != null) ChangedM.Invoke(inv, new object[] { false, false });
        }

        /// <summary>
        /// Maps an item type to one of the seven DefaultOrder names and never returns any other
        /// name, so the rank lookup in RunSort always finds a key. Tool items fall under "Tools"
        /// here even though HotbarItem also keeps them on the hotbar.
        /// </summary>
        private static string CategoryOf(ItemDrop.ItemData item)
        {
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return "Equipment";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return "Ammo";
                case ItemDrop.ItemData.ItemType.Trinket:
                    return "Trinkets";
                case ItemDrop.ItemData.ItemType.None:
                case ItemDrop.ItemData.ItemType.Customization:
                case ItemDrop.ItemData.ItemType.Misc:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                    return "Tools";
                case ItemDrop.ItemData.ItemType.Trophy:
                    return "Trophies";
                case ItemDrop.ItemData.ItemType.Consumable:
                    return "Food";
                default:
                    // Material, Fish and anything a mod adds.
                    return "Materials";
            }
        }

        // Built from the setting on every sort, so any edit shows up at once and a name that is
        // not in the list does not throw.
        private static Dictionary<string, int> BuildRanks()
        {
            // Example: the setting "Food, ammo, Food" gives Food 0 and ammo 1, and the repeated
            // Food is skipped. The loop below then adds Equipment 2, Trinkets 3, Tools 4,
            // Materials 5 and Trophies 6. Because the comparer ignores case, "Ammo" finds the rank
            // stored for "ammo".
            var ranks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (CategoryOrder == null ? "" : CategoryOrder.Value).Split(','))
            {
                string t = part.Trim();
                if (t.Length == 0) continue;
                // The first occurrence of a name keeps its rank. An unknown name still takes a
                // rank, but no item category maps to it.
                if (!ranks.ContainsKey(t)) ranks[t] = ranks.Count;
            }
            // Categories left out of the setting follow in default order, after everything the
            // setting named.
            foreach (string name in DefaultOrder)
                if (!ranks.ContainsKey(name)) ranks[name] = ranks.Count;
            return ranks;
        }

        /// <summary>
        /// Only unequipped items with a maximum stack above one and no custom data are merged, so
        /// an item that carries custom data keeps its own stack.
        /// </summary>
        private static bool Stackable(ItemDrop.ItemData i)
        {
            return i.m_shared.m_maxStackSize > 1 && !i.m_equipped && (i.m_customData == null || i.m_customData.Count == 0);
        }

        /// <summary>
        /// Sorts the player's bag from row 1 down, leaving the hotbar row in place apart from
        /// moving strays.
        /// </summary>
        public static void Run()
        {
            RunSort(false);
        }

        /// <summary>
        /// Sorts the open container's whole grid, starting at row 0; the stand window is refused by
        /// OpenContainerInventory.
        /// </summary>
        public static void RunContainer()
        {
            RunSort(true);
        }

        // True when the open container is the stand window.
        private static bool StandWindowOpen(InventoryGui gui)
        {
            // False when no GUI exists or the container field could not be found.
            if (gui == null || CurrentContainerF == null) return false;
            return IsStandWindow(CurrentContainerF.GetValue(gui) as Container);
        }

        // Calls the stand's swap-all handler when the stand window is open.
        public static void RunSwap()
        {
            try
            {
                if (!Enabled.Value) return;
                var gui = InventoryGui.instance;
                if (gui == null || CurrentContainerF == null || !InventoryGui.IsVisible()) return;
                Component comp; MethodInfo method;
                // The handler is invoked with no arguments. Nothing happens when the open
                // container is not the stand window or when it has no SwapAll method.
                if (FindSwap(CurrentContainerF.GetValue(gui) as Container, out comp, out method)) method.Invoke(comp, null);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Swap failed: " + e); }
        }

        // Swap-all's click handler on the stand window's parent, looked up by name.
        private static bool FindSwap(Container c, out Component comp, out MethodInfo method)
        {
            comp = null; method = null;
            // Only the stand window qualifies, and the handler is looked for on its parent object.
            if (!IsStandWindow(c) || c.transform.parent == null) return false;
            foreach (var comp2 in c.transform.parent.GetComponents<Component>())
            {
                // The first component whose type is named StandWindow decides the result. Matching
                // by type name needs no reference to its assembly.
                if (comp2 == null || comp2.GetType().Name != "StandWindow") continue;
                method = comp2.GetType().GetMethod("SwapAll", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                comp = comp2;
                return method != null;
            }
            return false;
        }

        // Moves every bag item below your hotbar into the open container.
        public static void RunDrop()
        {
            try
            {
                if (!Enabled.Value) return;
                var player = Player.m_localPlayer;
                if (player == null || !InventoryGui.IsVisible()) return;
                var gui = InventoryGui.instance;
                // Nothing is moved while an item is held on the cursor.
                if (gui == null || (DragItemF != null && DragItemF.GetValue(gui) != null)) return;
                if (!ResolveExtraSlots()) return;
                // Dropping is allowed into the stand window too; ownership is claimed first if
                // needed.
                var container = OpenContainerInventory(gui, true);
                if (container == null) return;
                bool standOpen = StandWindowOpen(gui);
                var bag = player.GetInventory();
                int rows = Math.Min(bag.GetHeight(), VanillaRows);
                // Same row count as TryFindBagCell: the vanilla four rows, or ExtraSlots' player
                // height capped at the inventory height.
                if (ExtraSlotsLoaded) rows = Math.Min((int)_esHeightPlayer.Invoke(null, null), bag.GetHeight());
                var moves = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData item in bag.GetAllItems())
                {
                    Vector2i p = item.m_gridPos;
                    // Skips equipped items, the hotbar (row 0) and anything outside the bag rows
                    // or width.
                    if (item.m_equipped || p.y < 1 || p.y >= rows || p.x < 0 || p.x >= bag.GetWidth()) continue;
                    if (ExtraSlotsLoaded && (bool)_esIsSlot.Invoke(null, new object[] { p })) continue;
                    // Items are collected first and moved afterwards, so the bag is not changed
                    // while it is being enumerated.
                    moves.Add(item);
                }
                int n = 0;
                // Only items the container accepted (AddItem returned true) are removed from the
                // bag and counted. The rest stay where they were.
                foreach (ItemDrop.ItemData item in moves) if (container.AddItem(item)) { bag.RemoveItem(item); n++; }
                // The container is sorted after a successful drop. This is skipped for the stand
                // window, which RunSort(true) would refuse through OpenContainerInventory anyway.
                if (n > 0 && !standOpen) RunSort(true);
                player.Message(MessageHud.MessageType.TopLeft,
                    n > 0 ? "Dropped " + n + (n == 1 ? " item" : " items") : "Nothing to drop");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Drop failed: " + e); }
        }

        // The stand window is recognised by its object name.
        private static bool IsStandWindow(Container c)
        {
            // Exact, case-sensitive match on the container object's name.
            return c != null && c.gameObject != null && c.gameObject.name == "Enigma_StandWindow";
        }

        // The open container's inventory, claiming ownership first when needed. The stand window
        // only counts when allowed.
        private static Inventory OpenContainerInventory(InventoryGui gui, bool allowStandWindow = false)
        {
            if (gui == null || CurrentContainerF == null) return null;
            var c = CurrentContainerF.GetValue(gui) as Container;
            if (c == null) return null;
            // Plain sorting passes false here, so the stand window's layout is never rearranged by
            // RunSort.
            if (!allowStandWindow && IsStandWindow(c)) return null;
            // When another client owns the container, ownership is claimed through its network
            // view if that view is valid.
            if (!c.IsOwner() && ContainerNViewF != null)
            {
                var view = ContainerNViewF.GetValue(c) as ZNetView;
                if (view != null && view.IsValid()) view.ClaimOwnership();
            }
            // Checked again after the claim. When this client still is not the owner, null is
            // returned and the callers change nothing.
            if (!c.IsOwner()) return null;
            return c.GetInventory();
        }

        /// <summary>
        /// Shared body of both sorts. Every early return happens before anything is written; any
        /// exception is logged and stops the sort where it was.
        /// </summary>
        private static void RunSort(bool container)
        {
            try
            {
                if (!Enabled.Value) return;
                var player = Player.m_localPlayer;
                if (player == null || !InventoryGui.IsVisible()) return;
                var gui = InventoryGui.instance;
                if (gui != null && DragItemF != null && DragItemF.GetValue(gui) != null) return;
                // Only the player sort looks at ExtraSlots cells, so a container sort runs even
                // when its API did not resolve.
                if (!container && !ResolveExtraSlots()) return;
                var inv = container ? OpenContainerInventory(gui) : player.GetInventory();
                if (inv == null) return;
                int width = inv.GetWidth();
                // The player sort starts at row 1 to keep the hotbar. Example: an 8-wide, 4-high
                // bag without ExtraSlots gives firstRow 1 and rows 4, so 3 rows × 8 = 24 target
                // cells.
                int firstRow = container ? 0 : 1;
                int rows = container ? inv.GetHeight() : Math.Min(inv.GetHeight(), VanillaRows);
                if (!container && ExtraSlotsLoaded)
                {
                    rows = (int)_esHeightPlayer.Invoke(null, null);
                    rows = Math.Min(rows, inv.GetHeight());
                }
                // Nothing to do when there is no row below firstRow or the grid has no width.
                if (rows <= firstRow || width < 1) return;

                var grid = new List<Vector2i>();
                // Rows order for the example above: (0,1), (1,1) … (7,1), then (0,2). Columns
                // order: (0,1), (0,2), (0,3), then (1,1). ExtraSlots cells are left out of the
                // player grid.
                bool byColumn = FillDirection != null && FillDirection.Value == "Columns";
                int outer = byColumn ? width : rows - firstRow;
                int inner = byColumn ? rows - firstRow : width;
                for (int o = 0; o < outer; o++)
                    for (int i = 0; i < inner; i++)
                    {
                        Vector2i c = byColumn ? new Vector2i(o, firstRow + i) : new Vector2i(i, firstRow + o);
                        if (!container && ExtraSlotsLoaded && (bool)_esIsSlot.Invoke(null, new object[] { c })) continue;
                        grid.Add(c);
                    }
                if (grid.Count == 0) return;
                // The set is used for fast membership tests; the list keeps the fill order.
                var gridSet = new HashSet<Vector2i>(grid);

                var mine = new List<ItemDrop.ItemData>();
                // Only items already sitting in a target cell take part, so the hotbar, ExtraSlots
                // cells and rows beyond the bag are untouched.
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    if (gridSet.Contains(item.m_gridPos)) mine.Add(item);
                // Items on the hotbar that do not belong there.
                var strays = new List<ItemDrop.ItemData>();
                // Strays are unequipped row-0 items that HotbarItem rejects. They are collected
                // even when ReserveHotbar is off, because FillSlots can still take them into a
                // slot.
                if (!container) foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    if (item.m_gridPos.y == 0 && item.m_gridPos.x >= 0 && item.m_gridPos.x < width && !item.m_equipped && !HotbarItem(item)) strays.Add(item);
                // Stops when there is nothing to arrange and nothing to move off the hotbar.
                if (mine.Count == 0 && strays.Count == 0) return;

                // Runs before sorting. Emptied stacks are removed from both the inventory and
                // mine, so they get no cell.
                MergeStacks(inv, mine);

                // ExtraSlots is filled before the main sort; whatever goes into a slot is taken out
                // of the lists the main sort works on.
                List<ItemDrop.ItemData> equipped = null;
                // FillSlots returns null when ExtraSlots could not be read; nothing is then
                // equipped, and mine and strays are left as they were.
                if (!container && FillExtraSlots.Value && ExtraSlotsLoaded) equipped = FillSlots(mine, strays);

                var ranks = BuildRanks();
                var names = new Dictionary<ItemDrop.ItemData, string>();
                // Localized names are computed once per item instead of on every comparison.
                foreach (ItemDrop.ItemData item in mine)
                    names[item] = Localization.instance.Localize(item.m_shared.m_name);
                // Order of keys: category rank, then localized name, then the raw name token as a
                // tie-break for different items with the same display name, then higher quality,
                // larger stack and higher durability first. Example: two stacks of the same
                // material at equal quality, 50 and 20, end up as 50 before 20.
                mine.Sort(delegate (ItemDrop.ItemData a, ItemDrop.ItemData b)
                {
                    int c = ranks[CategoryOf(a)].CompareTo(ranks[CategoryOf(b)]);
                    if (c != 0) return c;
                    c = string.Compare(names[a], names[b], StringComparison.CurrentCultureIgnoreCase);
                    if (c != 0) return c;
                    c = string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name);
                    if (c != 0) return c;
                    c = b.m_quality.CompareTo(a.m_quality);
                    if (c != 0) return c;
                    c = b.m_stack.CompareTo(a.m_stack);
                    if (c != 0) return c;
                    return b.m_durability.CompareTo(a.m_durability);
                });

                if (mine.Count > grid.Count) return; // nothing written yet

                // Sorted item i goes to the i-th cell of the fill order. With 10 items in the
                // 24-cell example, cells 0 to 9 are used.
                for (int i = 0; i < mine.Count; i++)
                    mine[i].m_gridPos = grid[i];
                // Items that do not belong on the hotbar move into the free cells after the sorted items.
                if (!container && ReserveHotbar.Value)
                {
                    // Strays take the cells that follow the sorted items: index 10 onward in that
                    // example.
                    int next = mine.Count;
                    foreach (ItemDrop.ItemData item in strays)
                    {
                        // Strays that no longer fit stay on the hotbar.
                        if (next >= grid.Count) break;
                        item.m_gridPos = grid[next++];
                    }
                }
                // One change notification covers the merge, the slot filling and all position
                // writes.
                ChangedNow(inv);

                // Equipping happens after the positions are final. Each failure is logged on its
                // own, so the remaining items still get equipped.
                if (equipped != null) foreach (ItemDrop.ItemData item in equipped)
                {
                    try { EquipWithAnimation(player, item); }
                    catch (Exception e) { Plugin.Log.LogWarning("Sort could not equip " + item.m_shared.m_name + ": " + e.Message); }
                }

                player.Message(MessageHud.MessageType.TopLeft, container ? "Container sorted" : "Inventory sorted");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Sort failed, nothing more was moved: " + e);
            }
        }

        // Reads a bool property of an ExtraSlots slot by name.
        private static bool Flag(object slot, string prop)
        {
            // A missing property throws MissingMemberException. The catch in FillSlots turns that
            // into "no slots filled".
            PropertyInfo p = slot.GetType().GetProperty(prop, Any);
            if (p == null) throw new MissingMemberException(prop);
            return (bool)p.GetValue(slot, null);
        }

        // Returns everything it put into a body or trinket slot, so RunSort can equip it. Run before
        // the bag is reordered, so nothing it writes is overwritten.
        private static List<ItemDrop.ItemData> FillSlots(List<ItemDrop.ItemData> mine, List<ItemDrop.ItemData> strays)
        {
            // Candidates are bag items plus hotbar strays. Quick-slot items are offered only to
            // body and trinket slots.
            var pool = new List<ItemDrop.ItemData>(mine); pool.AddRange(strays);
            var equipSlots = new List<object>(); var trinketSlots = new List<object>();
            var foodSlots = new List<object>(); var ammoSlots = new List<object>();
            var miscSlots = new List<object>();
            var quickItems = new List<ItemDrop.ItemData>(); // non-hotbar items sitting in quick slots
            // The reflection handles are taken from the first non-null slot and reused for all
            // slots. ItemFits and GridPosition are required; Item is only needed to read the quick
            // slots.
            MethodInfo fits = null; PropertyInfo gridPos = null, itemProp = null;
            try
            {
                Type api = BepInEx.Bootstrap.Chainloader.PluginInfos[ExtraSlotsGuid].Instance.GetType().Assembly.GetType("ExtraSlots.API");
                MethodInfo gather = api == null ? null : api.GetMethod("GetExtraSlots", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (gather == null) return null;
                var all = gather.Invoke(null, null) as System.Collections.IEnumerable;
                if (all == null) return null;
                foreach (object slot in all)
                {
                    if (slot == null) continue;
                    if (fits == null) fits = slot.GetType().GetMethod("ItemFits", Any, null, new[] { typeof(ItemDrop.ItemData) }, null);
                    if (gridPos == null) gridPos = slot.GetType().GetProperty("GridPosition", Any);
                    if (itemProp == null) itemProp = slot.GetType().GetProperty("Item", Any);
                    if (fits == null || gridPos == null) return null;
                    // A quick slot that is active and holds an item offers that item when it is
                    // unequipped and not a hotbar item.
                    if (Flag(slot, "IsActive") && !Flag(slot, "IsFree") && itemProp != null && Flag(slot, "IsQuickSlot"))
                    {
                        var q = itemProp.GetValue(slot, null) as ItemDrop.ItemData;
                        // Only items that do not belong in a quick slot are offered to body and trinket slots.
                        if (q != null && !q.m_equipped && !HotbarItem(q)) quickItems.Add(q);
                    }
                    // Only active free slots are filled. Flags are tested in this order and the
                    // first true one decides the slot's list, so a slot flagged both trinket and
                    // equipment counts as a trinket slot.
                    if (Flag(slot, "IsActive") && Flag(slot, "IsFree"))
                    {
                        if (Flag(slot, "IsTrinketSlot")) trinketSlots.Add(slot);
                        else if (Flag(slot, "IsEquipmentSlot")) equipSlots.Add(slot);
                        else if (Flag(slot, "IsFoodSlot")) foodSlots.Add(slot);
                        else if (Flag(slot, "IsAmmoSlot")) ammoSlots.Add(slot);
                        else if (Flag(slot, "IsMiscSlot")) miscSlots.Add(slot);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Sort: could not read ExtraSlots slots, none were filled. " + e.Message);
                return null;
            }

            // used stops any item from being placed twice. done collects only body and trinket
            // picks, which are the ones RunSort equips.
            var used = new HashSet<ItemDrop.ItemData>();
            var done = new List<ItemDrop.ItemData>();
            // ExtraSlots' own ItemFits decides whether an item suits a slot.
            Func<object, ItemDrop.ItemData, bool> fitsSlot = (object slot, ItemDrop.ItemData item) => (bool)fits.Invoke(slot, new object[] { item });
            // Placing an item means writing the slot's grid position into it; nothing else links
            // the item to the slot.
            Action<object, ItemDrop.ItemData> place = (object slot, ItemDrop.ItemData item) => { item.m_gridPos = (Vector2i)gridPos.GetValue(slot, null); used.Add(item); };
            // Bag and hotbar items that fit the slot; body and trinket slots also take items from
            // the quick slots.
            Func<object, List<ItemDrop.ItemData>> candidates = (object slot) =>
            {
                // Recomputed for each slot, leaving out items already used, so slots earlier in a
                // list get first pick.
                var have = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData i in pool)
                    if (!i.m_equipped && !used.Contains(i) && fitsSlot(slot, i)) have.Add(i);
                if (equipSlots.Contains(slot) || trinketSlots.Contains(slot))
                    foreach (ItemDrop.ItemData i in quickItems)
                        if (!used.Contains(i) && !have.Contains(i) && fitsSlot(slot, i)) have.Add(i);
                return have;
            };

            // The armor set with the best armor per piece is chosen; its pieces win their slots,
            // the other slots take the piece with the most armor.
            string chosen = null; float chosenArmor = -1f; int chosenCount = 0;
            // An item that fits several body slots is added to its set only once, so every piece
            // counts once in the average.
            var sets = new Dictionary<string, List<ItemDrop.ItemData>>();
            foreach (object slot in equipSlots)
                foreach (ItemDrop.ItemData i in candidates(slot))
                {
                    string set = i.m_shared.m_setName;
                    if (string.IsNullOrEmpty(set)) continue;
                    List<ItemDrop.ItemData> group;
                    if (!sets.TryGetValue(set, out group)) sets[set] = group = new List<ItemDrop.ItemData>();
                    if (!group.Contains(i)) group.Add(i);
                }
            foreach (var g in sets)
            {
                float armor = 0f;
                foreach (ItemDrop.ItemData i in g.Value) armor += i.GetArmor();
                armor /= g.Value.Count; // per piece
                // Example: set A has pieces of 10 and 14 armor, giving 12 per piece over 2 pieces;
                // set B has one piece of 12. The averages tie, so A wins on piece count.
                if (armor > chosenArmor || (Mathf.Approximately(armor, chosenArmor) && g.Value.Count > chosenCount))
                { chosen = g.Key; chosenArmor = armor; chosenCount = g.Value.Count; }
            }

            foreach (object slot in equipSlots)
            {
                ItemDrop.ItemData best = null;
                foreach (ItemDrop.ItemData i in candidates(slot))
                {
                    // A piece of the chosen set beats any piece outside it, whatever its armor.
                    // Between two pieces on the same side the higher armor wins, and a tie keeps
                    // the first candidate.
                    bool inChosen = chosen != null && i.m_shared.m_setName == chosen;
                    bool bestInChosen = best != null && chosen != null && best.m_shared.m_setName == chosen;
                    if (best == null || (inChosen && !bestInChosen) || (inChosen == bestInChosen && i.GetArmor() > best.GetArmor())) best = i;
                }
                if (best != null) { place(slot, best); done.Add(best); }
            }
            // Trinkets, food and ammo: one item per slot.
            foreach (object slot in trinketSlots)
            {
                // Higher quality first. distinct is false, so two trinket slots may hold items
                // with the same name.
                ItemDrop.ItemData best = PickBest(slot, candidates, place, delegate (ItemDrop.ItemData a, ItemDrop.ItemData b) { return b.m_quality.CompareTo(a.m_quality); }, false);
                if (best != null) done.Add(best);
            }
            // Food order: health, stamina and eitr together, highest first.
            var foodOrder = new Comparison<ItemDrop.ItemData>(delegate (ItemDrop.ItemData a, ItemDrop.ItemData b)
            {
                float va = a.m_shared.m_food + a.m_shared.m_foodStamina + a.m_shared.m_foodEitr;
                float vb = b.m_shared.m_food + b.m_shared.m_foodStamina + b.m_shared.m_foodEitr;
                return vb.CompareTo(va);
            });
            // usedFood keeps food slots distinct by item name, so two food slots never get the
            // same food.
            var usedFood = new HashSet<string>();
            // Example: a food with 30 health, 20 stamina and 0 eitr scores 50 and beats one with
            // 35, 10 and 0, which scores 45.
            foreach (object slot in foodSlots) PickBest(slot, candidates, place, foodOrder, true, usedFood);
            // Ammo order: highest total damage first.
            var ammoOrder = new Comparison<ItemDrop.ItemData>(delegate (ItemDrop.ItemData a, ItemDrop.ItemData b)
            {
                float va = a.GetDamage().GetTotalDamage();
                float vb = b.GetDamage().GetTotalDamage();
                return vb.CompareTo(va);
            });
            var usedAmmo = new HashSet<string>();
            // Ammo slots are also kept distinct by name; the ammo with the higher total damage
            // comes first.
            foreach (object slot in ammoSlots) PickBest(slot, candidates, place, ammoOrder, true, usedAmmo);
            // Misc slots only take items that DoesSomething allows, in name order.
            var usedMisc = new HashSet<string>();
            // Misc slots are distinct by name and filled in ascending ordinal name order.
            foreach (object slot in miscSlots)
                PickBest(slot, candidates, place, delegate (ItemDrop.ItemData a, ItemDrop.ItemData b)
                {
                    return string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name);
                }, true, usedMisc, DoesSomething);

            // Placed items are taken out of both lists, so the main sort and the stray pass do not
            // move them back into the bag.
            mine.RemoveAll(delegate (ItemDrop.ItemData i) { return used.Contains(i); });
            strays.RemoveAll(delegate (ItemDrop.ItemData i) { return used.Contains(i); });
            return done;
        }

        // Quest items and items with an equip or set status effect.
        private static bool DoesSomething(ItemDrop.ItemData i)
        {
            // At least one of the three properties has to hold for a misc slot to take the item.
            return i.m_shared.m_questItem || i.m_shared.m_equipStatusEffect != null || i.m_shared.m_setStatusEffect != null;
        }

        /// <summary>
        /// Walks the candidates in order, skipping items that allow rejects and, when distinct,
        /// names already used. order(i, best) &lt; 0 means i ranks first, so on a tie the earlier
        /// candidate stays. The winner is placed and its name recorded. When no candidate remains,
        /// it returns null and places nothing.
        /// </summary>
        private static ItemDrop.ItemData PickBest(object slot, Func<object, List<ItemDrop.ItemData>> candidates, Action<object, ItemDrop.ItemData> place, Comparison<ItemDrop.ItemData> order, bool distinct, HashSet<string> usedNames = null, Func<ItemDrop.ItemData, bool> allow = null)
        {
            ItemDrop.ItemData best = null;
            foreach (ItemDrop.ItemData i in candidates(slot))
            {
                if (allow != null && !allow(i)) continue;
                if (distinct && usedNames != null && usedNames.Contains(i.m_shared.m_name)) continue;
                if (best == null || order(i, best) < 0) best = i;
            }
            if (best == null) return null;
            if (usedNames != null) usedNames.Add(best.m_shared.m_name);
            place(slot, best);
            return best;
        }

        // ToggleEquipped equips the way a click does; EquipItem is the fallback.
        private static void EquipWithAnimation(Player player, ItemDrop.ItemData item)
        {
            // Only items that are not yet equipped are passed on.
            if (!item.m_equipped)
            {
                if (ToggleEquippedM != null) ToggleEquippedM.Invoke(player, new object[] { item });
                else player.EquipItem(item, true);
            }
        }

        // Merges partial stacks of the same item, quality and world level, fullest first.
        private static void MergeStacks(Inventory inv, List<ItemDrop.ItemData> mine)
        {
            // Stacks join only when name, quality and world level all match, via keys such as
            // name|2|0.
            var groups = new Dictionary<string, List<ItemDrop.ItemData>>();
            foreach (ItemDrop.ItemData i in mine)
            {
                if (!Stackable(i)) continue;
                string key = i.m_shared.m_name + "|" + i.m_quality + "|" + i.m_worldLevel;
                List<ItemDrop.ItemData> list;
                if (!groups.TryGetValue(key, out list)) groups[key] = list = new List<ItemDrop.ItemData>();
                list.Add(i);
            }
            foreach (var g in groups.Values)
            {
                // A lone stack has nothing to merge with.
                if (g.Count < 2) continue;
                g.Sort(delegate (ItemDrop.ItemData a, ItemDrop.ItemData b) { return b.m_stack.CompareTo(a.m_stack); });
                // Two-pointer fill: the fullest stack (keep) takes from the emptiest (take).
                // Example with a maximum of 50: stacks 30, 20 and 45 sort to 45, 30, 20. Five move
                // into the 45, leaving 50, 30, 15. keep then advances, and 15 move into the 30,
                // giving 50, 45. The empty stack is removed.
                int keep = 0, take = g.Count - 1;
                while (keep < take)
                {
                    ItemDrop.ItemData k = g[keep], t = g[take];
                    int max = k.m_shared.m_maxStackSize;
                    if (k.m_stack >= max) { keep++; continue; }
                    int move = Math.Min(max - k.m_stack, t.m_stack);
                    k.m_stack += move;
                    t.m_stack -= move;
                    // An emptied stack leaves both the inventory and mine, and take moves to the
                    // next smallest stack.
                    if (t.m_stack <= 0)
                    {
                        inv.RemoveItem(t);
                        mine.Remove(t);
                        take--;
                    }
                }
            }
        }

        // The hotkey and the controller button. Leaving the controller field empty turns the
        // controller button off without affecting the hotkey.
        internal static void CheckInput()
        {
            // Does nothing before Bind has run or while the feature is off.
            if (Enabled == null || !Enabled.Value) return;
            // Typing in chat does not trigger a sort.
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            bool fire = false;
            // An exception while reading the shortcut counts as not pressed.
            try { fire = Hotkey.Value.IsDown(); } catch { }
            // The controller button is checked only when a gamepad is active and the hotkey did
            // not fire.
            if (!fire && ZInput.IsGamepadActive())
            {
                string gp = GamepadButton.Value;
                if (!string.IsNullOrEmpty(gp))
                {
                    try { fire = ZInput.GetButtonDown(gp); } catch { }
                }
            }
            // Either input sorts the player's bag only, never the open container.
            if (fire) Run();
        }

        // Clones the game's "Stack all" button with a new label, handler and tooltip.
        private static Button CloneButton(InventoryGui gui, UnityEngine.Events.UnityAction onClick, string label = "Sort")
        {
            Button template = gui.m_stackAllButton;
            // The clone goes under the same parent as Stack all, so it starts with that button's
            // look and layout.
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
            go.name = "EnigmaSortButton";
            Button b = go.GetComponent<Button>();
            // Listeners added at runtime are cleared before the new handler is attached.
            b.onClick.RemoveAllListeners();
            b.onClick.AddListener(onClick);
            foreach (TMPro.TMP_Text t in go.GetComponentsInChildren<TMPro.TMP_Text>(true)) t.text = label;
            foreach (Text t in go.GetComponentsInChildren<Text>(true)) t.text = label;
            UITooltip tip = go.GetComponent<UITooltip>();
            // Swap and Drop are recognised by label. Otherwise delegate equality, which compares
            // target and method, tells the container Sort apart from the player Sort. The player
            // tooltip shows the hotkey as it is when the button is cloned.
            if (tip != null) tip.m_text = SalvageConfig.Big(label == "Swap" ? "Swap the gear you wear with the gear on the stand. Worn gear whose stand slot is empty goes onto the stand." : label == "Drop" ? "Move everything below your hotbar into this container" : onClick == (UnityEngine.Events.UnityAction)RunContainer ? "Sort this container" : "Sort inventory (" + Hotkey.Value + ")");

            // Out of any vertical layout in the panel
            LayoutElement le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            // Keeps any layout group on the parent from repositioning the button, so the positions
            // set later hold.
            le.ignoreLayout = true;
            return b;
        }

        // Sets the text of every label on the button.
        private static void SetLabel(Button b, string text)
        {
            // Covers both TextMeshPro and legacy UI Text labels.
            foreach (TMPro.TMP_Text t in b.GetComponentsInChildren<TMPro.TMP_Text>(true)) t.text = text;
            foreach (Text t in b.GetComponentsInChildren<Text>(true)) t.text = text;
        }

        // Like SetLabel, but only writes labels whose text differs.
        private static void EnsureLabel(Button b, string text)
        {
            // Called on every MirrorChestButton pass while a container is open; it writes only
            // when the text differs.
            if (b == null) return;
            foreach (TMPro.TMP_Text t in b.GetComponentsInChildren<TMPro.TMP_Text>(true))
                if (t.text != text) t.text = text;
            foreach (Text t in b.GetComponentsInChildren<Text>(true))
                if (t.text != text) t.text = text;
        }

        // Puts a button beside the container window, positioned from the window's top-left corner,
        // and remembers it as a side button.
        private static void PlaceBehind(InventoryGui gui, RectTransform rt, float offX, float offY, Vector2 size)
        {
            // The button is parented to the container window's parent, outside the window itself.
            RectTransform canvas = (RectTransform)gui.m_container.parent;
            rt.SetParent(canvas, false);
            rt.localScale = Vector3.one;
            // Centre anchors with a top-left pivot make the world position set below the button's
            // top-left corner.
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = size;
            // The button takes the container's sibling index, which puts it just before the
            // container, so the window is drawn over any overlap.
            rt.SetSiblingIndex(gui.m_container.GetSiblingIndex());
            // offX and offY are in the container's local units, measured from its top-left corner;
            // a negative offY is below the top edge.
            rt.position = gui.m_container.TransformPoint(new Vector3(
                gui.m_container.rect.xMin + offX,
                gui.m_container.rect.yMax + offY, 0f));
            if (!SideButtons.Contains(rt)) SideButtons.Add(rt);
        }

        // Where the container weight readout's top sits relative to the window top (negative when
        // below it).
        private static bool _loggedWeight;

        private static bool WeightTopOffset(InventoryGui gui, out float topOffset)
        {
            topOffset = 0f;
            // False when there is no weight readout or it is hidden.
            if (gui.m_containerWeight == null || !gui.m_containerWeight.gameObject.activeInHierarchy) return false;
            // The readout's parent is used unless it is more than half the window's height.
            RectTransform r = gui.m_containerWeight.transform.parent as RectTransform;
            // A parent taller than half the window is treated as a large panel, and the readout's
            // own rectangle is used instead.
            if (r == null || r.rect.height > gui.m_container.rect.height * 0.5f)
                r = gui.m_containerWeight.rectTransform;
            Vector3[] c = new Vector3[4];
            // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right, so c[1]
            // is the top-left corner.
            r.GetWorldCorners(c);
            float top = gui.m_container.InverseTransformPoint(c[1]).y - gui.m_container.rect.yMax;
            // Values above the window top or below its bottom are rejected as not describing the
            // readout.
            if (top > 0f || top < -gui.m_container.rect.height) return false;
            // Logged once per CreateButtons cycle, since CreateButtons resets _loggedWeight.
            if (!_loggedWeight)
            {
                _loggedWeight = true;
                Plugin.Log.LogInfo("Container weight readout '" + r.name + "' top is " + top + " below the window top (window height " + gui.m_container.rect.height + ").");
            }
            topOffset = top;
            return true;
        }

        // Stacks the visible side buttons in one column and warns once if they reach the weight
        // readout.
        private static void StackSideButtons(InventoryGui gui)
        {
            // Does nothing until MirrorChestButton has stored the layout.
            if (!_layoutReady || gui.m_container == null) return;
            // Fixed top-to-bottom order. Hidden buttons are skipped, so the visible ones close up
            // without gaps.
            RectTransform[] btns = new RectTransform[] { _takeRt, _stackRt, _chestBtn, _dropBtn, _swapBtn };
            int n = 0;
            foreach (RectTransform b in btns) if (b != null && b.gameObject.activeSelf) n++;
            if (n == 0) return;
            float h = _layoutH;
            float pitch = 1.5f * h;
            float topOffset;
            // Example: h 32 gives a pitch of 48. With 3 buttons and a top of -4, the last bottom
            // is -4 - 96 - 32 = -132, so a readout top of -120 triggers the warning.
            if (!_warnedTight && WeightTopOffset(gui, out topOffset))
            {
                // How far below the window top the last button's bottom sits in this column.
                if (_layoutTopY - (n - 1) * pitch - h < topOffset)
                {
                    _warnedTight = true;
                    Plugin.Log.LogWarning("Container buttons reach the weight readout with " + n + " buttons showing (last button bottom " + (_layoutTopY - (n - 1) * pitch - h) + ", readout top " + topOffset + ").");
                }
            }
            int i = 0;
            foreach (RectTransform b in btns)
            {
                if (b == null || !b.gameObject.activeSelf) continue;
                // The i-th visible button goes i pitches below the stored top, at the stored left
                // offset.
                Vector3 want = gui.m_container.TransformPoint(new Vector3(gui.m_container.rect.xMin + _layoutX, gui.m_container.rect.yMax + _layoutTopY - i * pitch, 0f));
                // A position is written only when it differs noticeably, so repeated calls leave
                // settled buttons alone.
                if ((b.position - want).sqrMagnitude > 1e-4f) b.position = want;
                i++;
            }
        }

        // Shows the side buttons that apply to the open container, keeps their labels, and lays
        // them out once from the player Sort button.
        internal static void MirrorChestButton(InventoryGui gui)
        {
            // Visibility is updated on every call, before the one-time layout below.
            if (SideButtons.Count > 0 && gui.m_container != null)
            {
                bool open = gui.m_container.gameObject.activeInHierarchy;
                bool stand = open && StandWindowOpen(gui);
                foreach (RectTransform b in SideButtons)
                {
                    if (b == null) continue;
                    // Swap shows only on an open stand window that has a swap handler. The others
                    // show on any open container, except that on the stand window only Take and
                    // Drop remain.
                    bool want = b == _swapBtn ? stand && SwapAvailable(gui) : open && (!stand || b == _takeRt || b == _dropBtn);
                    if (b.gameObject.activeSelf != want) b.gameObject.SetActive(want);
                }
            }
            // Once laid out, the shortened labels are kept and the column is placed again on each
            // call while a container is open.
            if (_mirrored && gui.m_container != null && gui.m_container.gameObject.activeInHierarchy)
            {
                EnsureLabel(gui.m_takeAllButton, "Take");
                EnsureLabel(gui.m_stackAllButton, "Stack");
                StackSideButtons(gui);
            }
            // The layout below runs once, and only when the player Sort button, the player window
            // and the container window all exist.
            if (_mirrored || _chestBtn == null || _playerBtn == null || _playerWindow == null || gui.m_container == null) return;
            // Without a RectTransform parent there is nowhere to place the buttons, so the layout
            // is marked done.
            if (gui.m_container.parent as RectTransform == null) { _mirrored = true; return; }
            // Zero widths mean the UI has not been measured yet; the next call tries again.
            if (_playerBtn.rect.width < 1f || _playerWindow.rect.width < 1f || gui.m_container.rect.width < 1f) return;
            try
            {
                Vector3[] pc = new Vector3[4];
                _playerBtn.GetWorldCorners(pc);
                // c[1] is the player Sort button's top-left; x and y give its offset from the
                // player window's top-left, with y negative below the top.
                Vector3 btnLoc = _playerWindow.InverseTransformPoint(pc[1]); // top-left
                float x = btnLoc.x - _playerWindow.rect.xMin;
                float y = btnLoc.y - _playerWindow.rect.yMax;
                Vector2 size = new Vector2(_playerBtn.rect.width, _playerBtn.rect.height);
                // Take all and Stack go above the chest Sort button, Drop and Swap below it.
                float chestH = size.y;
                float bottomGap = 4f;
                float fromEdge = -y;
                float windowH = gui.m_container.rect.height;
                // Space left in the container window below the Sort button's position.
                float height = windowH - fromEdge - chestH;
                // Never less than the button's own height.
                float pitch = Mathf.Min(new float[] { 2f * chestH, (fromEdge - bottomGap) / 2f, height - bottomGap });
                pitch = Mathf.Max(pitch, chestH + 2f);
                // Take all and Stack all get shorter labels and are moved above the container Sort
                // button.
                if (_takeRt != null) { SetLabel(gui.m_takeAllButton, "Take"); PlaceBehind(gui, _takeRt, x, y + 2f * pitch, size); }
                if (_stackRt != null) { SetLabel(gui.m_stackAllButton, "Stack"); PlaceBehind(gui, _stackRt, x, y + pitch, size); }
                PlaceBehind(gui, _chestBtn, x, y, size);
                if (_dropBtn != null) PlaceBehind(gui, _dropBtn, x, y - pitch, size);
                if (_swapBtn != null) PlaceBehind(gui, _swapBtn, x, y - 2f * pitch, size);
                _layoutX = x;
                // The stored top is the Take button's slot. StackSideButtons then uses a pitch of
                // 1.5 × chestH from there, and that sets the final positions.
                _layoutTopY = y + 2f * pitch;
                _layoutH = chestH;
                _layoutReady = true;
                _mirrored = true;
                StackSideButtons(gui);
                Plugin.Log.LogInfo("Container buttons lined up from the player Sort button: offset " + x + ", " + y +
                    ", pitch " + pitch + ".");
            }
            catch (Exception e)
            {
                // A failed layout is marked done too, so it is not retried and logged on every
                // call.
                _mirrored = true;
                Plugin.Log.LogWarning("Container button layout failed: " + e.Message);
            }
        }

        // True when the stand window is open and has a swap handler.
        private static bool SwapAvailable(InventoryGui gui)
        {
            Component comp; MethodInfo method;
            // Same test as RunSwap uses, reading the open container from the GUI.
            return FindSwap(CurrentContainerF == null ? null : CurrentContainerF.GetValue(gui) as Container, out comp, out method);
        }

        // Places the button just under the given panel, nudged by the offset.
        private static RectTransform PlaceUnder(Button btn, RectTransform panel, Vector2 size, Vector2 offset)
        {
            // The button becomes a sibling of the panel with the same anchors and pivot, so their
            // anchored positions share a frame.
            RectTransform r = (RectTransform)btn.transform;
            r.SetParent(panel.parent, false);
            r.anchorMin = panel.anchorMin;
            r.anchorMax = panel.anchorMax;
            r.pivot = panel.pivot;
            r.sizeDelta = size;
            // Example with pivot y 1, panel height 300 and button height 32: y goes down by 300 +
            // 0 + 6, so the button's top sits 6 below the panel's bottom. With pivot 0.5: 150 + 16
            // + 6 = 172 below the panel centre, which also puts the button's top 6 below the
            // panel's bottom.
            r.anchoredPosition = panel.anchoredPosition + new Vector2(offset.x,
                -(panel.rect.height * panel.pivot.y + size.y * (1f - r.pivot.y) + 6f) + offset.y);
            // Placed right after the panel in sibling order, so it draws above it.
            r.SetSiblingIndex(panel.GetSiblingIndex() + 1);
            return r;
        }

        internal static void CreateButtons(InventoryGui gui)
        {
            // No buttons at all when the feature is off.
            if (Enabled == null || !Enabled.Value) return;
            // Stack all is the template for every clone, so without it no button is made.
            if (gui.m_stackAllButton == null) return;
            // Every layout field and reference is cleared so a fresh layout is computed for the
            // new clones.
            _mirrored = false; // the buttons are rebuilt whenever the window resets its layout
            _layoutReady = false; _warnedTight = _loggedWeight = false;
            SideButtons.Clear();
            _playerWindow = null; _swapBtn = null; _dropBtn = null; _chestBtn = null; _playerBtn = null; _stackRt = null; _takeRt = null;
            RectTransform sRt = (RectTransform)gui.m_stackAllButton.transform;
            _takeRt = gui.m_takeAllButton == null ? null : (RectTransform)gui.m_takeAllButton.transform;
            _stackRt = sRt;
            // Uses 32 when Stack all has not been measured yet.
            float h = sRt.rect.height > 1f ? sRt.rect.height : 32f;
            Vector2 offset = new Vector2(ButtonOffsetX.Value, ButtonOffsetY.Value);

            // The player panel: under the armour panel.
            RectTransform panel = gui.m_armor == null ? null : gui.m_armor.transform.parent as RectTransform;
            // The player Sort button is only created when the armour display has a panel parent
            // with its own parent.
            if (panel != null && panel.parent != null)
            {
                // The button is as wide as the panel and as tall as Stack all, shifted by the
                // offset settings.
                _playerBtn = PlaceUnder(CloneButton(gui, Run), panel, new Vector2(panel.sizeDelta.x, h), offset);
                _playerWindow = gui.m_player;
                Plugin.Log.LogInfo("Sort button placed under " + panel.name + " (parent " + panel.parent.name + ").");
            }

            // In a world container: the container Sort.
            Button containerButton = CloneButton(gui, RunContainer);
            // The container Sort button is always created; where it goes depends on whether the
            // player button exists.
            _chestBtn = (RectTransform)containerButton.transform;
            // These buttons start inside the container window at its top-left with the player
            // button's size. MirrorChestButton later moves them with PlaceBehind.
            if (gui.m_container != null && _playerBtn != null)
            {
                _chestBtn.SetParent(gui.m_container, false);
                _chestBtn.anchorMin = _chestBtn.anchorMax = _chestBtn.pivot = new Vector2(0f, 1f);
                _chestBtn.sizeDelta = _playerBtn.sizeDelta;
                // Below the chest button: "Drop", then "Swap" when a stand is there.
                _dropBtn = (RectTransform)CloneButton(gui, RunDrop, "Drop").transform;
                _dropBtn.SetParent(gui.m_container, false);
                _dropBtn.anchorMin = _dropBtn.anchorMax = _dropBtn.pivot = new Vector2(0f, 1f);
                _dropBtn.sizeDelta = _playerBtn.sizeDelta;
                _swapBtn = (RectTransform)CloneButton(gui, RunSwap, "Swap").transform;
                _swapBtn.SetParent(gui.m_container, false);
                _swapBtn.anchorMin = _swapBtn.anchorMax = _swapBtn.pivot = new Vector2(0f, 1f);
                _swapBtn.sizeDelta = _playerBtn.sizeDelta;
                // Swap starts hidden; MirrorChestButton shows it only for a stand window that has
                // a swap handler.
                _swapBtn.gameObject.SetActive(false);
                return;
            }

            // Without a player panel, the container button sits under Stack all.
            RectTransform pRt = (RectTransform)containerButton.transform;
            // Fallback: the container Sort keeps Stack all's parent, anchors and size and sits one
            // button height plus 6 below it. No side layout happens, because _playerBtn stays
            // null.
            pRt.anchorMin = sRt.anchorMin; pRt.anchorMax = sRt.anchorMax; pRt.pivot = sRt.pivot;
            pRt.sizeDelta = sRt.sizeDelta;
            pRt.anchoredPosition = sRt.anchoredPosition + new Vector2(0f, -(sRt.rect.height + 6f));
        }
    }
}
