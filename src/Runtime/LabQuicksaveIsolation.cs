/*
 * Harmony prefix on the Quicksave.SavePath getter returns a lab save file whenever Active holds,
 * and otherwise lets the game's getter run. Active needs the plugin assembly loaded from the lab
 * path, plus either batch mode or, in windowed runs, the mass-collapse argument. Verify reads the
 * patched getter back to confirm the redirect.
 */
using System;
using System.IO;
using HarmonyLib;
using Peak;
using UnityEngine;

namespace PeakFortnite.Runtime;

/// <summary>
/// Redirects the quicksave path of only this exact lab copy of the plugin to the lab save directory.
/// Any other copy of the plugin and ordinary user saves remain untouched.
/// </summary>
[HarmonyPatch(typeof(Quicksave), "SavePath", MethodType.Getter)]
internal static class LabQuicksaveIsolation {
    private const string LabAssembly = @"E:\Games\Modding\peak-fortnite-building\lab\BepInEx\plugins\PeakFortnite.Building\PeakFortnite.Building.dll";
    private const string LabSaveDirectory = @"E:\Games\Modding\peak-fortnite-building\lab\save";
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this reads as VisibleMassCollapse, or batch mode
    /// together with the lab assembly path.
    /// </summary>
    internal static bool Active =>
        VisibleMassCollapse ||
        Application.isBatchMode &&
        string.Equals(Path.GetFullPath(typeof(LabQuicksaveIsolation).Assembly.Location), LabAssembly, StringComparison.OrdinalIgnoreCase);
    internal static string PathInLab => Path.Combine(LabSaveDirectory, VisibleMassCollapse ? "quicksave-mass-collapse.peak" : "quicksave.peak");

    /// <summary>
    /// Returning false skips the original getter and keeps the assigned __result, while returning
    /// true falls through to the game's own path.
    /// </summary>
    private static bool Prefix(ref string __result) {
        if (!Active) {
            return true;
        }
        __result = PathInLab;
        return false;
    }

    internal static void Verify() {
        var getter = AccessTools.PropertyGetter(typeof(Quicksave), "SavePath");
        // Calling the getter goes through the prefix, so a matching value shows the patch is
        // applied.
        string? observed = !Active || getter == null ? null : getter.Invoke(null, null) as string;
        if (!Active || getter == null || !string.Equals(observed, PathInLab, StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("Native lab quicksave isolation was not established");
        }
    }

    /// <summary>
    /// Evaluated once during static initialisation, so the command line is read a single time.
    /// </summary>
    internal static bool VisibleMassCollapse { get; } =
        !Application.isBatchMode &&
        Array.Exists(Environment.GetCommandLineArgs(), arg => arg == "--peak-lab-mass-collapse") &&
        string.Equals(Path.GetFullPath(typeof(LabQuicksaveIsolation).Assembly.Location), LabAssembly, StringComparison.OrdinalIgnoreCase);
}
