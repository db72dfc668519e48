/*
 * Wears down a collector's driver mod once for each output slot filled during an update. The
 * prefix records which item slots were empty, and the postfix counts slots that went from empty to
 * filled. For each such slot it damages a mod chosen by preferred name, using a reflected
 * AddUseTime when the item value has one and otherwise the use counters read by the helpers.
 * Afterwards it refreshes an open mod grid showing the same collector and flags the tile entity so
 * its mod state, visuals and listeners update.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace _LORLEZO.PassiveCollectors
{
	[HarmonyPatch(typeof(TileEntityDewCollector), "HandleUpdate")]
	internal static class Patch_LORLEZO_ModDurability_PerCycle
	{
		/// <summary>
		/// __state carries each slot's emptiness from here to the postfix. It stays null when there
		/// are no items or an error occurs, and the postfix then does nothing.
		/// </summary>
		private static void Prefix(TileEntityDewCollector __instance, out bool[] __state)
		{
			__state = null;
			try
			{
				ItemStack[] arr = __instance?.items;
				if (arr == null) return;

				__state = new bool[arr.Length];
				for (int i = 0; i < arr.Length; i++) __state[i] = arr[i].IsEmpty();
			}
			catch
			{
			}
		}

		private static void Postfix(TileEntityDewCollector __instance, World world, bool[] __state)
		{
			try
			{
				if (__instance == null || __state == null) return;

				ItemStack[] arr = __instance.items;
				// If the slot count changed between prefix and postfix, the snapshot cannot be
				// matched and nothing is charged.
				if (arr == null || arr.Length != __state.Length) return;

				int dewFilledThisTick = 0;
				// Only changes from empty to filled count, so a slot that already held items is
				// never charged. For example, a snapshot of [empty, empty, full] with all three
				// full afterwards gives 2.
				for (int i = 0; i < arr.Length; i++)
					if (__state[i] && !arr[i].IsEmpty()) dewFilledThisTick++;

				if (dewFilledThisTick <= 0) return;

				var block = __instance.blockValue.Block as BlockDewCollector;
				var props = block?.Properties;
				if (props == null) return;

				int perCycle = PC_DynProp.Int(props, "PR_DurabilityPerCycle", 0);
				bool debug = PC_DynProp.Bool(props, "PR_DebugDurability", false);
				bool fallbackConsume = PC_DynProp.Bool(props, "PR_DurabilityFallbackConsume", false);

				// Zero or negative wear turns the feature off, even though dew was produced.
				if (perCycle <= 0)
				{
					if (debug) Debug.Log("[LORLEZO] Durability: disabled (PerCycle<=0)");
					return;
				}

				// An explicit durability list takes priority; otherwise the any-of requirement
				// list names the mods to wear.
				string dCsv = PC_DynProp.Str(props, "PR_DurabilityMods");
				if (string.IsNullOrWhiteSpace(dCsv))
					dCsv = PC_DynProp.Str(props, "PR_RequireAnyOfMods");

				string[] preferred = PC_DynProp.Csv(dCsv);

				// Each filled slot is charged as its own cycle, so two fills with perCycle 5 apply
				// 5 twice.
				for (int c = 0; c < dewFilledThisTick; c++)
					DamageOneDriverMod(__instance, preferred, perCycle, fallbackConsume, debug);

				try
				{
					// Only a window showing this same collector is refreshed. UI errors are
					// swallowed so they cannot stop the state updates below.
					var grp = XUiC_DewCollectorWindowGroup.GetInstance();

					if (grp != null && grp.dewCollectorModGrid != null && grp.te == __instance)
					{
						grp.dewCollectorModGrid.SetTileEntity(__instance);
					}
				}
				catch { }

				// These run after wear is applied, so HandleModChanged and UpdateVisible see the
				// new mod state.
				__instance.modsChanged = true;
				__instance.visibleChanged = true;
				__instance.HandleModChanged();
				__instance.UpdateVisible();
				__instance.setModified();
				__instance.NotifyListeners();
			}
			catch
			{
			}
		}

		private static void DamageOneDriverMod(TileEntityDewCollector te, string[] preferredNames, int uses, bool fallbackConsume, bool debug)
		{
			// A result below zero means no mod slot holds anything.
			int slot = FindTargetModSlot(te, preferredNames);
			if (slot < 0)
			{
				if (debug) Debug.Log("[LORLEZO] Durability: no driver mod present");
				return;
			}

			ItemStack st = te.modSlots[slot];
			if (st.IsEmpty())
			{
				if (debug) Debug.Log("[LORLEZO] Durability: slot empty");
				return;
			}

			string nm = st.itemValue.ItemClass?.Name ?? "(unknown)";

			// When damage is applied, the possibly changed stack is written back into its slot.
			if (TryDamageItemValue(ref st, uses, debug))
			{
				te.modSlots[slot] = st;
				return;
			}

			// When the item has no readable durability and the fallback flag is set, items are
			// consumed from the stack one at a time instead.
			if (fallbackConsume)
			{
				if (st.count > 1)
				{
					st.count--;
					te.modSlots[slot] = st;
					if (debug) Debug.Log($"[LORLEZO] Durability: no durability on {nm}, consumed 1 (left {st.count})");
				}
				else
				{
					// The last item is removed by clearing the slot in place.
					te.modSlots[slot].Clear();
					if (debug) Debug.Log($"[LORLEZO] Durability: no durability on {nm}, consumed last item -> removed");
				}
			}
			else
			{
				if (debug) Debug.Log($"[LORLEZO] Durability: no supported durability fields on {nm}, fallback consume OFF");
			}
		}

		/// <summary>
		/// Preferred names are tried in list order, the first matching slot wins, and unresolved
		/// names are skipped. If nothing matches, the first non-empty slot is used whatever item it
		/// holds.
		/// </summary>
		private static int FindTargetModSlot(TileEntityDewCollector te, string[] preferredNames)
		{
			if (preferredNames != null && preferredNames.Length > 0)
			{
				foreach (string name in preferredNames)
				{
					var ic = ItemClass.GetItemClass(name, false);
					if (ic == null) continue;

					for (int i = 0; i < te.modSlots.Length; i++)
					{
						var st = te.modSlots[i];
						if (!st.IsEmpty() && st.itemValue.ItemClass == ic) return i;
					}
				}
			}

			for (int i = 0; i < te.modSlots.Length; i++)
				if (!te.modSlots[i].IsEmpty()) return i;

			return -1;
		}

		/// <summary>
		/// Returns true when the stack was worn, capped or broken. It tries AddUseTime by
		/// reflection first. If that method is absent or throws, it reads the up-counting use
		/// value, or else the down-counting value, and applies the wear itself.
		/// </summary>
		private static bool TryDamageItemValue(ref ItemStack stack, int uses, bool debug)
		{
			try
			{
				ItemValue iv = stack.itemValue;
				ItemClass ic = iv.ItemClass;
				if (ic == null) return false;

				string name = ic.Name;
				bool breaks = PC_DurabilityHelpers.BreaksAfter(ic);

				try
				{
					// The lookup requires an exact single-int signature; if the method is missing,
					// control falls to the manual path below.
					var mAdd = iv.GetType().GetMethod("AddUseTime", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(int) }, null);
					if (mAdd != null)
					{
						double before = PC_DurabilityHelpers.GetNamedNumber(iv, PC_DurabilityHelpers.UpNames, double.NaN);
						mAdd.Invoke(iv, new object[] { uses });
						double after = PC_DurabilityHelpers.GetNamedNumber(iv, PC_DurabilityHelpers.UpNames, double.NaN);
						int maxUp = PC_DurabilityHelpers.GetMaxUp(iv, ic);

						if (debug) Debug.Log($"[LORLEZO] Durability(AddUse): {name} before={before} after={after} maxUp={maxUp}");

						// At or past the maximum, a breaking item has its stack cleared. Otherwise
						// the counter is pinned at the maximum, so the item stays in the slot but
						// is spent.
						if (maxUp > 0 && !double.IsNaN(after) && after >= maxUp)
						{
							if (breaks)
							{
								stack.Clear();

								if (debug) Debug.Log($"[LORLEZO] Durability: {name} broke (UP; cleared)");
							}
							else
							{
								PC_DurabilityHelpers.SetNamedNumber(ref iv, PC_DurabilityHelpers.UpNames, maxUp);
								stack.itemValue = iv;

								if (debug) Debug.Log($"[LORLEZO] Durability: {name} reached max uses (UP; kept, unusable)");
							}

							return true;
						}

						stack.itemValue = iv;
						// This counts as success only when both readings exist and the value
						// moved. A false result returns straight to the caller, which may then
						// consume items instead.
						return (!double.IsNaN(before) && !double.IsNaN(after) && after != before);
					}
				}
				catch
				{
				}

				double cur = PC_DurabilityHelpers.GetNamedNumber(iv, PC_DurabilityHelpers.UpNames, double.NaN);
				int max = PC_DurabilityHelpers.GetMaxUp(iv, ic);

				double curD = PC_DurabilityHelpers.GetNamedNumber(iv, PC_DurabilityHelpers.DownNames, double.NaN);
				int maxD = PC_DurabilityHelpers.GetMaxDown(iv, ic);

				// A counter is used only when its maximum is positive and its current value is
				// readable, and the up counter takes priority.
				bool hasUp = (max > 0 && !double.IsNaN(cur));
				bool hasDown = (maxD > 0 && !double.IsNaN(curD));

				if (debug) Debug.Log($"[LORLEZO] Durability(probe): {name} haveUp={hasUp} curUp={cur}/{max} | haveDown={hasDown} curDown={curD}/{maxD}");

				if (hasUp)
				{
					// For example, cur 90 with uses 5 and max 100 gives 95 and the item stays; cur
					// 97 gives 102, which is at or past the maximum.
					double newUp = cur + uses;

					if (newUp >= max)
					{
						if (breaks)
						{
							stack.Clear();

							if (debug) Debug.Log($"[LORLEZO] Durability: {name} broke (UP; cleared)");
						}
						else
						{
							PC_DurabilityHelpers.SetNamedNumber(ref iv, PC_DurabilityHelpers.UpNames, max);
							stack.itemValue = iv;

							if (debug) Debug.Log($"[LORLEZO] Durability: {name} reached max uses (UP; kept, unusable)");
						}

						return true;
					}

					// If the new value cannot be written, false sends the caller to fallback
					// consumption.
					if (!PC_DurabilityHelpers.SetNamedNumber(ref iv, PC_DurabilityHelpers.UpNames, newUp))
						return false;

					stack.itemValue = iv;

					if (debug) Debug.Log($"[LORLEZO] Durability: {name} UP {cur} -> {newUp}/{max}");

					return true;
				}

				if (hasDown)
				{
					// Down counters are floored at 0. For example, curD 3 with uses 5 gives 0, so
					// the item breaks or is left empty.
					double newDown = Math.Max(0, curD - uses);

					if (newDown <= 0)
					{
						if (breaks)
						{
							stack.Clear();

							if (debug) Debug.Log($"[LORLEZO] Durability: {name} broke (DOWN; cleared)");
						}
						else
						{
							PC_DurabilityHelpers.SetNamedNumber(ref iv, PC_DurabilityHelpers.DownNames, 0);
							stack.itemValue = iv;

							if (debug) Debug.Log($"[LORLEZO] Durability: {name} hit 0 (DOWN; kept, unusable)");
						}

						return true;
					}

					if (!PC_DurabilityHelpers.SetNamedNumber(ref iv, PC_DurabilityHelpers.DownNames, newDown))
						return false;

					stack.itemValue = iv;

					if (debug) Debug.Log($"[LORLEZO] Durability: {name} DOWN {curD} -> {newDown}/{maxD}");

					return true;
				}

				return false;
			}
			catch (Exception ex)
			{
				// Any reflection or helper error counts as no wear applied.
				Debug.Log("[LORLEZO] Durability: exception " + ex.Message);
				return false;
			}
		}
	}
}
