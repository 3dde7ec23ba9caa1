/*
 * Lets a Harmony prefix skip MountainProgressHandler.MarkBiomeSkipped only while the
 * synthetic-biome flag is set, Unity runs in batch mode and Photon is offline; otherwise the
 * original method runs.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    internal static partial class LabRebootVanCheck
    {
        [HarmonyPatch(typeof(MountainProgressHandler),
            nameof(MountainProgressHandler.MarkBiomeSkipped))]
        private static class SyntheticBiome
        {
            private static bool Prefix() =>
                !_suppressSyntheticBiome ||
                !Application.isBatchMode ||
                !PhotonNetwork.OfflineMode;
        }
    }
}
