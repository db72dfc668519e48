using System;
using System.Collections.Generic;
using System.Xml.Linq;
using HarmonyLib;
using UnityEngine;

namespace BiomeGamestageSpawner
{
    // Runs BEFORE GameStagesFromXml.Load().
    // It ensures every spawn@group exists as an EntityGroups.list key with an
    // empty list, so later lookups of that group resolve and never NRE.
    [HarmonyPatch(typeof(GameStagesFromXml), "Load")]
    public static class Patch_RegisterGamestagePlaceholders
    {
        /// <summary>
        /// Runs as a Harmony prefix, so the entries it adds exist before the original Load parses
        /// the file; registering after Load would leave the referenced groups unresolved.
        /// </summary>
        private static void Prefix()
        {
            var saveDir = GameIO.GetSaveGameDir();
            string modXml = System.IO.Path.Combine(saveDir, "ConfigsDump/gamestages.xml");
            string dataDir = GameIO.GetGameDir("Data/Config");
            string dataXml = System.IO.Path.Combine(dataDir, "gamestages.xml");
            // The save's ConfigsDump copy wins over the game's Data/Config copy; if neither
            // exists, nothing is registered.
            string xmlPath = System.IO.File.Exists(modXml) ? modXml
                : System.IO.File.Exists(dataXml) ? dataXml
                : null;
            if (xmlPath == null)
            {
                Debug.LogWarning("[Patch_RegisterGamestagePlaceholders] gamestages.xml not found in ConfigsDump or Data/Config.");
                return;
            }

            XDocument doc;
            // A malformed file is logged and skipped rather than thrown, so the original Load
            // still runs.
            try { doc = XDocument.Load(xmlPath); }
            catch (Exception e) { Debug.LogError("[Patch_RegisterGamestagePlaceholders] Failed to load gamestages.xml: " + e); return; }

            var root = doc.Root;
            if (root == null) return;

            // Collect every unique spawn group name referenced by any gamestage.
            var groupNames = new HashSet<string>();
            // Only spawner/gamestage/spawn nesting is read; spawn elements anywhere else are not
            // collected.
            foreach (var spawner in root.Elements("spawner"))
                foreach (var stageEl in spawner.Elements("gamestage"))
                    foreach (var spawnEl in stageEl.Elements("spawn"))
                    {
                        string groupName = spawnEl.Attribute("group")?.Value;
                        // Missing or empty group attributes are dropped, and the HashSet collapses
                        // duplicates, so each name is handled once.
                        if (!string.IsNullOrEmpty(groupName))
                            groupNames.Add(groupName);
                    }

            // Pre-register each missing group as an empty list so lookups find it and
            // never throw NRE.
            foreach (var name in groupNames)
            {
                // Existing groups are left untouched; only absent keys get an empty list, so real
                // entity data is never overwritten.
                if (!EntityGroups.list.ContainsKey(name))
                {
                    EntityGroups.list[name] = new List<SEntityClassAndProb>();
                }
            }
        }
    }

    // Temporarily swaps BiomeSpawningClass.list[biomeName] for the matched GS group's
    // own BiomeSpawnEntityGroupList while SpawnUpdate runs, so it picks entities from
    // the GS group. The postfix restores the original entry.
    [HarmonyPatch(typeof(SpawnManagerBiomes), "SpawnUpdate")]
    public static class Patch_SpawnManagerBiomes
    {
        private static readonly bool DebugLogging = false;

        [HarmonyPrefix]
        private static void Prefix(SpawnManagerBiomes __instance, string _spawnerName, bool _isSpawnEnemy,
            ChunkAreaBiomeSpawnData _spawnData, ref SwapState __state)
        {
            // Postfix reads DidSwap, so every early return must leave the default state (DidSwap
            // false) to prevent a restore with a null key.
            __state = default;
            if (_spawnData == null || __instance?.world == null) return;

            // Resolve biome FIRST so we always know the original key to restore.
            BiomeDefinition biome = __instance.world.Biomes.GetBiome(_spawnData.biomeId);
            if (biome == null) return;

            string biomeName = biome.m_sBiomeName;
            bool hadOriginal = BiomeSpawningClass.list.TryGetValue(biomeName, out BiomeSpawnEntityGroupList original);
            // Without an original entry there is nothing to restore, so no swap is attempted.
            if (!hadOriginal) return;

            // Find closest player and their game stage.
            Vector3 spawnPosition = new Vector3(_spawnData.area.center.x, 0f, _spawnData.area.center.y);
            EntityPlayer closestPlayer = GameManager.Instance.World.GetClosestPlayer(spawnPosition, 200f, false);
            // With no player within 200 units, game stage 0 is used.
            int playerGameStage = closestPlayer != null ? closestPlayer.HighestPartyGameStage : 0;

            // Get the GS stage's spawn group for this player.
            if (!GameStageDefinition.TryGetGameStage(biomeName, out GameStageDefinition gsDef)) return;
            GameStageDefinition.Stage stage = gsDef.GetStage(playerGameStage);
            if (stage == null) return;

            // Only the first spawn group of the stage is used; any others are ignored.
            GameStageDefinition.SpawnGroup spawn = stage.GetSpawnGroup(0);
            string gsGroupName = spawn?.groupName;

            if (string.IsNullOrEmpty(gsGroupName)) return;
            // The GS group name is looked up as a key in the biome spawn table, so a group with no
            // entry there leaves the biome default in place.
            if (!BiomeSpawningClass.list.TryGetValue(gsGroupName, out BiomeSpawnEntityGroupList replacement))
            {
                if (DebugLogging) Debug.LogWarning($"[BiomeGamestageSpawner] Group '{gsGroupName}' not found in BiomeSpawningClass.list; using biome default '{biomeName}'.");
                return;
            }

            __state.Key = biomeName;
            __state.Original = original;
            __state.DidSwap = true;
            // Only the entry's value is replaced; the Postfix puts the saved one back after
            // SpawnUpdate.
            BiomeSpawningClass.list[biomeName] = replacement;

            if (DebugLogging) Debug.Log($"[BiomeGamestageSpawner] Biome '{biomeName}' -> using GS group '{gsGroupName}' (GS {playerGameStage}).");
        }

        [HarmonyPostfix]
        private static void Postfix(ref SwapState __state)
        {
            // Restores only when this call swapped, so a prefix that bailed out never writes to
            // the table.
            if (__state.DidSwap)
            {
                BiomeSpawningClass.list[__state.Key] = __state.Original;
            }
        }

        /// <summary>
        /// Harmony passes this between Prefix and Postfix of the same call, keeping the swap per
        /// call.
        /// </summary>
        private struct SwapState
        {
            public string Key;
            public BiomeSpawnEntityGroupList Original;
            public bool DidSwap;
        }
    }
}
