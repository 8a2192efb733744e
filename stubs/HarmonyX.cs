// Stand-in for HarmonyX's PatchAll(Type), which the real Lib.Harmony lacks: it hands the patch class
// on to Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
