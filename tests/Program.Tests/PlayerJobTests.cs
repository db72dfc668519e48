/*
 * Tests crop harvesting, catching animals with the E key, the wetness and core temperature maths,
 * and workstation fuel grid rules, all through the ModTest harness. The constructor puts the crop
 * at pos as block type 7 and spawns a rabbit two units along z. It also moves Time.time forward by
 * 100 and marks E as pressed this frame, so every test starts with a crop to harvest and a rabbit
 * to catch. Each test then changes one input, such as position, key, inventory, perk or equipment.
 * It then checks item counts held, tooltips, block state or buff custom variables.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;
using Xunit;

public class PlayerJobTests : ModTest
{
    /// <summary>
    /// The crop's world position, used both by the constructor's SetBlockRPC and by every harvest
    /// call and block lookup.
    /// </summary>
    private readonly Vector3i pos = new Vector3i(4, 0, 4);
    /// <summary>
    /// The harvest drop list names foodCropCorn once with no count set here, so the 2 and 8 to 9
    /// pieces the tests expect come from the harvest code, not from this entry.
    /// </summary>
    private readonly BlockHarvestableWithBonuses crop = new BlockHarvestableWithBonuses
    {
        blockName = "plantedCorn3HarvestPlayer",
        itemsToDrop = { [EnumDropEvent.Harvest] = new List<SItemDropProb> { new SItemDropProb { name = "foodCropCorn", tag = "cropHarvest" } } }
    };
    /// <summary>
    /// entityClass 1 maps to the animalWildRabbit class registered in the constructor, and z = 2 is
    /// the spot the behind-the-player test swaps for z = -2.
    /// </summary>
    private readonly EntityAlive rabbit = new EntityAlive { entityClass = 1, position = new Vector3(0f, 0f, 2f) };

    public PlayerJobTests()
    {
        Item(30, "foodCropCorn");
        Block.list[7] = crop;
        world.SetBlockRPC(0, pos, new BlockValue(7));

        Item(40, "tameRabbit");
        EntityClass.list[1] = new EntityClass { entityClassName = "animalWildRabbit" };
        world.SpawnEntityInWorld(rabbit);
        // Moves the clock 100 seconds on before any catch; the cooldown test shows that a second
        // press only 0.1 s after a catch catches nothing.
        Time.time += 100f;
        Input.keyDownThisFrame = KeyCode.E;
    }

    /// <summary>
    /// Sums counts over every bag stack of the given type, so a result split across several slots
    /// still counts in full.
    /// </summary>
    private int Held(int type) => player.bag.items.Where(s => s.itemValue.type == type).Sum(s => s.count);

    [Fact]
    public void ActivatedCropGivesItsHarvestXpAndTurnsToAir()
    {
        // The property says false before LateInit, yet CanPickup is asserted true afterwards, so
        // LateInit leaves the crop pickable whatever this property holds.
        crop.Properties.Values["CanPickup"] = "false";
        crop.LateInit();

        Assert.True(crop.OnBlockActivated(world, 0, pos, new BlockValue(7), player));

        Assert.True(crop.CanPickup);
        Assert.Equal(2, Held(30));
        Assert.Equal(10, player.Progression.Exp);
        Assert.True(world.GetBlock(pos).isair);
    }

    [Fact]
    public void PerkAndFarmerOutfitRaiseTheHarvest()
    {
        // Perk level 3 plus a quality 6 farmer outfit in equipment slot 0 lift the plain yield of
        // 2 to 8 or 9; the range check accepts either value, so the bonus is not fixed to one
        // number.
        player.Progression.values["perkLivingOffTheLand"] = new ProgressionValue { Level = 3 };
        Item(31, "armorFarmerOutfit");
        player.equipment.slots[0] = new ItemValue(31) { Quality = 6 };

        crop.OnBlockActivated(world, 0, pos, new BlockValue(7), player);

        Assert.InRange(Held(30), 8, 9);
    }

    [Fact]
    public void FullInventoryKeepsTheCrop()
    {
        ItemClass stone = Item(32, "resourceRockSmall");
        // Puts a rock stack in every bag slot so no room is left; activation must then return
        // false, show the tooltip and keep block type 7 in place.
        for (int i = 0; i < player.bag.items.Length; i++)
            player.bag.items[i] = Stack(stone);

        Assert.False(crop.OnBlockActivated(world, 0, pos, new BlockValue(7), player));

        Assert.Equal("Inventory full!", player.lastTooltip);
        Assert.Equal(7, world.GetBlock(pos).type);
    }

    [Fact]
    public void HarvestToolHitHarvestsAndOtherHitsDamage()
    {
        // The two calls differ only in the first boolean after the null. When it is false, the 30
        // damage is returned and stored on the block. When it is true, 0 is returned, 2 corn are
        // given and the block becomes air.
        Assert.Equal(30, crop.OnBlockDamaged(world, 0, pos, new BlockValue(7), 30, player.entityId, null, false, false));
        Assert.Equal((7, 30), (world.GetBlock(pos).type, world.GetBlock(pos).damage));

        Assert.Equal(0, crop.OnBlockDamaged(world, 0, pos, new BlockValue(7), 30, player.entityId, null, true, false));
        Assert.Equal(2, Held(30));
        Assert.True(world.GetBlock(pos).isair);
    }

    [Fact]
    public void PressingECatchesTheRabbitInFront()
    {
        // Update reads the E key set in the constructor and catches the rabbit in front. It
        // removes the rabbit from the world, adds one tameRabbit (type 40), sets the tooltip and
        // plays rabbitpain.
        player.Update();

        Assert.DoesNotContain(rabbit, world.Entities);
        Assert.Equal(1, Held(40));
        Assert.Equal("You caught a Rabbit!", player.lastTooltip);
        Assert.Equal("rabbitpain", GameManager.Instance.lastSound);
    }

    [Fact]
    public void RabbitBehindOrNoKeyIsNotCaught()
    {
        // z = -2 puts the rabbit behind the player; the second half then restores z = 2 but clears
        // the key, and neither case may catch.
        rabbit.position = new Vector3(0f, 0f, -2f);
        player.Update();
        Assert.Contains(rabbit, world.Entities);

        rabbit.position = new Vector3(0f, 0f, 2f);
        Input.keyDownThisFrame = null;
        player.Update();
        Assert.Contains(rabbit, world.Entities);
        Assert.Equal(0, Held(40));
    }

    [Fact]
    public void CatchRewardPropertyNamesTheItem()
    {
        // A CatchReward property on the entity class picks the reward item. The animalStag class
        // gets the generic word "Animal" in the tooltip, where animalWildRabbit got "Rabbit".
        Item(41, "foodRawMeat");
        EntityClass.list[2] = new EntityClass { entityClassName = "animalStag" };
        EntityClass.list[2].Properties.Values["CatchReward"] = "foodRawMeat";
        rabbit.entityClass = 2;

        player.Update();

        Assert.Equal(1, Held(41));
        Assert.Equal("You caught a Animal!", player.lastTooltip);
    }

    [Fact]
    public void SecondPressWithinTheCooldownCatchesNothing()
    {
        player.Update();
        // A second rabbit spawned only after the first catch, so the second Update, 0.1 s later,
        // can only fail through the cooldown.
        EntityAlive second = new EntityAlive { entityClass = 1, position = new Vector3(0f, 0f, 1f) };
        world.SpawnEntityInWorld(second);

        Time.time += 0.1f;
        player.Update();

        Assert.Contains(second, world.Entities);
    }

    [Fact]
    public void WetnessRateIsSquaredWaterOrRainUnderOpenSky()
    {
        // Worked numbers: fully sheltered, water 0.5 squared gives 0.25; with no shelter the rain
        // value 0.6 is returned instead.
        player.inWaterPercent = 0.5f;
        WeatherManager.Instance.wetPercent = 0.6f;

        player.shelterAbovePercent = 1f;
        Assert.Equal(0.25f, player.GetWetnessRate());
        player.shelterAbovePercent = 0f;
        Assert.Equal(0.6f, player.GetWetnessRate());
    }

    [Fact]
    public void CoreTemperatureStepsTowardTheWarmedOutsideTemperature()
    {
        player.inWaterPercent = 1f;
        player.shelterAbovePercent = 1f;
        player.biomeStandingOn = new BiomeDefinition();
        // Worked numbers: outside 60 plus 10 degrees of sheltered warmth gives 70, and one update
        // with a step of 1 leaves lastCoreTemp at 69. The buff variables read _coretemp -1,
        // _degreesabsorbed 10 and _wetnessrate 1, which is full water squared. A last argument of
        // true sets _coretemp to 0.
        player.passiveEffects.Add((PassiveEffects.DegreesOfWarmthSheltered, default, 10f));
        WeatherManager.Instance.temperature = 60f;

        player.Stats.UpdateWeatherStats(1f, 0, false);

        Assert.Equal(69f, player.Stats.lastCoreTemp);
        Assert.Equal((-1f, 10f, 1f), (player.Buffs.GetCustomVar("_coretemp"), player.Buffs.GetCustomVar("_degreesabsorbed"), player.Buffs.GetCustomVar("_wetnessrate")));
        player.Stats.UpdateWeatherStats(1f, 0, true);
        Assert.Equal(0f, player.Buffs.GetCustomVar("_coretemp"));
    }

    private XUiC_WorkstationFuelGrid FuelGrid(string workstation)
    {
        // Builds a grid from inline XML with two item slots and a button. It attaches a window
        // group naming the workstation and fills slot 1 with wood; callers set slot 0 themselves.
        XUiC_WorkstationFuelGrid grid = (XUiC_WorkstationFuelGrid)player.playerUI.xui.CreateAndOpen(XElement.Parse(
            "<grid controller='XUiC_WorkstationFuelGrid'><slot controller='XUiC_ItemStack'/><slot controller='XUiC_ItemStack'/><button name='button'/></grid>"));
        grid.windowGroup = new XUiWindowGroup { Controller = new XUiC_WorkstationWindowGroup { Workstation = workstation } };
        grid.itemControllers[1].ItemStack = Stack(Item(51, "resourceWood"));
        return grid;
    }

    [Fact]
    public void CementMixerBurnsOnlyGasCans()
    {
        XUiC_WorkstationFuelGrid grid = FuelGrid("cementMixer");

        // A gas can in slot 0 enables the cement mixer's button even though HasRequirement reports
        // false. Emptying slot 0 disables the button again, although the wood is still in slot 1.
        grid.itemControllers[0].ItemStack = Stack(Item(50, "ammoGasCan"));
        Assert.False(grid.HasRequirement(null));
        Assert.True(grid.button.ViewComponent.Enabled);

        grid.itemControllers[0].ItemStack = ItemStack.Empty.Clone();
        Assert.False(grid.button.ViewComponent.Enabled);
    }

    [Fact]
    public void OtherWorkstationsBurnWood()
    {
        XUiC_WorkstationFuelGrid grid = FuelGrid("forge");

        // For a forge, the wood in slot 1 alone satisfies HasRequirement and enables the button.
        Assert.True(grid.HasRequirement(null));
        Assert.True(grid.button.ViewComponent.Enabled);
    }
}
