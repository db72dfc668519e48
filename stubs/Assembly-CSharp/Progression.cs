// A plain stand-in for the game, which can't be had here: a player's progression, buffs, cvars and
// passive effects, as far as the mod uses them.
using System;
using System.Collections.Generic;
using System.Linq;

public class ProgressionClass
{
    public string Name;
    public int MaxLevel;
    public bool IsPerk;

    public class DisplayData
    {
        public ProgressionClass ProgressionClass { get; set; }
    }
}

public class ProgressionValue
{
    public ProgressionClass ProgressionClass;

    public int Level { get; set; }

    public int CalculatedMaxLevel(EntityAlive _ea) => ProgressionClass.MaxLevel;

    public bool CanPurchase(EntityAlive _ea, int _level) => _level <= ProgressionClass.MaxLevel;
}

public class Progression
{
    public enum XPTypes { Other }

    public readonly Dictionary<string, ProgressionValue> values = new Dictionary<string, ProgressionValue>();
    public int Exp;

    public ProgressionValue GetProgressionValue(string _name) => values.TryGetValue(_name, out ProgressionValue pv) ? pv : null;

    public void AddLevelExp(int _exp, string _cvarXPName, XPTypes _xpType) => Exp += _exp;
}

public enum MinEventTypes { onSelfSkillChanged }

public class MinEventParams
{
    public ProgressionValue ProgressionValue;
}

public enum CVarOperation { set, add }

public class EntityBuffs
{
    public readonly Dictionary<string, float> CVars = new Dictionary<string, float>();
    public readonly List<string> ActiveBuffs = new List<string>();

    public bool HasBuff(string _name) => ActiveBuffs.Contains(_name);

    public float GetCustomVar(string _name) => CVars.TryGetValue(_name, out float value) ? value : 0f;

    public void SetCustomVar(string _name, float _value, bool _netSync = true, CVarOperation _operation = CVarOperation.set) =>
        CVars[_name] = _operation == CVarOperation.add ? GetCustomVar(_name) + _value : _value;
}

public static class TagGroup
{
    public abstract class Global
    {
    }
}

public struct FastTags<TTagGroup>
{
    private readonly string[] names;

    private FastTags(string[] _names)
    {
        names = _names;
    }

    public bool IsEmpty => names == null || names.Length == 0;

    public static FastTags<TTagGroup> Parse(string _csv) =>
        new FastTags<TTagGroup>(_csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    public bool Test_AnySet(FastTags<TTagGroup> _other) => !IsEmpty && !_other.IsEmpty && names.Intersect(_other.names).Any();
}

public enum PassiveEffects { CraftingTier, DegreesOfWarmthSheltered, DegreesOfWarmthOutdoors }

public static class EffectManager
{
    // Adds up the entity's entries for the effect that count for the tags asked.
    public static float GetValue(PassiveEffects _passiveEffect, ItemValue _originalItemValue = null, float _originalValue = 0f, EntityAlive _entity = null, Recipe _recipe = null, FastTags<TagGroup.Global> tags = default, bool calcEquipment = true, bool calcHoldingItem = true, bool calcProgression = true, bool calcBuffs = true, bool calcChallenges = true, int craftingTier = 1, bool useMods = true, bool _useDurability = false)
    {
        // Every entry on the entity counts here whatever the calc flags, item, recipe or tier say,
        // while the game leaves out the sources whose flag is false.
        float value = _originalValue;
        if (_entity != null)
            foreach ((PassiveEffects effect, FastTags<TagGroup.Global> effectTags, float amount) in _entity.passiveEffects)
                if (effect == _passiveEffect && (effectTags.IsEmpty || effectTags.Test_AnySet(tags)))
                    value += amount;
        return value;
    }
}
