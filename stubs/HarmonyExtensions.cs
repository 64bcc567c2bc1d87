/*
 * Stand-in for Harmony.UnpatchSelf, which the loader's fork of Harmony has and Lib.Harmony lacks.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes the patches made under this instance's own id, and no one else's.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
