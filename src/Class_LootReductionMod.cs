/*
 * Cuts loot quantities to three quarters, rounded down but never below one, at three points: the
 * count passed into a container's single-item spawn, each stack in the list a container's bulk
 * spawn returns, and the stack left after a loot bundle is opened. All three patches read the same
 * LootMultiplier.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

public static class Class_LootReductionMod
{
    /// <summary>
    /// Shared by all three patches. For example, 4 becomes floor(3.0) = 3, and 1 becomes
    /// floor(0.75) = 0, which is then raised back to 1.
    /// </summary>
    internal const float LootMultiplier = 0.75f;

    [HarmonyPatch(typeof(LootContainer), nameof(LootContainer.SpawnItem))]
    static class Patch_LootContainer_SpawnItem
    {
        static void Prefix(ref int countToSpawn, LootContainer __instance)
        {
            if (__instance == null) return; // No container.
            // Zero or negative counts pass through unchanged, so the minimum-of-one rule below
            // can't create an item where none was asked for.
            if (countToSpawn < 1) return; // Nothing to spawn.
            int reducedCount = Mathf.FloorToInt(countToSpawn * LootMultiplier);
            if (reducedCount < 1) reducedCount = 1;
            countToSpawn = reducedCount;
        }
    }

    [HarmonyPatch(typeof(ItemActionOpenLootBundle), nameof(ItemActionOpenLootBundle.ExecuteInstantAction))]
    static class Patch_LootBundle
    {
        /// <summary>
        /// Harmony hands __state from this prefix to the postfix, so the postfix can compare types.
        /// A null stack or item value records 0.
        /// </summary>
        static void Prefix(ItemStack stack, out int __state) => __state = stack?.itemValue?.type ?? 0;

        static void Postfix(EntityAlive ent, ItemStack stack, int __state)
        {
            if (stack == null || stack.IsEmpty()) return;
            // A stack still holding the bundle is the bundles left over, not loot, so it stays whole.
            if (stack.itemValue.type == __state) return;
            // For example, 10 becomes floor(7.5) = 7.
            stack.count = Mathf.Max(1, Mathf.FloorToInt(stack.count * LootMultiplier));
        }
    }

    [HarmonyPatch(typeof(LootContainer), nameof(LootContainer.Spawn))]
    static class Patch_LootContainer_Spawn
    {
        /// <summary>
        /// __result is the list Spawn returned. Null or empty entries are skipped, and every other
        /// stack gets the same floor-with-minimum-one reduction.
        /// </summary>
        static void Postfix(IList<ItemStack> __result)
        {
            if (__result == null) return;
            for (int i = 0; i < __result.Count; i++)
            {
                ItemStack stack = __result[i];
                if (stack == null || stack.IsEmpty()) continue;
                stack.count = Mathf.Max(1, Mathf.FloorToInt(stack.count * LootMultiplier));
            }
        }
    }
}
