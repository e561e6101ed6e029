/*
 * Entry point for the mod. Awake reads a ModEnabled switch and, if it is off, logs a warning and
 * returns before any setting is bound or any patch applied. Otherwise it binds the settings of
 * three classes, registers the Salvaging skill, applies every Harmony patch in the assembly under
 * the plugin GUID and logs each patched method. OnDestroy removes those patches. SalvageConfig
 * keeps the return-fraction, skill, display and developer settings in static entries that stay
 * null until its Bind runs.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace MiviVan
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn")]
    [BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("maximods.valheim.multicraft", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id and the start of the weights file name in the config folder, so
        /// changing it moves that file and changes which patches UnpatchAll removes.
        /// </summary>
        public const string PluginGuid = "DallaNo.MiviVan";
        public const string PluginName = "FenraNor";
        public const string PluginVersion = "0.1.4";

        internal static ManualLogSource Log;
        private Harmony _harmony;

        private void Awake()
        {
            // Set before the switch check so the disabled warning can be logged; other classes
            // call Plugin.Log without checking for null.
            Log = Logger;

            // Off switch for testing conflicts: no patches, no skill, no buttons.
            if (!Config.Bind("Developer", "ModEnabled", true,
                    "Turns the whole mod on or off (needs a restart). Off: no patches, no skill, no buttons, as if the mod were not installed. For testing conflicts with other mods.").Value)
            {
                Log.LogWarning(PluginName + " " + PluginVersion + " is switched off (Developer > ModEnabled = false). Nothing was patched.");
                return;
            }

            // SalvageEngine reads Floor, Ceiling, Jitter and SalvagingBonus without null checks,
            // so these binds must run before any salvage is computed.
            SalvageConfig.Bind(Config);
            ScrapRules.Bind(Config);
            SortInventory.Bind(Config);
            SalvagingSkill.Register();

            // The Harmony id is the plugin GUID, so UnpatchAll(PluginGuid) in OnDestroy removes only this
            // mod's patches.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();

            // Log what actually took, so a missed patch target shows up in the console log.
            foreach (var patched in _harmony.GetPatchedMethods())
                Log.LogInfo("Patched: " + patched.DeclaringType?.Name + "." + patched.Name);

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void OnDestroy()
        {
            // _harmony is still null when Awake returned early with the mod switched off.
            _harmony?.UnpatchAll(PluginGuid);
        }
    }

    internal static class SalvageConfig
    {
        public static ConfigEntry<float> Floor;
        public static ConfigEntry<float> Ceiling;
        public static ConfigEntry<float> Jitter;
        public static ConfigEntry<float> SalvagingBonus;
        public static ConfigEntry<float> SalvagingXp;
        public static ConfigEntry<string> TestLogFolder;

        // Size of the mod's hover text, in percent (100 is the game's normal size). Used by
        // Big() below for the Salvage button tooltip and its ingredient squares.
        public static ConfigEntry<int> TooltipSize;

        // Wraps text in a size tag for the tooltip if the setting asks for it.
        public static string Big(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // A null entry counts as 100, so calling Big before Bind leaves the text unchanged.
            int pct = TooltipSize == null ? 100 : TooltipSize.Value;
            if (pct == 100) return text;
            // With the default of 110, "Salvage" becomes "<size=110%>Salvage</size>".
            return "<size=" + pct + "%>" + text + "</size>";
        }

        public static void Bind(ConfigFile cfg)
        {
            // One 0 to 1 range shared by the four return-fraction settings.
            var pct = new AcceptableValueRange<float>(0f, 1f);
            // BestCase interpolates between Floor and Ceiling by the Crafting factor: a factor of
            // 0.5 gives 0.20 + (0.70 - 0.20) × 0.5 = 0.45, before the Salvaging bonus is added and
            // the total is capped at 1.
            Floor = cfg.Bind("Return", "Floor", 0.20f, new ConfigDescription(
                "Best-case return fraction for the most recoverable ingredient at Crafting skill 0. Skill 0 must still return something, so keep this above 0.", pct));
            Ceiling = cfg.Bind("Return", "Ceiling", 0.70f, new ConfigDescription(
                "Best-case return fraction for the most recoverable ingredient at Crafting skill 100, before the Salvaging skill bonus.", pct));
            // Jitter 0.10 with a best case of 0.80 makes each roll fall between 0.70 and 0.80; the
            // lower edge never goes below 0.
            Jitter = cfg.Bind("Return", "Jitter", 0.10f, new ConfigDescription(
                "Each salvage rolls somewhere between (best case minus Jitter) and the best case. Raise for more variation, set 0 for none.", pct));
            SalvagingBonus = cfg.Bind("Return", "SalvagingBonus", 0.10f, new ConfigDescription(
                "Extra return fraction added at Salvaging skill 100 (scales evenly from 0). With the defaults, best case at max skill in both is 0.70 + 0.10 = 0.80.", pct));
            SalvagingXp = cfg.Bind("Skill", "SalvagingXpPerSalvage", 1f, new ConfigDescription(
                "Salvaging skill experience gained for each item salvaged (crafting gives 1 per item).",
                new AcceptableValueRange<float>(0f, 20f)));
            // The range starts at 100, so Big can enlarge text but never shrink it.
            TooltipSize = cfg.Bind("Display", "TooltipSizePercent", 110, new ConfigDescription(
                "Size of the hover text on the Salvage tab's button and ingredient squares, in percent. 100 is the game's normal size.",
                new AcceptableValueRange<int>(100, 400)));
            TestLogFolder = cfg.Bind("Developer", "TestLogFolder", "",
                "Folder where the salvagetest command also saves its results as salvagetest-log.txt. Leave empty to use BepInEx\\MiviVan. Developer use only.");
        }
    }
}
