// Stand-in for the member that the Harmony build shipped with the loader adds to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyExtras
    {
        /// <summary>Removes every patch made under this Harmony instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
