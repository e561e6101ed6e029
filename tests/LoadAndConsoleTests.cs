/*
 * Tests the plug-in's load and its console side. Start brings the plug-in up, optionally after
 * seeding files named by their suffix (.cfg, .weights.txt). Run sends one console line and returns
 * what was shown. Log and ConfigFile expose what the load logged and wrote. Each test starts from
 * its own Start call, so config seeded for one test does not reach another.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using MiviVan;
using Xunit;

// Jobs 1 and 10 to 13: the load, the two console commands, the skill and the weights file.
public class LoadAndConsoleTests : HostTest
{
    [Fact]
    public void Load_binds_every_section_patches_and_unpatches_on_destroy()
    {
        Start();
        string log = Log.ToString();
        Assert.Contains("Patched: InventoryGui.Awake", log);
        Assert.Contains("Patched: Terminal.InitTerminal", log);
        Assert.Contains("FenraNor 0.1.4 loaded.", log);
        string cfg = File.ReadAllText(ConfigFile(".cfg"));
        foreach (string section in new[] { "Developer", "Return", "Skill", "Display", "Scrap", "Sort" })
            Assert.Contains("[" + section + "]", cfg);

        // Destroying the plug-in component must remove every Harmony patch owned by its GUID, not
        // just stop using them.
        UnityEngine.Object.Destroy(Plugin);
        Assert.False(Patched());
    }

    /// <summary>
    /// Walks every method patched in the process and counts only patches whose owner is the
    /// plug-in's GUID, so patches from other Harmony owners make no difference.
    /// </summary>
    private static bool Patched() => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(MiviVan.Plugin.PluginGuid));

    [Fact]
    public void ModEnabled_off_patches_nothing()
    {
        Start((".cfg", "[Developer]\nModEnabled = false\n"));
        Assert.Contains("is switched off (Developer > ModEnabled = false)", Log.ToString());
        Assert.DoesNotContain("Patched:", Log.ToString());
        Assert.False(Patched());
        // With the mod switched off the salvagetest command is never registered, so the stub
        // terminal answers with its unknown-command line.
        Assert.Equal("Unknown command: salvagetest", Run("salvagetest SwordBronze"));
    }

    [Fact]
    public void Salvagetest_refuses_bad_input()
    {
        Start();
        // A consumable with a real workbench recipe makes the third call get past the recipe
        // lookup and fail on the item type instead.
        World.Recipe(World.Item("MeadBase", "Mead base", ItemDrop.ItemData.ItemType.Consumable), World.Workbench, ("Wood", 1, 1));
        Assert.Contains("usage: salvagetest <ItemPrefab>", Run("salvagetest"));
        Assert.Contains("no recipe found for item 'Nothing'", Run("salvagetest Nothing"));
        // The lower-case "meadbase" still finds the item, and the reply names it by its prefab
        // name, MeadBase.
        Assert.Contains("MeadBase cannot be salvaged (item type Consumable is not salvageable)", Run("salvagetest meadbase"));
    }

    [Fact]
    public void Salvagetest_single_run_shows_the_roll_and_writes_the_log_file()
    {
        Start((".cfg", "[Developer]\nTestLogFolder = " + Path.Combine(Root, "logs") + "\n"));
        // Quality 9 becomes 4 and the best case becomes 80%. The Bronze regex allows 14 to 16: 20
        // invested x weight 1 x 0.80 gives 16 at most, and the roll can land lower.
        string shown = Run("salvagetest SwordBronze 9 100 100");
        // Quality is clamped to the item's 4; Crafting 100 and Salvaging 100 give 0.70 + 0.10.
        Assert.Contains("--- SwordBronze quality 4 (forge level 4) ---", shown);
        Assert.Contains("best-case return 80% of the top ingredient, runs: 1", shown);
        Assert.Matches(@"Bronze: invested 20, weight 1\.00, expected 1[4-6]\.\d\d -> returns 1[4-6]", shown);
        Assert.Contains("Wood: invested 2, weight 0.30", shown);
        // What the console showed and what went to the TestLogFolder file must match once both are
        // trimmed.
        Assert.Equal(shown.Trim(), File.ReadAllText(Path.Combine(Root, "logs", "salvagetest-log.txt")).Trim());
    }

    [Fact]
    public void Salvagetest_many_runs_averages_and_counts_the_guaranteed_minimum()
    {
        Start();
        // AxeFlint at quality 1 with both skills at 0, rolled 50 times instead of once.
        string shown = Run("salvagetest AxeFlint 1 0 0 50");
        // At Crafting 0 each ingredient expects 6 x 0.15 x 0.30 at most: below one, so the floor keeps
        // one Flint coming back on most runs.
        Assert.Matches(@"Flint: invested 6, weight 0\.30 -> average 1\.\d\d \(\d+% of invested\), range 1 to [12]", shown);
        // Only the wording is checked, not the count, because how often the floor is needed
        // depends on the random rolls.
        Assert.Matches(@"The guaranteed minimum kicked in on \d+ of 50 runs\.", shown);
        // Without TestLogFolder the log is written under BepInEx/MiviVan beneath Root, and its
        // entries start with a bracketed timestamp that begins with the year.
        Assert.Contains("[" + System.DateTime.Now.Year, File.ReadAllText(Path.Combine(Root, "BepInEx", "MiviVan", "salvagetest-log.txt")));
    }

    [Fact]
    public void Salvageskill_shows_sets_and_clamps_the_level()
    {
        Start();
        // The level is shown with one decimal, and Factor on the last line turns the level clamped
        // from 150 to 100 into exactly 1.
        Assert.Equal("Salvaging skill level: 0.0", Run("salvageskill"));
        Assert.StartsWith("Salvaging skill set to 60.", Run("salvageskill 60"));
        Assert.Equal("Salvaging skill level: 60.0", Run("salvageskill"));
        Assert.StartsWith("Salvaging skill set to 100.", Run("salvageskill 150"));
        Assert.Equal(1f, SalvagingSkill.Factor(World.Player));
    }

    [Fact]
    public void Salvaging_skill_gains_the_configured_experience_and_raises_the_return()
    {
        Start((".cfg", "[Skill]\nSalvagingXpPerSalvage = 6\n"));
        // The best case is read before Gain because Factor follows the player's live skill level.
        float before = SalvageEngine.BestCase(0.5f, SalvagingSkill.Factor(World.Player));
        SalvagingSkill.Gain(World.Player);
        // 6 experience: one point to level 1, two to level 2, three to level 3.
        Assert.Equal(3f, World.Player.GetSkillLevel(SalvagingSkill.Type));
        Assert.True(SalvageEngine.BestCase(0.5f, SalvagingSkill.Factor(World.Player)) > before);
    }

    [Fact]
    public void Weights_template_is_written_from_the_recipes()
    {
        Start();
        Run("salvagetest AxeFlint");
        string[] lines = File.ReadAllLines(ConfigFile(".weights.txt"));
        Assert.StartsWith("# FenraNor: ingredient weights.", lines[0]);
        // Highest weight first, under tier headers; only recoverable ingredients of salvageable recipes.
        var entries = lines.Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray();
        // Bronze comes first at weight 1.00. The four ingredients tied at 0.30 follow in name
        // order.
        Assert.Equal(new[] { "Bronze = 1.00", "DeerHide = 0.30", "Flint = 0.30", "LeatherScraps = 0.30", "Wood = 0.30" }, entries);
        Assert.Contains("# Metal bars", lines);
    }

    [Fact]
    public void Edited_weights_file_overrides_the_tiers()
    {
        // The file holds a comment line, a trailing comment after "always", values above 1 and
        // below 0, a word that is not a number, and a line with no name. Flint's 1.4 is held to 1
        // and Bronze's -2 to 0. LeatherScraps' "lots" is not read, so it keeps its tier weight of
        // 0.3.
        Start((".weights.txt", "# my weights\nWood = always # keep all wood\nFlint = 1.4\nBronze = -2\nLeatherScraps = lots\n= 0.5\n"));
        Assert.True(IngredientWeights.IsAlways("Wood"));
        Assert.Equal(1f, IngredientWeights.Get("Flint"));
        Assert.Equal(0f, IngredientWeights.Get("Bronze"));
        Assert.Equal(0.3f, IngredientWeights.Get("LeatherScraps"));
        // "always" overrides the roll: all 4 invested Wood comes back.
        Assert.Contains("Wood: invested 4, weight always -> returns all 4", Run("salvagetest AxeFlint"));
    }
}
