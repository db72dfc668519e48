/*
 * Exercises the mod's rain-catcher behaviour using a dew-collector block registered at block id 8
 * and its tile entity placed at the origin. Each test changes block properties between steps, then
 * checks what one update cycle produces, how mods wear, and what the collector's grids, slots and
 * window show. The field initialisers and constructor run again for every test, giving it a new
 * block, tile entity and item classes and resetting the world clock to 500, so a property set in
 * one test does not carry into another.
 */
using System.Linq;
using System.Xml.Linq;
using UnityEngine;
using Xunit;

public class CollectorTests : ModTest
{
    private readonly Vector3i pos = new Vector3i(0, 0, 0);
    /// <summary>
    /// Item ids 70 to 73 go into the shared item list, and the two mods get 100 uses each, so wear
    /// and durability fill are measured out of 100.
    /// </summary>
    private readonly ItemClass water = Item(70, "drinkJarRiverWater"), boiled = Item(71, "drinkJarBoiledWater");
    private readonly ItemClass filter = Item(72, "modFilter", 100), tarp = Item(73, "modTarp", 100);
    private readonly BlockDewCollector block = new BlockDewCollector
    {
        blockName = "rainCatcher", ConvertToItem = "drinkJarRiverWater", ModdedConvertToItem = "drinkJarBoiledWater"
    };
    private readonly TileEntityDewCollector te;

    public CollectorTests()
    {
        Block.list[8] = block;
        // Two output slots and three mod slots, each a separate empty clone, so a write to one
        // slot never appears in another.
        te = new TileEntityDewCollector { blockValue = new BlockValue(8), worldPos = pos, items = Empties(2), modSlots = Empties(3) };
        world.SetBlockRPC(0, pos, te.blockValue);
        world.tileEntities[pos] = te;
        world.worldTime = 500;
    }

    private static ItemStack[] Empties(int count) => Enumerable.Range(0, count).Select(_ => ItemStack.Empty.Clone()).ToArray();

    private void Set(string name, string value) => block.Properties.Values[name] = value;

    /// <summary>
    /// Clears both output slots first so that each call measures a single update cycle from an
    /// empty start, then returns the first slot, where that cycle's item is expected.
    /// </summary>
    private ItemStack Produced()
    {
        te.items = Empties(2);
        te.HandleUpdate(world);
        return te.items[0];
    }

    private T Open<T>(string xml) where T : XUiController => (T)player.playerUI.xui.CreateAndOpen(XElement.Parse(xml));

    /// <summary>
    /// The value stays null when no handler recognises the binding name.
    /// </summary>
    private string Binding(XUiC_ItemStack slot, string name)
    {
        string value = null;
        slot.GetBindingValueInternal(ref value, name);
        return value;
    }

    [Fact]
    public void EmptyCollectorShowsTheBlocksActivationKey()
    {
        Localization.dictionary["rainCatcher"] = "Rain Catcher";
        Localization.dictionary["dewCollectorEmpty"] = "Empty {1}";
        Localization.dictionary["pcEmpty"] = "{0} to open the {1}";
        player.playerInput.Activate.Binding = "[E]";

        // With no activation-key property, the text comes from dewCollectorEmpty with the
        // localized block name as {1}; once UI_ActivationEmptyKey points to pcEmpty, {0} becomes
        // the Activate binding, giving "[E] to open the Rain Catcher".
        Assert.Equal("Empty Rain Catcher", block.GetActivationText(world, te.blockValue, 0, pos, player));
        Set("UI_ActivationEmptyKey", "pcEmpty");
        Assert.Equal("[E] to open the Rain Catcher", block.GetActivationText(world, te.blockValue, 0, pos, player));
    }

    [Fact]
    public void UpdateRunsOnlyWithTheRequiredUsableMods()
    {
        Set("PR_RequireAllMods", "modFilter,modTarp");
        te.modSlots[0] = Stack(filter);
        // Only one of the two required mods is present, so the cycle yields nothing, marks the
        // collector blocked and stamps both time fields with the current world time of 500.
        Assert.True(Produced().IsEmpty());
        Assert.True(te.isBlocked);
        Assert.Equal((500UL, 500UL), (te.worldTimeTouched, te.lastWorldTime));

        te.modSlots[1] = Stack(tarp);
        // With both mods present, the output is the modded item, boiled water, not river water.
        Assert.Equal(boiled.Id, Produced().itemValue.type);

        block.Properties.Values.Remove("PR_RequireAllMods");
        Set("PR_RequireAnyOfMods", "modTarp");
        // A UseTimes of 100 equals the tarp's MaxUseTimes, so the worn-out tarp does not count as
        // present for PR_RequireAnyOfMods.
        te.modSlots[1].itemValue.UseTimes = 100;
        Assert.True(Produced().IsEmpty());

        block.Properties.Values.Remove("PR_RequireAnyOfMods");
        // PR_RequireAny takes its list from UI_RequiredMods: the worn tarp alone gives nothing,
        // while the filter in slot 0 lets the cycle produce.
        Set("PR_RequireAny", "true");
        Set("UI_RequiredMods", "modTarp");
        Assert.True(Produced().IsEmpty());
        Set("UI_RequiredMods", "modFilter");
        Assert.False(Produced().IsEmpty());
    }

    [Fact]
    public void IgnoreSkyMakesTheSkyCheckFalse()
    {
        world.SetBlockRPC(0, new Vector3i(0, 1, 0), new BlockValue(8));
        Set("PR_IgnoreSky", "true");

        // Even with a block placed straight above the collector, PR_IgnoreSky makes the check
        // return false.
        Assert.False(te.HandleSkyCheck());
    }

    [Fact]
    public void ModGridSlotsShowTheirModsDurability()
    {
        XUiC_DewCollectorModGrid grid = Open<XUiC_DewCollectorModGrid>(
            "<grid controller='XUiC_DewCollectorModGrid'><slot controller='XUiC_RequiredItemStack'/><slot controller='XUiC_RequiredItemStack'/></grid>");
        te.modSlots[0] = Stack(filter);
        te.modSlots[0].itemValue.UseTimes = 30;

        grid.SetTileEntity(te);

        // The filter has used 30 of its 100 uses, so its fill is 1 - 30/100 = 0.7; the empty
        // second slot reports no durability and a fill of 0.
        Assert.Equal(("True", "0.7"), (Binding(grid.itemControllers[0], "hasdurability"), Binding(grid.itemControllers[0], "durabilityfill")));
        Assert.Equal(("False", "0"), (Binding(grid.itemControllers[1], "hasdurability"), Binding(grid.itemControllers[1], "durabilityfill")));
    }

    [Fact]
    public void ModGridSlotsRequireTheListedModsInOrder()
    {
        Set("UI_RequiredMods", "modFilter,modTarp");
        XUiC_DewCollectorModGrid grid = Open<XUiC_DewCollectorModGrid>("<grid controller='XUiC_DewCollectorModGrid'>" +
            "<slot controller='XUiC_RequiredItemStack'/><slot controller='XUiC_RequiredItemStack'/><slot controller='XUiC_RequiredItemStack'/></grid>");
        XUiC_RequiredItemStack[] slots = grid.itemControllers.Cast<XUiC_RequiredItemStack>().ToArray();
        slots[2].RequiredItemClass = water;
        slots[2].RequiredItemOnly = true;

        grid.SetTileEntity(te);
        // Listed mods map to slots by position and are exclusive by default; the third slot,
        // beyond the list, loses the water requirement that was set on it before the call.
        Assert.Equal(new[] { (filter, true), (tarp, true), (null, false) }, slots.Select(s => (s.RequiredItemClass, s.RequiredItemOnly)));

        Set("UI_RequiredModsOnly", "false");
        grid.SetTileEntity(te);
        // With UI_RequiredModsOnly set to false, a slot keeps its required class but no longer
        // accepts that class alone.
        Assert.False(slots[0].RequiredItemOnly);

        block.Properties.Values.Remove("UI_RequiredMods");
        grid.SetTileEntity(te);
        Assert.All(slots, s => Assert.Equal((null, false), (s.RequiredItemClass, s.RequiredItemOnly)));
    }

    [Fact]
    public void EachFilledOutputSlotWearsTheDrivingMod()
    {
        Set("PR_DurabilityPerCycle", "5");
        te.modSlots[0] = Stack(filter);
        Produced();
        // One cycle fills one output slot, so the filter takes exactly the 5 uses set by
        // PR_DurabilityPerCycle.
        Assert.Equal(5f, te.modSlots[0].itemValue.UseTimes);

        te.modSlots[0].itemValue.UseTimes = 98;
        Produced();
        // 98 + 5 goes past the filter's 100 uses, so the filter breaks and its slot empties.
        Assert.True(te.modSlots[0].IsEmpty());

        filter.Properties.Values["DegradationBreaksAfter"] = "false";
        te.modSlots[0] = Stack(filter);
        te.modSlots[0].itemValue.UseTimes = 98;
        Produced();
        // With DegradationBreaksAfter set to false, the same overshoot is clamped at 100 and the
        // filter stays in its slot.
        Assert.Equal(100f, te.modSlots[0].itemValue.UseTimes);

        Set("PR_DurabilityFallbackConsume", "true");
        te.modSlots[0] = Stack(Item(74, "modCloth"), 3);
        Produced();
        // modCloth is registered with no uses, so with PR_DurabilityFallbackConsume one item of
        // the stack of 3 is consumed instead, leaving 2.
        Assert.Equal(2, te.modSlots[0].count);
    }

    [Fact]
    public void OutputSlotsRequireTheItemAndTakeTheFillSpriteAndColours()
    {
        Set("UI_RequiredItem", "drinkJarRiverWater");
        Set("UI_FillSprite", "ui_game_symbol_water");
        Set("UI_StandardFillColor", "#00FF00");
        Set("UI_ModdedFillColor", "gold");
        string slot = "<slot controller='XUiC_DewCollectorStack'><sprite name='fillIcon'/></slot>";
        XUiC_DewCollectorContainer container = Open<XUiC_DewCollectorContainer>("<grid controller='XUiC_DewCollectorContainer'>" + slot + slot + "</grid>");
        XUiC_DewCollectorStack[] stacks = container.itemControllers.Cast<XUiC_DewCollectorStack>().ToArray();

        container.SetSlots(te, te.items);
        // UI_RequiredItem makes river water the only item allowed in every output slot.
        Assert.All(stacks, s => Assert.Equal((water, true), (s.RequiredItemClass, s.RequiredItemOnly)));
        Assert.Equal("ui_game_symbol_water", stacks[0].fillIcon.SpriteName);
        // "#00FF00" parses to pure green at full alpha, which is used while the collector makes
        // its standard item.
        Assert.Equal(new Color(0f, 1f, 0f, 1f), stacks[0].currentFillColor);

        te.IsModdedConvertItem = true;
        container.SetItemInSlot(1, Stack(boiled), true);
        // Once IsModdedConvertItem is set, a filled slot takes UI_ModdedFillColor, and the named
        // colour gold becomes (1, 215/255, 0, 1).
        Assert.Equal(new Color(1f, 215f / 255f, 0f, 1f), stacks[1].currentFillColor);
    }

    [Fact]
    public void CustomTitleHeadsTheWindowGroupAndNamesTheWindow()
    {
        Set("UI_Title", "Rain Catcher");
        XUiC_DewCollectorWindowGroup group = new XUiC_DewCollectorWindowGroup { nonPagingHeaderWindow = new XUiC_WindowNonPagingHeader() };
        XUiC_DewCollectorWindow window = Open<XUiC_DewCollectorWindow>("<window controller='XUiC_DewCollectorWindow'><label name='lootName'/></window>");

        group.SetTileEntity(te);
        window.te = te;
        window.OnOpen();
        // UI_Title sets both the looting header and the non-paging header, and it also sets the
        // window's lootName label when the window opens.
        Assert.Equal(("Rain Catcher", "Rain Catcher"), (group.lootingHeader, group.nonPagingHeaderWindow.header));
        Assert.Equal("Rain Catcher", ((XUiV_Label)window.GetChildById("lootName").ViewComponent).Text);

        Set("UI_TitleKey", "pcTitle");
        Localization.dictionary["pcTitle"] = "Water Barrel";
        group.SetTileEntity(te);
        // When UI_TitleKey is also set, its localized text takes precedence over UI_Title.
        Assert.Equal("Water Barrel", group.lootingHeader);
    }
}
