/*
 * Turns harvestable blocks into instant pickups. Activating the block, or hitting it with a
 * harvest tool as the local player, runs TryHarvest, which adds crop and seed stacks straight to
 * the player's inventory. The amounts get bonuses from the perkLivingOffTheLand level and from the
 * quality of the equipped armorFarmerOutfit and armorFarmerBoots. When at least one stack is
 * added, the caller grants 10 XP, replaces the block with air and plays the pickup sound;
 * otherwise the block stays as it was.
 */
using System;
using System.Collections.Generic;

public class BlockHarvestableWithBonuses : Block
{
    public override void LateInit()
    {
        base.LateInit();
        // Marks the block as one that can be picked up.
        CanPickup = true;
    }

    /// <summary>
    /// Returns false with no side effects when TryHarvest gives nothing, for example with a full
    /// inventory or a block that has no Harvest drops.
    /// </summary>
    public override bool OnBlockActivated(WorldBase world, int clrIdx, Vector3i blockPos, BlockValue blockValue, EntityPlayerLocal player)
    {
        // Use a common harvest function so crouching/hand-held logic isn't duplicated
        if (!TryHarvest(blockPos, blockValue, player)) return false;

        // add XP & remove block
        player.Progression.AddLevelExp(10, "Harvest", Progression.XPTypes.Other);
        world.SetBlockRPC(clrIdx, blockPos, BlockValue.Air);
        player.PlayOneShot("item_plant_pickup");
        return true;
    }

    public override int OnBlockDamaged(WorldBase world, int clrIdx, Vector3i blockPos, BlockValue blockValue, int damagePoints, int entityIdThatDamaged, ItemActionAttack.AttackHitInfo attackHitInfo, bool useHarvestTool, bool bypassMaxDamage, int recDepth = 0)
    {
        Entity entity = world.GetEntity(entityIdThatDamaged);
        EntityPlayerLocal player = entity as EntityPlayerLocal; //If the block gets damaged by a player, give them the item and break the block. Also add xp

        // Only hits by the local player flagged as harvest-tool use take the harvest path; any
        // other damage, or a harvest that added nothing, falls through to normal block damage.
        if (player != null && useHarvestTool)
        {
            if (TryHarvest(blockPos, blockValue, player))
            {
                player.Progression.AddLevelExp(10, "Harvest", Progression.XPTypes.Other);
                world.SetBlockRPC(clrIdx, blockPos, BlockValue.Air);
                player.PlayOneShot("item_plant_pickup");
                // Returns 0 instead of the base damage result, because the block has already been
                // replaced by air.
                return 0;
            }
        }

        return base.OnBlockDamaged(world, clrIdx, blockPos, blockValue, damagePoints, entityIdThatDamaged, attackHitInfo, useHarvestTool, bypassMaxDamage, recDepth);
    }

    private bool TryHarvest(Vector3i blockPos, BlockValue blockValue, EntityPlayerLocal player)
    {
        // A block with no Harvest drop list yields nothing, and the method returns false.
        if (!blockValue.Block.itemsToDrop.TryGetValue(EnumDropEvent.Harvest, out List<SItemDropProb> harvestDrops)) return false;

        bool anyGiven = false;

        var blockName = blockValue.Block.GetBlockName();
        // Blocks whose name ends in "Player", in any case, get a base amount of 2 instead of 1 and
        // a seed chance; all other blocks get a seed chance of 0.
        bool isPlayerCrop = blockName.EndsWith("Player", StringComparison.OrdinalIgnoreCase);

        int lotlLevel = GetLotLLevel(player);
        int outfitQuality = GetGearQuality(player, "armorFarmerOutfit");
        int bootsQuality = GetGearQuality(player, "armorFarmerBoots");

        float outfitBonusChance = GetOutfitBonusChance(outfitQuality);
        float bootsSeedChance = GetBootsSeedChance(bootsQuality);

        // For example, boots of quality 4 on a player crop give 0.5 + 0.08 = 0.58.
        float bonusSeedChance = isPlayerCrop ? 0.5f + bootsSeedChance : 0f;

        foreach (SItemDropProb dropProb in harvestDrops)
        {
            // Only the entry's name is used; the count comes from the formula below, and entries
            // with other tags are skipped.
            if (dropProb.tag == "wildCropsHarvest" || dropProb.tag == "cropHarvest")
            {
                // Base harvest amount
                int baseAmount = isPlayerCrop ? 2 : 1;
                // Example: a player crop (base 2) at perk level 2 gives 4, or 5 on a 50% roll. A
                // quality-3 outfit then adds 2 more on a 30% roll, for 4 to 7 in all. Every level
                // of 3 or above uses triple the base.
                int harvestCount = baseAmount;

                // Apply LOTL bonuses
                if (lotlLevel == 1) harvestCount = baseAmount * 2;
                else if (lotlLevel == 2)
                {
                    harvestCount = baseAmount * 2;
                    if (UnityEngine.Random.value < 0.5f) harvestCount++;
                }
                else if (lotlLevel >= 3)
                {
                    harvestCount = baseAmount * 3;
                    if (UnityEngine.Random.value < 0.5f) harvestCount++;
                }

                // Apply outfit bonus
                if (UnityEngine.Random.value < outfitBonusChance)
                {
                    // Adds one more base amount, so a player crop gets +2 and a wild crop +1.
                    harvestCount += baseAmount; // Outfit bonus
                }

                if (harvestCount > 0)
                {
                    ItemValue itemValue = ItemClass.GetItem(dropProb.name, false);
                    if (itemValue != null)
                    {
                        ItemStack stack = new ItemStack(itemValue, harvestCount);
                        // anyGiven stays true once any stack has been added, even if later stacks
                        // fail.
                        anyGiven |= GiveItemToPlayer(stack, player, blockValue);
                    }
                }
            }
            else if (dropProb.tag == "farmerBonusSeed")
            {
                // Each matching entry gives at most one seed.
                if (UnityEngine.Random.value < bonusSeedChance)
                {
                    ItemValue itemValue = ItemClass.GetItem(dropProb.name, false);
                    if (itemValue != null)
                    {
                        ItemStack stack = new ItemStack(itemValue, 1);
                        anyGiven |= GiveItemToPlayer(stack, player, blockValue);
                    }
                }
            }
        }

        return anyGiven;
    }

    private int GetLotLLevel(EntityPlayerLocal player)
    {
        // A missing player, progression or perk all count as level 0.
        if (player == null || player.Progression == null) return 0;
        ProgressionValue lotlProgression = player.Progression.GetProgressionValue("perkLivingOffTheLand");
        return lotlProgression?.Level ?? 0;
    }

    private int GetGearQuality(EntityPlayerLocal player, string name)
    {
        if (player == null || player.equipment == null) return 0;

        // Returns the quality of the first equipped slot whose item name matches, ignoring case,
        // or 0 if no slot matches.
        int equipmentSlotsCount = player.equipment.GetSlotCount();
        for (int i = 0; i < equipmentSlotsCount; i++)
        {
            ItemValue slotItem = player.equipment.GetSlotItem(i);
            if (slotItem != null && !slotItem.IsEmpty() && slotItem.ItemClass != null)
            {
                if (slotItem.ItemClass.GetItemName().Equals(name, StringComparison.OrdinalIgnoreCase))
                    return slotItem.Quality;
            }
        }
        return 0;
    }

    private float GetOutfitBonusChance(int quality)
    {
        switch (quality)
        {
            case 1: return 0.1f;
            case 2: return 0.2f;
            case 3: return 0.3f;
            case 4: return 0.4f;
            case 5: return 0.5f;
            // Quality 1 to 5 gives 10% per level, 6 or more makes the bonus certain, and 0 or
            // below gives none.
            default: return quality >= 6 ? 1.0f : 0f;
        }
    }

    private float GetBootsSeedChance(int quality)
    {
        switch (quality)
        {
            case 1: return 0.02f;
            case 2: return 0.04f;
            case 3: return 0.06f;
            case 4: return 0.08f;
            case 5: return 0.1f;
            // 2% per quality level up to 5, then a flat 20% from 6 up; this is added to the 0.5
            // base seed chance.
            default: return quality >= 6 ? 0.2f : 0f;
        }
    }

    private bool GiveItemToPlayer(ItemStack stack, EntityPlayerLocal player, BlockValue blockValue)
    {
        // The count is read before AddItem, so the quest event gets the amount as it was passed
        // in.
        int stackCount = stack.count;
        bool added = LocalPlayerUI.GetUIForPlayer(player).xui.PlayerInventory.AddItem(stack);

        if (added)
        {
            // With empty hands, the quest event is told that the bare-hand item meleeHandPlayer
            // was used.
            ItemValue heldItem = (player.inventory != null && !player.inventory.holdingItemItemValue.IsEmpty()) ? player.inventory.holdingItemItemValue : ItemClass.GetItem("meleeHandPlayer", false);
            // Quest progress is reported only for stacks that were actually added; a failed add
            // shows an inventory-full tooltip instead.
            QuestEventManager.Current?.HarvestedItem(heldItem, new ItemStack(stack.itemValue, stackCount), blockValue);
        }
        else
            GameManager.ShowTooltip(player, "Inventory full!", "ui_denied", null, null, false);

        return added;
    }
}
