// A plain stand-in for the game, which can't be had here: its items, blocks, tile entities, loot,
// properties and localization, as far as the mod uses them. Item and block classes are set by the
// host through the public lists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

    public bool Contains(string _name) => Values.ContainsKey(_name);

    public string GetString(string _name) => Values.TryGetValue(_name, out string value) ? value : "";

    public void ParseString(string _name, ref string _value)
    {
        if (Values.TryGetValue(_name, out string value))
            _value = value;
    }

    public void ParseBool(string _name, ref bool _value)
    {
        if (Values.TryGetValue(_name, out string value))
            _value = bool.Parse(value);
    }

    public void ParseInt(string _name, ref int _value)
    {
        if (Values.TryGetValue(_name, out string value))
            _value = int.Parse(value, CultureInfo.InvariantCulture);
    }
}

public static class Localization
{
    public static readonly Dictionary<string, string> dictionary = new Dictionary<string, string>();

    // A key without a text shows as itself.
    public static string Get(string _key, bool _caseInsensitive = false) => dictionary.TryGetValue(_key, out string text) ? text : _key;
}

public static class StringParsers
{
    // Reads "#RRGGBB", "#RRGGBBAA", "0xRRGGBBAA" or a colour name.
    public static Color32 ParseColor32(string _input)
    {
        string s = _input.Trim();
        string hex = s.StartsWith("#") ? s.Substring(1) : s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s.Substring(2) : null;
        if (hex == null)
        {
            System.Drawing.Color named = System.Drawing.Color.FromName(s);
            if (!named.IsKnownColor)
                throw new FormatException("Unknown colour: " + _input);
            return new Color32(named.R, named.G, named.B, named.A);
        }
        if (hex.Length != 6 && hex.Length != 8)
            throw new FormatException("Bad colour: " + _input);
        uint v = uint.Parse(hex.Length == 6 ? hex + "FF" : hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }
}

public class ItemClass
{
    public static ItemClass[] list = new ItemClass[256];

    public int Id;
    public string Name;
    public int MaxUseTimes;
    public DynamicProperties Properties = new DynamicProperties();

    public string GetItemName() => Name;

    public static ItemClass GetItemClass(string _itemName, bool _caseInsensitive = false) =>
        list.FirstOrDefault(ic => ic != null && string.Equals(ic.Name, _itemName, _caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

    // An unknown name gives the empty item, type 0.
    public static ItemValue GetItem(string _itemName, bool _caseInsensitive = false) => new ItemValue(GetItemClass(_itemName, _caseInsensitive)?.Id ?? 0);
}

public class ItemValue
{
    public int type;
    public ushort Quality;
    public float UseTimes;

    public ItemValue[] Modifications { get; set; } = new ItemValue[0];

    public ItemValue()
    {
    }

    public ItemValue(int _type)
    {
        type = _type;
    }

    public ItemValue(int _type, int minQuality, int maxQuality, bool _bCreateDefaultModItems = false, string[] modsToInstall = null, float modInstallDescendingChance = 1f)
    {
        type = _type;
        Quality = (ushort)UnityEngine.Random.Range(minQuality, maxQuality + 1);
    }

    public ItemClass ItemClass => type > 0 && type < ItemClass.list.Length ? ItemClass.list[type] : null;

    public int MaxUseTimes => ItemClass?.MaxUseTimes ?? 0;

    public bool IsEmpty() => type == 0;

    public ItemValue Clone()
    {
        ItemValue clone = (ItemValue)MemberwiseClone();
        clone.Modifications = (ItemValue[])Modifications.Clone();
        return clone;
    }
}

public class ItemStack
{
    public static ItemStack Empty = new ItemStack(new ItemValue(), 0);

    public ItemValue itemValue;
    public int count;

    public ItemStack(ItemValue _itemValue, int _count)
    {
        itemValue = _itemValue;
        count = _count;
    }

    public bool IsEmpty() => count < 1 || itemValue == null || itemValue.IsEmpty();

    public ItemStack Clone() => new ItemStack(itemValue?.Clone(), count);

    public void Clear()
    {
        itemValue = new ItemValue();
        count = 0;
    }
}

public class Recipe
{
}

public class Bag
{
    public ItemStack[] items;

    public Bag(int _size)
    {
        items = Enumerable.Range(0, _size).Select(_ => ItemStack.Empty.Clone()).ToArray();
    }

    // Joins a stack of the same item, else takes the first empty slot; false when neither is there.
    public bool AddItem(ItemStack _itemStack)
    {
        // A stack grows here without any limit, while the game caps each stack at the item's stack
        // size.
        int i = Array.FindIndex(items, s => !s.IsEmpty() && s.itemValue.type == _itemStack.itemValue.type);
        if (i < 0)
            i = Array.FindIndex(items, s => s.IsEmpty());
        if (i < 0)
            return false;
        if (items[i].IsEmpty())
            items[i] = _itemStack.Clone();
        else
            items[i].count += _itemStack.count;
        return true;
    }
}

public class Inventory
{
    public ItemStack[] slots;
    public int holdingItemIdx;

    public Inventory(int _size)
    {
        slots = Enumerable.Range(0, _size).Select(_ => ItemStack.Empty.Clone()).ToArray();
    }

    public ItemValue holdingItemItemValue => slots[holdingItemIdx].itemValue;
}

public class Equipment
{
    public ItemValue[] slots;

    public Equipment(int _size)
    {
        slots = Enumerable.Range(0, _size).Select(_ => new ItemValue()).ToArray();
    }

    public int GetSlotCount() => slots.Length;

    public ItemValue GetSlotItem(int _idx) => slots[_idx];
}

public enum EnumDropEvent { Harvest }

public class SItemDropProb
{
    public string name;
    public string tag;
}

public class ItemActionAttack
{
    public class AttackHitInfo
    {
    }
}

public struct BlockValue
{
    public static readonly BlockValue Air = default;

    public int type;
    public int damage;

    public BlockValue(int _type)
    {
        type = _type;
        damage = 0;
    }

    public Block Block => Block.list[type];

    public bool isair => type == 0;
}

public class Block
{
    public static Block[] list = new Block[256];

    public string blockName;
    public int MaxDamage = 100;
    public bool CanPickup;
    public DynamicProperties Properties = new DynamicProperties();
    public Dictionary<EnumDropEvent, List<SItemDropProb>> itemsToDrop = new Dictionary<EnumDropEvent, List<SItemDropProb>>();

    public string GetBlockName() => blockName;

    public string GetLocalizedBlockName() => Localization.Get(blockName, false);

    public virtual void LateInit()
    {
        Properties.ParseBool("CanPickup", ref CanPickup);
    }

    // A plain block does nothing when activated.
    public virtual bool OnBlockActivated(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) => false;

    // Damage adds up on the block until it breaks into air.
    public virtual int OnBlockDamaged(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, int _damagePoints, int _entityIdThatDamaged, ItemActionAttack.AttackHitInfo _attackHitInfo, bool _bUseHarvestTool, bool _bBypassMaxDamage, int _recDepth = 0)
    {
        _blockValue.damage += _damagePoints;
        _world.SetBlockRPC(_clrIdx, _blockPos, _blockValue.damage >= MaxDamage ? BlockValue.Air : _blockValue);
        return _damagePoints;
    }
}

public class TileEntity
{
    public BlockValue blockValue;
    public Vector3i worldPos;
    public int clrIdx;
    public bool bUserAccessing, bModified;

    public event Action<TileEntity> Changed;

    public Vector3i ToWorldPos() => worldPos;

    public int GetClrIdx() => clrIdx;

    public void setModified() => bModified = true;

    public void NotifyListeners() => Changed?.Invoke(this);
}

public class TileEntityLootContainer : TileEntity
{
    public bool bPlayerStorage;
}

public class LootContainer
{
    public List<ItemStack> itemsToSpawn = new List<ItemStack>();

    public void SpawnItem(ItemValue _itemValue, int countToSpawn, List<ItemStack> _spawnedItems) =>
        _spawnedItems.Add(new ItemStack(_itemValue.Clone(), countToSpawn));

    public IList<ItemStack> Spawn() => itemsToSpawn.ConvertAll(s => s.Clone());
}

public class ItemActionOpenLootBundle
{
    public string contentItem;
    public int contentCount;

    // Opening takes one bundle: the last one turns into its contents, else they go to the bag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExecuteInstantAction(EntityAlive ent, ItemStack stack, bool isHeldItem, XUiC_ItemStack stackController)
    {
        ItemStack contents = new ItemStack(ItemClass.GetItem(contentItem, false), contentCount);
        if (--stack.count > 0)
            return ((EntityPlayerLocal)ent).bag.AddItem(contents);
        stack.itemValue = contents.itemValue;
        stack.count = contents.count;
        return true;
    }
}
