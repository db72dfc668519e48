/*
 * The trader's quest list comes back empty, and picking any trader category whose name contains
 * "quest" does nothing. The quest-list target is found at runtime by scanning the game assembly
 * for an instance GetQuestList(World, int, int) that returns a list of Quest. Its prefix then
 * replaces the result with a new empty List of Quest and skips the original. The category patch
 * works on its own and blocks the tab regardless of the list patch.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

public static class Patch_NoTraderQuests
{
    // Patch the method that provides the quest list for the Trader Quest menu.
    [HarmonyPatch]
    public static class TraderQuestList_Patch
    {
        /// <summary>
        /// Harmony calls this to choose what to patch. The first type, in assembly order, whose
        /// method passes every check below is returned.
        /// </summary>
        static MethodBase TargetMethod()
        {
            // Look for the loaded assembly that contains the game classes (usually "Assembly-CSharp").
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp")
                      ?? typeof(GameManager).Assembly; // fallback to the assembly that contains GameManager

            // If either lookup returns null, the checks that depend on it are skipped. Matching
            // then rests on the name and the two int parameters alone.
            Type worldType = AccessTools.TypeByName("World");
            Type questType  = AccessTools.TypeByName("Quest");

            // Find the first type with an instance method GetQuestList(World,int,int).
            foreach (var t in asm.GetTypes())
            {
                var m = t.GetMethod("GetQuestList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (m == null) continue;

                var ps = m.GetParameters();
                if (ps.Length != 3) continue;

                if (worldType != null && ps[0].ParameterType != worldType) continue;
                if (ps[1].ParameterType != typeof(int) || ps[2].ParameterType != typeof(int)) continue;

                if (questType != null)
                {
                    var rt = m.ReturnType;
                    // A non-generic IList return type passes. A generic one passes only if its
                    // single type argument is Quest.
                    if (!typeof(System.Collections.IList).IsAssignableFrom(rt)) continue;

                    if (rt.IsGenericType)
                    {
                        var args = rt.GetGenericArguments();
                        if (args.Length == 1 && args[0] != questType) continue;
                    }
                }

                return m;
            }

            Debug.LogError("NoTraderQuestsMod: Could not find GetQuestList(World,int,int).");
            return null;
        }

        [HarmonyPrefix]
        static bool Prefix(ref System.Collections.IList __result)
        {
            // Quest is looked up again on every call, not cached.
            Type questType    = AccessTools.TypeByName("Quest");
            Type questListGen  = typeof(System.Collections.Generic.List<>);

            // Even when Quest can't be resolved, the original is still skipped, and callers get
            // null instead of a list.
            if (questType == null)
            {
                Debug.LogError("NoTraderQuestsMod: Quest type not found.");
                __result = null;
                return false;
            }

            var emptyListType = questListGen.MakeGenericType(questType);
            // The new list has zero items, so the trader shows no quests.
            __result = (System.Collections.IList)Activator.CreateInstance(emptyListType);

            return false; // Skip vanilla implementation.
        }
    }

    // Patch trader window category selection so the quests tab isn't actionable.
    [HarmonyPatch(typeof(XUiC_TraderWindow), nameof(XUiC_TraderWindow.HandleCategoryChanged))]
    public static class XUiC_TraderWindow_HandleCategoryChanged_Patch
    {
        static bool Prefix(XUiC_TraderWindow __instance, XUiC_CategoryEntry _categoryEntry)
        {
            string categoryName = _categoryEntry?.CategoryName;

            // The match is a case-insensitive substring test, so "Quests" or "myquest" both stop
            // the category change. A null or empty name lets vanilla run.
            if (!string.IsNullOrEmpty(categoryName) && categoryName.IndexOf("quest", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false; // Skip vanilla implementation.
            }

            return true; // Run vanilla implementation.
        }
    }
}
