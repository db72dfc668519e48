/*
 * Tests world-side behaviour built per test from ModTest helpers. This covers loot containers and
 * bundles keeping three quarters of their counts, and the loot window removing containers that are
 * not player storage. It also covers blanking a vehicle take command, trader area checks that
 * always answer false, and empty trader quests. The last tests cover the biome progression
 * variable set from a game pref, and the harvest log line.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class WorldJobTests : ModTest
{
    [Fact]
    public void LootContainerSpawnsThreeQuartersOfEachCountAtLeastOne()
    {
        ItemClass nails = Item(10, "resourceNails");
        List<ItemStack> spawned = new List<ItemStack>();
        LootContainer container = new LootContainer { itemsToSpawn = { Stack(nails, 4), Stack(nails, 1), Stack(nails, 8) } };

        // Worked numbers: 4 spawns 3, 1 spawns 1 because a positive count keeps at least one, and
        // 0 spawns nothing. Spawn on the stored stacks 4, 1 and 8 gives 3, 1 and 6.
        foreach (int count in new[] { 4, 1, 0 })
            container.SpawnItem(new ItemValue(nails.Id), count, spawned);

        Assert.Equal(new[] { 3, 1, 0 }, spawned.Select(s => s.count));
        Assert.Equal(new[] { 3, 1, 6 }, container.Spawn().Select(s => s.count));
    }

    [Fact]
    public void OpenedLootBundleKeepsThreeQuartersOfItsContents()
    {
        ItemClass bundle = Item(11, "nailBundle");
        Item(10, "resourceNails");
        ItemStack stack = Stack(bundle, 1), bundles = Stack(bundle, 3);
        ItemActionOpenLootBundle open = new ItemActionOpenLootBundle { contentItem = "resourceNails", contentCount = 5 };

        // Content 5 becomes 3 in the single-bundle stack, which turns into nails in place. The
        // stack of 3 bundles instead stays bundle type 11 and drops to 2.
        open.ExecuteInstantAction(player, stack, true, null);
        open.ExecuteInstantAction(player, bundles, true, null);

        Assert.Equal((10, 3), (stack.itemValue.type, stack.count));
        Assert.Equal((11, 2), (bundles.itemValue.type, bundles.count));
    }

    [Fact]
    public void ClosingTheLootWindowRemovesTheLootContainerAndSwallowsErrors()
    {
        Vector3i pos = new Vector3i(1, 2, 3);
        world.SetBlockRPC(0, pos, new BlockValue(5));
        world.tileEntities[pos] = new TileEntityLootContainer { worldPos = pos, blockValue = new BlockValue(5), bPlayerStorage = true };

        // A window with no tile entity does nothing, and a player-storage container keeps its
        // block. A non-player container turns its block to air and loses its tile entity. With
        // World null, the error is caught and logged under the CorpseAutoRemove tag.
        new XUiC_LootWindow().CloseContainer(true);
        new XUiC_LootWindow { te = world.GetTileEntity(0, pos) }.CloseContainer(true);
        Assert.Equal(5, world.GetBlock(pos).type);

        world.tileEntities[pos] = new TileEntityLootContainer { worldPos = pos, blockValue = new BlockValue(5) };
        new XUiC_LootWindow { te = world.GetTileEntity(0, pos) }.CloseContainer(true);
        Assert.True(world.GetBlock(pos).isair);
        Assert.Null(world.GetTileEntity(0, pos));

        GameManager.Instance.World = null;
        string log = CaptureLog(() => new XUiC_LootWindow { te = new TileEntityLootContainer() }.CloseContainer(true));
        Assert.Contains("[CorpseAutoRemove] Error removing corpse", log);
    }

    [Fact]
    public void VehicleTakeCommandIsBlankedAndDisabledOnlyOnce()
    {
        EntityVehicle vehicle = new EntityVehicle
        {
            commands = new[] { new EntityActivationCommand("drive", "drive", true), new EntityActivationCommand("take", "hand", true), new EntityActivationCommand("take", "hand", true) }
        };

        // Only the first take command is blanked and disabled; the later identical one and the
        // drive command come back unchanged.
        EntityActivationCommand[] commands = vehicle.GetActivationCommands(new Vector3i(), player);

        Assert.Equal(new[] { ("drive", "drive", true), ("", "", false), ("take", "hand", true) }, commands.Select(c => (c.text, c.icon, c.enabled)));
    }

    [Fact]
    public void NothingIsWithinATraderArea()
    {
        // Point 5,5,5 lies inside this area's prefab size, yet all four checks still return false.
        world.TraderAreas.Add(new TraderArea { Position = new Vector3i(0, 0, 0), PrefabSize = new Vector3i(10, 10, 10), ProtectSize = 5 });
        Vector3i inside = new Vector3i(5, 5, 5);

        Assert.False(world.IsWithinTraderArea(inside));
        Assert.False(world.IsWithinTraderArea(inside, new Vector3i(6, 6, 6)));
        Assert.False(world.IsWithinTraderPlacingProtection(inside));
        Assert.False(world.IsWithinTraderPlacingProtection(new UnityEngine.Bounds(new UnityEngine.Vector3(5f, 5f, 5f), new UnityEngine.Vector3(2f, 2f, 2f))));
    }

    [Fact]
    public void TraderOffersNoQuestsAndItsQuestsTabDoesNothing()
    {
        EntityTrader trader = new EntityTrader { activeQuests = { new Quest { Tier = 1 } } };
        XUiC_TraderWindow window = new XUiC_TraderWindow();

        // The list is non-null and empty despite an active tier 1 quest. Choosing TraderQUESTS
        // leaves selectedCategory null, while any other category is stored.
        List<Quest> quests = trader.GetQuestList(world, 1, 5);
        window.HandleCategoryChanged(new XUiC_CategoryEntry { CategoryName = "TraderQUESTS" });

        Assert.NotNull(quests);
        Assert.Empty(quests);
        Assert.Null(window.selectedCategory);
        window.HandleCategoryChanged(new XUiC_CategoryEntry { CategoryName = "weapons" });
        Assert.Equal("weapons", window.selectedCategory);
    }

    [Fact]
    public void SpawnAndRespawnSetBiomeProgressionCVarFromTheGamePref()
    {
        // Respawn sets _biomeprog to 1 when the pref is true, and onSpawnStateChanged sets it to 0
        // when the pref is false.
        player.Spawned = true;

        GamePrefs.values[EnumGamePrefs.BiomeReputationProgression] = true;
        player.Respawn();
        Assert.Equal(1f, player.Buffs.GetCustomVar("_biomeprog"));

        GamePrefs.values[EnumGamePrefs.BiomeReputationProgression] = false;
        player.onSpawnStateChanged();
        Assert.Equal(0f, player.Buffs.GetCustomVar("_biomeprog"));
    }

    [Fact]
    public void HarvestLogsTheCountHeldItemAndBlock()
    {
        ItemClass sickle = Item(12, "toolSickle");
        ItemClass corn = Item(13, "foodCropCorn");
        Block.list[6] = new Block { blockName = "plantedCorn3Harvest" };

        // The log line gives the stack count, then the held item's name and the block's name, each
        // name in single quotes.
        string log = CaptureLog(() => QuestEventManager.Current.HarvestedItem(new ItemValue(sickle.Id), Stack(corn, 2), new BlockValue(6)));

        Assert.Contains("[HarvestedItem] Harvested 2 with 'toolSickle' from 'plantedCorn3Harvest'", log);
    }
}
