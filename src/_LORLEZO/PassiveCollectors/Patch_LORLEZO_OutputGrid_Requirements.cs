/*
 * Customizes a collector's output grid from block properties. After the slots are set, every
 * collector stack is locked to the item named by UI_RequiredItem. After each slot item is set,
 * that stack's fill sprite and fill colours are overwritten by reflection, and its current colour
 * is chosen by its modded flag. Missing properties, fields or controllers leave the stock
 * behaviour in place.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace _LORLEZO.PassiveCollectors
{
	[HarmonyPatch(typeof(XUiC_DewCollectorContainer), "SetSlots")]
	[HarmonyPatch(new Type[] { typeof(TileEntityDewCollector), typeof(ItemStack[]) })]
	internal static class Patch_LORLEZO_OutputGrid_SetSlots
	{
		private static void Postfix(XUiC_DewCollectorContainer __instance, TileEntityDewCollector lootContainer)
		{
			try
			{
				if (__instance == null || lootContainer == null)
					return;

				BlockDewCollector block = lootContainer.blockValue.Block as BlockDewCollector;
				DynamicProperties props = (block != null) ? block.Properties : null;

				if (props == null)
					return;

				string uiReq = PC_DynProp.Str(props, "UI_RequiredItem");

				// With no configured item, or an item name that does not resolve, the slots stay
				// unrestricted.
				if (string.IsNullOrEmpty(uiReq))
					return;

				ItemClass ic = ItemClass.GetItemClass(uiReq, false);

				if (ic == null)
					return;

				var fieldInfo = AccessTools.Field(typeof(XUiC_ItemStackGrid), "itemControllers");
				XUiC_ItemStack[] grid = fieldInfo?.GetValue(__instance) as XUiC_ItemStack[];

				if (grid == null)
					return;

				// Only collector-stack controllers are restricted, and any other controllers in
				// the grid are skipped.
				foreach (XUiC_ItemStack s in grid)
				{
					XUiC_DewCollectorStack dew = s as XUiC_DewCollectorStack;

					if (dew != null)
					{
						dew.RequiredItemClass = ic;
						dew.RequiredItemOnly = true;
					}
				}
			}
			catch
			{
			}
		}
	}

	[HarmonyPatch(typeof(XUiC_DewCollectorContainer), "SetItemInSlot")]
	[HarmonyPatch(new Type[] { typeof(int), typeof(ItemStack), typeof(bool) })]
	internal static class Patch_LORLEZO_OutputGrid_SetItemInSlot
	{
		private static void Postfix(XUiC_DewCollectorContainer __instance, int i, ItemStack stack, bool onTEChanged)
		{
			try
			{
				// The tile entity is read from a private field, since this method receives only
				// the slot index and the stack.
				TileEntityDewCollector te = AccessTools.Field(typeof(XUiC_DewCollectorContainer), "localTileEntity")?.GetValue(__instance) as TileEntityDewCollector;

				if (te == null)
					return;

				BlockDewCollector block = te.blockValue.Block as BlockDewCollector;
				DynamicProperties props = (block != null) ? block.Properties : null;

				if (props == null)
					return;

				var fieldInfo = AccessTools.Field(typeof(XUiC_ItemStackGrid), "itemControllers");
				XUiC_ItemStack[] grid = fieldInfo?.GetValue(__instance) as XUiC_ItemStack[];

				// An index out of range is ignored rather than used on the controller array.
				if (grid == null || i < 0 || i >= grid.Length)
					return;

				XUiC_DewCollectorStack dew = grid[i] as XUiC_DewCollectorStack;

				if (dew == null)
					return;

				FieldInfo fFill = AccessTools.Field(typeof(XUiC_DewCollectorStack), "fillIcon");
				object fill = (fFill != null) ? fFill.GetValue(dew) : null;
				string fillSprite = PC_DynProp.Str(props, "UI_FillSprite");

				// The sprite is replaced only when UI_FillSprite is configured.
				if (!string.IsNullOrEmpty(fillSprite))
					PC_UI.TrySetSprite(fill, fillSprite);

				Color? std = PC_DynProp.ColorProp(props, "UI_StandardFillColor");
				Color? mod = PC_DynProp.ColorProp(props, "UI_ModdedFillColor");
				Color? dis = PC_DynProp.ColorProp(props, "UI_DisabledColor");
				Color? blk = PC_DynProp.ColorProp(props, "UI_BlockedColor");

				// Each colour is written only if its property yields a value, and the
				// null-conditional skips fields that cannot be found.
				if (std.HasValue)
					AccessTools.Field(typeof(XUiC_DewCollectorStack), "standardFillColor")?.SetValue(dew, std.Value);

				if (mod.HasValue)
					AccessTools.Field(typeof(XUiC_DewCollectorStack), "moddedFillColor")?.SetValue(dew, mod.Value);

				if (dis.HasValue)
					AccessTools.Field(typeof(XUiC_DewCollectorStack), "disabledColor")?.SetValue(dew, dis.Value);

				if (blk.HasValue)
					AccessTools.Field(typeof(XUiC_DewCollectorStack), "blockedColor")?.SetValue(dew, blk.Value);

				var fIsMod = AccessTools.Field(typeof(XUiC_DewCollectorStack), "isModded");
				// A modded stack uses the modded colour if one is configured, else the standard
				// colour. A plain stack, or one without the isModded field, uses the standard
				// colour. If neither colour is set, currentFillColor is left unchanged.
				Color? pickByModded = (fIsMod != null && (bool)fIsMod.GetValue(dew)) ? (mod.HasValue ? mod : std) : std;

				if (pickByModded.HasValue)
					AccessTools.Field(typeof(XUiC_DewCollectorStack), "currentFillColor")?.SetValue(dew, pickByModded.Value);
			}
			catch
			{
			}
		}
	}
}
