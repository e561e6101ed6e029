// Stand-in for Valheim's item, recipe and object database types: plain data, no assets.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2i && Equals((Vector2i)obj); }
    public override int GetHashCode() { return x * 397 ^ y; }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.Equals(b); }
    public static bool operator !=(Vector2i a, Vector2i b) { return !a.Equals(b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class StatusEffect : ScriptableObject
{
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A dropped copy carries its own item data, pointing back at its prefab as the game's does.
    internal override void AfterClone()
    {
        m_itemData = m_itemData.Clone();
        string prefab = gameObject.name.Replace("(Clone)", "");
        m_itemData.m_dropPrefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
    }

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs,
            Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish,
            TwoHandedWeaponLeft, AmmoNonEquipable, Trinket
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public bool m_destroyBroken;
            public bool m_questItem;
            public string m_setName = "";
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_armor;
            public float m_armorPerLevel;
            public HitData.DamageTypes m_damages;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        public float GetArmor()
        {
            return m_shared.m_armor + Math.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        }

        public HitData.DamageTypes GetDamage()
        {
            // This stub returns only the base damages, while the game's GetDamage also adds
            // per-level damage for quality above 1.
            return m_shared.m_damages;
        }
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        // What crafting at this quality costs: the base amount at quality 1, the per-level amount for each upgrade.
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : m_amountPerLevel;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    // Each quality above the first needs one station level more.
    public int GetRequiredStationLevel(int quality)
    {
        return Math.Max(1, m_minStationLevel) + Math.Max(0, quality - 1);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(p => p != null && p.name == name);
    }
}
