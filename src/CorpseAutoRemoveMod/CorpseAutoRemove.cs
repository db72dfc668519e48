/*
 * After a loot window closes, the block holding the looted container is replaced with air. Tile
 * entities that are not loot containers, and player storage, are left alone. Any exception is
 * logged instead of being thrown out of the window-close path.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace CorpseAutoRemoveMod
{
    public static class CorpseAutoRemove
    {
        [HarmonyPatch(typeof(XUiC_LootWindow), "CloseContainer")]
        public static class CloseContainerPatch
        {
            /// <summary>
            /// Runs after every loot window close and removes any loot container but a player's own
            /// storage.
            /// </summary>
            static void Postfix(XUiC_LootWindow __instance, bool ignoreCloseSound)
            {
                try
                {
                    var te = __instance?.te;

                    if (te == null)
                        return;

                    // The pattern match also binds lootContainer, so bPlayerStorage is only read
                    // once the type check has passed.
                    if (!(te is TileEntityLootContainer lootContainer) || lootContainer.bPlayerStorage)
                        return;

                    World world = GameManager.Instance.World;


                    Vector3i pos = te.ToWorldPos();
                    // The block is addressed by the tile entity's cluster index plus its world
                    // position.
                    world.SetBlock(te.GetClrIdx(), pos, BlockValue.Air, true, true);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[CorpseAutoRemove] Error removing corpse: {e}");
                }
            }
        }
    }
}
