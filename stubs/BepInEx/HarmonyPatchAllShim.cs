// Stand-in for HarmonyX (BepInEx's Harmony): its PatchAll(Type), which Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyPatchAllShim
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
