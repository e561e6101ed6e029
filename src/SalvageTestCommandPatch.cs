/*
 * Registers a console command that previews salvage returns for one item without changing any
 * inventory. It finds the recipe by the crafted item's prefab name and clamps the quality and both
 * skill inputs. It then calls SalvageEngine.Compute once per run with a shared Random and collects
 * totals, minimums and maximums per ingredient. Every output line goes to the console and is also
 * appended through Say to a text file in a configured or default folder. A single run prints each
 * line's expected and actual amount; more runs print averages and ranges.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MiviVan
{
    // Console command:  salvagetest <ItemPrefab> [quality] [crafting] [salvaging] [runs]
    //
    // This runs the same salvage logic the mod uses when an item is actually salvaged,
    // so it shows what that item would return at the chosen quality and skill levels.
    // Nothing in the game is changed.
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class SalvageTestCommandPatch
    {
        /// <summary>
        /// Runs after the terminal sets up its commands, adding salvagetest alongside them.
        /// </summary>
        private static void Postfix()
        {
            new Terminal.ConsoleCommand(
                "salvagetest",
                "[ItemPrefab] [quality] [craftingSkill 0-100] [salvagingSkill 0-100] [runs]: " +
                "preview what salvaging an item would return (no changes made)",
                args => Run(args));
        }

        // Shows the line on screen and appends it to a log file, so the result
        // can be read afterwards without scrolling the console.
        private static void Say(Terminal ctx, string text)
        {
            // The console line is added first, so the result still shows if writing the file
            // fails.
            ctx.AddString(text);

            try
            {
                string folder = SalvageConfig.TestLogFolder.Value;
                // An empty or unset config folder falls back to a MiviVan folder under the BepInEx
                // root.
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(Paths.BepInExRootPath, "MiviVan");
                }

                // Creates the folder if it is missing; the file is only ever appended to, as UTF-8
                // without a byte order mark.
                Directory.CreateDirectory(folder);
                File.AppendAllText(
                    Path.Combine(folder, "salvagetest-log.txt"),
                    text + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                // Any I/O error is logged as a warning, and the command carries on.
                Plugin.Log.LogWarning("Could not write salvagetest-log.txt: " + e.Message);
            }
        }

        private static string F(float v, string fmt = "0.00")
        {
            // Uses the invariant culture so decimals always use a point; for example, 0.5 gives
            // 0.50.
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            Terminal ctx = args.Context;
            if (ctx == null)
            {
                return;
            }

            // A blank line, a timestamp and the exact command, so each run can
            // be told apart in the log.
            Say(ctx, "");
            Say(ctx, "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "] " + args.FullLine);

            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null)
            {
                Say(ctx, "salvagetest: the game's item database is not loaded yet. Load into a world first.");
                return;
            }

            // args[0] is the command itself, so the item name is at index 1.
            if (args.Length < 2)
            {
                Say(ctx, "usage: salvagetest <ItemPrefab> [quality=1] [craftingSkill=50] [salvagingSkill=0] [runs=1]");
                return;
            }

            string prefab = args[1];
            // Quality is at least 1, crafting (default 50) and salvaging (default 0) are clamped
            // to 0 to 100, and runs (default 1) are clamped to 1 to 10000.
            int quality = Math.Max(1, args.TryParameterInt(2, 1));
            int crafting = Math.Max(0, Math.Min(100, args.TryParameterInt(3, 50)));
            int salvaging = Math.Max(0, Math.Min(100, args.TryParameterInt(4, 0)));
            int runs = Math.Max(1, Math.Min(10000, args.TryParameterInt(5, 1)));

            // The recipe is matched by its item's prefab name, ignoring case.
            Recipe recipe = ObjectDB.instance.m_recipes.Find(r =>
                r != null && r.m_item != null && string.Equals(r.m_item.gameObject.name, prefab, StringComparison.OrdinalIgnoreCase));

            // Find returns the first match, so the earliest recipe wins when several make the same
            // item.
            if (recipe == null)
            {
                Say(ctx, "salvagetest: no recipe found for item '" + prefab + "'. Use the prefab name, for example SwordBronze.");
                return;
            }

            string reason;
            if (!SalvageEngine.IsSalvageable(recipe, out reason))
            {
                Say(ctx, "salvagetest: " + recipe.m_item.gameObject.name + " cannot be salvaged (" + reason + ").");
                return;
            }

            // A quality above the item's max is lowered to it; a max below 1 counts as 1.
            int maxQuality = Math.Max(1, recipe.m_item.m_itemData.m_shared.m_maxQuality);
            if (quality > maxQuality)
            {
                quality = maxQuality;
            }

            // Skill levels become 0 to 1 factors; for example, crafting 50 gives 0.5.
            float craftingF = crafting / 100f;
            float salvageF = salvaging / 100f;
            string station = SalvageEngine.StationOf(recipe);

            int stationLevel = recipe.GetRequiredStationLevel(quality);

            Say(ctx, "--- " + recipe.m_item.gameObject.name + " quality " + quality + " (" + station + " level " + stationLevel + ") ---");
            Say(ctx, "Crafting " + crafting + ", Salvaging " + salvaging + ", best-case return " + F(SalvageEngine.BestCase(craftingF, salvageF) * 100f, "0") + "% of the top ingredient, runs: " + runs);

            // One Random is shared across all runs, so repeated runs give different rolls.
            System.Random rng = new System.Random();

            // Totals per ingredient over all the runs, plus a record of the overall result.
            Dictionary<string, long> totals = new Dictionary<string, long>();
            Dictionary<string, int> mins = new Dictionary<string, int>();
            Dictionary<string, int> maxs = new Dictionary<string, int>();
            List<SalvageLine> order = new List<SalvageLine>();
            float rollTotal = 0f;
            int floorHits = 0;

            for (int i = 0; i < runs; i++)
            {
                SalvageOutcome outcome = SalvageEngine.Compute(recipe, quality, craftingF, salvageF, rng);
                rollTotal += outcome.Roll;

                foreach (SalvageLine line in outcome.Lines)
                {
                    // The first run fixes the line order and seeds each ingredient's minimum at
                    // int.MaxValue and its maximum at 0, so its first amount replaces both.
                    if (i == 0)
                    {
                        order.Add(line);
                        totals[line.Ingredient] = 0;
                        mins[line.Ingredient] = int.MaxValue;
                        maxs[line.Ingredient] = 0;
                    }

                    totals[line.Ingredient] += line.Amount;
                    if (line.Amount < mins[line.Ingredient])
                    {
                        mins[line.Ingredient] = line.Amount;
                    }

                    if (line.Amount > maxs[line.Ingredient])
                    {
                        maxs[line.Ingredient] = line.Amount;
                    }

                    // Counted once for every guaranteed line in every run.
                    if (line.Guaranteed)
                    {
                        floorHits++;
                    }
                }
            }

            Say(ctx, "Average shared roll: " + F(rollTotal / runs, "0.00"));

            foreach (SalvageLine line in order)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(line.Ingredient).Append(": invested ").Append(line.Invested);

                if (line.Skipped != null)
                {
                    sb.Append(" -> not returned (").Append(line.Skipped).Append(")");
                }
                else
                {
                    // Lines marked Always show the word in place of a weight and return the whole
                    // investment.
                    sb.Append(", weight ").Append(line.Always ? "always" : F(line.Weight));

                    if (line.Always)
                    {
                        sb.Append(" -> returns all ").Append(line.Invested);
                    }
                    else if (runs == 1)
                    {
                        sb.Append(", expected ").Append(F(line.Expected)).Append(" -> returns ").Append(line.Amount);

                        if (line.Guaranteed)
                        {
                            sb.Append(" (guaranteed minimum)");
                        }
                    }
                    else
                    {
                        // Example: a total of 30 over 10 runs with 5 invested gives an average of
                        // 3.00, shown as 60% of invested.
                        float average = (float)totals[line.Ingredient] / runs;
                        sb.Append(" -> average ").Append(F(average)).Append(" (").Append(F(average / line.Invested * 100f, "0")).Append("% of invested), range ")
                            .Append(mins[line.Ingredient]).Append(" to ").Append(maxs[line.Ingredient]);
                    }
                }

                Say(ctx, sb.ToString());
            }

            // The guaranteed-minimum summary appears only for multiple runs with at least one
            // guaranteed line.
            if (runs > 1 && floorHits > 0)
            {
                Say(ctx, "The guaranteed minimum kicked in on " + floorHits + " of " + runs + " runs.");
            }
        }
    }
}
