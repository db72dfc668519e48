// A plain stand-in for the game, which can't be had here: its world, entities, game manager,
// preferences, weather and spawning, as far as the mod uses them. The host (the example or a test)
// sets up what the game would load from its own data through the public members.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
}

public struct Vector3i
{
    public int x, y, z;

    public Vector3i(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
}

public static class Utils
{
    public static float FastMax(float a, float b) => a > b ? a : b;
}

public class GameManager
{
    public static GameManager Instance = new GameManager();

    public World World;
    public string lastSound;

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, bool _showImmediately, bool _pinTooltip = false, float _timeout = 0f)
    {
        // This only keeps the text for the host to read, while the game shows it on the player's
        // screen.
        _player.lastTooltip = _text;
    }

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, string _arg, string _alertSound = null, object _handler = null, bool _showImmediately = false)
    {
        _player.lastTooltip = _text;
    }

    public void PlaySoundAtPositionClient(Vector3 _pos, string _audioClipName, AudioRolloffMode _mode, int _distance)
    {
        // This only keeps the clip name, while the game plays the sound at the position.
        lastSound = _audioClipName;
    }
}

public enum EnumGamePrefs { BiomeReputationProgression }

public static class GamePrefs
{
    public static readonly Dictionary<EnumGamePrefs, object> values = new Dictionary<EnumGamePrefs, object>();

    public static bool GetBool(EnumGamePrefs _pref) => values.TryGetValue(_pref, out object value) && (bool)value;
}

public static class GameIO
{
    public static string SaveGameDir = "", GameDir = "";

    public static string GetSaveGameDir() => SaveGameDir;

    public static string GetGameDir(string _relDir) => Path.Combine(GameDir, _relDir);
}

public class WeatherManager
{
    public static WeatherManager Instance = new WeatherManager();

    public float temperature = 70f;
    public float wetPercent;

    public float GetCurrentWetPercent(EntityAlive _entity) => wetPercent;
}

public class NetPackage
{
}

public class NetPackageSoundAtPosition : NetPackage
{
    public NetPackageSoundAtPosition Setup(Vector3 _pos, string _audioClipName, AudioRolloffMode _mode, int _distance, int _entityId) => this;
}

public static class NetPackageManager
{
    public static T GetPackage<T>() where T : NetPackage, new() => new T();
}

public class ConnectionManager
{
    public static ConnectionManager Instance = new ConnectionManager();

    // Single player: there is no peer to send a package to.
    public void SendToClientsOrServer(NetPackage _package)
    {
    }
}

public enum EnumRemoveEntityReason { Unloaded }

public class TraderArea
{
    public Vector3i Position, PrefabSize;
    public int ProtectSize;

    public bool Overlaps(Vector3i _min, Vector3i _max, int _margin) =>
        _max.x >= Position.x - _margin && _min.x < Position.x + PrefabSize.x + _margin &&
        _max.y >= Position.y - _margin && _min.y < Position.y + PrefabSize.y + _margin &&
        _max.z >= Position.z - _margin && _min.z < Position.z + PrefabSize.z + _margin;
}

public class WorldBase
{
    public readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    public readonly Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();
    public readonly List<Entity> Entities = new List<Entity>();

    public BlockValue GetBlock(Vector3i _pos) => blocks.TryGetValue(_pos, out BlockValue bv) ? bv : BlockValue.Air;

    // Air removes the block's tile entity with it.
    public void SetBlock(int _clrIdx, Vector3i _pos, BlockValue _blockValue, bool _bNotify, bool _updateLight)
    {
        blocks[_pos] = _blockValue;
        if (_blockValue.isair)
            tileEntities.Remove(_pos);
    }

    public void SetBlockRPC(int _clrIdx, Vector3i _pos, BlockValue _blockValue) => SetBlock(_clrIdx, _pos, _blockValue, true, true);

    public TileEntity GetTileEntity(int _clrIdx, Vector3i _pos) => tileEntities.TryGetValue(_pos, out TileEntity te) ? te : null;

    public Entity GetEntity(int _entityId) => Entities.Find(e => e.entityId == _entityId);
}

public class World : WorldBase
{
    public ulong worldTime;
    public WorldBiomes Biomes = new WorldBiomes();
    public readonly List<TraderArea> TraderAreas = new List<TraderArea>();
    private int nextEntityId = 1;

    public void SpawnEntityInWorld(Entity _entity)
    {
        _entity.entityId = nextEntityId++;
        _entity.world = this;
        Entities.Add(_entity);
    }

    public void RemoveEntity(int _entityId, EnumRemoveEntityReason _reason) => Entities.RemoveAll(e => e.entityId == _entityId);

    public void GetEntitiesInBounds(Type _class, Bounds _bb, List<Entity> _list) =>
        _list.AddRange(Entities.Where(e => _class.IsInstanceOfType(e) && _bb.Contains(e.position)));

    public EntityPlayer GetClosestPlayer(Vector3 _position, float _distMax, bool _isDead) =>
        Entities.OfType<EntityPlayer>()
            .Where(p => p.IsDead() == _isDead && (p.position - _position).sqrMagnitude <= _distMax * _distMax)
            .OrderBy(p => (p.position - _position).sqrMagnitude)
            .FirstOrDefault();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWithinTraderArea(Vector3i _worldBlockPos) => TraderAreas.Exists(t => t.Overlaps(_worldBlockPos, _worldBlockPos, 0));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWithinTraderArea(Vector3i _minPos, Vector3i _maxPos) => TraderAreas.Exists(t => t.Overlaps(_minPos, _maxPos, 0));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWithinTraderPlacingProtection(Vector3i _worldBlockPos) =>
        TraderAreas.Exists(t => t.Overlaps(_worldBlockPos, _worldBlockPos, t.ProtectSize));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsWithinTraderPlacingProtection(Bounds _bounds)
    {
        Vector3i min = new Vector3i(Mathf.FloorToInt(_bounds.min.x), Mathf.FloorToInt(_bounds.min.y), Mathf.FloorToInt(_bounds.min.z));
        Vector3i max = new Vector3i(Mathf.FloorToInt(_bounds.max.x), Mathf.FloorToInt(_bounds.max.y), Mathf.FloorToInt(_bounds.max.z));
        return TraderAreas.Exists(t => t.Overlaps(min, max, t.ProtectSize));
    }
}

public class EntityClass
{
    public static readonly Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();

    public string entityClassName;
    public DynamicProperties Properties = new DynamicProperties();
}

public class Entity : MonoBehaviour
{
    public int entityId;
    public int entityClass;
    public Vector3 position;
    public World world;

    public EntityClass EntityClass => EntityClass.list.TryGetValue(entityClass, out EntityClass ec) ? ec : null;
}

public class DataItem<T>
{
    public T Value;
}

public class EntityAlive : Entity
{
    public int Health = 100;
    public string EntityName;
    public EntityBuffs Buffs = new EntityBuffs();
    public DataItem<bool> IsGodMode = new DataItem<bool>();
    public BiomeDefinition biomeStandingOn;
    public MinEventParams MinEventContext = new MinEventParams();
    public bool bPlayerStatsChanged;
    public float inWaterPercent, shelterAbovePercent;

    // The passive effects of the entity's gear, perks and buffs; an entry without tags counts for
    // every tag.
    public readonly List<(PassiveEffects effect, FastTags<TagGroup.Global> tags, float value)> passiveEffects =
        new List<(PassiveEffects, FastTags<TagGroup.Global>, float)>();

    public bool IsDead() => Health <= 0;

    public void SetCVar(string _name, float _value) => Buffs.SetCustomVar(_name, _value);

    public float GetAmountEnclosed() => shelterAbovePercent;

    public virtual float GetWetnessRate() => inWaterPercent;

    // The stand-in keeps no buffs or perks that listen to events.
    public void FireEvent(MinEventTypes _eventType, bool _useInventory = true)
    {
    }
}

public class EntityPlayer : EntityAlive
{
    public bool Spawned;
    public int HighestPartyGameStage;
    public Progression Progression = new Progression();

    public bool IsSpawned() => Spawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Respawn()
    {
        // Respawning only restores health in this stub, while the game also moves the player to a
        // spawn point.
        Health = 100;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void onSpawnStateChanged()
    {
        Spawned = world != null;
    }
}

public class EntityPlayerLocal : EntityPlayer
{
    public Bag bag = new Bag(10);
    public Inventory inventory = new Inventory(10);
    public Equipment equipment = new Equipment(4);
    public PlayerActionsLocal playerInput = new PlayerActionsLocal();
    public LocalPlayerUI playerUI;
    public PlayerEntityStats Stats;
    public string lastTooltip, lastSound;

    public EntityPlayerLocal()
    {
        playerUI = new LocalPlayerUI(this);
        Stats = new PlayerEntityStats { m_entity = this };
    }

    // Water and rain both wet the player.
    public override float GetWetnessRate() => Mathf.Clamp01(inWaterPercent + WeatherManager.Instance.GetCurrentWetPercent(this));

    // The player's frame.
    public void Update() => Stats.UpdateWeatherStats(Time.deltaTime, world?.worldTime ?? 0, IsGodMode.Value);

    public void PlayOneShot(string _clipName) => lastSound = _clipName;
}

public class EntityVehicle : EntityAlive
{
    public EntityActivationCommand[] commands = new EntityActivationCommand[0];

    public EntityActivationCommand[] GetActivationCommands(Vector3i _tePos, EntityAlive _entityFocusing) =>
        (EntityActivationCommand[])commands.Clone();
}

public struct EntityActivationCommand
{
    public string text, icon;
    public bool enabled;

    public EntityActivationCommand(string _text, string _icon, bool _enabled) { text = _text; icon = _icon; enabled = _enabled; }
}

public class Quest
{
    public int Tier;
}

public class EntityTrader : EntityAlive
{
    public List<Quest> activeQuests = new List<Quest>();

    public List<Quest> GetQuestList(World _world, int _tier, int _count) =>
        activeQuests.Where(q => q.Tier == _tier).Take(_count).ToList();
}

public class QuestEventManager
{
    public static QuestEventManager Current = new QuestEventManager();

    public event Action<ItemValue, ItemStack, BlockValue> HarvestItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HarvestedItem(ItemValue heldItem, ItemStack newStack, BlockValue bv) => HarvestItem?.Invoke(heldItem, newStack, bv);
}

public class PlayerAction
{
    public string Binding;
}

public class PlayerActionsPermanent
{
    public PlayerAction Activate = new PlayerAction();
}

public class PlayerActionsLocal
{
    public PlayerAction Activate = new PlayerAction();
    public PlayerActionsPermanent PermanentActions = new PlayerActionsPermanent();
}

public class PlayerEntityStats
{
    public EntityAlive m_entity;
    public float m_amountEnclosed;
    public float LightInsidePer;
    public bool m_isInShade;
    public float lastCoreTemp = 70f;

    public bool IsShaded() => m_amountEnclosed > 0f;

    public float GetOutsideTemperature() => WeatherManager.Instance.temperature;

    // The core temperature takes the outside temperature at once.
    public void UpdateWeatherStats(float dt, ulong worldTime, bool godMode)
    {
        lastCoreTemp = GetOutsideTemperature();
        m_entity.Buffs.SetCustomVar("_coretemp", godMode ? 0f : lastCoreTemp - 70f);
        m_entity.Buffs.SetCustomVar("_wetnessrate", m_entity.GetWetnessRate());
    }
}

public class BiomeDefinition
{
    public byte m_Id;
    public string m_sBiomeName;
}

public class WorldBiomes
{
    public readonly Dictionary<byte, BiomeDefinition> biomes = new Dictionary<byte, BiomeDefinition>();

    public BiomeDefinition GetBiome(byte _id) => biomes.TryGetValue(_id, out BiomeDefinition biome) ? biome : null;
}

public struct SEntityClassAndProb
{
    public int entityClassId;
    public float prob;
}

public static class EntityGroups
{
    public static readonly Dictionary<string, List<SEntityClassAndProb>> list = new Dictionary<string, List<SEntityClassAndProb>>();
}

public class BiomeSpawnEntityGroupData
{
    public string entityGroupName;
}

public class BiomeSpawnEntityGroupList
{
    public readonly List<BiomeSpawnEntityGroupData> list = new List<BiomeSpawnEntityGroupData>();
}

public static class BiomeSpawningClass
{
    public static readonly Dictionary<string, BiomeSpawnEntityGroupList> list = new Dictionary<string, BiomeSpawnEntityGroupList>();
}

public class ChunkAreaBiomeSpawnData
{
    public byte biomeId;
    public Rect area;
}

public class SpawnManagerBiomes
{
    public World world;

    // Spawns one entity at the area's centre from a group of the biome's spawn list.
    public void SpawnUpdate(string _spawnerName, bool _isSpawnEnemy, ChunkAreaBiomeSpawnData _spawnData)
    {
        BiomeDefinition biome = world.Biomes.GetBiome(_spawnData.biomeId);
        if (biome == null || !BiomeSpawningClass.list.TryGetValue(biome.m_sBiomeName, out BiomeSpawnEntityGroupList groups) || groups.list.Count == 0)
            return;
        string groupName = groups.list[UnityEngine.Random.Range(0, groups.list.Count)].entityGroupName;
        if (!EntityGroups.list.TryGetValue(groupName, out List<SEntityClassAndProb> classes) || classes.Count == 0)
            return;
        world.SpawnEntityInWorld(new EntityAlive
        {
            entityClass = classes[UnityEngine.Random.Range(0, classes.Count)].entityClassId,
            position = new Vector3(_spawnData.area.center.x, 0f, _spawnData.area.center.y)
        });
    }
}

public class GameStageDefinition
{
    public static readonly Dictionary<string, GameStageDefinition> gameStages = new Dictionary<string, GameStageDefinition>();

    public readonly List<Stage> stages = new List<Stage>();

    public static bool TryGetGameStage(string _name, out GameStageDefinition _definition) => gameStages.TryGetValue(_name, out _definition);

    // The highest stage at or below the gamestage.
    public Stage GetStage(int _stage) => stages.Where(s => s.stageNum <= _stage).OrderBy(s => s.stageNum).LastOrDefault();

    public class Stage
    {
        public int stageNum;
        public readonly List<SpawnGroup> spawnGroups = new List<SpawnGroup>();

        public SpawnGroup GetSpawnGroup(int _index) => _index < spawnGroups.Count ? spawnGroups[_index] : null;
    }

    public class SpawnGroup
    {
        public string groupName;
    }
}

public static class GameStagesFromXml
{
    // Reads each spawner's gamestages and their spawn groups from the host's gamestages.xml.
    public static void Load(XDocument _xml)
    {
        foreach (XElement spawner in _xml.Root.Elements("spawner"))
        {
            GameStageDefinition definition = new GameStageDefinition();
            foreach (XElement stageEl in spawner.Elements("gamestage"))
            {
                GameStageDefinition.Stage stage = new GameStageDefinition.Stage { stageNum = (int)stageEl.Attribute("stage") };
                foreach (XElement spawnEl in stageEl.Elements("spawn"))
                    stage.spawnGroups.Add(new GameStageDefinition.SpawnGroup { groupName = (string)spawnEl.Attribute("group") });
                definition.stages.Add(stage);
            }
            GameStageDefinition.gameStages[(string)spawner.Attribute("name")] = definition;
        }
    }
}
