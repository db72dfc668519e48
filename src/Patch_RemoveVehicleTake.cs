/*
 * Hides the first vehicle activation command whose text is "take" by blanking its text and icon
 * and disabling it; any later matches stay as they are.
 */
using HarmonyLib;

[HarmonyPatch(typeof(EntityVehicle))]
[HarmonyPatch("GetActivationCommands")]
public class Patch_RemoveVehicleTake
{
    public static void Postfix(EntityActivationCommand[] __result)
    {
        for (int i = 0; i < __result.Length; i++)
        {
            if (__result[i].text == "take")
            {
                __result[i].text = "";
                __result[i].icon = "";
                __result[i].enabled = false;
                return;
            }
        }
    }
}
