// Stand-in for the loader's Harmony fork member UnpatchSelf, which Lib.Harmony lacks: unpatches what this instance's id patched.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
