/*
 * Supplies the hasdurability and durabilityfill bindings for required-item slots in an open
 * collector mod grid, reading the item's use counters through the helpers. Other bindings and
 * other controllers go to the original method.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace _LORLEZO.PassiveCollectors
{
	[HarmonyPatch(typeof(XUiC_ItemStack), "GetBindingValueInternal")]
	internal static class Patch_LORLEZO_ModGrid_DurabilityBindings
	{
		private static bool Prefix(XUiC_ItemStack __instance, ref string _value, string _bindingName, ref bool __result)
		{
			try
			{
				if (__instance?.xui == null || __instance.xui.currentDewCollectorModGrid == null || !(__instance is XUiC_RequiredItemStack))
					return true;

				if (_bindingName != "hasdurability" && _bindingName != "durabilityfill")
					return true;

				// The slot's stack is read through the ItemStack property by reflection.
				var prop = AccessTools.Property(typeof(XUiC_ItemStack), "ItemStack");
				ItemStack s = (ItemStack)prop.GetValue(__instance, null);
				bool have = false;
				float fill01 = 0f;

				if (!s.IsEmpty())
				{
					ItemValue iv = s.itemValue;
					ItemClass ic = iv.ItemClass;

					double cur = PC_DurabilityHelpers.GetNamedNumber(iv, PC_DurabilityHelpers.UpNames, double.NaN);
					int max = PC_DurabilityHelpers.GetMaxUp(iv, ic);

					if (max > 0 && !double.IsNaN(cur))
					{
						have = true;
						// An up counter shows the fraction remaining, so cur 30 of max 100 gives
						// 0.7. A down counter shows curD/maxD directly, so 40 of 50 gives 0.8.
						// Both are clamped to 0..1.
						fill01 = Mathf.Clamp01(1f - (float)(cur / Math.Max(1, max)));
					}
					else
					{
						double curD = PC_DurabilityHelpers.GetNamedNumber(iv, PC_DurabilityHelpers.DownNames, double.NaN);
						int maxD = PC_DurabilityHelpers.GetMaxDown(iv, ic);

						if (maxD > 0 && !double.IsNaN(curD))
						{
							have = true;
							fill01 = Mathf.Clamp01((float)(curD / Math.Max(1, maxD)));
						}
					}
				}

				// hasdurability yields the bool as text, and durabilityfill yields the fill in
				// invariant culture, or "0" when there is no durability. Setting __result true and
				// returning false reports the binding as handled.
				if (_bindingName == "hasdurability")
				{
					_value = have.ToString();
					__result = true;
					return false;
				}

				_value = have ? fill01.ToString(CultureInfo.InvariantCulture) : "0";
				__result = true;
				return false;
			}
			catch
			{
				return true;
			}
		}
	}
}
