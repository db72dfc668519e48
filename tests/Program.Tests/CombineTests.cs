/*
 * Checks the mod's combining of items on the combine grid: refusing modded items, repairing two
 * items of one type and raising their quality, and locking the result slot when the inputs do not
 * match or an unworn item already sits at its quality cap. Each test builds a new grid bound to
 * the player's XUi, and the two localized messages are read back from the player's last tooltip.
 */
using Xunit;

public class CombineTests : ModTest
{
    private readonly XUiC_CombineGrid grid;

    public CombineTests()
    {
        Localization.dictionary["xuiRemoveModsFirst"] = "Remove the mods first.";
        Localization.dictionary["ttCombineLimitExceeded"] = "Combine limit is quality {0}.";
        grid = new XUiC_CombineGrid { xui = player.playerUI.xui };
        grid.Init();
    }

    /// <summary>
    /// Registers item type 20 by default with 100 uses, so every worn amount below is out of 100.
    /// </summary>
    private static ItemStack Axe(int quality, float useTimes, int type = 20)
    {
        Item(type, "meleeToolAxe" + type, 100);
        return new ItemStack(new ItemValue(type) { Quality = (ushort)quality, UseTimes = useTimes }, 1);
    }

    /// <summary>
    /// A Modifications array holding one item is enough for the item to count as modded.
    /// </summary>
    private static ItemStack Modded(ItemStack stack)
    {
        stack.itemValue.Modifications = new[] { new ItemValue(21) };
        return stack;
    }

    [Fact]
    public void ModdedItemIsRefusedWhenAdded()
    {
        ItemStack axe = Modded(Axe(2, 0f));

        Assert.False(grid.TryAddItemToSlot(axe.itemValue.ItemClass, axe));

        Assert.True(grid.merge1.ItemStack.IsEmpty() && grid.merge2.ItemStack.IsEmpty());
        Assert.Equal("Remove the mods first.", player.lastTooltip);
    }

    [Fact]
    public void TwoOfOneTypeRepairTheBetterAndRaiseQualityUpToTheTierCap()
    {
        grid.TryAddItemToSlot(null, Axe(2, 50f));
        grid.TryAddItemToSlot(null, Axe(1, 30f));

        ItemStack result = grid.result1.ItemStack;
        // The quality-2 axe is kept, and the other axe's 70 remaining uses (100 - 30) cover its 50
        // used, so its wear drops to 0.
        Assert.Equal((2, 0f), (result.itemValue.Quality, result.itemValue.UseTimes));
        Assert.False(grid.result1.HiddenLock);
        Assert.Same(result, grid.lastResult);
        Assert.Equal(2f, grid.experienceFromLastResult);

        // A crafting tier bonus of 2 on the axe's tag raises the cap, so the same pair now gives
        // quality 3.
        player.passiveEffects.Add((PassiveEffects.CraftingTier, FastTags<TagGroup.Global>.Parse("meleeToolAxe20"), 2f));
        grid.merge2.ItemStack = Axe(1, 30f);
        Assert.Equal(3, grid.result1.ItemStack.itemValue.Quality);

        grid.merge1.ItemStack = Axe(2, 100f);
        grid.merge2.ItemStack = Axe(1, 0f);
        // A fully worn axe (100 used) paired with an unused one is repaired exactly to 0.
        Assert.Equal((2, 0f), (grid.result1.ItemStack.itemValue.Quality, grid.result1.ItemStack.itemValue.UseTimes));
        Assert.Equal(100f, grid.experienceFromLastResult);
    }

    [Fact]
    public void MismatchedOrModdedInputsGiveALockedEmptyResultAndStay()
    {
        grid.TryAddItemToSlot(null, Axe(2, 50f));
        grid.TryAddItemToSlot(null, Axe(1, 30f));

        grid.merge2.ItemStack = Axe(1, 30f, 22);
        // A different item type gives an empty, hidden-locked result, and the mismatched input
        // stays in its slot.
        Assert.True(grid.result1.ItemStack.IsEmpty() && grid.result1.HiddenLock);
        Assert.Equal(22, grid.merge2.ItemStack.itemValue.type);

        grid.merge2.ItemStack = Modded(Axe(1, 30f));
        Assert.True(grid.result1.ItemStack.IsEmpty() && grid.result1.HiddenLock);
        Assert.False(grid.merge1.ItemStack.IsEmpty() || grid.merge2.ItemStack.IsEmpty());
        Assert.Equal("Remove the mods first.", player.lastTooltip);
    }

    [Fact]
    public void UnwornItemAtItsCapShowsTheCombineLimit()
    {
        grid.TryAddItemToSlot(null, Axe(1, 0f));
        grid.TryAddItemToSlot(null, Axe(1, 30f));

        // Both inputs are quality 1 and the first one is unworn, so combining gains nothing, and
        // the cap is shown as a tooltip.
        Assert.True(grid.result1.ItemStack.IsEmpty());
        Assert.Equal("Combine limit is quality 1.", player.lastTooltip);

        grid.merge1.ItemStack = Axe(1, 50f);
        Assert.False(grid.result1.ItemStack.IsEmpty());
        grid.merge1.ItemStack = Axe(1, 0f);
        Assert.True(grid.result1.ItemStack.IsEmpty() && grid.result1.HiddenLock);
        Assert.False(grid.merge1.ItemStack.IsEmpty() || grid.merge2.ItemStack.IsEmpty());
    }
}
