using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace MiviVan
{
    // When the forging mod is installed and has its scrap items, metal bars among the returns come back
    // as that mod's scrap instead. Without it the returns are untouched.
    //
    // Optional by construction: the GUID and prefab names are looked up at the time, and if either is
    // missing the hook is a no-op.
    internal static class MetalScrapHook
    {
        // The forging plugin's GUID.
        internal const string ForgeGuid = "DallaNo.TorvoZo";

        // Bar ingredient prefab -> scrap prefab returned instead.
        private static readonly Dictionary<string, string> ScrapFor = new Dictionary<string, string>
        {
            { "Iron",        "IronScrap" },
            { "BlackMetal",  "BlackMetalScrap" },
            { "Copper",      "CopperScrap" },
            { "Tin",         "EP_TinScrap" },
            { "Bronze",      "BronzeScrap" },
            { "Silver",      "EP_SilverScrap" },
            { "FlametalNew", "EP_FlametalScrap" },
        };

        /// <summary>
        /// Null until the first check, after which the result is cached for the rest of the
        /// session.
        /// </summary>
        private static bool? _forgeLoaded;

        static bool ForgeLoaded
        {
            get
            {
                if (_forgeLoaded == null)
                {
                    // Leaving the GUID empty turns the hook off without touching the rest of the
                    // code.
                    _forgeLoaded = !string.IsNullOrEmpty(ForgeGuid) && Chainloader.PluginInfos.ContainsKey(ForgeGuid);
                    if (_forgeLoaded == true)
                        Plugin.Log.LogInfo("Enhanced Forging found: metal bars will come back as scrap.");
                }
                return _forgeLoaded.Value;
            }
        }

        // Ingredient prefab -> the scrap prefab to return instead; the input unchanged means no swap.
        // The scrap is only used if its prefab exists, so a renamed id can never hand back a missing item.
        internal static string Resolve(string ingredientPrefab)
        {
            string scrap;
            if (!ForgeLoaded || !ScrapFor.TryGetValue(ingredientPrefab, out scrap)) return ingredientPrefab;
            // Before ObjectDB exists, or when the scrap prefab is not registered, the bar is
            // returned unchanged. For example, "Iron" becomes "IronScrap" only when that prefab
            // can be found.
            if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(scrap) == null) return ingredientPrefab;
            return scrap;
        }
    }
}
