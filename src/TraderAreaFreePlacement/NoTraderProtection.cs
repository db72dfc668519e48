/*
 * All four World trader-area checks are turned off: both IsWithinTraderArea overloads and both
 * IsWithinTraderPlacingProtection overloads. Each prefix sets the result to false and skips the
 * original, so every call to these overloads reports false.
 */
using HarmonyLib;

namespace TraderAreaFreePlacement
{
    public static class NoTraderProtection
    {
        /// <summary>
        /// The class-level attribute sets World as the target, so each method attribute only needs
        /// a method name and parameter types.
        /// </summary>
        [HarmonyPatch(typeof(World))]
        private static class PatchesWorld
        {
            /// <summary>
            /// The parameter-type array picks one overload. Without it, the name alone would match
            /// both IsWithinTraderArea methods.
            /// </summary>
            [HarmonyPatch(nameof(World.IsWithinTraderArea), new[]
            {
                typeof(Vector3i)
            })]
            [HarmonyPrefix]
            private static bool IsWithinTraderAreaPrefix1(ref bool __result)
            {
                // Skip vanilla implementation.
                __result = false;
                // Returning false from a Harmony prefix stops the original from running, so the
                // false written to __result is what callers get.
                return false;
            }

            [HarmonyPatch(nameof(World.IsWithinTraderArea), new[]
            {
                typeof(Vector3i),
                typeof(Vector3i)
            })]
            [HarmonyPrefix]
            private static bool IsWithinTraderAreaPrefix2(ref bool __result)
            {
                // Skip vanilla implementation.
                __result = false;
                // This is the two-position overload, so area checks over a span report false as
                // well.
                return false;
            }

            [HarmonyPatch(nameof(World.IsWithinTraderPlacingProtection), new[]
            {
                typeof(Vector3i)
            })]
            [HarmonyPrefix]
            private static bool IsWithinTraderPlacingProtectionPrefix1(ref bool __result)
            {
                // Skip vanilla implementation.
                __result = false;
                // This covers the single-position placing-protection check.
                return false;
            }

            [HarmonyPatch(nameof(World.IsWithinTraderPlacingProtection), new[]
            {
                typeof(UnityEngine.Bounds)
            })]
            [HarmonyPrefix]
            private static bool IsWithinTraderPlacingProtectionPrefix2(ref bool __result)
            {
                // Skip vanilla implementation.
                __result = false;
                // This covers the Bounds overload, so whole-volume placement checks also report
                // false.
                return false;
            }
        }
    }
}
