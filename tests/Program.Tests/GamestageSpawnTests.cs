/*
 * Checks the mod's gamestage handling. Before the game's gamestage XML loads, each spawn group
 * named in the save's gamestages file is registered as an empty entity group. Biome spawning then
 * picks its spawn list from the nearest player's party gamestage. Each test works in its own
 * temporary save and game folders, which Dispose deletes, and the constructor first removes entity
 * groups A, B and C so that none is left over from an earlier test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;
using Xunit;

public class GamestageSpawnTests : ModTest, IDisposable
{
    private const string Stages =
        "<gamestages><spawner name='forest'><gamestage stage='1'><spawn group='A'/></gamestage><gamestage stage='10'><spawn group='forestGS10'/><spawn group='B'/></gamestage></spawner></gamestages>";

    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    public GamestageSpawnTests()
    {
        GameIO.SaveGameDir = Path.Combine(root, "save");
        GameIO.GameDir = Path.Combine(root, "game");
        Directory.CreateDirectory(Path.Combine(GameIO.SaveGameDir, "ConfigsDump"));
        Directory.CreateDirectory(GameIO.GetGameDir("Data/Config"));
        foreach (string group in new[] { "A", "B", "C" })
            EntityGroups.list.Remove(group);
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Registers an entity group holding one entity class at probability 1, and returns a biome
    /// spawn list whose single entry names that group.
    /// </summary>
    private static BiomeSpawnEntityGroupList Groups(string entityGroupName, int entityClassId)
    {
        EntityGroups.list[entityGroupName] = new List<SEntityClassAndProb> { new SEntityClassAndProb { entityClassId = entityClassId, prob = 1f } };
        return new BiomeSpawnEntityGroupList { list = { new BiomeSpawnEntityGroupData { entityGroupName = entityGroupName } } };
    }

    [Fact]
    public void SpawnGroupsOfTheSavesGamestagesExistBeforeLoad()
    {
        File.WriteAllText(Path.Combine(GameIO.SaveGameDir, "ConfigsDump/gamestages.xml"), Stages);
        File.WriteAllText(GameIO.GetGameDir("Data/Config/gamestages.xml"), Stages.Replace("'A'", "'C'"));
        EntityGroups.list["B"] = new List<SEntityClassAndProb> { new SEntityClassAndProb { entityClassId = 5 } };

        // The save's ConfigsDump copy is read in preference to the game's Data/Config copy, which
        // names C in place of A, so A is added empty, the existing B keeps its class 5, and C is
        // never created.
        GameStagesFromXml.Load(XDocument.Parse(Stages));

        Assert.Empty(EntityGroups.list["A"]);
        Assert.Equal(5, EntityGroups.list["B"].Single().entityClassId);
        Assert.False(EntityGroups.list.ContainsKey("C"));
    }

    [Fact]
    public void MissingOrMalformedGamestagesAreLoggedAndLoadStillRuns()
    {
        string log = CaptureLog(() => GameStagesFromXml.Load(XDocument.Parse(Stages)));
        // With neither file present, the missing file is logged and no placeholder group is made.
        Assert.Contains("gamestages.xml not found in ConfigsDump or Data/Config", log);
        Assert.False(EntityGroups.list.ContainsKey("A"));

        GameStageDefinition.gameStages.Clear();
        File.WriteAllText(GameIO.GetGameDir("Data/Config/gamestages.xml"), "<gamestages>");
        log = CaptureLog(() => GameStagesFromXml.Load(XDocument.Parse(Stages)));
        Assert.Contains("[Patch_RegisterGamestagePlaceholders] Failed to load gamestages.xml", log);
        // The unclosed XML is logged as a failure, but the gamestages from the parsed document are
        // still loaded.
        Assert.True(GameStageDefinition.TryGetGameStage("forest", out _));
    }

    [Fact]
    public void BiomeSpawnsFromTheNearestPlayersGamestageGroupThenGetsItsOwnListBack()
    {
        world.Biomes.biomes[3] = new BiomeDefinition { m_Id = 3, m_sBiomeName = "forest" };
        BiomeSpawnEntityGroupList own = Groups("forestAnimals", 60);
        BiomeSpawningClass.list["forest"] = own;
        BiomeSpawningClass.list["forestGS10"] = Groups("zombiesGS10", 61);
        GameStagesFromXml.Load(XDocument.Parse(Stages));
        SpawnManagerBiomes spawner = new SpawnManagerBiomes { world = world };
        ChunkAreaBiomeSpawnData area = new ChunkAreaBiomeSpawnData { biomeId = 3, area = new Rect(new Vector2(10f, 10f)) };
        player.position = new Vector3(12f, 0f, 12f);

        player.HighestPartyGameStage = 10;
        // At party gamestage 10, the stage-10 group forestGS10 has a biome spawn list of its own,
        // so the spawned entity is class 61, and afterwards the forest entry points to its own
        // list again.
        spawner.SpawnUpdate("biome", true, area);
        Assert.Equal(61, world.Entities.Last().entityClass);
        Assert.Same(own, BiomeSpawningClass.list["forest"]);

        player.HighestPartyGameStage = 1;
        // At gamestage 1, group A has no biome spawn list, so the forest's own list spawns class
        // 60.
        spawner.SpawnUpdate("biome", true, area);
        Assert.Equal(60, world.Entities.Last().entityClass);
    }
}
