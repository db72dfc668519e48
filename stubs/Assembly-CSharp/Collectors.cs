// A plain stand-in for the game, which can't be had here: its dew collector block, tile entity and
// windows, as far as the mod uses them.
using System;
using System.Linq;
using UnityEngine;

public class BlockDewCollector : Block
{
    public string ConvertToItem, ModdedConvertToItem;

    public string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        TileEntityDewCollector te = _world.GetTileEntity(_clrIdx, _blockPos) as TileEntityDewCollector;
        string key = te == null || te.IsWaterEmpty() ? "dewCollectorEmpty" : "dewCollectorHasWater";
        return string.Format(Localization.Get(key, false), "", GetLocalizedBlockName());
    }
}

public class TileEntityDewCollector : TileEntity
{
    public ItemStack[] items = new ItemStack[0], modSlots = new ItemStack[0];
    public ItemClass ConvertToItem, ModdedConvertToItem;
    public bool IsModdedConvertItem, modsChanged, visibleChanged, isBlocked;
    public ulong worldTimeTouched, lastWorldTime;

    public bool IsWaterEmpty() => items.All(s => s.IsEmpty());

    // A block above the collector keeps the sky off it.
    public bool HandleSkyCheck()
    {
        Vector3i above = new Vector3i(worldPos.x, worldPos.y + 1, worldPos.z);
        return !GameManager.Instance.World.GetBlock(above).isair;
    }

    public void HandleModChanged()
    {
        IsModdedConvertItem = modSlots.Any(s => !s.IsEmpty());
        modsChanged = false;
    }

    public void UpdateVisible() => visibleChanged = false;

    // Fills the first empty output slot with the convert item, unless the sky is blocked.
    public void HandleUpdate(World world)
    {
        worldTimeTouched = lastWorldTime = world.worldTime;
        isBlocked = HandleSkyCheck();
        ItemClass output = IsModdedConvertItem ? ModdedConvertToItem : ConvertToItem;
        int slot = Array.FindIndex(items, s => s.IsEmpty());
        if (isBlocked || output == null || slot < 0)
            return;
        items[slot] = new ItemStack(new ItemValue(output.Id), 1);
        setModified();
    }
}

public class XUiC_WindowNonPagingHeader : XUiController
{
    public string header;

    public void SetHeader(string _text) => header = _text;
}

public class XUiC_DewCollectorWindowGroup : XUiController
{
    private static XUiC_DewCollectorWindowGroup instance;

    public TileEntityDewCollector te;
    public XUiC_DewCollectorModGrid dewCollectorModGrid;
    public XUiC_WindowNonPagingHeader nonPagingHeaderWindow;
    public string lootingHeader;

    public static XUiC_DewCollectorWindowGroup GetInstance() => instance;

    public override void OnOpen()
    {
        base.OnOpen();
        instance = this;
    }

    public void SetTileEntity(TileEntityDewCollector _te)
    {
        te = _te;
        lootingHeader = _te.blockValue.Block.GetLocalizedBlockName();
        nonPagingHeaderWindow?.SetHeader(lootingHeader);
        dewCollectorModGrid?.SetTileEntity(_te);
    }
}

public class XUiC_DewCollectorModGrid : XUiC_ItemStackGrid
{
    public TileEntityDewCollector tileEntity;

    public override void OnOpen()
    {
        base.OnOpen();
        xui.currentDewCollectorModGrid = this;
    }

    public override void OnClose()
    {
        base.OnClose();
        xui.currentDewCollectorModGrid = null;
    }

    public void SetTileEntity(TileEntityDewCollector te)
    {
        tileEntity = te;
        for (int i = 0; i < Math.Min(itemControllers.Length, te.modSlots.Length); i++)
            itemControllers[i].ItemStack = te.modSlots[i];
    }
}

public class XUiC_DewCollectorStack : XUiC_RequiredItemStack
{
    public XUiV_Sprite fillIcon;
    public Color standardFillColor, moddedFillColor, disabledColor, blockedColor, currentFillColor;
    public bool isModded;

    public override void Init()
    {
        base.Init();
        fillIcon = GetChildById("fillIcon")?.ViewComponent as XUiV_Sprite;
    }
}

public class XUiC_DewCollectorContainer : XUiC_ItemStackGrid
{
    public TileEntityDewCollector localTileEntity;

    public void SetSlots(TileEntityDewCollector lootContainer, ItemStack[] stackList)
    {
        localTileEntity = lootContainer;
        for (int i = 0; i < Math.Min(itemControllers.Length, stackList.Length); i++)
            SetItemInSlot(i, stackList[i], true);
    }

    // A slot change from the window is written back to the collector.
    public void SetItemInSlot(int i, ItemStack stack, bool onTEChanged)
    {
        XUiC_DewCollectorStack slot = (XUiC_DewCollectorStack)itemControllers[i];
        slot.isModded = localTileEntity.IsModdedConvertItem;
        slot.currentFillColor = slot.isModded ? slot.moddedFillColor : slot.standardFillColor;
        slot.ItemStack = stack;
        if (!onTEChanged)
            localTileEntity.items[i] = stack;
    }
}

public class XUiC_DewCollectorWindow : XUiController
{
    public TileEntityDewCollector te;

    public override void OnOpen()
    {
        base.OnOpen();
        if (te != null && GetChildById("lootName")?.ViewComponent is XUiV_Label label)
            label.Text = te.blockValue.Block.GetLocalizedBlockName();
    }
}
