using HarmonyLib;
using UnityEngine;

/// <summary>
/// Syncs GamePrefs.BiomeReputationProgression into the player's "_biomeprog" CVar
/// on spawn and respawn, so XML buff tiers can reference it as a runtime gate.
/// </summary>
[HarmonyPatch]
public static class SetBiomeProgCVar
{
    // Harmony merges the patch attributes of one method into one target, so each target has its
    // own method.
    [HarmonyPatch(typeof(EntityPlayer), "Respawn")]
    [HarmonyPostfix]
    public static void EntityPlayer_Respawn_Postfix(EntityPlayer __instance) => EntityPlayer_SetBiomeProgCVar_Postfix(__instance);

    [HarmonyPatch(typeof(EntityPlayer), "onSpawnStateChanged")]
    [HarmonyPostfix]
    public static void EntityPlayer_SetBiomeProgCVar_Postfix(EntityPlayer __instance)
    {
        if (__instance == null) return;
        if (!__instance.IsSpawned()) return;

        // The host and remote clients read the same game preference, so both see the same value.
        bool progressionEnabled = GamePrefs.GetBool(EnumGamePrefs.BiomeReputationProgression);

        // Buff XML reads 1 for enabled and 0 for disabled.
        __instance.SetCVar("_biomeprog", progressionEnabled ? 1f : 0f);

        Debug.Log($"[BiomeProgCVar] Set _biomeprog = {(progressionEnabled ? 1 : 0)} for '{__instance.EntityName}'");
    }
}
