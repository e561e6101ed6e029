using System;
using System.Collections.Generic;

namespace MiviVan
{
    internal class SalvageLine
    {
        public string Ingredient;     // prefab name
        public string Name;           // display name
        public float MaxAmount;       // highest amount this roll could apply (what the tooltip shows)
        public float MinAmount;       // lowest amount this roll could apply (shown as "min to max")
        /// <summary>
        /// Total amount consumed from quality 1 up to the item's quality.
        /// </summary>
        public int Invested;
        public float Weight;          // 0..1
        public float Expected;
        public int Amount;            // actual materials returned, after rounding and guarantee
        public bool Guaranteed;       // rounded up to 1 so the recipe never returns nothing
        public bool Always;           // returned as Invested, nothing rolled
        public string Skipped;        // reason not returned
    }

    internal class SalvageOutcome
    {
        /// <summary>
        /// A single value shared by every ingredient line of one salvage.
        /// </summary>
        public float Roll;       // typical best return fraction this time, between BestCase minus jitter and BestCase
        public float BestCase;   // most the most recoverable ingredient could hand back at this skill
        public readonly List<SalvageLine> Lines = new List<SalvageLine>();
    }

    internal static class SalvageEngine
    {
        public const string WorkbenchName = "piece_workbench";

        // Items deliberately excluded, whatever their recipe: nothing worth recovering.
        private static readonly HashSet<string> NeverSalvaged = new HashSet<string>(StringComparer.Ordinal)
        {
            "AxeEarly",
        };

        // Items that return their full cost and are not refused for burning out.
        private static readonly HashSet<string> FullReturn = new HashSet<string>(StringComparer.Ordinal)
        {
            "Torch",
        };

        private static readonly HashSet<ItemDrop.ItemData.ItemType> AllowedTypes = new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow,
            ItemDrop.ItemData.ItemType.Shield,
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Tool,
            ItemDrop.ItemData.ItemType.Torch,
            ItemDrop.ItemData.ItemType.Utility,
            ItemDrop.ItemData.ItemType.Attach_Atgeir,
        };

        private static readonly HashSet<string> AllowedStations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            WorkbenchName,
            "forge",
            "blackforge",
            "piece_magetable",
        };

        /// <summary>
        /// Instantiated stations carry "(Clone)" in their name; "forge(Clone)" becomes "forge". An
        /// empty name counts as the workbench.
        /// </summary>
        public static string NormalizeStation(string name)
        {
            if (string.IsNullOrEmpty(name)) return WorkbenchName;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) name = name.Substring(0, clone);
            return name.Trim();
        }

        public static bool IsStationAllowed(string stationName)
        {
            return AllowedStations.Contains(NormalizeStation(stationName));
        }

        // Recipes keyed by their output item's display name, because that is what the item in
        // an inventory carries as m_shared.m_name. Rebuilt only when the recipe list changes
        // (startup, or a mod server sending a new list).
        private static Dictionary<string, Recipe> _byItemName;
        private static int _recipeCount = -1;

        // The first salvageable recipe that makes this item, or null.
        public static Recipe FindRecipe(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return null;
            // The count check is the only change detection: a list replaced by one of equal length
            // keeps the old map.
            if (_byItemName == null || _recipeCount != ObjectDB.instance.m_recipes.Count)
            {
                _byItemName = new Dictionary<string, Recipe>(StringComparer.Ordinal);
                _recipeCount = ObjectDB.instance.m_recipes.Count;
                foreach (Recipe r in ObjectDB.instance.m_recipes)
                {
                    string reason;
                    if (!IsSalvageable(r, out reason)) continue;
                    string key = r.m_item.m_itemData.m_shared.m_name;
                    // The first salvageable recipe for a display name wins; later duplicates are
                    // ignored.
                    if (!_byItemName.ContainsKey(key)) _byItemName[key] = r;
                }
            }
            Recipe found;
            if (!_byItemName.TryGetValue(item.m_shared.m_name, out found)) return null;
            return found;
        }

        // What the player sees when they highlight an item: the average breakdown at this
        // item's quality and skill, not one random pull, plus the lowest and highest amount
        // the roll can give.
        public static SalvageOutcome Preview(Recipe r, int quality, float craftingFactor, float salvagingFactor)
        {
            var o = new SalvageOutcome();
            float best = BestCase(craftingFactor, salvagingFactor);
            // Clamped at 0 so a large Jitter never yields a negative fraction.
            float low = Math.Max(0f, best - SalvageConfig.Jitter.Value);   // the roll's lower edge
            o.BestCase = best;
            // Example: best 0.70, Jitter 0.10 gives low 0.60 and a displayed roll of 0.65.
            o.Roll = (low + best) / 2f;   // the display average: middle of what this skill can roll

            // Items with maxQuality 0 are treated as having one level, so quality always clamps to
            // at least 1.
            int maxQuality = Math.Max(1, r.m_item.m_itemData.m_shared.m_maxQuality);
            quality = UnityEngine.Mathf.Clamp(quality, 1, maxQuality);

            if (r.m_resources == null) return o;

            // Same order as the real roll: the highest-weight ingredient is a guaranteed
            // return, ties broken towards the larger investment.
            SalvageLine guaranteedPick = null;

            foreach (Piece.Requirement req in r.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;
                var line = new SalvageLine
                {
                    Ingredient = req.m_resItem.gameObject.name,
                    Name = req.m_resItem.m_itemData.m_shared.m_name,
                    Invested = Invested(req, quality),
                };
                // Unlike Compute, skipped ingredients are not added to Lines, so the preview lists
                // only what can come back.
                if (!req.m_recover || IsNeverReturned(line.Ingredient)) continue;
                if (line.Invested <= 0) continue;
                o.Lines.Add(line);

                // Always-returned ingredients and full-return items give back exactly
                // what was invested; they take part in the guaranteed pick with weight 1.
                if (IngredientWeights.IsAlways(line.Ingredient) || FullReturn.Contains(r.m_item.gameObject.name))
                {
                    line.Always = true;
                    line.Weight = 1.0f;
                    line.Expected = line.Invested;
                    line.MaxAmount = line.Invested;
                    line.MinAmount = line.Invested;
                }
                else
                {
                    line.Weight = IngredientWeights.Get(line.Ingredient);
                    // Capped at Invested so a weight and roll product above 1 never shows more than
                    // was put in.
                    line.Expected = Math.Min(line.Invested, line.Invested * o.Roll * line.Weight);
                    line.MaxAmount = Math.Min(line.Invested, line.Invested * best * line.Weight);
                    line.MinAmount = Math.Min(line.Invested, line.Invested * low * line.Weight);
                }

                // Must match the pick rule in Compute, or the preview would mark a different
                // ingredient as guaranteed.
                if (guaranteedPick == null || line.Weight > guaranteedPick.Weight ||
                    (line.Weight == guaranteedPick.Weight && line.Invested > guaranteedPick.Invested))
                    guaranteedPick = line;
            }

            // Show the same floor the real roll has: the guaranteed return is never less
            // than one, which matters when Crafting skill is low or the recipe uses a small
            // amount at this quality.
            if (guaranteedPick != null && !guaranteedPick.Always)
            {
                guaranteedPick.Guaranteed = true;
                // MinAmount is left below 1 on purpose of the raw roll; only the expected and
                // maximum show the floor.
                if (guaranteedPick.Expected < 1f) guaranteedPick.Expected = 1f;
                if (guaranteedPick.MaxAmount < 1f) guaranteedPick.MaxAmount = 1f;
            }

            return o;
        }

        public static string StationOf(Recipe r)
        {
            if (r.m_craftingStation == null) return WorkbenchName;
            return NormalizeStation(r.m_craftingStation.gameObject.name);
        }

        public static bool IsNeverReturned(string prefab)
        {
            // Ordinal prefix match: any prefab starting with Mold or Upgrader is skipped, whatever
            // its weight.
            return prefab.StartsWith("Mold", StringComparison.Ordinal) || prefab.StartsWith("Upgrader", StringComparison.Ordinal);
        }

        public static bool IsSalvageable(Recipe r, out string reason)
        {
            reason = null;
            if (r == null || r.m_item == null || r.m_item.m_itemData == null || r.m_item.m_itemData.m_shared == null)
            { reason = "no item data"; return false; }

            if (!r.m_enabled) { reason = "recipe disabled"; return false; }
            if (NeverSalvaged.Contains(r.m_item.gameObject.name)) { reason = "excluded by design (nothing worth recovering)"; return false; }

            ItemDrop.ItemData.SharedData shared = r.m_item.m_itemData.m_shared;
            string itemName = r.m_item.gameObject.name;

            // An item that breaks into nothing, a bomb or a snowball is used up by design.
            if (!FullReturn.Contains(itemName) && (shared.m_useDurability && shared.m_destroyBroken || itemName.StartsWith("Bomb", StringComparison.Ordinal) || itemName == "Snowball"))
            { reason = "used up by design (burns out or is thrown)"; return false; }

            ItemDrop.ItemData.ItemType type = r.m_item.m_itemData.m_shared.m_itemType;
            if (!AllowedTypes.Contains(type)) { reason = "item type " + type + " is not salvageable"; return false; }

            string station = StationOf(r);
            // The station is normalised first, so clone suffixes do not cause a refusal; a recipe
            // with no station counts as the workbench.
            if (!AllowedStations.Contains(station)) { reason = "station " + station + " is not salvageable"; return false; }

            return true;
        }

        // Sum of the ingredient's cost across all crafted quality levels, since crafting one
        // item consumes the cost at every quality level from 1 up to its current quality.
        public static int Invested(Piece.Requirement req, int quality)
        {
            int total = 0;
            // Example: a cost of 10 at quality 1 and 5 per upgrade gives 10 + 5 + 5 = 20 invested
            // at quality 3.
            for (int q = 1; q <= quality; q++) total += req.GetAmount(q);
            return total;
        }

        // Best-case return fraction (the most recoverable ingredient). Floor/Ceiling are
        // what Crafting skill 0 and 100 give (interpolated in-between), SalvagingBonus is
        // added at Salvaging skill 100 (scaled by how trained Salvaging is). The result is
        // capped at full return (1).
        public static float BestCase(float craftingFactor, float salvagingFactor)
        {
            float c = UnityEngine.Mathf.Clamp01(craftingFactor);
            float s = UnityEngine.Mathf.Clamp01(salvagingFactor);
            // Example with defaults at Crafting 50 and Salvaging 100: Lerp(0.20, 0.70, 0.5) =
            // 0.45, plus 0.10 gives 0.55.
            float value = UnityEngine.Mathf.Lerp(SalvageConfig.Floor.Value, SalvageConfig.Ceiling.Value, c)
                        + SalvageConfig.SalvagingBonus.Value * s;
            // Clamped because Ceiling plus SalvagingBonus can exceed 1 with custom settings.
            return UnityEngine.Mathf.Clamp01(value);
        }

        // One roll for this salvage: somewhere between (best case minus jitter) and the
        // best case, evenly spread. Rolled once per salvage, then every ingredient's
        // own weight scales it down from there, so a weight of 0.7 always returns 70%
        // of whatever this roll handed the most recoverable ingredient.
        public static float Roll(float craftingFactor, float salvagingFactor, System.Random rng)
        {
            float best = BestCase(craftingFactor, salvagingFactor);
            float low = UnityEngine.Mathf.Max(0f, best - SalvageConfig.Jitter.Value);
            // NextDouble is in [0, 1), so the result reaches low but never quite best.
            return UnityEngine.Mathf.Lerp(low, best, (float)rng.NextDouble());
        }

        public static SalvageOutcome Compute(Recipe r, int quality, float craftingFactor, float salvagingFactor, System.Random rng)
        {
            var outcome = new SalvageOutcome();
            outcome.BestCase = BestCase(craftingFactor, salvagingFactor);
            outcome.Roll = Roll(craftingFactor, salvagingFactor, rng);

            int maxQuality = Math.Max(1, r.m_item.m_itemData.m_shared.m_maxQuality);
            quality = UnityEngine.Mathf.Clamp(quality, 1, maxQuality);

            if (r.m_resources == null) return outcome;

            foreach (Piece.Requirement req in r.m_resources)
            {
                if (req == null || req.m_resItem == null) continue;

                var line = new SalvageLine
                {
                    Ingredient = req.m_resItem.gameObject.name,
                    Name = req.m_resItem.m_itemData.m_shared.m_name,
                    Invested = Invested(req, quality),
                };
                // Added before the skip checks so skipped ingredients still appear with a reason.
                outcome.Lines.Add(line);

                if (!req.m_recover) { line.Skipped = "game marks it not recoverable"; continue; }
                if (IsNeverReturned(line.Ingredient)) { line.Skipped = "never returned (mold or upgrade token)"; continue; }
                if (line.Invested <= 0) { line.Skipped = "none invested"; continue; }

                // Always-returned ingredients and full-return items: exactly what was invested.
                if (IngredientWeights.IsAlways(line.Ingredient) || FullReturn.Contains(r.m_item.gameObject.name))
                {
                    line.Always = true;
                    line.Weight = 1.0f;
                    line.Expected = line.Invested;
                    line.Amount = line.Invested;
                    continue;
                }

                line.Weight = IngredientWeights.Get(line.Ingredient);
                // Every ingredient gets the same roll, scaled by how recoverable its
                // class is (IngredientWeights): a weight of 0.7 always returns 70% of
                // what the roll handed the most recoverable ingredient.
                line.Expected = line.Invested * outcome.Roll * line.Weight;
                // Whole part is a guaranteed return; the fractional remainder is a roll,
                // so a larger investment at the same Weight gives a proportionally
                // larger fractional chance of one more.
                int whole = (int)Math.Floor(line.Expected);
                float frac = line.Expected - whole;
                // Continuing 6.5: always 6, plus 1 more with 50% chance.
                int amount = whole + (rng.NextDouble() < frac ? 1 : 0);
                // Capped so a weight of 1 and a roll near 1 never return more than was invested.
                line.Amount = Math.Min(amount, line.Invested);
            }

            // Every salvage returns at least one material, guaranteed: the highest-weight
            // ingredient (ties broken towards the larger investment), so it always
            // returns real value instead of relying on a roll.
            SalvageLine pick = null;
            foreach (SalvageLine l in outcome.Lines)
            {
                // Always-returned lines keep weight 1 and can be picked here, but already return
                // Invested, which is at least 1, so the floor never changes them.
                if (l.Skipped != null) continue;
                if (pick == null || l.Weight > pick.Weight || (l.Weight == pick.Weight && l.Invested > pick.Invested)) pick = l;
            }
            // The floor applies only when the roll gave nothing; an amount already of 1 or more is
            // not marked Guaranteed.
            if (pick != null && pick.Amount < 1) { pick.Amount = 1; pick.Guaranteed = true; }

            return outcome;
        }
    }
}
