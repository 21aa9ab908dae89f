// Stand-in for the host: the calls of the loader's own patching library that Lib.Harmony lacks, handed on to Lib.Harmony.
// In the global namespace, so they are in scope where only the Harmony class is named (using Harmony = HarmonyLib.Harmony).
using System;
using HarmonyLib;

public static class HarmonyXCalls
{
    /// <summary>Applies the patches of one annotated class.</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    /// <summary>Removes every patch this instance made.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
