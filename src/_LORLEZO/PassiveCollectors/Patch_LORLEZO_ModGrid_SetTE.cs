/*
 * After a collector mod grid is bound to a tile entity, gives each required-item slot, by
 * position, the item class from the block's UI_RequiredMods list. Slots past the end of the list
 * are cleared, then the bindings are refreshed and the window's children are marked dirty.
 */
using HarmonyLib;

namespace _LORLEZO.PassiveCollectors
{
	[HarmonyPatch(typeof(XUiC_DewCollectorModGrid), "SetTileEntity")]
	internal static class Patch_LORLEZO_ModGrid_SetTE
	{
		private static void Postfix(XUiC_DewCollectorModGrid __instance, TileEntityDewCollector te)
		{
			try
			{
				if (__instance == null || te == null)
					return;

				BlockDewCollector block = te.blockValue.Block as BlockDewCollector;
				DynamicProperties props = (block != null) ? block.Properties : null;

				if (props == null)
					return;

				string csv = PC_DynProp.Str(props, "UI_RequiredMods");
				// Required-only defaults to true when the property is absent.
				bool reqOnly = PC_DynProp.Bool(props, "UI_RequiredModsOnly", true);

				// A missing or blank list gives no names, so every slot is cleared below.
				string[] names = PC_DynProp.Csv(csv);

				var fieldInfo = AccessTools.Field(typeof(XUiC_ItemStackGrid), "itemControllers");
				XUiC_ItemStack[] grid = fieldInfo?.GetValue(__instance) as XUiC_ItemStack[];

				if (grid == null)
					return;

				for (int i = 0; i < grid.Length; i++)
				{
					XUiC_RequiredItemStack req = grid[i] as XUiC_RequiredItemStack;

					if (req != null)
					{
						// Slot i gets the i-th name. An unknown name sets a null class but still
						// applies the required-only flag. For example, two names and four slots
						// leave slots 2 and 3 unrestricted.
						if (i < names.Length)
						{
							ItemClass ic = ItemClass.GetItemClass(names[i], false);

							req.RequiredItemClass = ic;
							req.RequiredItemOnly = reqOnly;
						}
						else
						{
							req.RequiredItemClass = null;
							req.RequiredItemOnly = false;
						}
					}
				}

				__instance.RefreshBindings(false);
				__instance.windowGroup?.Controller?.SetAllChildrenDirty(false);
			}
			catch
			{
			}
		}
	}
}
