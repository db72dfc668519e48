// A plain stand-in for the game's XUi, which can't be had here: controllers built from XUi XML the
// way the host builds them, and the windows and grids the mod uses. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

public delegate void XUiEvent_OnPressEventHandler(XUiController _sender, int _mouseButton);

public delegate void XUiEvent_OnHoverEventHandler(XUiController _sender, bool _isOver);

public delegate void XUiEvent_SlotChangedEventHandler(int slotNumber, ItemStack stack);

public class XUiView
{
    public string ID;
    public bool Enabled = true;
}

public class XUiV_Label : XUiView
{
    public string Text { get; set; }
}

public class XUiV_Sprite : XUiView
{
    public string SpriteName { get; set; }
}

public class XUiWindowGroup
{
    public XUiController Controller;
}

public class XUiController
{
    public XUi xui;
    public XUiWindowGroup windowGroup;
    public XUiView ViewComponent = new XUiView();
    public readonly List<XUiController> Children = new List<XUiController>();
    public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
    public bool IsDirty;

    public event XUiEvent_OnPressEventHandler OnPress;
    public event XUiEvent_OnHoverEventHandler OnHover;

    public XUiWindowGroup WindowGroup => windowGroup;

    public virtual void Init() => Children.ForEach(c => c.Init());

    public virtual void OnOpen() => Children.ForEach(c => c.OnOpen());

    public virtual void OnClose() => Children.ForEach(c => c.OnClose());

    public virtual void Update(float _dt) => Children.ForEach(c => c.Update(_dt));

    public void Pressed(int _mouseButton) => OnPress?.Invoke(this, _mouseButton);

    public void Hovered(bool _isOver) => OnHover?.Invoke(this, _isOver);

    public XUiController GetChildById(string _id)
    {
        foreach (XUiController child in Children)
        {
            XUiController found = child.ViewComponent.ID == _id ? child : child.GetChildById(_id);
            if (found != null)
                return found;
        }
        return null;
    }

    public void SetAllChildrenDirty(bool _includeViewComponents = false)
    {
        IsDirty = true;
        Children.ForEach(c => c.SetAllChildrenDirty(_includeViewComponents));
    }

    // Nothing is drawn here, so a refresh only clears the dirty flags.
    public void RefreshBindings(bool _forceAll = false) => IsDirty = false;

    public void RefreshBindingsSelfAndChildren()
    {
        RefreshBindings();
        Children.ForEach(c => c.RefreshBindingsSelfAndChildren());
    }
}

public class XUiC_ToolTip : XUiController
{
    public string ToolTip { get; set; } = "";
}

public class XUiM_Recipes
{
    // The stand-in tracks no recipe.
    public void RefreshTrackedRecipe()
    {
    }
}

public class XUiM_PlayerInventory
{
    public Inventory toolbelt;
    public Bag backpack;

    public XUiM_PlayerInventory(EntityPlayerLocal _player)
    {
        toolbelt = _player.inventory;
        backpack = _player.bag;
    }

    public bool AddItem(ItemStack _itemStack) => backpack.AddItem(_itemStack);

    public ItemStack[] GetToolbeltItemStacks() => toolbelt.slots;

    public ItemStack[] GetBackpackItemStacks() => backpack.items;
}

public class XUi
{
    public LocalPlayerUI playerUI;
    public XUiM_PlayerInventory PlayerInventory;
    public XUiM_Recipes Recipes = new XUiM_Recipes();
    public XUiC_ToolTip currentToolTip = new XUiC_ToolTip();
    public XUiC_DewCollectorModGrid currentDewCollectorModGrid;

    // Builds the controller tree of an XUi element, then inits and opens it.
    public XUiController CreateAndOpen(XElement _element)
    {
        XUiController controller = Create(_element);
        controller.Init();
        controller.OnOpen();
        return controller;
    }

    // The controller attribute names the controller type; the name attribute is the view's id.
    private XUiController Create(XElement _element)
    {
        string typeName = (string)_element.Attribute("controller");
        Type type = typeName == null ? typeof(XUiController)
            : AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).First(t => t != null);
        XUiController controller = (XUiController)Activator.CreateInstance(type);
        controller.xui = this;
        // Only label and sprite elements get their own view type in this stub, and any other
        // element gets a bare XUiView, while the game has view classes for more element kinds,
        // such as buttons and textures.
        controller.ViewComponent = _element.Name.LocalName == "label" ? new XUiV_Label()
            : _element.Name.LocalName == "sprite" ? new XUiV_Sprite() : new XUiView();
        controller.ViewComponent.ID = (string)_element.Attribute("name");
        foreach (XAttribute attribute in _element.Attributes())
            controller.Attributes[attribute.Name.LocalName] = attribute.Value;
        foreach (XElement child in _element.Elements())
            controller.Children.Add(Create(child));
        return controller;
    }
}

public class LocalPlayerUI
{
    public EntityPlayerLocal entityPlayer;
    public XUi xui;

    public LocalPlayerUI(EntityPlayerLocal _player)
    {
        entityPlayer = _player;
        xui = new XUi { playerUI = this, PlayerInventory = new XUiM_PlayerInventory(_player) };
    }

    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _player) => _player.playerUI;
}

public static class XUiUtils
{
    public enum EmptyBindingStyle { EmptyString }

    public enum DisplayStyle { Plain }

    /// <summary>
    /// This stub ignores both style arguments and returns the action's Binding text as it is, or an
    /// empty string for a null action, while the game formats the binding according to those
    /// styles.
    /// </summary>
    public static string GetBindingXuiMarkupString(PlayerAction _action, EmptyBindingStyle _emptyStyle, DisplayStyle _displayStyle) =>
        _action?.Binding ?? "";
}

public class XUiC_ItemStack : XUiController
{
    public int SlotNumber;
    private ItemStack itemStack = ItemStack.Empty.Clone();

    public event XUiEvent_SlotChangedEventHandler SlotChangedEvent;

    public ItemStack ItemStack
    {
        get => itemStack;
        set
        {
            itemStack = value;
            SlotChangedEvent?.Invoke(SlotNumber, value);
        }
    }

    public bool GetBindingValueInternal(ref string _value, string _bindingName)
    {
        if (_bindingName != "itemcount")
            return false;
        _value = itemStack.count.ToString();
        return true;
    }
}

public class XUiC_RequiredItemStack : XUiC_ItemStack
{
    public ItemClass RequiredItemClass;
    public bool RequiredItemOnly;
    public bool HiddenLock;
}

public class XUiC_ItemStackGrid : XUiController
{
    public XUiC_ItemStack[] itemControllers = new XUiC_ItemStack[0];

    public override void Init()
    {
        base.Init();
        itemControllers = Children.OfType<XUiC_ItemStack>().ToArray();
        for (int i = 0; i < itemControllers.Length; i++)
            itemControllers[i].SlotNumber = i;
    }
}

public class XUiC_CombineGrid : XUiController
{
    public XUiC_RequiredItemStack merge1, merge2, result1;
    public ItemStack lastResult = ItemStack.Empty.Clone();
    public float experienceFromLastResult;

    public override void Init()
    {
        base.Init();
        merge1 = new XUiC_RequiredItemStack { xui = xui, SlotNumber = 0 };
        merge2 = new XUiC_RequiredItemStack { xui = xui, SlotNumber = 1 };
        result1 = new XUiC_RequiredItemStack { xui = xui, SlotNumber = 2 };
        merge1.SlotChangedEvent += Merge_SlotChangedEvent;
        merge2.SlotChangedEvent += Merge_SlotChangedEvent;
        result1.SlotChangedEvent += Result1_SlotChangedEvent;
    }

    public bool TryAddItemToSlot(ItemClass itemClass, ItemStack itemStack)
    {
        XUiC_RequiredItemStack slot = merge1.ItemStack.IsEmpty() ? merge1 : merge2.ItemStack.IsEmpty() ? merge2 : null;
        if (slot == null)
            return false;
        slot.ItemStack = itemStack.Clone();
        return true;
    }

    // Two items of one type give the first one, repaired by the second's remaining uses.
    public void Merge_SlotChangedEvent(int slotNumber, ItemStack stack)
    {
        ItemStack a = merge1.ItemStack, b = merge2.ItemStack;
        if (a.IsEmpty() || b.IsEmpty() || a.itemValue.type != b.itemValue.type)
        {
            result1.ItemStack = ItemStack.Empty.Clone();
            return;
        }
        ItemStack result = a.Clone();
        result.itemValue.UseTimes = Math.Max(0f, a.itemValue.UseTimes - (b.itemValue.MaxUseTimes - b.itemValue.UseTimes));
        lastResult = result;
        result1.ItemStack = result;
    }

    // An emptied result slot means the player took the result, which uses up both inputs.
    public void Result1_SlotChangedEvent(int slotNumber, ItemStack stack)
    {
        if (!stack.IsEmpty() || lastResult.IsEmpty())
            return;
        lastResult = ItemStack.Empty.Clone();
        merge1.ItemStack = ItemStack.Empty.Clone();
        merge2.ItemStack = ItemStack.Empty.Clone();
    }
}

public class XUiC_LootWindow : XUiController
{
    public TileEntity te;

    public void CloseContainer(bool ignoreCloseSound)
    {
        if (te != null)
            te.bUserAccessing = false;
        if (!ignoreCloseSound)
            xui?.playerUI.entityPlayer.PlayOneShot("close_loot");
    }
}

public class XUiC_CategoryEntry : XUiController
{
    public string CategoryName;
}

public class XUiC_TraderWindow : XUiController
{
    public string selectedCategory;

    public void HandleCategoryChanged(XUiC_CategoryEntry _categoryEntry) => selectedCategory = _categoryEntry.CategoryName;
}

public class XUiC_WorkstationWindowGroup : XUiController
{
    public string Workstation;
}

public class XUiC_WorkstationFuelGrid : XUiC_ItemStackGrid
{
    public XUiController button;

    public override void Init()
    {
        base.Init();
        button = GetChildById("button");
        foreach (XUiC_ItemStack slot in itemControllers)
            slot.SlotChangedEvent += HandleSlotChangedEvent;
    }

    // Any fuel in the slots meets the requirement.
    public bool HasRequirement(Recipe recipe) => itemControllers.Any(s => !s.ItemStack.IsEmpty());

    public void HandleSlotChangedEvent(int slotNumber, ItemStack stack)
    {
        if (button != null)
            button.ViewComponent.Enabled = HasRequirement(null);
    }
}

public class XUiC_SkillCraftingInfoEntry : XUiController
{
    public ProgressionClass.DisplayData Data { get; set; }
}
