/*
 * If a collector block sets PR_IgnoreSky, the sky check is answered false and the original is
 * skipped; otherwise, or on error, the original check runs.
 */
using HarmonyLib;

namespace _LORLEZO.PassiveCollectors
{
	[HarmonyPatch(typeof(TileEntityDewCollector), "HandleSkyCheck")]
	internal static class Patch_LORLEZO_IgnoreSky
	{
		private static bool Prefix(TileEntityDewCollector __instance, ref bool __result)
		{
			try
			{
				BlockDewCollector block = __instance.blockValue.Block as BlockDewCollector;
				DynamicProperties props = (block != null) ? block.Properties : null;

				if (props == null)
					return true;

				if (PC_DynProp.Bool(props, "PR_IgnoreSky", false))
				{
					__result = false;
					return false;
				}
			}
			catch
			{
			}

			return true;
		}
	}
}
