// Stand-in for the ExtraSlots plug-in (shudnal.ExtraSlots): two rows of slots below the player's bag
// (equipment, trinket, ammo, food, misc and quick slots) and the static API other plug-ins read them by.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace ExtraSlots
{
    [BepInPlugin("shudnal.ExtraSlots", "ExtraSlots", "1.0.0")]
    public class ExtraSlotsPlugin : BaseUnityPlugin
    {
        // The local player's inventory gets the slot rows below the bag, whenever the player came.
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player != null && player.GetInventory().m_height < API.BagRows + 2) player.GetInventory().m_height = API.BagRows + 2;
        }
    }

    public class Slot
    {
        private readonly string m_kind;

        internal Slot(string kind, Vector2i pos)
        {
            m_kind = kind;
            GridPosition = pos;
        }

        public Vector2i GridPosition { get; }
        public ItemDrop.ItemData Item => IsActive ? Player.m_localPlayer.GetInventory().GetItemAt(GridPosition.x, GridPosition.y) : null;
        // A slot counts once the player's inventory has its row.
        public bool IsActive => Player.m_localPlayer != null && GridPosition.y < Player.m_localPlayer.GetInventory().GetHeight();
        public bool IsFree => Item == null;
        public bool IsEquipmentSlot => m_kind == "Helmet" || m_kind == "Chest" || m_kind == "Legs" || m_kind == "Shoulder" || m_kind == "Utility";
        public bool IsTrinketSlot => m_kind == "Trinket";
        public bool IsAmmoSlot => m_kind == "Ammo";
        public bool IsFoodSlot => m_kind == "Food";
        public bool IsMiscSlot => m_kind == "Misc";
        public bool IsQuickSlot => m_kind == "Quick";

        // Equipment and trinket slots take their own item type; misc and quick slots take anything.
        public bool ItemFits(ItemDrop.ItemData item)
        {
            ItemType type = item.m_shared.m_itemType;
            if (IsAmmoSlot) return type == ItemType.Ammo || type == ItemType.AmmoNonEquipable;
            if (IsFoodSlot) return type == ItemType.Consumable;
            return IsMiscSlot || IsQuickSlot || type.ToString() == m_kind;
        }
    }

    public static class API
    {
        internal const int BagRows = 4;
        private static readonly string[] Kinds =
        {
            "Helmet", "Chest", "Legs", "Shoulder", "Utility", "Trinket", "Ammo", "Ammo",
            "Food", "Food", "Food", "Misc", "Misc", "Quick", "Quick", "Quick"
        };
        private static readonly List<Slot> Slots = new List<Slot>();

        static API()
        {
            for (int i = 0; i < Kinds.Length; i++) Slots.Add(new Slot(Kinds[i], new Vector2i(i % 8, BagRows + i / 8)));
        }

        public static List<Slot> GetExtraSlots() { return Slots; }
        public static int GetInventoryHeightPlayer() { return BagRows; }
        public static bool IsGridPositionASlot(Vector2i pos) { return Slots.Exists(s => s.GridPosition == pos); }
    }
}
