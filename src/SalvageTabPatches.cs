using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiviVan
{
    // The tab is cloned from the upgrade tab, so it picks up the panel's existing look.
    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class SalvageTab_Awake
    {
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                Button upgrade = __instance.m_tabUpgrade;

                // The clone is placed next to the upgrade tab under the same parent, so the same
                // layout and look apply.
                GameObject clone = UnityEngine.Object.Instantiate(upgrade.gameObject, upgrade.transform.parent);
                clone.name = "SalvageTab";
                clone.transform.SetSiblingIndex(upgrade.transform.GetSiblingIndex() + 1);

                Button btn = clone.GetComponent<Button>();
                // A new click event replaces the copied listeners, so pressing Salvage does not
                // also fire Upgrade.
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener(() => SalvageTab.OnSalvageTabPressed(__instance));

                foreach (TMP_Text t in clone.GetComponentsInChildren<TMP_Text>(true))
                {
                    t.text = "Salvage";
                }

                // With no layout group over this panel, each tab keeps its own rect.
                RectTransform rt = clone.transform as RectTransform;
                RectTransform up = upgrade.transform as RectTransform;
                if (rt != null && up != null)
                {
                    // The tab is placed one upgrade-tab width plus 8 units to the right of the
                    // upgrade tab.
                    rt.anchoredPosition = up.anchoredPosition + new Vector2(up.rect.width + 8f, 0f);
                }

                SalvageTab.TabButton = btn;
                // The tab starts hidden; ApplyTabStates shows it only at stations that allow
                // salvage.
                clone.SetActive(false);

                if (__instance.m_craftButton != null)
                {
                    // This component lets a left press on the craft button start a Scrap hold.
                    __instance.m_craftButton.gameObject.AddComponent<ScrapHoldInput>().Gui = __instance;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not create the Salvage tab: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabCraftPressed))]
    internal static class SalvageTab_CraftTab
    {
        /// <summary>
        /// Choosing the Craft tab turns salvage mode off before the game switches tabs.
        /// </summary>
        private static void Prefix() { SalvageTab.Active = false; }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTabUpgradePressed))]
    internal static class SalvageTab_UpgradeTab
    {
        private static void Prefix() { SalvageTab.Active = false; }
    }


    // Closing the inventory forgets the selection and frees the multi-craft buttons.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class SalvageTab_Hide
    {
        private static void Postfix() { SalvageTab.OnGuiHidden(); }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
    internal static class SalvageTab_UpdatePanel
    {
        private static void Prefix(InventoryGui __instance)
        {
            // Tab visibility and state follow the current station on every refresh of the crafting
            // panel, before its list is built.
            SalvageTab.ApplyTabStates(__instance);
        }
    }
}
