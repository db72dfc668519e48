/*
 * Replaces the activation prompt shown to the local player looking at a collector block. It picks
 * a localization key from the tile entity's water state, and block properties can override each of
 * the three keys. Any missing piece, or an exception, lets the original method run and keep the
 * stock prompt.
 */
using HarmonyLib;

namespace _LORLEZO.PassiveCollectors
{
	[HarmonyPatch(typeof(BlockDewCollector), "GetActivationText")]
	internal static class Patch_LORLEZO_ActivationText
	{
		private static bool Prefix(BlockDewCollector __instance, WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing, ref string __result)
		{
			try
			{
				// Other focusing entities keep the original text; the cast to the local player
				// below depends on this check.
				if (!(_entityFocusing is EntityPlayerLocal))
					return true;

				TileEntityDewCollector te = _world.GetTileEntity(_clrIdx, _blockPos) as TileEntityDewCollector;

				if (te == null)
					return true;

				DynamicProperties props = (_blockValue.Block != null) ? _blockValue.Block.Properties : null;

				if (props == null)
					return true;

				string kEmpty = PC_DynProp.Str(props, "UI_ActivationEmptyKey");
				string kHasClean = PC_DynProp.Str(props, "UI_ActivationHasKey");
				string kHasDirty = PC_DynProp.Str(props, "UI_ActivationHasDirtyKey");

				// If no override key is configured, the stock prompt is left unchanged.
				if (kEmpty == null && kHasClean == null && kHasDirty == null)
					return true;

				string localizedBlockName = _blockValue.Block.GetLocalizedBlockName();

				PlayerActionsLocal playerInput = ((EntityPlayerLocal)_entityFocusing).playerInput;
				// The normal and permanent Activate bindings are joined, so the prompt shows
				// whichever one is bound; an unbound one adds an empty string.
				string input = XUiUtils.GetBindingXuiMarkupString(playerInput.Activate, XUiUtils.EmptyBindingStyle.EmptyString, XUiUtils.DisplayStyle.Plain) + XUiUtils.GetBindingXuiMarkupString(playerInput.PermanentActions.Activate, XUiUtils.EmptyBindingStyle.EmptyString, XUiUtils.DisplayStyle.Plain);

				string key;

				// An empty collector is checked first, then modded versus plain conversion picks
				// the clean or dirty text. Each case falls back to a built-in key when its
				// property is absent.
				if (te.IsWaterEmpty())
					key = kEmpty ?? "dewCollectorEmpty";
				else if (te.IsModdedConvertItem)
					key = kHasClean ?? "dewCollectorHasWater";
				else
					key = kHasDirty ?? "dewCollectorHasDirtyWater";

				// The localized format receives the binding as {0} and the block name as {1};
				// returning false skips the original method.
				__result = string.Format(Localization.Get(key, false), input, localizedBlockName);
				return false;
			}
			catch
			{
				return true;
			}
		}
	}
}
