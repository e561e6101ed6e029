// Stand-in for the armour stand window plug-in: the stand's gear sits in the container of a child object
// named Enigma_StandWindow, and its Swap all button trades the local player's worn gear with it.
using System.Collections.Generic;
using UnityEngine;

public class StandWindow : MonoBehaviour
{
    // Worn gear goes onto the stand, also where the stand has nothing of its kind, and the stand's
    // gear is put on. A piece that finds no room stays where it was.
    private void SwapAll()
    {
        Player player = Player.m_localPlayer;
        Inventory bag = player.GetInventory();
        Inventory stand = GetComponentInChildren<Container>().GetInventory();
        List<ItemDrop.ItemData> onStand = new List<ItemDrop.ItemData>(stand.GetAllItems());
        foreach (ItemDrop.ItemData item in bag.GetAllItems().FindAll(i => i.m_equipped))
        {
            if (!stand.AddItem(item)) continue;
            player.UnequipItem(item);
            bag.RemoveItem(item);
        }
        foreach (ItemDrop.ItemData item in onStand)
        {
            if (!bag.AddItem(item)) continue;
            stand.RemoveItem(item);
            player.EquipItem(item);
        }
    }
}
