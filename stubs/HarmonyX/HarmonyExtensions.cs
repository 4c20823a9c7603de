// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks; it hands on to Lib.Harmony,
// the real HarmonyLib.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes only the patches made under this instance's own Id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
