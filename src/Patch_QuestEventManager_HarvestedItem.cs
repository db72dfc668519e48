/*
 * Logs each harvest reported to the quest event manager, after the original runs, with the count,
 * the held item's name and the block's name. Whichever name is missing is logged as "null", and
 * empty or zero-count stacks are not logged.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(QuestEventManager))]
[HarmonyPatch("HarvestedItem")]
public static class Patch_QuestEventManager_HarvestedItem
{
    private static void Postfix(ItemValue heldItem, ItemStack newStack, BlockValue bv)
    {
        if (newStack == null || newStack.count <= 0) return;

        // Get the item name from the held item
        string itemName = "null";
        if (heldItem != null && heldItem.ItemClass != null)
        {
            itemName = heldItem.ItemClass.GetItemName();
        }

        // Get the block name
        string blockName = "null";
        if (!bv.Equals(default(BlockValue)) && bv.Block != null)
        {
            blockName = bv.Block.GetBlockName();
        }

        Debug.Log($"[HarvestedItem] Harvested {newStack.count} with '{itemName}' from '{blockName}'");
    }
}
