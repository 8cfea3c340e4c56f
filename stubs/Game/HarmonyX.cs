// Stand-in for the one member of HarmonyX (the Harmony that BepInEx ships) that Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes every patch that this Harmony instance applied.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
