// Stand-in for HarmonyX's Harmony.CreateAndPatchAll(Assembly, string), which BepInEx's Harmony has: it hands on
// to Lib.Harmony and patches every target that each [HarmonyPatch] on a method names.
using System;
using System.Linq;
using System.Reflection;

namespace HarmonyLib;

public static class HarmonyX
{
    extension(Harmony)
    {
        public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
        {
            var harmony = new Harmony(harmonyInstanceId);
            foreach (var method in assembly.GetTypes().SelectMany(AccessTools.GetDeclaredMethods))
            foreach (var patch in method.GetCustomAttributes<HarmonyPatch>().Where(p => p.info.declaringType != null))
            {
                HarmonyMethod Kind<T>() where T : Attribute => method.IsDefined(typeof(T)) ? new HarmonyMethod(method) : null;
                harmony.Patch(AccessTools.Method(patch.info.declaringType, patch.info.methodName),
                    Kind<HarmonyPrefix>(), Kind<HarmonyPostfix>(), finalizer: Kind<HarmonyFinalizer>());
            }

            return harmony;
        }
    }
}
