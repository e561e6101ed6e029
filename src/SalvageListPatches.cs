using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace MiviVan
{
    // In salvage mode the crafting list holds, in place of recipes, the player's items that can be
    // salvaged, scrapped or converted at this station.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class SalvageTab_List
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (!SalvageTab.Active)
            {
                return true;
            }

            Player player = Player.m_localPlayer;
            Traverse gui = Traverse.Create(__instance);
            ItemDrop.ItemData selected = gui.Field("m_selectedRecipe").Property("ItemData").GetValue<ItemDrop.ItemData>();

            // The list's old entries go first, with their elements.
            IList entries = gui.Field("m_availableRecipes").GetValue<IList>();
            foreach (object entry in entries)
            {
                Object.Destroy(Traverse.Create(entry).Property("InterfaceElement").GetValue<GameObject>());
            }
            entries.Clear();

            string station = SalvageTab.CurrentStationName();
            StringBuilder log = new StringBuilder("Salvage list at " + station + ":");
            // The selection stays on its item while it is listed, else moves to the first entry; an item
            // that has left the inventory (scrapped, salvaged, converted) leaves nothing selected, so the
            // release click after a Scrap hold finds no recipe.
            int keep = selected == null || player.GetInventory().ContainsItem(selected) ? 0 : -1;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                Recipe recipe = null;
                EntryMode mode = SalvageTab.InMainInventory(item) ? ScrapRules.ModeOf(item, station, out recipe) : EntryMode.None;
                if (mode == EntryMode.None)
                {
                    continue;
                }

                if (item == selected)
                {
                    keep = entries.Count;
                }

                SalvageTab.AddRecipeToListM.Invoke(__instance, new object[] { player, recipe, item, SalvageTab.CanNow(recipe, item) });
                log.Append(' ').Append(ScrapRules.PrefabOf(item)).Append(" (").Append(mode).Append(')');
            }

            if (log.ToString() != SalvageTab.LastListLog)
            {
                SalvageTab.LastListLog = log.ToString();
                Plugin.Log.LogInfo(SalvageTab.LastListLog);
            }

            gui.Method("SetRecipe", entries.Count == 0 ? -1 : keep, false).GetValue();

            // The list now matches the placement, so the next frame does not build it again.
            SalvageTab.LastSignature = SalvageTab.PlacementSignature(player);
            return false;
        }
    }

    // Each refresh and each selection keeps the multi-craft counter in step with the selected entry.
    [HarmonyPatch(typeof(InventoryGui), "SetRecipe")]
    internal static class SalvageTab_Select
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (SalvageTab.Active)
            {
                SalvageTab.SyncMultiCraft(__instance);
            }
        }
    }

    // While the tab is open, a finished craft bar salvages, scraps or converts instead of crafting.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class SalvageTab_DoCrafting
    {
        private static bool Prefix(InventoryGui __instance)
        {
            if (!SalvageTab.Active)
            {
                return true;
            }

            SalvageTab.DoFinished(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class SalvageTab_Recipe
    {
        // The craft button's own hover text, kept while the tab writes its own there.
        private static string _gameCraftTip;

        // A Scrap hold runs the craft bar for HoldSeconds in place of the game's duration; letting go
        // before it ends cancels the hold and the bar.
        private static void Prefix(InventoryGui __instance, out float __state)
        {
            __state = __instance.m_craftDuration;
            if (!SalvageTab.Holding)
            {
                return;
            }

            if (SalvageTab.HeldDown())
            {
                __instance.m_craftDuration = ScrapRules.HoldSeconds.Value;
            }
            else
            {
                SalvageTab.Holding = false;
                Traverse.Create(__instance).Field("m_craftTimer").SetValue(-1f);
            }
        }

        // An item moved or equipped refreshes the list; the selected entry shows what would come back.
        private static void Postfix(InventoryGui __instance, Player player, float __state)
        {
            __instance.m_craftDuration = __state;
            if (!SalvageTab.Active)
            {
                // Leaving the tab gives the craft button its own hover text back.
                if (_gameCraftTip != null)
                {
                    __instance.m_craftButton.GetComponent<UITooltip>().m_text = _gameCraftTip;
                    _gameCraftTip = null;
                }

                return;
            }

            int signature = SalvageTab.PlacementSignature(player);
            if (signature != SalvageTab.LastSignature)
            {
                SalvageTab.LastSignature = signature;
                SalvageTab.RefreshPanel(__instance);
            }

            Recipe recipe;
            ItemDrop.ItemData item;
            bool canSalvage;
            if (SalvageTab.GetSelected(__instance, out recipe, out item, out canSalvage))
            {
                ShowPreview(__instance, player, recipe, item);
            }
        }

        // The requirement squares show each return (name, amount, hover text), and the craft button's
        // hover text says what it does.
        private static void ShowPreview(InventoryGui gui, Player player, Recipe recipe, ItemDrop.ItemData item)
        {
            string name = Localization.instance.Localize(item.m_shared.m_name);
            var squares = new List<string[]>();
            string action;
            EntryMode mode = ScrapRules.ModeOfRecipe(recipe, item);
            if (mode == EntryMode.Salvage)
            {
                action = "Salvage " + name + ": take it apart for part of what it was made of.";
                foreach (SalvageLine line in SalvageEngine.Preview(recipe, item.m_quality,
                    player.GetSkillFactor(Skills.SkillType.Crafting), SalvagingSkill.Factor(player)).Lines)
                {
                    int min = Mathf.FloorToInt(line.MinAmount);
                    int max = Mathf.CeilToInt(line.MaxAmount);
                    string amount = min == max ? max.ToString() : min + " to " + max;
                    // The name of what DoSalvage hands back, the forging mod's scrap in place of a bar.
                    string given = MetalScrapHook.Resolve(line.Ingredient);
                    string shown = Localization.instance.Localize(given == line.Ingredient ? line.Name
                        : ObjectDB.instance.GetItemPrefab(given).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                    squares.Add(new[] { shown, amount + (line.Guaranteed ? "*" : ""),
                        shown + ": " + amount + (line.Guaranteed ? " (at least one is guaranteed)" : "") });
                }
            }
            else if (mode == EntryMode.Head)
            {
                string given;
                int amount;
                ScrapRules.TryHead(item, out given, out amount);
                int total = amount * SalvageTab.CountFor(EntryMode.Head, item);
                string shown = Localization.instance.Localize(
                    ObjectDB.instance.GetItemPrefab(given).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                action = "Convert " + name + " into " + total + " " + shown + ".";
                squares.Add(new[] { shown, total.ToString(), shown + ": " + total });
            }
            else
            {
                action = "Hold " + ScrapRules.HoldSeconds.Value.ToString("0.#") + " seconds to scrap " + name + ". Nothing comes back.";
            }

            for (int i = 0; i < gui.m_recipeRequirementList.Length; i++)
            {
                Transform square = gui.m_recipeRequirementList[i];
                square.gameObject.SetActive(i < squares.Count);
                if (i >= squares.Count)
                {
                    continue;
                }

                square.Find("res_name").GetComponent<TMP_Text>().text = squares[i][0];
                square.Find("res_amount").GetComponent<TMP_Text>().text = squares[i][1];
                square.GetComponent<UITooltip>().m_text = SalvageConfig.Big(squares[i][2]);
            }

            UITooltip tip = gui.m_craftButton.GetComponent<UITooltip>();
            _gameCraftTip = _gameCraftTip ?? tip.m_text;
            tip.m_text = SalvageConfig.Big(action);
        }
    }
}
