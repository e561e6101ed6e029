using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine.UI;

namespace MiviVan
{
    // The multi-craft mod's amount counter, reached by reflection through its PluginInfo, so the mod
    // stays optional. Every member does nothing (and Amount reads 1) when the mod is not loaded.
    internal static class MultiCraftBridge
    {
        internal const string Guid = "maximods.valheim.multicraft";

        public static bool Present => Chainloader.PluginInfos.ContainsKey(Guid);

        private static Traverse Mod => Traverse.Create(Chainloader.PluginInfos[Guid].Instance);

        public static int Amount => Present ? Mod.Field("craftAmount").GetValue<int>() : 1;

        public static void SetAmount(int amount)
        {
            if (Present) Mod.Field("craftAmount").SetValue(amount);
        }

        public static void Reset()
        {
            SetAmount(1);
        }

        public static void StopRepeat()
        {
            if (Present) Mod.Method("StopRepeat").GetValue();
        }

        // Drops the requirement amounts the mod multiplied for an earlier selection.
        public static void ClearStaleRequirements()
        {
            if (Present) Mod.Field("requirements").Method("Clear").GetValue();
        }

        public static void SetButtonsBlocked(bool blocked)
        {
            if (!Present) return;
            foreach (string name in new[] { "plusButton", "minusButton" })
            {
                Button button = Mod.Field(name).GetValue<Button>();
                if (button != null) button.interactable = !blocked;
            }
        }
    }
}
