/*
 * Tests the research-paper buy button on a skill entry loaded from Config/XUi/windows.xml. The
 * constructor gives the player a perk at level 1 with a maximum of 5 and 30 blank papers in bag
 * slot 3. It then opens the entry and binds it to that perk's class, so btnBuy presses and hovers
 * act on that perk. Tests check the perk level, papers left, the researchPoints custom variable
 * and the tooltip text.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using _nordaLin.UI;
using Xunit;

public class ResearchTests : ModTest
{
    private readonly ProgressionValue perk = new ProgressionValue
    {
        ProgressionClass = new ProgressionClass { Name = "perkMiner69r", MaxLevel = 5, IsPerk = true }, Level = 1
    };
    private readonly XUiController btnBuy;

    public ResearchTests()
    {
        player.Progression.values["perkMiner69r"] = perk;
        Papers(30);
        // Uses the first rect element under the root of the shipped windows.xml, so the test reads
        // the real layout file copied to the output folder.
        XElement view = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Config/XUi/windows.xml")).Root.Element("rect");
        XUiC_SkillCraftingInfoEntry_Research entry = (XUiC_SkillCraftingInfoEntry_Research)player.playerUI.xui.CreateAndOpen(view);
        entry.Data = new ProgressionClass.DisplayData { ProgressionClass = perk.ProgressionClass };
        btnBuy = entry.GetChildById("btnBuy");
    }

    private void Papers(int count) => player.bag.items[3] = Stack(Item(80, "researchPaperBlank"), count);

    private int PapersHeld => player.bag.items.Where(s => s.itemValue.type == 80).Sum(s => s.count);

    [Fact]
    public void BuyingSpendsPaperForTheNextLevelOnlyWhenAffordableAndBelowMax()
    {
        // Worked numbers: level 1 costs 10 papers, so 30 becomes 20 and the level becomes 2. With
        // only 5 papers the press changes nothing, and at level 5, the maximum, no paper is spent.
        btnBuy.Pressed(0);
        Assert.Equal((2, 20), (perk.Level, PapersHeld));
        Assert.Equal(20f, player.Buffs.GetCustomVar("researchPoints"));

        Papers(5);
        btnBuy.Pressed(0);
        Assert.Equal((2, 5), (perk.Level, PapersHeld));

        Papers(30);
        perk.Level = 5;
        btnBuy.Pressed(0);
        Assert.Equal((5, 30), (perk.Level, PapersHeld));
    }

    [Fact]
    public void HoveringBuyShowsThePriceAndHoveringOutClearsIt()
    {
        btnBuy.Hovered(true);
        // Cost, papers held and papers left are each on their own line; the leftover count is
        // wrapped in a [00FF00] colour tag.
        Assert.Equal("Buy with researchPaperBlank\nCost: 10\nYou have: 30\nLeft after buy: [00FF00]20[-]", player.playerUI.xui.currentToolTip.ToolTip);

        btnBuy.Hovered(false);
        Assert.Equal("", player.playerUI.xui.currentToolTip.ToolTip);
    }

    [Fact]
    public void PriceGrowsWithTheLevelAtTheClassRate()
    {
        // Raising MaxLevel to 20 keeps level 4 buyable, and its cost of 15, against 10 at level 1,
        // shows the price depends on the level.
        perk.ProgressionClass.MaxLevel = 20;
        perk.Level = 4;

        btnBuy.Hovered(true);

        Assert.Contains("Cost: 15\n", player.playerUI.xui.currentToolTip.ToolTip);
    }
}
