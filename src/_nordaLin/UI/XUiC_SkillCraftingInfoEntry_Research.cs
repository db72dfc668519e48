/*
 * Adds a buy button to a skill row that raises the row's progression by one level and charges a
 * named inventory item, counted across the player's item stacks. A press finds the row's
 * ProgressionValue by reflection, checks the calculated max level and CanPurchase, prices the
 * level with a tiered growth formula, checks that the counted items cover the price, removes them
 * through a chain of reflective removal paths, then sets the level and refreshes bindings. On open
 * and on every Update the same count is copied into a player custom variable, and while the button
 * is hovered the tooltip is rebuilt from the same price and count. For a short window after a buy,
 * the tooltip keeps showing the price just paid. Inventory, container and attribute access all go
 * through reflection with swallowed exceptions, so a member that is missing or throws makes that
 * path contribute nothing instead of failing the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace _nordaLin.UI
{
    /// <summary>
    /// Skills row + blank-paper pricing and inventory-safe consume.
    /// - We first try the container's own API, then a direct array reduction, then generic inventory APIs.
    /// - We never mutate container SlotX bindings ourselves; we set count→0,
    ///   set itemValue→None, and call any container/player MarkDirty/Notify to let the UI refresh.
    /// - We MIRROR inventory count into a hidden CVAR, but ONLY to update #buylimit (no per-frame logging).
    /// </summary>
    public class XUiC_SkillCraftingInfoEntry_Research : XUiC_SkillCraftingInfoEntry
    {
        // === UI ===
        private XUiController btnBuy;

        // === Research item / mirror ===
        private string researchItemName = "researchPaperBlank"; // XML: researchItem
        /// <summary>
        /// When the XML gives an empty value, MirrorCvarToItemCount returns at once and no custom
        /// variable is written; otherwise this name on the player's Buffs receives the research
        /// item count.
        /// </summary>
        private string mirrorCvarName = "researchPoints";       // XML: mirrorCvar (hidden)

        // === Small local bias to avoid 0-highlight flicker right after a buy ===
        private long lastSpentCost;
        /// <summary>
        /// Time value from UnityEngine.Time.time until which PushTooltipNow shows lastSpentCost
        /// instead of the next level's price. A buy sets it to now plus PostBuyDebounce, and OnOpen
        /// resets it to 0 so the window is closed.
        /// </summary>
        private float lastSpentCostUntil;

        /// <summary>
        /// Attribute values replace the field defaults only when GetAttr finds them; if an
        /// attribute is absent or cannot be read, the initializer values above stay in force.
        /// </summary>
        public override void Init()
        {
            base.Init();

            // Load XML attributes
            researchItemName = GetAttr("researchItem", researchItemName);
            mirrorCvarName = GetAttr("mirrorCvar", mirrorCvarName);

            // Wire the buy button
            btnBuy = GetChildById("btnBuy");
            // Without a btnBuy child the row can never buy anything, but OnOpen and Update still
            // mirror the item count into the custom variable.
            if (btnBuy != null)
            {
                // Unsubscribe first to prevent double-subscription if the entry is reused
                btnBuy.OnPress -= BtnBuy_OnPress;
                btnBuy.OnPress += BtnBuy_OnPress;
                btnBuy.OnHover -= BtnBuy_OnHover; // guard double subs
                btnBuy.OnHover += BtnBuy_OnHover;

                UnityEngine.Debug.Log("[ResearchEntry] Hooked btnBuy (press+hover) for crafting entry");
            }
            else
            {
                UnityEngine.Debug.LogWarning("[ResearchEntry] btnBuy not found in crafting entry");
            }
        }

        /// <summary>
        /// Clearing the spent-cost window and the hover flag here stops a tooltip state left over
        /// from an earlier opening from showing on the freshly opened row.
        /// </summary>
        public override void OnOpen()
        {
            base.OnOpen();
            lastSpentCost = 0;
            lastSpentCostUntil = 0f;
            isHoveringBuy = false;

            // Ensure buy CVAR mirrors inventory count the moment this row opens
            MirrorCvarToItemCount();

            // Visual sync (no functional change)
            UpdateBuyVisuals();
        }

        /// <summary>
        /// Clearing the hover flag stops Update from pushing this row's tooltip after the row has
        /// closed, even if no hover-out event arrived.
        /// </summary>
        public override void OnClose()
        {
            base.OnClose();
            isHoveringBuy = false;
        }

        /// <summary>
        /// Runs the mirror and, while hovered, the full tooltip rebuild on each call. Each of these
        /// re-enumerates the inventory stacks by reflection, so the work grows with the number of
        /// stacks found.
        /// </summary>
        public override void Update(float _dt)
        {
            base.Update(_dt);

            // Keep mirrored CVAR in sync (for #buylimit and any bindings)
            MirrorCvarToItemCount();

            // Visual sync (no functional change)
            UpdateBuyVisuals();

            if (isHoveringBuy)
                PushTooltipNow();
        }

        /// <summary>
        /// Leaving the button blanks the shared tooltip, because PushTooltipNow writes to the
        /// XUi-wide current tooltip rather than one owned by this row.
        /// </summary>
        private void BtnBuy_OnHover(XUiController sender, bool isOver)
        {
            isHoveringBuy = isOver;
            if (isOver) PushTooltipNow();
            else SetGlobalTooltip("");
        }

        /// <summary>
        /// The checks run in a fixed order: player, progression, max level, CanPurchase, price,
        /// item count. Items are removed only after all of them pass, and the level changes only
        /// after removal reports success.
        /// </summary>
        private void BtnBuy_OnPress(XUiController sender, int mouseButton)
        {
            var player = xui?.playerUI?.entityPlayer;
            if (player == null)
            {
                UnityEngine.Debug.LogWarning("[ResearchEntry] Player null");
                return;
            }

            var pv = ResolveProgressionValue(player);
            if (pv == null)
            {
                UnityEngine.Debug.LogWarning("[ResearchEntry] No ProgressionValue found on row");
                return;
            }

            var prog = pv.ProgressionClass;
            string progName = prog?.Name ?? string.Empty;
            // A row at level 3 tries to buy level 4; the same pv.Level + 1 target is used by
            // PushTooltipNow, so the button and the tooltip price the same level.
            int targetLevel = pv.Level + 1;

            // CalculatedMaxLevel takes the player, so this cap can differ from the class MaxLevel,
            // which is used only to choose the price growth rate below.
            int calcMax = pv.CalculatedMaxLevel(player);
            if (calcMax < targetLevel)
            {
                UnityEngine.Debug.Log($"[ResearchEntry] {progName} already at/over max");
                return;
            }

            // Use vanilla gate (skill points / prereqs)
            if (!pv.CanPurchase(player, targetLevel))
            {
                UnityEngine.Debug.Log($"[ResearchEntry] CanPurchase=false for {progName} @ {targetLevel}");
                return;
            }

            // Price via Skills.xml-equivalent formula
            int baseMax = prog?.MaxLevel ?? 1;
            // With no ProgressionClass the price falls back to a max level of 1, which selects the
            // 0.15 growth tier in ComputeResearchCostForLevel.
            long cost = ComputeResearchCostForLevel(targetLevel, baseMax);

            // Gate purchase by the SAME inventory count that the UI shows
            long haveShown = CountResearchItems(player);
            // Counting before any removal keeps a short inventory from being partly drained: with
            // a price of 15 and 12 items, the press returns here and nothing is removed.
            if (haveShown < cost)
            {
                UnityEngine.Debug.Log($"[ResearchEntry] Not enough {researchItemName} (need {cost}, have {haveShown})");
                return;
            }

            // Remove exactly the computed cost
            if (!RemoveResearchItems(player, cost))
            {
                UnityEngine.Debug.LogWarning($"[ResearchEntry] Failed to remove {cost}× {researchItemName} from inventory");
                return;
            }

            // Apply
            pv.Level = targetLevel;
            // For perks, the updated ProgressionValue is placed on the MinEventContext before
            // onSelfSkillChanged fires, so handlers of that event read the new level.
            if (pv.ProgressionClass.IsPerk)
            {
                player.MinEventContext.ProgressionValue = pv;
                player.FireEvent(MinEventTypes.onSelfSkillChanged, true);
            }
            // Tracked recipe and window bindings are refreshed after the level change so displayed
            // values reflect the new level; bPlayerStatsChanged flags the player's stats as
            // changed.
            xui?.Recipes?.RefreshTrackedRecipe();
            WindowGroup?.Controller?.RefreshBindingsSelfAndChildren();
            player.bPlayerStatsChanged = true;

            // Re-mirror for bindings
            MirrorCvarToItemCount();

            // Opens the short tooltip window: for PostBuyDebounce seconds the tooltip reports this
            // cost and computes the remainder from it instead of switching straight to the next
            // level's price.
            lastSpentCost = cost;
            lastSpentCostUntil = UnityEngine.Time.time + PostBuyDebounce;

            if (isHoveringBuy) PushTooltipNow();

            // A fresh count after removal, used only for the log line; it shows what the counting
            // path sees, which may differ from what the removal paths changed.
            long haveAfter = CountResearchItems(player);
            UnityEngine.Debug.Log($"[ResearchEntry] Purchased {progName} → L{pv.Level}, {researchItemName} left={haveAfter}");
        }

        private void UpdateBuyVisuals() { }

        // ----------------- Tooltip helpers -----------------
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Formats whole numbers with group separators in the invariant culture, so 1234567 becomes
        /// "1,234,567" whatever the player's locale.
        /// </summary>
        private static string F(long n) => n.ToString("N0", Inv);

        /// <summary>
        /// Rebuilds the whole tooltip text on every call from live values; it returns without
        /// touching the tooltip when the player or the row's progression cannot be resolved, so the
        /// previous text stays.
        /// </summary>
        private void PushTooltipNow()
        {
            var player = xui?.playerUI?.entityPlayer;
            if (player == null) return;

            var pv = ResolveProgressionValue(player);
            if (pv == null) return;

            // The tooltip checks CalculatedMaxLevel like the buy handler, so both agree about
            // whether the row is at max; the class MaxLevel only picks the price's growth rate.
            int target = pv.Level + 1;

            int maxLevel = pv.ProgressionClass?.MaxLevel ?? 1;
            // A row whose target passes CalculatedMaxLevel is treated as maxed, its next cost is
            // forced to 0, and CanPurchase is not called for it.
            bool atMax = target > pv.CalculatedMaxLevel(player);

            // Scaled cost, using the perk's max level to pick the growth rate
            long nextCost = atMax ? 0 : ComputeResearchCostForLevel(target, maxLevel);

            // During our short bias window (right after a buy), show the cost we just spent
            long showCost = (UnityEngine.Time.time < lastSpentCostUntil) ? lastSpentCost : nextCost;

            // In the window after a buy, showCost is the amount just paid; otherwise it is the
            // next level's price. For example, with 20 items and a price of 15, enough is true and
            // left is 5; with 10 items, left is clamped to 0.
            long have = CountResearchItems(player);
            bool canPay = !atMax && pv.CanPurchase(player, target);
            bool enough = have >= showCost;
            long left = Math.Max(0, have - showCost);

            string tip;
            if (atMax)
            {
                tip = "Max level reached";
            }
            else if (!canPay)
            {
                tip =
                    $"Requirements not met\n" +
                    $"Next level cost: {F(nextCost)} {researchItemName}\n" +
                    $"You have: {F(have)}";
            }
            else
            {
                // The color prefix wraps only the remaining amount and is chosen by whether the
                // current count covers showCost.
                string color = enough ? "[00FF00]" : "[FF5555]";
                tip =
                    $"Buy with {researchItemName}\n" +
                    $"Cost: {F(showCost)}\n" +
                    $"You have: {F(have)}\n" +
                    $"Left after buy: {color}{F(left)}[-]";
            }
            SetGlobalTooltip(tip);
        }

        /// <summary>
        /// A null text is stored as an empty string, and when no current tooltip exists on the XUi
        /// the call does nothing.
        /// </summary>
        private void SetGlobalTooltip(string text)
        {
            var tip = xui?.currentToolTip;
            if (tip != null) tip.ToolTip = text ?? "";
        }

        // ----------------- Internals: locate row/PV/progression -----------------
        private ProgressionValue ResolveProgressionValue(EntityPlayerLocal player)
        {
            // Try to get DisplayData (auto property or field)
            object dd = null;
            // The row's display data is read from the base class, first through a property named
            // Data and then through a private field named data; a getter that throws is treated
            // like an absent member.
            var ddProp = typeof(XUiC_SkillCraftingInfoEntry).GetProperty("Data", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (ddProp != null)
            {
                try { dd = ddProp.GetValue(this, null); } catch { }
            }
            if (dd == null)
            {
                var ddField = typeof(XUiC_SkillCraftingInfoEntry).GetField("data", BindingFlags.Instance | BindingFlags.NonPublic);
                if (ddField != null)
                {
                    try { dd = ddField.GetValue(this); } catch { }
                }
            }
            if (dd == null) return null;

            // Try property: DisplayData.ProgressionClass
            ProgressionClass prog = null;
            // A property named ProgressionClass is tried first. If it is missing or yields null,
            // every property and then every field whose type is assignable to ProgressionClass is
            // scanned, and the first non-null value wins.
            var pcProp = dd.GetType().GetProperty("ProgressionClass", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (pcProp != null)
            {
                try { prog = pcProp.GetValue(dd, null) as ProgressionClass; } catch { }
            }

            // Fallback: scan DisplayData properties for ProgressionClass
            if (prog == null)
            {
                var ps = dd.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < ps.Length && prog == null; i++)
                {
                    var p = ps[i];
                    try
                    {
                        if (typeof(ProgressionClass).IsAssignableFrom(p.PropertyType))
                        {
                            var val = p.GetValue(dd, null) as ProgressionClass;
                            if (val != null) prog = val;
                        }
                    }
                    catch { }
                }
            }

            // Fallback: scan DisplayData fields for ProgressionClass
            if (prog == null)
            {
                var fs = dd.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fs.Length && prog == null; i++)
                {
                    var f = fs[i];
                    try
                    {
                        if (typeof(ProgressionClass).IsAssignableFrom(f.FieldType))
                        {
                            var val = f.GetValue(dd) as ProgressionClass;
                            if (val != null) prog = val;
                        }
                    }
                    catch { }
                }
            }

            if (prog == null)
            {
                UnityEngine.Debug.LogWarning("[ResearchEntry] DisplayData has no ProgressionClass");
                return null;
            }

            // The class found on the display data is used only for its Name; the returned
            // ProgressionValue is the player's own entry under that name, so levels are read from
            // and written to the player's progression.
            var pv = player?.Progression?.GetProgressionValue(prog.Name);
            if (pv == null)
                UnityEngine.Debug.LogWarning("[ResearchEntry] Player.Progression has no PV for " + prog.Name);

            return pv;
        }

        /// <summary>
        /// Cost uses Skills.xml-equivalent: BaseCost=10 and the growth rate depends on the perk's own max level.
        /// Final cost = round(BaseCost * (1 + rate) ^ (max(1, targetLevel - 1) - 1)), clamped to [1, 1e9].
        /// </summary>
        private long ComputeResearchCostForLevel(int targetLevel, int maxLevel)
        {
            // Worked values with maxLevel 10 (rate 0.15): targets 1 and 2 both cost 10, target 3
            // costs 10 × 1.15 = 11.5, rounded to 12, and target 5 costs 10 × 1.15^3 ≈ 15.21,
            // giving 15. With maxLevel 100 (rate 0.1), target 11 costs 10 × 1.1^9 ≈ 23.58, giving
            // 24.
            const double BaseCost = 10.0;

            // Base rates by tier (0.15 for ≤20, 0.12 ≤50, 0.105 ≤75, 0.10 otherwise)
            double basePerLevelRate =
                (maxLevel <= 20) ? 0.15 :
                (maxLevel <= 50) ? 0.12 :
                (maxLevel <= 75) ? 0.105 :
                0.1;

            // The exponent is max(1, targetLevel − 1) − 1, so target levels 0, 1 and 2 all use
            // exponent 0 and pay exactly BaseCost.
            double lvl = Math.Max(1, targetLevel - 1);
            // Math.Round uses banker's rounding by default, so an exact .5 goes to the even
            // neighbour (11.5 becomes 12, 12.5 would become 12); the result is then kept within 1
            // to 1,000,000,000.
            long est = (long)Math.Round(BaseCost * Math.Pow(1 + basePerLevelRate, lvl - 1));

            // Clamp hard so math stays stable in the UI
            return Math.Max(1L, Math.Min(est, 1_000_000_000L));
        }

        // ----------------- Mirror CVAR (optimized; no flood logs) -----------------
        private void MirrorCvarToItemCount()
        {
            // The variable is written only when it is off by more than 0.5: a stored 12 with a
            // count of 12 is left alone, and a count of 13 triggers a set. This keeps Update from
            // writing every frame.
            if (string.IsNullOrEmpty(mirrorCvarName)) return;

            var player = xui?.playerUI?.entityPlayer;
            if (player == null) return;

            long count = CountResearchItems(player);
            float curVal = player.Buffs.GetCustomVar(mirrorCvarName);
            // Only write when meaningfully different to avoid per-frame churn
            if (Math.Abs(curVal - count) > 0.5f)
            {
                player.Buffs.SetCustomVar(mirrorCvarName, count, true, CVarOperation.set);
            }
        }

        // ----------------- Inventory helpers -----------------
        /// <summary>Count all items in any ItemStack arrays we can discover (toolbelt, backpack, misc).</summary>
        private long CountResearchItems(EntityPlayerLocal player)
        {
            // A stack that throws while being read is skipped, not counted, and items match when
            // the name from GetItemNameFromItemValue equals researchItemName ignoring case.
            long sum = 0L;
            foreach (var access in EnumerateAllStacks(player))
            {
                try
                {
                    var itemValue = access.GetItemValue();
                    if (itemValue == null) continue;

                    var name = GetItemNameFromItemValue(itemValue);
                    if (!name.Equals(researchItemName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    sum += access.GetCount();
                }
                catch { }
            }
            return sum;
        }

        /// <summary>Remove a fixed amount of the target item, trying to use the container's own API if available.</summary>
        private bool RemoveResearchItems(EntityPlayerLocal player, long amount)
        {
            // The removal paths run in order: toolbelt container, backpack container, the XUi
            // inventory API, then any ItemStack arrays on the toolbelt and backpack objects. Each
            // path is asked only for what is still missing, and items taken by earlier paths are
            // kept even when the total falls short.
            if (amount <= 0) return true;

            // The price is already capped at 1,000,000,000 by ComputeResearchCostForLevel, so this
            // clamp to int.MaxValue leaves real costs unchanged while the helpers below work with
            // int counts.
            int toRemove = (int)Math.Min(int.MaxValue, amount);
            var xuiInv = xui?.PlayerInventory;
            int removedTotal = 0;

            // 1) Explicit containers first
            var toolbelt = GetFieldCI(xuiInv, "toolbelt");
            // Both members are found on the XUi player inventory by a case-insensitive field-name
            // match; if either is absent, that container's steps return 0 and the next source is
            // tried.
            var backpack = GetFieldCI(xuiInv, "backpack");

            // Try to remove directly from toolbelt/backpack containers (API or direct array mutation)
            removedTotal += ReduceFromContainer(toolbelt, toRemove - removedTotal);
            // For example, with a price of 7, if the toolbelt yields 5, only 2 are asked of the
            // backpack, and the later paths run only if that still leaves a shortfall.
            if (removedTotal < toRemove)
                removedTotal += ReduceFromContainer(backpack, toRemove - removedTotal);

            // Optional: XUi inventory API (sets counts and calls MarkDirty). Helps if globals.
            if (removedTotal < toRemove)
                removedTotal += TryRemoveViaInventoryAPI(xuiInv, player, researchItemName, toRemove - removedTotal);

            // 2) Owner-wide arrays (not always mirrored to backpack/toolbelt)
            if (removedTotal < toRemove)
            {
                // This broader scan covers every ItemStack array field and property on the
                // toolbelt and backpack objects, not only the one slot array that
                // ReduceFromContainer picks.
                removedTotal += ReduceFromAnyArrayOnOwner(toolbelt, toRemove - removedTotal);
                if (removedTotal < toRemove)
                    removedTotal += ReduceFromAnyArrayOnOwner(backpack, toRemove - removedTotal);
            }

            // 3) Try to refresh UI objects that commonly cache ItemStack references
            TryForceUIRefresh(player, xuiInv);

            // Refresh calls run even when the total falls short, so any partial removal is still
            // shown; the caller treats false as a failed buy and leaves the level unchanged.
            return removedTotal >= toRemove;
        }

        // ----------------- Enumerating & editing stacks via reflection -----------------
        /// <summary>
        /// Enumerate all ItemStack[] arrays known to the local player + their toolbelt / backpack,
        /// yielding accessors that can get/set:
        ///   • item value
        ///   • stack count
        /// Writes are index-based to avoid UI auto-reshuffle weirdness where possible.
        /// </summary>
        private readonly struct StackAccess
        {
            /// <summary>
            /// Each access holds the array and an index rather than the stack itself, so every read
            /// goes back to the array and sees its current element.
            /// </summary>
            private readonly object arr;
            private readonly int index;
            private readonly FieldInfo fiItemValue;
            private readonly FieldInfo fiCount;

            public StackAccess(object array, int idx, FieldInfo fiItemValue, FieldInfo fiCount)
            {
                arr = array;
                index = idx;
                this.fiItemValue = fiItemValue;
                this.fiCount = fiCount;
            }

            /// <summary>
            /// The element is read through the non-generic Array API, so a value type comes back
            /// boxed and changes to it reach the array only through SetStack.
            /// </summary>
            private object GetStack() => ((Array)arr).GetValue(index);
            private void SetStack(object stack) => ((Array)arr).SetValue(stack, index);

            public object GetItemValue()
            {
                var stk = GetStack();
                return stk == null ? null : fiItemValue.GetValue(stk);
            }

            public int GetCount()
            {
                var stk = GetStack();
                return stk == null ? 0 : (int)fiCount.GetValue(stk);
            }

            /// <summary>
            /// Counts are clamped at 0, and when the new count is 0 or less the itemValue is
            /// replaced by the type's static None field, or by a default instance when None is
            /// absent, before the stack is written back at the same index.
            /// </summary>
            public void SetCount(int newCount)
            {
                var stk = GetStack();
                if (stk == null) return;
                fiCount.SetValue(stk, Math.Max(0, newCount));
                if (newCount <= 0)
                {
                    try
                    {
                        var none = fiItemValue.FieldType.GetField("None", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                        fiItemValue.SetValue(stk, none ?? Activator.CreateInstance(fiItemValue.FieldType));
                    }
                    catch { }
                }
                SetStack(stk); // write back into the array (creates a new stack struct)
            }
        }

        /// <summary>
        /// Runs lazily: nothing is looked up until the caller enumerates, and each
        /// CountResearchItems call repeats the whole reflection walk. When the ItemStack itemValue
        /// or count field is missing, it yields nothing and every count is 0.
        /// </summary>
        private IEnumerable<StackAccess> EnumerateAllStacks(EntityPlayerLocal player)
        {
            var stackType = typeof(ItemStack);
            var fiItemValue = stackType.GetField("itemValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var fiCount = stackType.GetField("count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fiItemValue == null || fiCount == null) yield break;

            Array toolbeltArr = null, backpackArr = null;
            bool inventoryAPIUsed = false;

            var xuiInv = xui?.PlayerInventory;
            // C# does not allow yield return inside a try block that has a catch, so the
            // reflective calls sit in their own try block and the yielding loops come after it.
            if (xuiInv != null)
            {
                try
                {
                    var xuiInvType = xuiInv.GetType();
                    // Both getters are looked up as parameterless instance methods on the XUi
                    // inventory object; a returned value counts only when it is an array whose
                    // element type is exactly ItemStack.
                    var miTB = xuiInvType.GetMethod("GetToolbeltItemStacks", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                    var miBP = xuiInvType.GetMethod("GetBackpackItemStacks", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);

                    if (miTB != null)
                    {
                        var tbObj = miTB.Invoke(xuiInv, null);
                        // Finding either getter marks the inventory API as used even when it
                        // returns something other than an ItemStack array, which rules out the
                        // generic fallback below.
                        if (tbObj is Array arr && arr.GetType().GetElementType() == stackType)
                        {
                            toolbeltArr = arr;
                        }
                        // IMPORTANT: do NOT write increments via GetToolbeltItemStacks.
                        // Even raw arrays can be mirrors; always prefer explicit container paths.
                        inventoryAPIUsed = true;
                    }
                    if (miBP != null)
                    {
                        var bpObj = miBP.Invoke(xuiInv, null);
                        if (bpObj is Array arr && arr.GetType().GetElementType() == stackType)
                        {
                            backpackArr = arr;
                        }
                        // IMPORTANT: same as toolbelt. Never rely on raw enumerators for writes.
                        inventoryAPIUsed = true;
                    }
                }
                catch { }
            }

            // Toolbelt slots are yielded before backpack slots, so counting walks the arrays in
            // that fixed order.
            bool arraysFound = false;

            if (toolbeltArr != null)
            {
                for (int i = 0; i < toolbeltArr.Length; i++)
                    yield return new StackAccess(toolbeltArr, i, fiItemValue, fiCount);
                arraysFound = true;
            }

            if (backpackArr != null)
            {
                for (int i = 0; i < backpackArr.Length; i++)
                    yield return new StackAccess(backpackArr, i, fiItemValue, fiCount);
                arraysFound = true;
            }

            // Generic fallback, also tracking known containers when we didn't use an API above
            if (!inventoryAPIUsed && !arraysFound)
            {
                // The fallback scans the player, its inventory (by field or property named
                // inventory or Inventory), and the inventory's backpack and toolbelt fields, and
                // yields every slot of every ItemStack array found on them as fields or readable
                // properties.
                object inv = SafeGet(player, "inventory") ?? SafeGet(player, "Inventory");
                var containers = new List<object> { player, inv,
                    GetFieldCI(inv, "backpack"), GetFieldCI(inv, "toolbelt") };

                for (int ci = 0; ci < containers.Count; ci++)
                {
                    var owner = containers[ci];
                    if (owner == null) continue;

                    // fields
                    var fields = owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Only members declared exactly as ItemStack[] are used; lists or arrays of
                    // derived element types are skipped by the element type check.
                    for (int i = 0; i < fields.Length; i++)
                    {
                        var fi = fields[i];
                        var ft = fi.FieldType;
                        if (!ft.IsArray || ft.GetElementType() != stackType) continue;

                        object val = null;
                        try { val = fi.GetValue(owner); } catch { }
                        if (val == null) continue;

                        var arr = (Array)val;
                        for (int j = 0; j < arr.Length; j++)
                            yield return new StackAccess(val, j, fiItemValue, fiCount);
                    }

                    // properties
                    var props = owner.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < props.Length; i++)
                    {
                        var pi = props[i];
                        if (!pi.CanRead) continue;
                        var pt = pi.PropertyType;
                        if (!pt.IsArray || pt.GetElementType() != stackType) continue;

                        object pval = null;
                        try { pval = pi.GetValue(owner, null); } catch { }
                        if (pval == null) continue;

                        var parr = (Array)pval;
                        for (int j = 0; j < parr.Length; j++)
                            yield return new StackAccess(pval, j, fiItemValue, fiCount);
                    }
                }
            }
        }

        // ----------------- Container-level reduce (safe for toolbelt/backpack) -----------------
        private int ReduceFromContainer(object container, int amount)
        {
            // A null container or a non-positive amount returns 0 without touching anything, so
            // callers can pass missing containers straight through.
            if (container == null || amount <= 0) return 0;

            // 1) Prefer container API if present
            int fromAPI = TryRemoveViaContainerAPI(container, researchItemName, amount);
            // Any positive result from the container's own methods ends this call, even if it
            // falls short of the amount; the caller then asks the next source for the rest.
            if (fromAPI > 0) return fromAPI;

            // 2) Backing array (when present)
            bool isBacking;
            // isBacking is true only when the array came from a field; arrays from properties or
            // GetSlots are written through a slot-setter method when one is found.
            var arr = GetContainerSlots(container, out isBacking);
            if (arr == null) return 0;

            int removed = 0;
            var stackType = typeof(ItemStack);
            var fiItemValue = stackType.GetField("itemValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var fiCount = stackType.GetField("count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fiItemValue == null || fiCount == null) return 0;

            // Optional per-slot writer if this container exposes SetSlot/SetItem/SetStack(int, ItemStack)
            MethodInfo miSetSlot = null;
            // The writer search picks the first instance method with an int and an ItemStack
            // parameter whose name contains SetSlot, SetItem or SetStack, ignoring case.
            if (!isBacking)
            {
                var methods = container.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int mi = 0; mi < methods.Length && miSetSlot == null; mi++)
                {
                    var m = methods[mi];
                    var nm = m.Name ?? "";
                    if (m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType == typeof(int))
                    {
                        var pType = m.GetParameters()[1].ParameterType;
                        if (pType == stackType &&
                            (nm.IndexOf("SetSlot", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             nm.IndexOf("SetItem", StringComparison.OrdinalIgnoreCase) >= 0 ||
                             nm.IndexOf("SetStack", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            miSetSlot = m;
                            break;
                        }
                    }
                }
            }

            // Example: needing 7 with matching stacks of 5 and 4, the first stack drops by 5 to 0
            // and is emptied, the second drops by 2 to 2, and the loop stops once 7 are removed.
            for (int i = 0; i < arr.Length && removed < amount; i++)
            {
                object stack = null;
                try { stack = arr.GetValue(i); } catch { }
                if (stack == null) continue;

                object iv = null;
                try { iv = fiItemValue.GetValue(stack); } catch { }
                if (iv == null) continue;

                string nm = null;
                try { nm = GetItemNameFromItemValue(iv); } catch { }
                if (nm == null || !nm.Equals(researchItemName, StringComparison.OrdinalIgnoreCase)) continue;

                int c = 0;
                try { c = (int)fiCount.GetValue(stack); } catch { }
                if (c <= 0) continue;

                // Drop directly from this stack; leave container metadata unchanged elsewhere
                int dec = Math.Min(amount - removed, c);
                int newCount = c - dec;

                try
                {
                    // Mutate the ItemStack variable safely (no indexer off a null base)
                    fiCount.SetValue(stack, Math.Max(0, newCount));
                    // An emptied stack gets the itemValue type's static None value, or a default
                    // instance when None is absent, so the slot no longer matches the item name on
                    // later counts.
                    if (newCount <= 0)
                    {
                        try
                        {
                            var none = fiItemValue.FieldType.GetField("None", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                            fiItemValue.SetValue(stack, none ?? Activator.CreateInstance(fiItemValue.FieldType));
                        }
                        catch { }
                    }

                    // The changed stack is stored back at the same index, either into the field's
                    // array or through the discovered slot writer; the removed amount is counted
                    // whether or not either write happens.
                    if (isBacking)
                    {
                        // Write the updated struct back into the backing array
                        try { arr.SetValue(stack, i); } catch { }
                    }
                    else if (miSetSlot != null)
                    {
                        // Some containers expose a direct writer: try it, and don't rely on array mirrors
                        try { miSetSlot.Invoke(container, new object[] { i, stack }); } catch { }
                    }

                    removed += dec;
                }
                catch { }
            }

            // Try to tell the container the UI changed
            try
            {
                // MarkDirty and NotifyChanged are each looked up as parameterless methods and
                // called when present, even when nothing was removed from the array.
                var ct = container.GetType();
                var miMark = ct.GetMethod("MarkDirty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (miMark != null) miMark.Invoke(container, null);
            }
            catch { }
            try
            {
                var ct = container.GetType();
                var miNotify = ct.GetMethod("NotifyChanged", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (miNotify != null) miNotify.Invoke(container, null);
            }
            catch { }

            return removed;
        }

        /// <summary>
        /// Try to use the container's own API to remove items.
        /// Matches method names like Remove*/Consume*/Take*/Use*/Dec*, takes (itemValue|string, count, ...) and supports leading container-id style args.
        /// </summary>
        private int TryRemoveViaContainerAPI(object container, string itemName, int amount)
        {
            // Every instance method whose name contains Remove, Consume, Take, Use or Dec,
            // ignoring case, is a candidate, and candidates are called in reflection order until
            // the removed total reaches the amount.
            if (container == null || amount <= 0) return 0;

            object itemValueOrNameArg = null;
            bool usedItemValue = false;
            try
            {
                // When an ItemValue can be built, methods whose first parameter has exactly that
                // type also qualify; otherwise only methods taking the name as a string do.
                var mk = TryMakeItemValue(itemName);
                itemValueOrNameArg = mk.value;
                usedItemValue = mk.ok;
            }
            catch { }

            var methods = container.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            int removed = 0;

            for (int mi = 0; mi < methods.Length && removed < amount; mi++)
            {
                var m = methods[mi];
                var nm = m.Name ?? "";
                bool isLikely =
                    nm.IndexOf("Remove", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Consume", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Take", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Use", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Decr", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Dec", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!isLikely) continue;

                var ps = m.GetParameters();
                if (ps.Length < 2) continue;

                // The type check on itemValueOrNameArg runs only when usedItemValue is true, which
                // TryMakeItemValue sets only together with a non-null value.
                bool firstOk = ps[0].ParameterType == typeof(string) ||
                               (usedItemValue && ps[0].ParameterType == itemValueOrNameArg.GetType());
                if (!firstOk) continue;

                // The first int parameter after the first one is taken as the count, so a method
                // that takes (name, slot, count) gets the remaining amount in its slot position.
                int countIndex = -1;
                for (int pi = 1; pi < ps.Length; pi++)
                {
                    if (ps[pi].ParameterType == typeof(int)) { countIndex = pi; break; }
                }
                if (countIndex < 0) continue;

                object[] args = new object[ps.Length];
                args[0] = (ps[0].ParameterType == typeof(string)) ? (object)itemName : itemValueOrNameArg;

                for (int ai = 1; ai < ps.Length; ai++)
                {
                    if (ai == countIndex)
                    {
                        args[ai] = amount - removed; // ask for remaining
                        continue;
                    }

                    var pt = ps[ai].ParameterType;
                    // Other parameters are filled by rule: bools become true, optional ones get
                    // their declared default, other value types get their default, and reference
                    // types get null.
                    if (pt == typeof(bool)) args[ai] = true; // consumeBeltFirst / force etc.
                    else if (ps[ai].HasDefaultValue) args[ai] = ps[ai].DefaultValue;
                    else args[ai] = pt.IsValueType ? Activator.CreateInstance(pt) : null; // container-id style, etc.
                }

                try
                {
                    var result = m.Invoke(container, args);

                    // An int result adds its positive value; a true bool adds the amount that was
                    // requested. A void or other return adds nothing, even if the call did change
                    // the container.
                    if (result is int ret) { if (ret > 0) removed += ret; continue; }
                    if (result is bool okRet) { if (okRet) removed += (int)args[countIndex]; continue; }
                }
                catch { }
            }

            return removed;
        }

        /// <summary>Last-resort helper: try a broader reduce pass across ANY ItemStack[] reachable from owner.</summary>
        private int ReduceFromAnyArrayOnOwner(object owner, int amount)
        {
            // Works like ReduceFromContainer's array pass but over every ItemStack array on the
            // owner, always writing back into the array, and ends with the same optional MarkDirty
            // and NotifyChanged calls.
            if (owner == null || amount <= 0) return 0;

            var stackType = typeof(ItemStack);
            var fiItemValue = stackType.GetField("itemValue", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var fiCount = stackType.GetField("count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (fiItemValue == null || fiCount == null) return 0;

            int removed = 0;

            // Search fields
            var fields = owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length && removed < amount; i++)
            {
                var fi = fields[i];
                var ft = fi.FieldType;
                if (!ft.IsArray || ft.GetElementType() != stackType) continue;

                Array arr = null;
                try { arr = (Array)fi.GetValue(owner); } catch { }
                if (arr == null) continue;

                // Each array is asked only for the remainder, so if a field and a property expose
                // the same array, the second pass sees the already reduced counts and cannot take
                // more than the amount overall.
                removed += ReduceFromArray(arr, researchItemName, amount - removed, fiItemValue, fiCount);
            }

            // Search properties
            var props = owner.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < props.Length && removed < amount; i++)
            {
                var pi = props[i];
                if (!pi.CanRead) continue;
                var pt = pi.PropertyType;
                if (!pt.IsArray || pt.GetElementType() != stackType) continue;

                Array arr = null;
                try { arr = (Array)pi.GetValue(owner, null); } catch { }
                if (arr == null) continue;

                removed += ReduceFromArray(arr, researchItemName, amount - removed, fiItemValue, fiCount);
            }

            // Try common post-edit calls on the owner just in case (some games cache lists/slots)
            try
            {
                var mi = owner.GetType().GetMethod("MarkDirty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (mi != null) mi.Invoke(owner, null);
            }
            catch { }
            try
            {
                var mi = owner.GetType().GetMethod("NotifyChanged", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (mi != null) mi.Invoke(owner, null);
            }
            catch { }

            return removed;
        }

        /// <summary>Remove up to 'amount' from a raw ItemStack[] by reading/writing each element's itemValue & count.</summary>
        private int ReduceFromArray(Array arr, string itemName, int amount, FieldInfo fiVal, FieldInfo fiCnt)
        {
            // Walks slots in index order and takes from each matching stack until the amount is
            // met, so earlier slots are drained first.
            if (arr == null || amount <= 0) return 0;

            int removed = 0;
            for (int i = 0; i < arr.Length && removed < amount; i++)
            {
                object stack = null;
                try { stack = arr.GetValue(i); } catch { }
                if (stack == null) continue;

                object iv = null;
                try { iv = fiVal.GetValue(stack); } catch { }
                if (iv == null) continue;

                string nm = null;
                try { nm = GetItemNameFromItemValue(iv); } catch { }
                if (nm == null || !nm.Equals(itemName, StringComparison.OrdinalIgnoreCase)) continue;

                int c = 0;
                try { c = (int)fiCnt.GetValue(stack); } catch { }
                if (c <= 0) continue;

                // Example: needing 3 from a stack of 5 leaves 2 in the slot, while needing 8 from
                // it empties the slot and leaves 3 for later slots.
                int dec = Math.Min(amount - removed, c);
                int newC = c - dec;

                try
                {
                    fiCnt.SetValue(stack, Math.Max(0, newC));
                    if (newC <= 0)
                    {
                        try
                        {
                            var none = fiVal.FieldType.GetField("None", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
                            fiVal.SetValue(stack, none ?? Activator.CreateInstance(fiVal.FieldType));
                        }
                        catch { }
                    }

                    // Write back into the same index
                    try { arr.SetValue(stack, i); } catch { }

                    removed += dec;
                }
                catch { }
            }

            return removed;
        }

        private void TryForceUIRefresh(EntityPlayerLocal player, object xuiInv)
        {
            // Tell the player stats object something changed (some UI reads from here)
            try
            {
                // The player's inventory is read from a field named inventory, then from a
                // property of that name, and MarkDirty is called on it when found.
                var invField = player?.GetType().GetField("inventory", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object invObj = null;
                if (invField != null) invObj = invField.GetValue(player);
                if (invObj == null)
                {
                    var invProp = player?.GetType().GetProperty("inventory", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (invProp != null) invObj = invProp.GetValue(player, null);
                }
                var invObjType = invObj?.GetType();
                // GetMethod by name alone throws when the method is overloaded; the surrounding
                // catch then skips this refresh step without affecting the later ones.
                var miMarkPlayer = invObjType?.GetMethod("MarkDirty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                miMarkPlayer?.Invoke(invObj, null);
            }
            catch { }

            // Tell the XUi inventory cache to refresh itself if it has such a method
            try
            {
                var t = xuiInv?.GetType();
                if (t != null)
                {
                    // Refresh is looked up by name alone, like MarkDirty above, then each of the
                    // named notification methods is called only if a parameterless version exists.
                    var miRefresh = t.GetMethod("Refresh", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    miRefresh?.Invoke(xuiInv, null);

                    InvokeNoArgIfExists(t, xuiInv, "NotifyToolbeltChanged");
                    InvokeNoArgIfExists(t, xuiInv, "NotifyBackpackChanged");
                    InvokeNoArgIfExists(t, xuiInv, "OnToolbeltItemsChanged");
                    InvokeNoArgIfExists(t, xuiInv, "OnBackpackItemsChanged");
                    InvokeNoArgIfExists(t, xuiInv, "ToolbeltChanged");
                    InvokeNoArgIfExists(t, xuiInv, "BackpackChanged");
                }
            }
            catch { }

            // Ask the current UI controller to rebind
            try
            {
                // Rebinding the window group runs last so bound values read the inventory after
                // all the removal and refresh calls above.
                WindowGroup?.Controller?.RefreshBindingsSelfAndChildren();
            }
            catch { }
        }

        // ==================== Container slot helpers ====================

        /// <summary>
        /// Discover an ItemStack[] / array-like storage OR a getter on a container (e.g., "GetSlots()").
        /// Writing:
        ///  • ref to backing array -> set back onto the container later (if needed)
        ///  • getter (IList-like) -> just read & mutate; no writeback
        /// </summary>
        private Array GetContainerSlots(object container, out bool isBacking)
        {
            // Fields are searched before properties, and the first non-null ItemStack array found
            // ends the search; GetSlots is tried only when neither yields one.
            isBacking = false;
            if (container == null) return null;

            var stackType = typeof(ItemStack);

            // 1) Prefer real backing arrays (not copies)
            var fields = container.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++)
            {
                var fi = fields[i];
                var ft = fi.FieldType;
                if (ft.IsArray && ft.GetElementType() == stackType)
                {
                    try
                    {
                        var arr = fi.GetValue(container) as Array;
                        if (arr != null) { isBacking = true; return arr; }
                    }
                    catch { }
                }
            }

            var props = container.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < props.Length; i++)
            {
                var pi = props[i];
                if (!pi.CanRead) continue;
                var pt = pi.PropertyType;
                if (pt.IsArray && pt.GetElementType() == stackType)
                {
                    try
                    {
                        var arr = pi.GetValue(container, null) as Array;
                        // A property value is marked as not backing, so ReduceFromContainer writes
                        // changes through a slot writer instead of assuming the array belongs to
                        // the container.
                        if (arr != null) { isBacking = false; return arr; }
                    }
                    catch { }
                }
            }

            // 2) Last resort: call a common getter that RETURNS an array (NOT writeback-safe)
            try
            {
                // GetSlots must be parameterless and return an array of exactly ItemStack
                // elements; any other result leaves the container without slots, and
                // ReduceFromContainer then returns 0.
                var mi = container.GetType().GetMethod(
                    "GetSlots",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                if (mi != null)
                {
                    var obj = mi.Invoke(container, null) as Array;
                    if (obj != null && obj.GetType().GetElementType() == stackType)
                    {
                        isBacking = false;
                        return obj;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Try the XUiM_PlayerInventory API to remove items. Only what a method reports or the count shows is counted as removed.
        /// </summary>
        private int TryRemoveViaInventoryAPI(object xuiInv, EntityPlayerLocal player, string itemName, int amount)
        {
            // The research count is taken before any call so that methods that neither return an
            // int nor a bool can still be credited by the drop they cause.
            if (xuiInv == null || amount <= 0) return 0;

            int before = (int)Math.Min(int.MaxValue, CountResearchItems(player));
            int removedTotal = 0;

            // Prepare possible itemValue arg
            object itemValueOrNameArg = null;
            bool usedItemValue = false;
            try
            {
                var mk = TryMakeItemValue(itemName);
                itemValueOrNameArg = mk.value;
                usedItemValue = mk.ok;
            }
            catch { }

            var xuiInvType = xuiInv.GetType();
            var methods = xuiInvType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            for (int m = 0; m < methods.Length && removedTotal < amount; m++)
            {
                var mi = methods[m];
                var nm = mi.Name ?? "";

                bool likely = nm.IndexOf("Remove", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              nm.IndexOf("Consume", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              nm.IndexOf("Take", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              nm.IndexOf("Use", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              nm.IndexOf("Decr", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              nm.IndexOf("Dec", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!likely) continue;

                var ps = mi.GetParameters();
                if (ps == null || ps.Length < 2) continue;

                // Candidate methods and their arguments are chosen by the same rules as
                // TryRemoveViaContainerAPI, but here they are called on the XUi player inventory
                // object.
                bool firstOk = ps[0].ParameterType == typeof(string) ||
                               (usedItemValue && ps[0].ParameterType == itemValueOrNameArg?.GetType());
                if (!firstOk) continue;

                int countIndex = -1;
                for (int a = 1; a < ps.Length; a++) if (ps[a].ParameterType == typeof(int)) { countIndex = a; break; }
                if (countIndex < 0) continue;

                object[] args = new object[ps.Length];
                args[0] = (ps[0].ParameterType == typeof(string)) ? (object)itemName : itemValueOrNameArg;

                for (int ai = 1; ai < ps.Length; ai++)
                {
                    if (ai == countIndex) { args[ai] = amount - removedTotal; continue; }

                    var pt = ps[ai].ParameterType;
                    if (pt == typeof(bool)) args[ai] = true; // consumeBeltFirst/force
                    else if (ps[ai].HasDefaultValue) args[ai] = ps[ai].DefaultValue;
                    else args[ai] = pt.IsValueType ? Activator.CreateInstance(pt) : null; // container id style
                }

                try
                {
                    var ret = mi.Invoke(xuiInv, args);

                    // An int of 0 or a false bool is not taken as final: control falls through to
                    // the recount, so a method that removed items but reported nothing is still
                    // credited.
                    if (ret is int rInt && rInt > 0) { removedTotal += rInt; continue; }
                    if (ret is bool ok && ok) { removedTotal += (int)args[countIndex]; continue; }

                    // Example: with 20 counted before and 15 after a void call, 5 is added and the
                    // baseline becomes 15 for the next method; if the count did not drop, 0 is
                    // added.
                    int nowCount = (int)Math.Min(int.MaxValue, CountResearchItems(player));
                    // If no drop was seen, nothing is counted and the next method is tried.
                    removedTotal += Math.Max(0, before - nowCount);
                    before = nowCount;
                }
                catch { }
            }

            return removedTotal;
        }

        /// <summary>
        /// Returns (value, true) only when a non-null item value is obtained, and (null, false)
        /// when both lookups fail or throw.
        /// </summary>
        private (object value, bool ok) TryMakeItemValue(string itemName)
        {
            try
            {
                var mi = typeof(ItemClass).GetMethod("GetItem", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string), typeof(bool) }, null);
                if (mi != null)
                {
                    // ItemClass.GetItem is called with the name and true; any non-null result is
                    // used directly as the item value argument.
                    var ret = mi.Invoke(null, new object[] { itemName, true });
                    if (ret != null) return (ret, true);
                }

                // The fallback looks the class up by name, reads its itemClassId, and builds an
                // ItemValue from that id; a missing field yields −1 and no value is built.
                var mi2 = typeof(ItemClass).GetMethod("GetByName", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                if (mi2 != null)
                {
                    var ic = mi2.Invoke(null, new object[] { itemName });
                    if (ic != null)
                    {
                        var fiId = ic.GetType().GetField("itemClassId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        int id = fiId != null ? (int)fiId.GetValue(ic) : -1;
                        if (id >= 0)
                        {
                            var ctor = typeof(ItemValue).GetConstructor(new Type[] { typeof(int) });
                            if (ctor != null)
                            {
                                var iv = ctor.Invoke(new object[] { id });
                                return (iv, true);
                            }
                        }
                    }
                }
            }
            catch { }

            return (null, false);
        }

        // ----------------- Tiny reflection utils -----------------
        private string GetItemNameFromItemValue(object itemValue)
        {
            // The name comes from the ItemClass property's GetItemName method, then its Name
            // field, and finally the item value's ToString, so an item value with no class is
            // compared by its ToString text.
            var pItemClass = itemValue.GetType().GetProperty("ItemClass", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var itemClass = pItemClass?.GetValue(itemValue, null);
            if (itemClass != null)
            {
                var miGetName = itemClass.GetType().GetMethod("GetItemName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (miGetName != null)
                {
                    var res = miGetName.Invoke(itemClass, null);
                    if (res is string s) return s;
                }

                var fiName = itemClass.GetType().GetField("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fiName != null && fiName.GetValue(itemClass) is string sr) return sr;
            }

            // Exceptions from the reflective calls here are not caught; the callers wrap this call
            // and treat a throw as a non-matching stack.
            return itemValue.ToString();
        }

        /// <summary>
        /// Matches field names ignoring case and returns the first one that can be read; a field
        /// whose getter throws is passed over in favour of later matches.
        /// </summary>
        private static object GetFieldCI(object obj, string fieldLower)
        {
            if (obj == null) return null;
            try
            {
                var fields = obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    var fi = fields[i];
                    var nm = fi.Name ?? "";
                    if (nm.Equals(fieldLower, StringComparison.OrdinalIgnoreCase))
                    {
                        try { return fi.GetValue(obj); } catch { }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Missing, overloaded or throwing methods are all silently ignored, so a list of optional
        /// notifications can be called without checks.
        /// </summary>
        private static void InvokeNoArgIfExists(Type t, object obj, string methodName)
        {
            try
            {
                var mi = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                mi?.Invoke(obj, null);
            }
            catch { }
        }

        /// <summary>
        /// A field with the exact name is preferred over a property; a member that exists but whose
        /// getter throws gives null, the same as an absent one.
        /// </summary>
        private static object SafeGet(object obj, string member)
        {
            if (obj == null) return null;
            try
            {
                var fi = obj.GetType().GetField(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null) return fi.GetValue(obj);
                var pi = obj.GetType().GetProperty(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null && pi.CanRead) return pi.GetValue(obj, null);
            }
            catch { }
            return null;
        }

        /// <summary>Small helper for reading XML attributes.</summary>
        private T GetAttr<T>(string name, T fallback)
        {
            // XUiController's public GetAttribute is tried first, then one on the concrete type,
            // and it is called as a generic method with the name and fallback.
            try
            {
                var miGetAttr = typeof(XUiController).GetMethod("GetAttribute", BindingFlags.Instance | BindingFlags.Public)
                                 ?? this.GetType().GetMethod("GetAttribute", BindingFlags.Instance | BindingFlags.Public);
                if (miGetAttr != null)
                {
                    // If the GetAttribute found is not generic, MakeGenericMethod throws and the
                    // outer catch returns the fallback without trying the Attributes path.
                    var gen = miGetAttr.MakeGenericMethod(typeof(T));
                    var val = gen.Invoke(this, new object[] { name, fallback });
                    if (val is T tVal) return tVal;
                }

                var pAttrs = typeof(XUiController).GetProperty("Attributes", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                var attrs = pAttrs?.GetValue(this, null);
                if (attrs != null)
                {
                    // The Attributes path reads a string with TryGetValue and converts it with
                    // invariant culture, so "1.5" parses the same on every locale; a failed
                    // conversion falls back.
                    var miTry = attrs.GetType().GetMethod("TryGetValue",
                                  new Type[] { typeof(string), typeof(string).MakeByRefType() });
                    if (miTry != null)
                    {
                        var args = new object[] { name, null };
                        if ((bool)miTry.Invoke(attrs, args) && args[1] is string sVal)
                        {
                            try { return (T)Convert.ChangeType(sVal, typeof(T), CultureInfo.InvariantCulture); } catch { }
                        }
                    }
                }
            }
            catch { }

            return fallback;
        }

        /// <summary>
        /// Set by hover events and cleared on open and close; while true, Update rebuilds the
        /// tooltip on every call.
        /// </summary>
        private bool isHoveringBuy;
        /// <summary>
        /// Length in seconds of the window after a buy during which the tooltip keeps showing the
        /// price just paid.
        /// </summary>
        private const float PostBuyDebounce = 0.15f;
    }
}
