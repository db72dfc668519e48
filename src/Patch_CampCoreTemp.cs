/*
 * Replaces two game methods with Harmony prefixes that return false, so the originals never run.
 * Wetness is the square of the in-water fraction, raised to the weather's wet percent when nothing
 * shelters the player from above. Core temperature moves one degree per update toward a target
 * clamped at 70, and the results are written to buff custom variables.
 */
using UnityEngine;
using HarmonyLib;

[HarmonyPatch(typeof(EntityPlayerLocal), "GetWetnessRate")]
public static class Patch_EntityPlayerLocal_GetWetnessRate
{
    private static bool Prefix(EntityPlayerLocal __instance, ref float __result)
    {
        // Example: being half in water gives 0.5² = 0.25.
        float wetness = Mathf.Pow(__instance.inWaterPercent, 2f);
        if (__instance.shelterAbovePercent == 0f)
        {
            float currentWetPercent = WeatherManager.Instance.GetCurrentWetPercent(__instance);
            wetness = Utils.FastMax(wetness, currentWetPercent);
        }
        __result = wetness;
        return false;
    }
}

[HarmonyPatch(typeof(PlayerEntityStats), "UpdateWeatherStats")]
public static class Patch_TemperatureReplacement
{
    private static bool Prefix(PlayerEntityStats __instance, float dt, ulong worldTime, bool godMode)
    {
        EntityAlive entity = __instance.m_entity;
        // Returning false here also skips the original, so nothing is updated on that call.
        if (entity == null) return false;
        EntityBuffs buffs = entity.Buffs;
        if (buffs == null) return false;

        __instance.m_amountEnclosed = entity.GetAmountEnclosed();
        __instance.LightInsidePer = __instance.m_amountEnclosed;
        __instance.m_isInShade = __instance.IsShaded();
        float wetnessrate = entity.GetWetnessRate();

        // God mode shortcut
        if (godMode || entity.IsGodMode.Value || entity.biomeStandingOn == null || buffs.HasBuff("god"))
        {
            buffs.SetCustomVar("_sheltered", __instance.m_amountEnclosed);
            buffs.SetCustomVar("_shaded", (__instance.m_isInShade ? 1f : 0f));
            buffs.SetCustomVar("_degreesabsorbed", 0f);
            buffs.SetCustomVar("_coretemp", 0f);
            buffs.SetCustomVar("_wetnessrate", wetnessrate);
            return false;
        }

        // Wetness cools by up to 10 degrees. For example, an outside temperature of 50 at wetness
        // 0.5 gives 45, and 20 degrees of sheltered warmth gives a target of min(70, 65) = 65.
        float baseEnvTemp = __instance.GetOutsideTemperature() - (wetnessrate * 10f);
        float absorbed, target;

        if (baseEnvTemp < 70f)
        {
            absorbed = EffectManager.GetValue(PassiveEffects.DegreesOfWarmthSheltered, null, 0f, entity);
            target = Mathf.Min(70f, baseEnvTemp + absorbed);
        }
        else
        {
            absorbed = EffectManager.GetValue(PassiveEffects.DegreesOfWarmthOutdoors, null, 0f, entity);
            target = Mathf.Max(70f, baseEnvTemp - absorbed);
        }

        // Smooth transition
        if ((int)__instance.lastCoreTemp < (int)target) __instance.lastCoreTemp++;
        else if ((int)__instance.lastCoreTemp > (int)target) __instance.lastCoreTemp--;

        buffs.SetCustomVar("_degreesabsorbed", absorbed);
        // _coretemp is stored relative to 70, so a core of 65 is written as -5. The step above
        // compares integer parts, so it stops once they match.
        buffs.SetCustomVar("_coretemp", __instance.lastCoreTemp - 70f);
        buffs.SetCustomVar("_sheltered", __instance.m_amountEnclosed);
        buffs.SetCustomVar("_shaded", (__instance.m_isInShade ? 1f : 0f));
        buffs.SetCustomVar("_wetnessrate", wetnessrate);

        return false;
    }
}
