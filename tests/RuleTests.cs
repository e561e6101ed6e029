/*
 * Tests the rule functions directly, without the console. Each test calls Start with any config it
 * needs, then builds or alters recipes and items in World. It then checks the result or the reason
 * string returned by SalvageEngine, and ScrapRules' answers.
 */
using System;
using System.Linq;
using MiviVan;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

// The rules the salvage jobs rest on: what is salvageable, what comes back, what may be scrapped.
public class RuleTests : HostTest
{
    /// <summary>
    /// First throws when no recipe makes the prefab, so a misspelt name fails the test rather than
    /// passing quietly.
    /// </summary>
    private static Recipe RecipeOf(string prefab) => World.Db.m_recipes.First(r => r.m_item.name == prefab);

    [Fact]
    public void Salvageable_checks_refuse_each_kind_of_recipe()
    {
        Start();
        string reason;
        Assert.True(SalvageEngine.IsSalvageable(RecipeOf("AxeFlint"), out reason));
        Recipe disabled = RecipeOf("ArmorLeatherChest");
        disabled.m_enabled = false;
        Assert.False(SalvageEngine.IsSalvageable(disabled, out reason));
        Assert.Equal("recipe disabled", reason);
        // Recipes with no station are refused by the item alone. The AxeEarly name is excluded, a
        // club that breaks and is destroyed is used up, and the bomb is refused without a checked
        // reason.
        Assert.False(SalvageEngine.IsSalvageable(World.Recipe(World.Item("AxeEarly", "Old axe", ItemType.OneHandedWeapon), null), out reason));
        Assert.StartsWith("excluded by design", reason);
        ItemDrop club = World.Item("ClubBurnt", "Burnt club", ItemType.OneHandedWeapon);
        club.m_itemData.m_shared.m_useDurability = club.m_itemData.m_shared.m_destroyBroken = true;
        Assert.False(SalvageEngine.IsSalvageable(World.Recipe(club, null), out reason));
        Assert.StartsWith("used up by design", reason);
        Assert.False(SalvageEngine.IsSalvageable(World.Recipe(World.Item("BombOoze", "Bomb", ItemType.OneHandedWeapon), null), out reason));
        // A helmet made at the cauldron is refused for the station, and the reason names that
        // station.
        Assert.False(SalvageEngine.IsSalvageable(World.Recipe(World.Item("Cap", "Cap", ItemType.Helmet), World.Station("piece_cauldron")), out reason));
        Assert.Equal("station piece_cauldron is not salvageable", reason);
        // A torch burns out, but it is a full-return item and stays salvageable.
        ItemDrop torch = World.Item("Torch", "Torch", ItemType.Torch);
        torch.m_itemData.m_shared.m_useDurability = torch.m_itemData.m_shared.m_destroyBroken = true;
        Assert.True(SalvageEngine.IsSalvageable(World.Recipe(torch, World.Workbench, ("Wood", 1, 1)), out reason));
    }

    [Fact]
    public void Best_case_follows_both_skills_and_is_capped_at_full_return()
    {
        Start((".cfg", "[Return]\nCeiling = 0.95\nSalvagingBonus = 0.5\nJitter = 0.2\n"));
        // With Ceiling 0.95, the 0.575 at Crafting 0.5 lies halfway between the 0.2 at Crafting 0
        // and the Ceiling. At both skills 1 the Salvaging bonus pushes the result past 1, so it is
        // capped at 1. Negative skill factors give the same 0.2 as zero.
        Assert.Equal(0.2f, SalvageEngine.BestCase(0f, 0f), 3);
        Assert.Equal(0.575f, SalvageEngine.BestCase(0.5f, 0f), 3);
        Assert.Equal(1f, SalvageEngine.BestCase(1f, 1f), 3);
        Assert.Equal(0.2f, SalvageEngine.BestCase(-3f, -1f), 3);
        var rng = new Random(7);
        for (int i = 0; i < 200; i++)
        {
            // All 200 rolls fall between 0.375 and 0.575, which is the 0.575 best case minus at
            // most the 0.2 Jitter. So the jitter only lowers a roll and never raises it.
            float roll = SalvageEngine.Roll(0.5f, 0f, rng);
            Assert.InRange(roll, 0.375f, 0.575f);
        }
    }

    [Fact]
    public void Roll_returns_whole_parts_and_guarantees_the_top_ingredient()
    {
        Start((".cfg", "[Return]\nJitter = 0\n"));
        // Crafting 0: a roll of 0.2; Bronze (weight 1) invested 8 expects 1.6, the rest below one.
        SalvageOutcome o = SalvageEngine.Compute(RecipeOf("SwordBronze"), 1, 0f, 0f, new Random(1));
        SalvageLine bronze = o.Lines.Single(l => l.Ingredient == "Bronze");
        // Whole items only: Bronze's 0.6 fraction decides between 1 and 2. Bronze is the top
        // ingredient but not marked Guaranteed, since 1.6 already gives at least one.
        Assert.InRange(bronze.Amount, 1, 2);
        Assert.False(bronze.Guaranteed);
        // Two equal weights: the larger investment (Flint 6 over Wood 4) is the guaranteed one.
        SalvageOutcome axe = SalvageEngine.Compute(RecipeOf("AxeFlint"), 1, 0f, 0f, new Random(1));
        SalvageLine flint = axe.Lines.Single(l => l.Ingredient == "Flint");
        Assert.Equal(1, flint.Amount);
        Assert.True(flint.Guaranteed);
        Assert.False(axe.Lines.Single(l => l.Ingredient == "Wood").Guaranteed);
        // The preview marks the same line, and never shows less than the guaranteed one.
        SalvageOutcome preview = SalvageEngine.Preview(RecipeOf("AxeFlint"), 1, 0f, 0f);
        SalvageLine shown = preview.Lines.Single(l => l.Guaranteed);
        Assert.Equal("Flint", shown.Ingredient);
        // The preview shows the guaranteed Flint with a maximum of one whole item, while its
        // minimum stays a fraction below one.
        Assert.Equal(1f, shown.MaxAmount);
        Assert.True(shown.MinAmount < 1f);
    }

    [Fact]
    public void Unrecoverable_ingredients_are_skipped_and_always_or_full_return_give_everything()
    {
        Start((".weights.txt", "Wood = always\n"));
        World.Item("MoldSword", "Mold", ItemType.Material);
        Recipe sword = RecipeOf("SwordBronze");
        // MoldSword is added as a requirement with default amounts, and LeatherScraps loses its
        // game recover flag. Both must show up as skipped lines with their own reasons.
        sword.m_resources = sword.m_resources.Append(new Piece.Requirement { m_resItem = World.Db.GetItemPrefab("MoldSword").GetComponent<ItemDrop>() }).ToArray();
        sword.m_resources.First(r => r.m_resItem.name == "LeatherScraps").m_recover = false;
        SalvageOutcome o = SalvageEngine.Compute(sword, 3, 0.5f, 0f, new Random(3));
        Assert.Equal("game marks it not recoverable", o.Lines.Single(l => l.Ingredient == "LeatherScraps").Skipped);
        Assert.StartsWith("never returned", o.Lines.Single(l => l.Ingredient == "MoldSword").Skipped);
        SalvageLine wood = o.Lines.Single(l => l.Ingredient == "Wood");
        Assert.True(wood.Always);
        Assert.Equal(2, wood.Amount);
        // Compute keeps the skipped lines, but the preview leaves them out and puts the "always"
        // Wood ahead of Bronze.
        Assert.Equal(new[] { "Wood", "Bronze" }, SalvageEngine.Preview(sword, 3, 0.5f, 0f).Lines.Select(l => l.Ingredient));

        // The Torch recipe needs 3 Flint plus 2 per level past the first. At quality 2 that is 3 +
        // 2 = 5, and a torch is a full-return item, so every line gives all 5 even at Crafting 0.
        Recipe torch = World.Recipe(World.Item("Torch", "Torch", ItemType.Torch, 1, 2), World.Workbench, ("Flint", 3, 2));
        Assert.All(SalvageEngine.Compute(torch, 2, 0f, 0f, new Random(5)).Lines, l => Assert.Equal(5, l.Amount));
    }

    [Fact]
    public void Scrap_rules_read_blacklist_types_and_conversion_tables()
    {
        // Blacklist has a wildcard and an exact name, and ScrapTypes has an unknown type.
        // HeadTable has one good entry, one naming an unknown result, one with no "=" and one with
        // an amount that is not a number.
        Start((".cfg", "[Scrap]\nBlacklist = Gem*, AxeFlint\nScrapTypes = Trophy, Material, Trinket, Bogus\n" +
            "HeadTable = TrophyBoar=BoneFragments:3, TrophyDeer=Nowhere:2, Broken, TrophyNeck=Wood:zero\nLogTable = RoundLog=Wood:4\n"));
        World.Item("GemRed", "Red gem", ItemType.Material);
        World.Item("RoundLog", "Core wood", ItemType.Material, 50);
        World.Item("Necklace", "Necklace", ItemType.Trinket);
        // "Gem*" catches GemRed and the exact name catches AxeFlint. Wood passes until it is
        // marked a quest item, and then the blacklist catches it too.
        Assert.True(ScrapRules.IsBlacklisted(World.Give("GemRed")));
        Assert.True(ScrapRules.IsBlacklisted(World.Give("AxeFlint")));
        ItemDrop.ItemData quest = World.Give("Wood");
        Assert.False(ScrapRules.IsBlacklisted(quest));
        Assert.True(ScrapRules.CanScrap(quest));
        quest.m_shared.m_questItem = true;
        Assert.True(ScrapRules.IsBlacklisted(quest));
        Assert.False(ScrapRules.CanScrap(World.Give("Necklace")));
        // Chest armour is not among the listed ScrapTypes, so it cannot be scrapped.
        Assert.False(ScrapRules.CanScrap(World.Give("ArmorLeatherChest")));
        Assert.Contains("unknown item type in ScrapTypes: Bogus", Log.ToString());

        Assert.True(ScrapRules.TryHead(World.Give("TrophyBoar"), out string given, out int amount));
        Assert.Equal(("BoneFragments", 3), (given, amount));
        // TryHead also reads LogTable entries, so RoundLog converts to 4 Wood by the same call.
        Assert.True(ScrapRules.TryHead(World.Give("RoundLog"), out given, out amount));
        Assert.Equal(("Wood", 4), (given, amount));
        Assert.Contains("could not read conversion table entry (HeadTable or LogTable): Broken", Log.ToString());
        Assert.Contains("entry (HeadTable or LogTable): TrophyNeck=Wood:zero", Log.ToString());
        World.Item("TrophyDeer", "Deer trophy", ItemType.Trophy);
        // An entry whose result names no item gives no conversion, even for a trophy that exists.
        Assert.False(ScrapRules.TryHead(World.Give("TrophyDeer"), out given, out amount));
    }
}
