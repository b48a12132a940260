/*
 * Stand-in for the loader's Harmony fork, whose UnpatchSelf the plug-in calls: the served Harmony
 * package has UnpatchAll(id), which removes the same patches.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
