// Stand-in for Valheim's player and what stands around it: inventory, equipment, skills, crafting
// stations, containers, network views, messages, localization, chat focus and input. Effects play nothing.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() { return m_inventory; }

    // One equipped item per item type, as one item per equipment slot.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        foreach (ItemDrop.ItemData other in m_inventory.GetAllItems())
            if (other.m_equipped && other.m_shared.m_itemType == item.m_shared.m_itemType) other.m_equipped = false;
        item.m_equipped = true;
        m_inventory.Changed();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.m_equipped) return;
        item.m_equipped = false;
        m_inventory.Changed();
    }

    protected bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item.m_equipped) UnequipItem(item);
        else EquipItem(item);
        return true;
    }

    // Picks an item up from the world into the inventory; the world object goes when all of it fits.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        UnityEngine.Object.Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private readonly Skills m_skills = new Skills();
    private CraftingStation m_currentStation;
    public string m_playerName = "Player";

    private void Awake()
    {
        m_localPlayer = this;
    }

    /// <summary>
    /// Always 1 in this stub. In Valheim each player has an ID of their own, so it is not one fixed
    /// value.
    /// </summary>
    public long GetPlayerID() { return 1L; }
    public string GetPlayerName() { return m_playerName; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }
    public Skills GetSkills() { return m_skills; }
    public float GetSkillFactor(Skills.SkillType skill) { return m_skills.GetSkillFactor(skill); }
    public float GetSkillLevel(Skills.SkillType skill) { return m_skills.GetSkillLevel(skill); }
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { m_skills.RaiseSkill(skill, value); }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool HaveRequirements(Recipe recipe, int quality)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(quality)) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement req in requirements)
            m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel));
    }
}

public class Skills
{
    // Skills registered through Jotunn get a SkillType value of their own beside these.
    public enum SkillType
    {
        None,
        Crafting
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
        public string m_description = "";
        public Sprite m_icon;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        // Experience fills the accumulator; each level needs one point more than the last.
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            bool levelled = false;
            while (m_level < 100f && m_accumulator >= m_level + 1f)
            {
                m_accumulator -= m_level + 1f;
                m_level += 1f;
                levelled = true;
            }
            return levelled;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef> { new SkillDef { m_skill = SkillType.Crafting } };
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    // Jotunn hands the game the definitions of the skills added through it.
    private SkillDef GetSkillDef(SkillType type)
    {
        SkillDef def = m_skills.Find(d => d.m_skill == type);
        if (def == null) Jotunn.Managers.SkillManager.Instance.Skills.TryGetValue(type, out def);
        return def;
    }

    private Skill GetSkill(SkillType type)
    {
        Skill skill;
        if (m_skillData.TryGetValue(type, out skill)) return skill;
        SkillDef def = GetSkillDef(type);
        if (def == null) return null;
        return m_skillData[type] = new Skill { m_info = def };
    }

    public float GetSkillLevel(SkillType type)
    {
        Skill skill = GetSkill(type);
        return skill == null ? 0f : skill.m_level;
    }

    public float GetSkillFactor(SkillType type) { return GetSkillLevel(type) / 100f; }

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        Skill skill = GetSkill(type);
        if (skill != null) skill.Raise(factor);
    }
}

public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        // Spawns nothing and returns an empty array. Valheim's EffectList creates each of its
        // effect prefabs at the given place and returns them.
        return new GameObject[0];
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    // Each extension built beside the station raises its level by one.
    public int m_extensions;
    public EffectList m_craftItemDoneEffects = new EffectList();

    public int GetLevel(bool checkExtensions = true)
    {
        return 1 + (checkExtensions ? m_extensions : 0);
    }
}

public class ZNetView : MonoBehaviour
{
    private bool m_owner;

    /// <summary>
    /// Always true here. Valheim's ZNetView reports false once no network object is behind it, as
    /// after it is destroyed.
    /// </summary>
    public bool IsValid() { return true; }
    public bool IsOwner() { return m_owner; }
    public void ClaimOwnership() { m_owner = true; }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    private ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public Inventory GetInventory()
    {
        return m_inventory ?? (m_inventory = new Inventory(m_name, m_width, m_height));
    }

    public bool IsOwner() { return m_nview != null && m_nview.IsOwner(); }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    // What the hud has shown, oldest first.
    public readonly List<string> m_shown = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Only localizes and records the text, ignoring type, amount and icon. Valheim's
        // MessageHud puts the message on screen.
        m_shown.Add(Localization.instance.Localize(text));
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // $tokens are replaced by their translation; unknown ones stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$[A-Za-z0-9_]+", m =>
        {
            string value;
            return m_translations.TryGetValue(m.Value.Substring(1), out value) ? value : m.Value;
        });
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus() { return m_focused; }
}

// Input by the game's button names; gamepad buttons are the joystick keys of Unity's input.
public static class ZInput
{
    public static bool m_gamepadActive;

    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        { "JoyButtonA", KeyCode.JoystickButton0 },
        { "JoyRStick", KeyCode.JoystickButton9 },
    };

    public static bool GetMouseButton(int button) { return Input.GetMouseButton(button); }
    public static bool IsGamepadActive() { return m_gamepadActive; }

    public static bool GetButton(string name)
    {
        KeyCode key;
        return Buttons.TryGetValue(name, out key) && Input.GetKey(key);
    }

    public static bool GetButtonDown(string name)
    {
        KeyCode key;
        return Buttons.TryGetValue(name, out key) && Input.GetKeyDown(key);
    }
}
