/*
 * Harmony postfix that, after each CharacterInput.Sample call, passes the sampled input to the
 * plugin's controller to suppress, when both exist.
 */
using HarmonyLib;

namespace PeakFortnite.Runtime;

[HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
internal static class BuilderInputPatch
{
    private static void Postfix(CharacterInput __instance)
    {
        Plugin.Instance?.Controller?.Suppress(__instance);
    }
}
