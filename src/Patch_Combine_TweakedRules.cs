/*
 * Replaces the combine grid's merge-slot handler with a Harmony prefix that returns false on every
 * path, so it alone sets the result slot. On each slot change it reads the two merge slots and the
 * result slot through cached field references. It clears and locks the result when either input
 * carries mods, or when the inputs are not two items of one type. Otherwise it repairs the better
 * item from the other and may raise its quality up to a cap derived from the player's crafting
 * tier. The XP and the last result are written back into the grid's private fields, and whenever
 * the result slot is cleared, the grid's own result-slot handler is detached around that write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(XUiC_CombineGrid), "Merge_SlotChangedEvent")]
public static class Patch_Combine_TweakedRules
{
    /// <summary>
    /// Hard upper bound for combined quality; GetCraftingCap clamps into 1..5 and the quality step
    /// never goes past it.
    /// </summary>
    private const int ABS_MAX_COMBINE_QUALITY = 5;

    /// <summary>
    /// References to the grid's private slot fields, resolved once when this class is initialized;
    /// Invoke returns the field by reference, which is what lets the XP and last-result lines
    /// assign to it directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<XUiC_CombineGrid, XUiC_RequiredItemStack> f_merge1 =
        AccessTools.FieldRefAccess<XUiC_CombineGrid, XUiC_RequiredItemStack>("merge1");
    private static readonly AccessTools.FieldRef<XUiC_CombineGrid, XUiC_RequiredItemStack> f_merge2 =
        AccessTools.FieldRefAccess<XUiC_CombineGrid, XUiC_RequiredItemStack>("merge2");
    private static readonly AccessTools.FieldRef<XUiC_CombineGrid, XUiC_RequiredItemStack> f_result1 =
        AccessTools.FieldRefAccess<XUiC_CombineGrid, XUiC_RequiredItemStack>("result1");
    private static readonly AccessTools.FieldRef<XUiC_CombineGrid, ItemStack> f_lastResult = AccessTools.FieldRefAccess<XUiC_CombineGrid, ItemStack>("lastResult");
    private static readonly AccessTools.FieldRef<XUiC_CombineGrid, float> f_xpLast = AccessTools.FieldRefAccess<XUiC_CombineGrid, float>("experienceFromLastResult");

    /// <summary>
    /// Looked up with both public and non-public flags and may be null, in which case the delegate
    /// builder below yields null and the clear paths write the slot without detaching anything.
    /// </summary>
    private static readonly EventInfo ev_SlotChanged =
        typeof(XUiC_RequiredItemStack).GetEvent("SlotChangedEvent", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo mi_Result1Handler =
        AccessTools.Method(typeof(XUiC_CombineGrid), "Result1_SlotChangedEvent");

    /// <summary>
    /// Builds a new delegate for the grid's result-slot handler bound to this grid instance.
    /// Delegates compare equal when target and method match, so RemoveEventHandler with this new
    /// delegate removes the one the grid subscribed. Any binding failure, including a null event or
    /// method, is caught and gives null.
    /// </summary>
    private static Delegate GetResult1HandlerDelegate(XUiC_CombineGrid inst)
    {
        try { return Delegate.CreateDelegate(ev_SlotChanged.EventHandlerType, inst, mi_Result1Handler, throwOnBindFailure: true); }
        catch { return null; }
    }

    // ---------- detect attached mods ----------
    internal static bool HasAnyModsOn(ItemValue iv)
    {
        // Four reflective passes, each used only where the member exists: bool properties,
        // parameterless bool methods, collection properties and parameterless collection-returning
        // methods. The first true flag or non-empty result returns true. An exception from one
        // probe is swallowed and the next name is tried. A null input, or no matching member,
        // gives false.
        if (iv == null) return false;

        foreach (var name in new[] { "HasMods", "HasModifications", "HasAttachments", "HasAnyMods" })
        {
            var p = AccessTools.Property(iv.GetType(), name);
            if (p != null && p.PropertyType == typeof(bool))
            {
                try { if ((bool)p.GetValue(iv, null)) return true; } catch { }
            }
        }

        foreach (var name in new[] { "HasMods", "HasModifications", "HasAttachments" })
        {
            var m = AccessTools.Method(iv.GetType(), name, Type.EmptyTypes);
            if (m != null && m.ReturnType == typeof(bool))
            {
                try { if ((bool)m.Invoke(iv, null)) return true; } catch { }
            }
        }

        foreach (var pname in new[] { "Mods", "Modifications", "InstalledMods", "Attachments", "ItemMods", "AppliedMods" })
        {
            var p = AccessTools.Property(iv.GetType(), pname);
            if (p == null) continue;
            try
            {
                var val = p.GetValue(iv, null);
                // A collection is judged by Count; any other enumerable counts when its enumerator
                // yields at least one element, so an empty list property gives false and the
                // search goes on.
                if (val is ICollection ic && ic.Count > 0) return true;
                if (val is IEnumerable e) { var en = e.GetEnumerator(); try { if (en != null && en.MoveNext()) return true; } catch { } (en as IDisposable)?.Dispose(); }
            }
            catch { }
        }
        foreach (var mname in new[] { "GetAllMods", "GetItemMods", "GetInstalledMods", "GetAttachedMods", "EnumerateMods" })
        {
            var m = AccessTools.Method(iv.GetType(), mname, Type.EmptyTypes);
            if (m == null) continue;
            try
            {
                var val = m.Invoke(iv, null);
                if (val is ICollection ic && ic.Count > 0) return true;
                if (val is IEnumerable e) { var en = e.GetEnumerator(); try { if (en != null && en.MoveNext()) return true; } catch { } (en as IDisposable)?.Dispose(); }
            }
            catch { }
        }

        return false;
    }

    // ---------- crafting tier logic ----------
    private static bool TagsAreDefault(FastTags<TagGroup.Global> t)
        => EqualityComparer<FastTags<TagGroup.Global>>.Default.Equals(t, default);

    private static bool TryParseSingleTag(string name, out FastTags<TagGroup.Global> tags)
    {
        // Calls the static FastTags Parse(string) by reflection. The result is false, with tags
        // left at default, for a null or empty name, when no such method exists, when it throws,
        // or when the result is not a global-group FastTags.
        tags = default;
        if (string.IsNullOrEmpty(name)) return false;
        var mi = AccessTools.Method(typeof(FastTags<TagGroup.Global>), "Parse", new[] { typeof(string) });
        if (mi == null) return false;
        try
        {
            var obj = mi.Invoke(null, new object[] { name });
            if (obj is FastTags<TagGroup.Global> t) { tags = t; return true; }
        }
        catch { }
        return false;
    }

    private static FastTags<TagGroup.Global> TryGetRecipeTags(ItemValue iv, out string recipeNameOut)
    {
        recipeNameOut = null;
        try
        {
            var craftType = AccessTools.TypeByName("CraftingManager");
            if (craftType == null) return default;

            object recipe = null;

            var getRecipe = AccessTools.Method(craftType, "GetRecipe", new[] { typeof(ItemValue) });
            if (getRecipe != null) recipe = getRecipe.Invoke(null, new object[] { iv });

            if (recipe == null)
            {
                var getByName = AccessTools.Method(craftType, "GetRecipeByName", new[] { typeof(string) });
                if (getByName != null) recipe = getByName.Invoke(null, new object[] { iv?.ItemClass?.Name });
            }
            if (recipe == null)
            {
                var getByOut = AccessTools.Method(craftType, "GetRecipeByOutput", new[] { typeof(ItemClass) });
                if (getByOut != null) recipe = getByOut.Invoke(null, new object[] { iv?.ItemClass });
            }
            if (recipe == null)
            {
                var getByType = AccessTools.Method(craftType, "GetRecipeByOutput", new[] { typeof(int) });
                if (getByType != null) recipe = getByType.Invoke(null, new object[] { iv.type });
            }
            if (recipe == null) return default;

            var pName = AccessTools.Property(recipe.GetType(), "Name") ?? AccessTools.Property(recipe.GetType(), "name");
            if (pName != null) recipeNameOut = pName.GetValue(recipe, null) as string;

            var pTags = AccessTools.Property(recipe.GetType(), "Tags") ?? AccessTools.Property(recipe.GetType(), "tags");
            if (pTags == null) return default;

            var tagsObj = pTags.GetValue(recipe, null);

            return tagsObj is FastTags<TagGroup.Global> t ? t : default;
        }
        catch { return default; }
    }

    private static FastTags<TagGroup.Global> TryGetItemClassTags(ItemValue iv)
    {
        // Direct Tags
        var pTags = AccessTools.Property(iv.ItemClass.GetType(), "Tags");
        if (pTags != null)
        {
            try
            {
                var val = pTags.GetValue(iv.ItemClass, null);
                if (val is FastTags<TagGroup.Global> t && !TagsAreDefault(t)) return t;
                if (val is string s && TryParseSingleTag(s, out var tag)) return tag;
            }
            catch { }
        }

        // EffectTags
        var pEff = AccessTools.Property(iv.ItemClass.GetType(), "EffectTags");
        if (pEff != null)
        {
            try
            {
                var val = pEff.GetValue(iv.ItemClass, null);
                if (val is FastTags<TagGroup.Global> t && !TagsAreDefault(t)) return t;
            }
            catch { }
        }

        // Effects.Tags
        var pEffects = AccessTools.Property(iv.ItemClass.GetType(), "Effects");
        var effects = pEffects?.GetValue(iv.ItemClass, null);
        var pETags = effects != null ? AccessTools.Property(effects.GetType(), "Tags") : null;
        if (pETags != null)
        {
            try
            {
                var val = pETags.GetValue(effects, null);
                if (val is FastTags<TagGroup.Global> t && !TagsAreDefault(t)) return t;
            }
            catch { }
        }

        return default;
    }

    private static int GetTierFor(EntityPlayer player, ItemValue iv, FastTags<TagGroup.Global> tags)
    {
        // Reads the CraftingTier passive for this player and item with the given tags, starting
        // from a base of 0; the int cast truncates toward zero.
        return (int)EffectManager.GetValue(PassiveEffects.CraftingTier, iv, 0f, player, null, tags, true, true, true, true, true, 1, true, false);
    }

    private static int GetBestCraftingTier(ItemValue iv, EntityPlayer player)
    {
        if (iv == null || iv.ItemClass == null) return 0;

        // Tier with tags parsed from the item class name, minus the tier with no tags, floored at
        // 0. Example: 3 with tags and 1 without gives 2. If the name does not parse, the item tier
        // stays 0 and the result is 0.
        int itemTier = 0;
        if (TryParseSingleTag(iv.ItemClass.Name, out var itemClassTags))
            itemTier = GetTierFor(player, iv, itemClassTags);

        int globalTier = GetTierFor(player, iv, default);

        int withRecipeTags = itemTier - globalTier;
        return withRecipeTags > 0 ? withRecipeTags : 0;
    }

    private static int GetCraftingCap(ItemValue iv, EntityPlayer player)
    {
        if (iv == null || iv.ItemClass == null) return 1;
        int best = GetBestCraftingTier(iv, player);
        // The cap is one above the best tier, clamped to 1..5. Example: tier 2 gives 3, tier 0 or
        // a null item gives 1, and tier 7 gives 5.
        return Mathf.Clamp(best + 1, 1, ABS_MAX_COMBINE_QUALITY); // e.g., 1..5
    }

    private static bool Prefix(XUiC_CombineGrid __instance, int slotNumber, ItemStack stack)
    {
        // Runs on every merge-slot change; both inputs are read fresh from the grid each time
        // rather than from the slotNumber and stack arguments.
        var merge1 = f_merge1.Invoke(__instance);
        var merge2 = f_merge2.Invoke(__instance);
        var result1 = f_result1.Invoke(__instance);

        // --- hard block if either input has mods ---
        if ((!merge1.ItemStack.IsEmpty() && HasAnyModsOn(merge1.ItemStack.itemValue)) ||
            (!merge2.ItemStack.IsEmpty() && HasAnyModsOn(merge2.ItemStack.itemValue)))
        {
            // Both slots are checked even though only one changed, so a modded item already
            // sitting in the other slot still blocks the combine.
            GameManager.ShowTooltip(__instance.xui.playerUI.entityPlayer,
                Localization.Get("xuiRemoveModsFirst", false) ?? "Remove installed mods before combining.", false);

            // Detaching before the write keeps the clear from running the grid's result-slot
            // handler, and reattaching afterwards keeps it subscribed for later changes. Without
            // an event or a delegate, the slot is cleared with the handler left attached.
            var hLocked = GetResult1HandlerDelegate(__instance);
            if (ev_SlotChanged != null && hLocked != null)
            {
                ev_SlotChanged.RemoveEventHandler(result1, hLocked);
                result1.ItemStack = ItemStack.Empty.Clone();
                result1.HiddenLock = true;
                ev_SlotChanged.AddEventHandler(result1, hLocked);
            }
            else
            {
                result1.ItemStack = ItemStack.Empty.Clone();
                result1.HiddenLock = true;
            }
            return false;
        }

        // guard: two items of identical type only
        if ((merge1.ItemStack.IsEmpty() || merge2.ItemStack.IsEmpty()) ||
             merge1.ItemStack.itemValue.type != merge2.ItemStack.itemValue.type)
        {
            // Also reached when only one slot is filled, so an earlier result is cleared and
            // locked as soon as either input is removed.
            var h = GetResult1HandlerDelegate(__instance);
            if (ev_SlotChanged != null && h != null)
            {
                ev_SlotChanged.RemoveEventHandler(result1, h);
                result1.ItemStack = ItemStack.Empty.Clone();
                result1.HiddenLock = true;
                ev_SlotChanged.AddEventHandler(result1, h);
            }
            else
            {
                result1.ItemStack = ItemStack.Empty.Clone();
                result1.HiddenLock = true;
            }
            return false;
        }

        // choose a then b (same as vanilla)
        ItemStack a, b;
        // a is the base kept in the result and b the donor. Higher quality wins; on equal quality
        // the one with fewer UseTimes, meaning less worn, wins; a full tie takes merge2. Example:
        // qualities 3 and 3 with UseTimes 10 and 40 give a = merge1.
        if (merge1.ItemStack.itemValue.Quality > merge2.ItemStack.itemValue.Quality) { a = merge1.ItemStack; b = merge2.ItemStack; }
        else if (merge2.ItemStack.itemValue.Quality > merge1.ItemStack.itemValue.Quality) { a = merge2.ItemStack; b = merge1.ItemStack; }
        else if (merge1.ItemStack.itemValue.UseTimes < merge2.ItemStack.itemValue.UseTimes) { a = merge1.ItemStack; b = merge2.ItemStack; }
        else { a = merge2.ItemStack; b = merge1.ItemStack; }

        // Every change below goes to result, a clone of a, while the quality checks read a's own
        // values.
        var result = a.Clone();
        var player = __instance.xui.playerUI.entityPlayer;

        // tiered cap
        int qualityCap = GetCraftingCap(result.itemValue, player);

        // XP is reset before each computation so a previous pair's value does not carry into this
        // one.
        f_xpLast.Invoke(__instance) = 0f;
        bool changed = false;
        bool qualityImproved = false;
        int repairTotal = 0;


        // NOTE: lowering UseTimes = MORE health (used for repairing)

        // 1) repair first: transfer B's remaining uses to A
        if (a.itemValue.UseTimes != 0)
        {
            // The repair is what b still has left, limited to a's wear. Example: b at 30 of 100
            // used has 70 left; a with 50 used gets repairTotal 50 and ends at 0 used.
            repairTotal = Mathf.Min(b.itemValue.MaxUseTimes - (int)b.itemValue.UseTimes, (int)result.itemValue.UseTimes);
            result.itemValue.UseTimes -= repairTotal; // Decrease A's use count = increase A's health
            // XP is max / (max - repaired). With max 100 and 50 repaired this gives 2. If repaired
            // equals max, the divisor is held at 1, so a full repair gives max.
            f_xpLast.Invoke(__instance) += result.itemValue.MaxUseTimes / (float)Mathf.Max(1, result.itemValue.MaxUseTimes - repairTotal);
            changed = true;
        }

        // 2) quality bump (tiered cap)
        bool canIncreaseQuality = (b.itemValue.UseTimes + repairTotal) < b.itemValue.MaxUseTimes
                                    && a.itemValue.Quality < ABS_MAX_COMBINE_QUALITY
                                    && a.itemValue.Quality < qualityCap;

        // Quality rises only when b still has uses left after counting what it donated, and a is
        // below both the absolute limit and the tier cap. Example: b at 30 of 100 used that
        // donated 50 sits at 80 and qualifies; had it donated 70 it would reach 100 and not
        // qualify.
        if (canIncreaseQuality)
        {
            // q is b's remaining fraction of its max uses. The addon is a tenth of b's quality
            // scaled by q, raised to at least 1 before the int cast. Example: b quality 5 at full
            // health gives 0.5, so the addon is 1; any b quality below 20 gives an addon of 1.
            float q = (b.itemValue.MaxUseTimes - b.itemValue.UseTimes) / b.itemValue.MaxUseTimes;
            int addon = (int)System.Math.Max(1, (b.itemValue.Quality * q) * 0.1f);
            // Trims the addon so the quality lands on the cap instead of past it. Example: quality
            // 3, cap 4 and addon 2 become an addon of 1.
            if (result.itemValue.Quality + addon > qualityCap) addon = qualityCap - result.itemValue.Quality;
            // Second guard against the absolute limit, used if the cap itself were ever above 5.
            if (result.itemValue.Quality + addon > ABS_MAX_COMBINE_QUALITY) result.itemValue.Quality = ABS_MAX_COMBINE_QUALITY;
            else result.itemValue.Quality += (ushort)addon;

            // Rebuilds the result's ItemValue from its type and the new quality, which is passed
            // for both quality arguments.
            result.itemValue = new ItemValue(result.itemValue.type, result.itemValue.Quality, result.itemValue.Quality, false, null, 1f);
            // Repair XP is multiplied by the quality steps gained; with no repair it is still 0
            // here and stays 0.
            f_xpLast.Invoke(__instance) *= addon;
            qualityImproved = true;
        }

        // A result is published when either step changed something. The slot is unlocked and the
        // same stack is stored as the grid's last result.
        if (changed || qualityImproved)
        {
            result1.ItemStack = result;
            result1.HiddenLock = false;
            f_lastResult.Invoke(__instance) = result;
        }
        else
        {
            // Reached only when nothing changed, meaning a was already unworn and no quality bump
            // was allowed. A result left from the previous pair is cleared and locked, with the
            // handler detached as above.
            GameManager.ShowTooltip(player, string.Format(Localization.Get("ttCombineLimitExceeded", false), qualityCap), string.Empty, "ui_denied");
            // The tooltip above fills the localized limit text with the current cap before the
            // slot is cleared.
            var hStale = GetResult1HandlerDelegate(__instance);
            if (ev_SlotChanged != null && hStale != null) ev_SlotChanged.RemoveEventHandler(result1, hStale);
            result1.ItemStack = ItemStack.Empty.Clone();
            result1.HiddenLock = true;
            if (ev_SlotChanged != null && hStale != null) ev_SlotChanged.AddEventHandler(result1, hStale);
        }

        return false;
    }
}
