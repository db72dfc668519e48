/*
 * Applies every Harmony patch in this assembly when the mod is initialised, logging before and
 * after.
 */
using HarmonyLib;
using UnityEngine;
using System.Reflection;

public class ModApi : IModApi
{
    public void InitMod(Mod modInstance)
    {
        Debug.Log("[nordaLin] ModApi.InitMod called");

        var harmony = new Harmony("com.LORLEZO.7dtd.Harmony");
        harmony.PatchAll(Assembly.GetExecutingAssembly());

        Debug.Log("[nordaLin] Harmony patches applied successfully");
    }
}
