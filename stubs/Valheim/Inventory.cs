// Stand-in for Valheim's grid inventory: items on a width x height grid, stacks, empty-slot search.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly string m_name;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width;
    public int m_height;
    public Action m_onChanged;

    public Inventory(string name, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory) if (i.m_shared.m_name == name) n += i.m_stack;
        return n;
    }

    // The first free cell, row by row from the top row down.
    public Vector2i FindEmptySlot(bool topFirst)
    {
        // topFirst is ignored here, while the game's search runs from the bottom row up when
        // topFirst is false.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    // Adds one item: first onto partial stacks of the same item, the rest into the first free cell.
    public bool AddItem(ItemDrop.ItemData item)
    {
        return Add(item);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        Vector2i position, bool pickedUp = false, bool silent = false, bool merge = true)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        if (position.x >= 0 && GetItemAt(position.x, position.y) == null)
        {
            item.m_gridPos = position;
            m_inventory.Add(item);
            Changed();
            return item;
        }
        return Add(item, merge) ? item : null;
    }

    private bool Add(ItemDrop.ItemData item, bool merge = true)
    {
        if (merge && item.m_shared.m_maxStackSize > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (item.m_stack <= 0) break;
                if (other == item || other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality) continue;
                int move = Math.Min(other.m_shared.m_maxStackSize - other.m_stack, item.m_stack);
                if (move <= 0) continue;
                other.m_stack += move;
                item.m_stack -= move;
            }
            if (item.m_stack <= 0)
            {
                Changed();
                return true;
            }
        }
        Vector2i cell = FindEmptySlot(true);
        if (cell.x < 0)
        {
            Changed();
            return false;
        }
        item.m_gridPos = cell;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    // Takes amount of the named item from the stacks that hold it.
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name) continue;
            int take = Math.Min(amount, i.m_stack);
            RemoveItem(i, take);
            amount -= take;
        }
    }

    public void Changed(bool weightChanged = false, bool sendUpdate = false)
    {
        // This stub only calls m_onChanged, while the game's version also recalculates the
        // inventory's total weight.
        if (m_onChanged != null) m_onChanged();
    }

    public override string ToString() { return m_name; }
}
