/*
 * Adds a keyboard to the Input System only when none exists, in a batch-mode run loaded from a set
 * plugin path, and remembers it so Clear removes only that device.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakFortnite.Runtime;

internal static class LabInputDevice
{
    private static Keyboard? _owned;
    internal static string Start()
    {
        if (!Application.isBatchMode || !typeof(LabInputDevice).Assembly.Location.Replace('\\', '/').EndsWith(
            "/peak-fortnite-building/lab/BepInEx/plugins/PeakFortnite.Building/PeakFortnite.Building.dll", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Private batch player required");
        if (Keyboard.current is null) _owned = InputSystem.AddDevice<Keyboard>("Private audit keyboard");
        return "PASS private in-process keyboard available; no desktop input";
    }
    internal static string Clear()
    {
        // A keyboard that existed before Start is left alone.
        if (_owned is { added: true }) InputSystem.RemoveDevice(_owned);
        _owned = null; return "PASS private audit keyboard removed";
    }
}
