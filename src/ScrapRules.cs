using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using static ItemDrop;
using static ItemDrop.ItemData;

namespace MiviVan
{
    // What a Salvage tab entry does with its item: nothing, salvage by recipe, scrap, or convert a
    // head or log.
    internal enum EntryMode
    {
        None,
        Salvage,
        Scrap,
        Head
    }

    // Lets the Salvage tab offer "Scrap": destroying one item for nothing back.
    internal static class ScrapRules
    {
        // ---- config ------------------------------------------------------

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> HoldSeconds;
        public static ConfigEntry<string> Blacklist;
        public static ConfigEntry<string> ScrapTypes;
        public static ConfigEntry<string> HeadTable;
        public static ConfigEntry<string> LogTable;

        /// <summary>
        /// Names ending in * are turned into prefix matches by Load; every other name must match in
        /// full, ignoring case.
        /// </summary>
        private const string DefaultBlacklist =
            "TrophyEikthyr,TrophyTheElder,TrophyBonemass,TrophyDragonQueen,TrophyGoblinKing,TrophySeekerQueen,"
            + "TrophyFader,TrophyCultist_Hildir,TrophySkeletonHildir,TrophyGoblinBruteBrosBrute,"
            + "TrophyGoblinBruteBrosShaman,TrophySerpent,TrophyBonemawSerpent,TrophyAbomination,"
            + "TrophyFallenValkyrie,TrophyGjall,TrophyBarka,TrophyElaking,CryptKey,DvergrKey,BloodGoldKey,"
            + "HildirKey_*,chest_hildir*,AxeEarly,TorchMist";

        private const string DefaultTypes =
            "Trophy,Consumable,Fish,Material,Misc,Ammo,AmmoNonEquipable,OneHandedWeapon,TwoHandedWeapon,"
            + "TwoHandedWeaponLeft,Bow,Shield,Helmet,Chest,Legs,Shoulder,Utility,Tool,Torch";

        /// <summary>
        /// Each entry is Prefab=GivenPrefab:Amount. Load merges these entries with the log table
        /// into one dictionary.
        /// </summary>
        private const string DefaultHeads =
            "TrophyHare=BoneFragments:2,TrophyVolture=BoneFragments:2,TrophySkeleton=BoneFragments:2,"
            + "TrophySkeletonPoison=BoneFragments:2,TrophyGoblinShaman=BoneFragments:2,TrophySeal=BoneFragments:2,"
            + "TrophyMole=BoneFragments:2,TrophyHatchling=BoneFragments:2,TrophyGoblin=BoneFragments:3,"
            + "TrophyDvergr=BoneFragments:3,TrophyBoar=BoneFragments:3,TrophyDeer=BoneFragments:3,"
            + "TrophyWolf=BoneFragments:3,TrophyUlv=BoneFragments:3,TrophyFenring=BoneFragments:3,"
            + "TrophyAsksvin=BoneFragments:3,TrophyGoblinBrute=BoneFragments:4,TrophyMoose=BoneFragments:4,"
            + "TrophyLox=BoneFragments:5,TrophyBjorn=BoneFragments:5,TrophyForestTroll=BoneFragments:6,"
            + "TrophyFrostTroll=BoneFragments:6,TrophyDraugr=Entrails:2,TrophyDraugrFem=Entrails:2,"
            + "TrophyDraugrElite=Entrails:4,TrophyCharredMelee=CharredBone:3,TrophyCharredArcher=CharredBone:2,"
            + "TrophyCharredMage=CharredBone:2,TrophyGreydwarf=GreydwarfEye:2,TrophyGreydwarfShaman=GreydwarfEye:3,"
            + "TrophyGreydwarfBrute=GreydwarfEye:4,TrophyBlob=Ooze:2,TrophyBlob_Frost=Ooze:2,TrophyBlob_Lava=Ooze:2,"
            + "TrophyBlob_Morkhalla=OozeMork:3,TrophyGrowth=Tar:3,TrophyLeech=Bloodbag:2,TrophyGhost=Ectoplasm:2";

        private const string DefaultLogs = "RoundLog=Wood:4";

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Scrap", "Enabled", true,
                "Lets the Salvage tab also list items with no recipe (trophies, food, materials, "
                + "spare gear) so they can be scrapped, and turns creature heads into materials at the "
                + "basic workbench.");
            // AcceptableValueRange limits the setting to between 0.3 and 5 seconds.
            HoldSeconds = cfg.Bind("Scrap", "HoldSeconds", 1.5f, new ConfigDescription(
                "How long the Scrap button must be held to delete the item. Letting go early cancels it.",
                new AcceptableValueRange<float>(0.3f, 5f)));
            Blacklist = cfg.Bind("Scrap", "Blacklist", DefaultBlacklist,
                "Item prefab names that can never be scrapped or converted, separated by commas. A "
                + "trailing * matches any ending (HildirKey_* covers all three keys). Quest items are always "
                + "protected on top of this.");
            ScrapTypes = cfg.Bind("Scrap", "ScrapTypes", DefaultTypes,
                "Item types the Scrap button may delete. Remove a type to hide those items from the list "
                + "(remove OneHandedWeapon, Chest and so on to keep spare gear out of it).");
            HeadTable = cfg.Bind("Scrap", "HeadTable", DefaultHeads,
                "Creature heads that can be salvaged at the basic workbench. Format: "
                + "TrophyPrefab=ItemPrefab:Amount, separated by commas. One head gives that amount. A trophy "
                + "not listed here can only be scrapped.");
            LogTable = cfg.Bind("Scrap", "LogTable", DefaultLogs,
                "Logs that can be chopped into smaller wood at the basic workbench. Format: "
                + "ItemPrefab=ItemPrefab:Amount, separated by commas. One log gives that amount, and the "
                + "whole stack is chopped at once. Core Wood is RoundLog.");
        }

        // ---- rule checks -------------------------------------------------

        private static bool _loaded;
        /// <summary>
        /// Exact blacklist names, compared ignoring case.
        /// </summary>
        private static HashSet<string> _black;
        /// <summary>
        /// Blacklist prefixes with the trailing * removed, so "HildirKey_*" is stored as
        /// "HildirKey_". A lone * would leave an empty prefix, which matches every item.
        /// </summary>
        private static List<string> _blackPrefixes;
        /// <summary>
        /// Item types that CanScrap accepts. Trinket is refused even if it is listed here.
        /// </summary>
        private static HashSet<ItemType> _types;
        // heads and logs share one table: prefab -> (given prefab, amount)
        private static Dictionary<string, KeyValuePair<string, int>> _heads;

        private static void Load()
        {
            // Parsing happens once. The flag is set before the tables are filled.
            if (_loaded)
            {
                return;
            }

            _loaded = true;

            _black = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _blackPrefixes = new List<string>();
            foreach (string name in Split(Blacklist.Value))
            {
                if (name.EndsWith("*", StringComparison.Ordinal))
                {
                    _blackPrefixes.Add(name.Substring(0, name.Length - 1));
                }
                else
                {
                    _black.Add(name);
                }
            }

            _types = new HashSet<ItemType>();
            foreach (string name in Split(ScrapTypes.Value))
            {
                ItemType t;
                // The type name is matched ignoring case. An unknown name is logged and skipped,
                // so the rest of the list still applies.
                if (Enum.TryParse(name, true, out t))
                {
                    _types.Add(t);
                }
                else
                {
                    Plugin.Log.LogWarning("Scrap: unknown item type in ScrapTypes: " + name);
                }
            }

            _heads = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.OrdinalIgnoreCase);
            // Joining the two settings puts heads and logs in one table. If either setting is
            // empty, the extra comma is dropped by Split.
            foreach (string line in Split(HeadTable.Value + "," + LogTable.Value))
            {
                int eq = line.IndexOf('=');
                int colon = line.LastIndexOf(':');
                int amount;
                // An entry is rejected if '=' is missing or first, if ':' is missing or comes
                // before '=', or if the amount is not a positive integer. For
                // "TrophyBoar=BoneFragments:3", eq is 10, colon is 24 and amount is 3.
                if (eq <= 0 || colon <= eq
                    || !int.TryParse(line.Substring(colon + 1), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out amount) || amount <= 0)
                {
                    Plugin.Log.LogWarning("Scrap: could not read conversion table entry (HeadTable or LogTable): " + line);
                    continue;
                }

                // The key is the text before '=' and the value is the text between '=' and the
                // last ':'. A repeated key keeps its last entry, so a LogTable entry replaces a
                // HeadTable entry of the same name.
                _heads[line.Substring(0, eq).Trim()] =
                    new KeyValuePair<string, int>(line.Substring(eq + 1, colon - eq - 1).Trim(), amount);
            }
        }

        private static IEnumerable<string> Split(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                yield break;
            }

            // Commas, semicolons and newlines all separate entries. Trim also removes the '\r'
            // left by Windows line endings, and blank pieces are skipped.
            foreach (string part in s.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = part.Trim();
                if (t.Length > 0)
                {
                    yield return t;
                }
            }
        }

        /// <summary>
        /// Items are identified by the name of their drop prefab, not their display name. The
        /// result is null when there is no drop prefab.
        /// </summary>
        public static string PrefabOf(ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
            {
                return null;
            }

            return item.m_dropPrefab.name;
        }

        public static bool IsBlacklisted(ItemData item)
        {
            Load();

            // Quest items are always blocked. This method reads item.m_shared without a null
            // check, so callers must pass a complete item.
            if (item.m_shared.m_questItem)
            {
                return true;
            }

            string name = PrefabOf(item);
            if (name == null)
            {
                // An item with no prefab name cannot be matched against the tables, so it is
                // blocked.
                return true;
            }

            // These two names are blocked even if they are removed from the Blacklist setting.
            if (name == "AxeEarly" || name == "TorchMist")
            {
                return true;
            }

            if (_black.Contains(name))
            {
                return true;
            }

            foreach (string p in _blackPrefixes)
            {
                // Prefix matches ignore case, just like the exact-name set.
                if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool TryHead(ItemData item, out string givenPrefab, out int amount)
        {
            Load();

            givenPrefab = null;
            amount = 0;

            string name = PrefabOf(item);
            KeyValuePair<string, int> v;
            if (name == null || !_heads.TryGetValue(name, out v))
            {
                return false;
            }

            // The given prefab must exist in ObjectDB. If it does not, the head is treated as
            // unconvertible, and ModeOf then treats it as a scrap candidate.
            if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(v.Key) == null)
            {
                return false;
            }

            givenPrefab = v.Key;
            amount = v.Value;
            return true;
        }

        public static bool CanScrap(ItemData item)
        {
            Load();

            // Turning the feature off makes CanScrap reject every item.
            if (!Enabled.Value || item == null || item.m_shared == null)
            {
                return false;
            }

            if (item.m_shared.m_itemType == ItemType.Trinket)
            {
                return false;
            }

            // Only the types listed in ScrapTypes are allowed, so removing a type hides those
            // items from the scrap list.
            if (!_types.Contains(item.m_shared.m_itemType))
            {
                return false;
            }

            return !IsBlacklisted(item);
        }

        /// <summary>The table entry for an item, whether it has a recipe or not.</summary>
        public static EntryMode ModeOf(ItemData item, string stationName, out Recipe recipe)
        {
            recipe = null;

            if (item == null || item.m_shared == null)
            {
                return EntryMode.None;
            }

            // An item's own recipe takes priority. Such an item is never offered as a head or as
            // scrap, even at a station where its recipe does not belong.
            Recipe r = SalvageEngine.FindRecipe(item);
            if (r != null)
            {
                // A recipe crafted at another station gives None here, not a scrap fallback.
                if (SalvageEngine.StationOf(r) != stationName)
                {
                    return EntryMode.None;
                }

                recipe = r;
                return EntryMode.Salvage;
            }

            // When the feature is disabled, only items with real recipes get an entry.
            if (!Enabled.Value)
            {
                return EntryMode.None;
            }

            string given;
            int amount;
            if (!IsBlacklisted(item) && TryHead(item, out given, out amount))
            {
                // Heads and logs convert only at the basic workbench. For example, TrophyBoar at
                // any other station returns None and is not offered as scrap either.
                if (stationName != SalvageEngine.WorkbenchName)
                {
                    return EntryMode.None;
                }

                recipe = StandIn(item);
                return recipe != null ? EntryMode.Head : EntryMode.None;
            }

            if (CanScrap(item))
            {
                recipe = StandIn(item);
                return recipe != null ? EntryMode.Scrap : EntryMode.None;
            }

            return EntryMode.None;
        }

        /// <summary>
        /// The entry mode a recipe stands for: a real recipe salvages, a stand-in converts a head or scraps.
        /// </summary>
        public static EntryMode ModeOfRecipe(Recipe r, ItemData item)
        {
            if (!IsStandIn(r))
            {
                return EntryMode.Salvage;
            }

            string given;
            int amount;
            return !IsBlacklisted(item) && TryHead(item, out given, out amount)
                ? EntryMode.Head
                : EntryMode.Scrap;
        }

        public static bool IsStandIn(Recipe r)
        {
            return r != null && StandInSet.Contains(r);
        }

        // ---- stand-in recipes --------------------------------------------

        private static readonly Dictionary<string, Recipe> StandIns =
            new Dictionary<string, Recipe>(StringComparer.Ordinal);

        private static readonly HashSet<Recipe> StandInSet = new HashSet<Recipe>();

        // One empty recipe per prefab, built on demand and cached.
        public static Recipe StandIn(ItemData item)
        {
            string name = PrefabOf(item);
            if (name == null)
            {
                return null;
            }

            Recipe cached;
            // A Unity object that has been destroyed compares equal to null, so a destroyed cached
            // recipe is rebuilt and replaces the old entry.
            if (StandIns.TryGetValue(name, out cached) && cached != null)
            {
                return cached;
            }

            ItemDrop drop = item.m_dropPrefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                return null;
            }

            Recipe r = ScriptableObject.CreateInstance<Recipe>();
            r.name = "Salvager_StandIn_" + name;
            // Keeps the recipe out of the scene hierarchy, so it is not saved and is not unloaded
            // along with the scene.
            r.hideFlags = HideFlags.HideAndDontSave;
            r.m_item = drop;
            r.m_amount = 1;
            r.m_enabled = true;
            // A level of 1 means any level of the station meets the recipe's requirement.
            r.m_minStationLevel = 1;

            // An empty requirement list means a scrapped item gives nothing back. Head and log
            // amounts come from the conversion table, not from this recipe.
            r.m_resources = new Piece.Requirement[0];

            StandIns[name] = r;
            StandInSet.Add(r);
            return r;
        }
    }
}
