using HarmonyLib;

namespace MiviVan
{
    // The Sort buttons are made with the inventory window, so they share its life.
    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class SortInventory_Awake
    {
        private static void Postfix(InventoryGui __instance) { SortInventory.CreateButtons(__instance); }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class SortInventory_Update
    {
        /// <summary>
        /// The hotkey, the controller button and the container buttons only count while the
        /// inventory is shown.
        /// </summary>
        private static void Postfix(InventoryGui __instance)
        {
            if (!InventoryGui.IsVisible()) return;
            SortInventory.CheckInput();
            SortInventory.MirrorChestButton(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
    internal static class SortInventory_TakeAll
    {
        private static void Postfix() { if (SortInventory.SortAfterTakeAll.Value) SortInventory.Run(); }
    }

    // Pickup and Take All add one item at a time; the game puts it on the top row first.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
    internal static class SortInventory_AddItem
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || !SortInventory.ReserveHotbar.Value || Player.m_localPlayer == null || __instance != Player.m_localPlayer.GetInventory()) return;
            // An item merged whole into a stack is not in the inventory, and its position is stale.
            if (item.m_gridPos.y != 0 || SortInventory.HotbarItem(item) || !__instance.ContainsItem(item)) return;
            Vector2i cell;
            // With the bag full the item stays where the game put it.
            if (!SortInventory.TryFindBagCell(__instance, out cell)) return;
            item.m_gridPos = cell;
            SortInventory.ChangedNow(__instance);
        }
    }
}
