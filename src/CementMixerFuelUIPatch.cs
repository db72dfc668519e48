/*
 * Limits the cement mixer's fuel grid to gas cans through two Harmony postfixes on
 * XUiC_WorkstationFuelGrid, each of which does nothing unless the owning window group's
 * workstation is cementMixer. One forces HasRequirement to false when any occupied slot holds
 * another item. The other, after each slot change, enables the grid's button only when some slot
 * holds a gas can.
 */
using System;
using HarmonyLib;

[HarmonyPatch(typeof(XUiC_WorkstationFuelGrid))]
public static class CementMixerFuelUIPatch
{
    private const string CementMixerWorkstation = "cementMixer";
    private const string ValidFuel = "ammoGasCan";

    // Make HasRequirement return false if stack isn't a gas can
    [HarmonyPostfix]
    [HarmonyPatch("HasRequirement")]
    public static void HasRequirement_Postfix(ref bool __result, XUiC_WorkstationFuelGrid __instance, Recipe recipe)
    {
        var workstation = __instance.windowGroup?.Controller as XUiC_WorkstationWindowGroup;
        // This can only lower the result; a false result from the original method is never turned
        // true.
        if (workstation?.Workstation != CementMixerWorkstation) return;

        foreach (var slot in __instance.itemControllers)
        {
            if (slot == null || slot.ItemStack == null || slot.ItemStack.IsEmpty())
                continue;

            ItemClass item = ItemClass.list[slot.ItemStack.itemValue.type];
            if (item == null || !item.GetItemName().Equals(ValidFuel, StringComparison.OrdinalIgnoreCase))
            {
                __result = false;
                break;
            }
        }
    }

    // Handle internal Craft button
    [HarmonyPostfix]
    [HarmonyPatch("HandleSlotChangedEvent")]
    public static void HandleSlotChangedEvent_Postfix(XUiC_WorkstationFuelGrid __instance, int slotNumber, ItemStack stack)
    {
        var workstation = __instance.windowGroup?.Controller as XUiC_WorkstationWindowGroup;
        if (workstation?.Workstation != CementMixerWorkstation) return;

        bool validFuel = false;

        foreach (var slot in __instance.itemControllers)
        {
            if (slot == null || slot.ItemStack == null || slot.ItemStack.IsEmpty())
                continue;

            ItemClass item = ItemClass.list[slot.ItemStack.itemValue.type];
            if (item != null && item.GetItemName().Equals(ValidFuel, StringComparison.OrdinalIgnoreCase))
            {
                validFuel = true;
                break;
            }
        }

        // A single gas can enables the button even if other slots hold other items, but
        // HasRequirement still rejects that mix.
        if (__instance.button?.ViewComponent != null)
            __instance.button.ViewComponent.Enabled = validFuel;
    }
}
