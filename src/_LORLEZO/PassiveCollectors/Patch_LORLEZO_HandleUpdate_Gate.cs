/*
 * Runs before each collector update and decides whether the update may proceed. It resolves the
 * conversion item classes when they are unset, refreshes mod state, then checks the installed mod
 * slots against block-configured "all of" and "any of" item lists. If a requirement fails, or no
 * output item resolves for the current mode, it stamps both timestamps with the world time, marks
 * the collector blocked and skips the original update. Errors fall through to the original update.
 */
using System.Linq;
using HarmonyLib;

namespace _LORLEZO.PassiveCollectors
{
	[HarmonyPatch(typeof(TileEntityDewCollector), "HandleUpdate")]
	internal static class Patch_LORLEZO_HandleUpdate_Gate
	{
		private static bool Prefix(TileEntityDewCollector __instance, World world)
		{
			try
			{
				BlockDewCollector block = __instance.blockValue.Block as BlockDewCollector;
				DynamicProperties props = (block != null) ? block.Properties : null;

				if (props == null)
					return true;

				// Resolution runs only while ConvertToItem is null. A blank name leaves its class
				// null, and setting modsChanged makes the following HandleModChanged recompute.
				if (__instance.ConvertToItem == null)
				{
					string convertName = (block != null) ? block.ConvertToItem : null;
					string modConvertName = (block != null) ? block.ModdedConvertToItem : null;

					__instance.ConvertToItem = string.IsNullOrEmpty(convertName) ? null : ItemClass.GetItemClass(convertName, false);
					__instance.ModdedConvertToItem = string.IsNullOrEmpty(modConvertName) ? null : ItemClass.GetItemClass(modConvertName, false);

					__instance.modsChanged = true;
				}

				__instance.HandleModChanged();

				string reqAnyCsv = PC_DynProp.Str(props, "PR_RequireAnyOfMods");
				string reqAllCsv = PC_DynProp.Str(props, "PR_RequireAllMods");
				bool legacyRequireAny = PC_DynProp.Bool(props, "PR_RequireAny", false);

				// If only the legacy flag is set and no any-of list exists, the UI slot list is
				// used as the any-of list.
				if (string.IsNullOrWhiteSpace(reqAnyCsv) && legacyRequireAny)
				{
					string uiReq = PC_DynProp.Str(props, "UI_RequiredMods");
					if (!string.IsNullOrWhiteSpace(uiReq))
						reqAnyCsv = uiReq;
				}

				// This is computed up front but used only by the legacy fallback below.
				bool hadModded = __instance.modSlots.Any(ms => PC_DurabilityHelpers.IsUsableDriver(ms));

				bool pass = true;
				// When both lists are given, both must pass; if neither is configured, pass stays
				// true.
				if (!string.IsNullOrWhiteSpace(reqAllCsv))
					pass &= PassesAll(reqAllCsv, __instance);
				if (!string.IsNullOrWhiteSpace(reqAnyCsv))
					pass &= PassesAny(reqAnyCsv, __instance);

				// With the legacy flag and no lists, any usable driver mod satisfies the
				// requirement.
				if (string.IsNullOrWhiteSpace(reqAllCsv) && string.IsNullOrWhiteSpace(reqAnyCsv) && legacyRequireAny)
					pass &= hadModded;

				// The output item must exist for whichever mode is active, modded or plain.
				bool hasConvert = (__instance.IsModdedConvertItem && __instance.ModdedConvertToItem != null) || (!__instance.IsModdedConvertItem && __instance.ConvertToItem != null);
				if (!pass || !hasConvert)
				{
					// While blocked, both timestamps are set to the current world time, and
					// returning false skips the original update.
					__instance.worldTimeTouched = world.worldTime;
					__instance.lastWorldTime = world.worldTime;
					__instance.isBlocked = true;
					return false;
				}
			}
			catch
			{
			}
			return true;
		}

		private static bool PassesAny(string csv, TileEntityDewCollector te)
		{
			// An empty list passes. Names that resolve to no item class are skipped, so a list
			// made only of unknown names fails.
			string[] arr = PC_DynProp.Csv(csv);
			if (arr.Length == 0)
				return true;

			foreach (string name in arr)
			{
				ItemClass ic = ItemClass.GetItemClass(name, false);

				if (ic == null)
					continue;

				for (int i = 0; i < te.modSlots.Length; i++)
				{
					ItemStack ms = te.modSlots[i];

					if (!ms.IsEmpty() && ms.itemValue.ItemClass == ic && PC_DurabilityHelpers.IsUsableDriver(ms))
						return true;
				}
			}

			return false;
		}

		private static bool PassesAll(string csv, TileEntityDewCollector te)
		{
			// Every listed name must resolve and match a usable mod in some slot, and one unknown
			// name fails the whole check. For example, the list "a,b" with only a usable "a"
			// installed returns false.
			string[] arr = PC_DynProp.Csv(csv);
			if (arr.Length == 0)
				return true;

			foreach (string name in arr)
			{
				ItemClass ic = ItemClass.GetItemClass(name, false);

				if (ic == null)
					return false;

				bool found = false;

				for (int i = 0; i < te.modSlots.Length; i++)
				{
					ItemStack ms = te.modSlots[i];

					if (!ms.IsEmpty() && ms.itemValue.ItemClass == ic && PC_DurabilityHelpers.IsUsableDriver(ms))
					{
						found = true;
						break;
					}
				}

				if (!found)
					return false;
			}

			return true;
		}
	}
}
