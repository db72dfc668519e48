/*
 * Harmony prefix on the combine grid's add-to-slot call. A non-empty stack whose item value
 * reports attached mods, as judged by Patch_Combine_TweakedRules.HasAnyModsOn, is refused with a
 * tooltip, and the vanilla method is skipped with a false result; any other stack passes through
 * unchanged.
 */
using HarmonyLib;

[HarmonyPatch(typeof(XUiC_CombineGrid), nameof(XUiC_CombineGrid.TryAddItemToSlot))]
public static class Patch_Combine_BlockModdedOnAdd
{
    static bool Prefix(XUiC_CombineGrid __instance, ItemClass itemClass, ItemStack itemStack, ref bool __result)
    {
        if (itemStack.IsEmpty()) return true;
        var iv = itemStack.itemValue;

        if (iv != null && Patch_Combine_TweakedRules.HasAnyModsOn(iv))
        {
            GameManager.ShowTooltip(__instance.xui.playerUI.entityPlayer,
                Localization.Get("xuiRemoveModsFirst", false) ?? "Remove installed mods before combining.", false);
            __result = false; // vanilla return value
            return false;     // skip vanilla
        }
        return true;
    }
}
