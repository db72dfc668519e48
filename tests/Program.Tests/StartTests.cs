/*
 * Checks that every Harmony patch class in the mod assembly is applied to each method it targets.
 * Class-level HarmonyPatch attributes are merged first. Each method-level attribute then fills any
 * missing declaring type, name or argument types from them. A static TargetMethod, if present,
 * adds its result. A class with no method-level targets but a class-level method name targets that
 * method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

public class StartTests : ModTest
{
    [Fact]
    public void EveryPatchClassIsOnEachMethodItTargets()
    {
        foreach (Type type in typeof(ModApi).Assembly.GetTypes())
        {
            HarmonyMethod classInfo = HarmonyMethod.Merge(HarmonyMethodExtensions.GetFromType(type));
            List<MethodBase> targets = type.GetMethods(AccessTools.all)
                .SelectMany(m => m.GetCustomAttributes<HarmonyPatch>())
                .Select(a => Target(a.info.declaringType ?? classInfo.declaringType, a.info.methodName ?? classInfo.methodName, a.info.argumentTypes ?? classInfo.argumentTypes))
                .ToList();
            MethodInfo targetMethod = AccessTools.Method(type, "TargetMethod");
            if (targetMethod != null)
                targets.Add((MethodBase)targetMethod.Invoke(null, null));
            else if (targets.Count == 0 && classInfo.methodName != null)
                targets.Add(Target(classInfo.declaringType, classInfo.methodName, classInfo.argumentTypes));

            foreach (MethodBase target in targets)
            {
                Patches patches = Harmony.GetPatchInfo(target);
                // Only prefixes and postfixes count, so a type whose patches on the target are all
                // of other kinds fails this assertion.
                Assert.True(patches != null && patches.Prefixes.Concat(patches.Postfixes).Any(p => p.PatchMethod.DeclaringType == type),
                    $"{type.FullName} is not applied to {target.DeclaringType}.{target.Name}");
            }
        }
    }

    private static MethodBase Target(Type declaringType, string methodName, Type[] argumentTypes)
    {
        // Asserting here makes an unresolvable name or signature fail with a clear null check
        // before GetPatchInfo is reached.
        MethodBase target = AccessTools.Method(declaringType, methodName, argumentTypes);
        Assert.NotNull(target);
        return target;
    }
}
