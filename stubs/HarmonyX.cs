// Stand-in for the one member of HarmonyX (the Harmony that the BepInEx loader ships) that the
// plug-in calls and Lib.Harmony lacks: PatchAll with one patch class.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Throws when a target method is missing, or a patch names a parameter the target lacks.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
