/*
 * Applies two in-place byte patches to the loaded UnityPlayer.dll, named as an accessibility
 * shutdown guard, only on a 64-bit Windows player of one exact Unity version whose UnityPlayer.dll
 * file hash matches. Apply checks platform, hash and module handle, then reads both code sites and
 * patches only when each still holds its expected bytes. Write lifts page protection, copies the
 * bytes, flushes the instruction cache and restores protection. If the second site fails, the
 * first is rewritten with its earlier bytes so both stay consistent. Every failure logs a warning
 * or returns quietly, leaving the game running unpatched.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;

namespace PeakFortnite.Runtime;

internal static class WindowsAccessibilityShutdown
{
    /// <summary>
    /// Compared with the uppercase, dash-free hex that BitConverter.ToString gives for the DLL's
    /// SHA-256.
    /// </summary>
    private const string PlayerHash = "8069E155CECAC6CBD8D2EC4BDB4C97301004B340184B1BB1E3570309509E7042";
    private const uint ExecuteReadWrite = 0x40;
    /// <summary>
    /// Byte offsets from the module base, meaningful only for the exact file PlayerHash identifies.
    /// </summary>
    private const int DisconnectOffset = 0xB1B721, BoundsOffset = 0xB29E19;
    /// <summary>
    /// Spaces only group bytes, and Decode strips them; OriginalDisconnect and OriginalBounds are
    /// the bytes each site must hold, and the Guarded pair are written over them.
    /// </summary>
    private const string OriginalDisconnect = "488B0598DD5F01 C6402800 FF15CE820F01 488B0DF77B6E01 4533C9 4533C0 33D2 488B89E0000000 FF15AA820F01";
    private const string GuardedDisconnect = "C6402800 FF15D5820F01 488B0DFE7B6E01 4885C9 7417 4533C9 4533C0 33D2 488B89E0000000 FF15AC820F01 6690";
    private const string OriginalBounds = "488B0510956D01 48897C2440 488BB8E0000000 488BCF FF152B9D0E01 85C0 7466 488D542420 488BCF FF15419F0E01 85C0 7454";
    private const string GuardedBounds = "488B0510956D01 48897C2440 4885C0 7475 488BB8E0000000 488D542420 488BCF FF15499F0E01 85C0 745C 0F1F840000000000";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualProtect(IntPtr address, UIntPtr size, uint protection, out uint oldProtection);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushInstructionCache(IntPtr process, IntPtr address, UIntPtr size);

    internal static void Apply(BepInEx.Logging.ManualLogSource log)
    {
        // Any other platform, architecture or Unity version returns without touching memory.
        if (Application.platform != RuntimePlatform.WindowsPlayer
            || RuntimeInformation.ProcessArchitecture != Architecture.X64
            || Application.unityVersion != "6000.3.15f1") return;
        try
        {
            var path = Path.Combine(Path.GetDirectoryName(Application.dataPath), "UnityPlayer.dll");
            using var file = File.OpenRead(path);
            using var sha256 = SHA256.Create();
            // A differing file means the offsets may not fit, so nothing is patched.
            if (BitConverter.ToString(sha256.ComputeHash(file)).Replace("-", "") != PlayerHash) return;
            var module = GetModuleHandle("UnityPlayer.dll");
            // Zero means the DLL is not loaded in this process.
            if (module == IntPtr.Zero) return;
            var disconnect = IntPtr.Add(module, DisconnectOffset);
            var bounds = IntPtr.Add(module, BoundsOffset);
            var originalDisconnect = Decode(OriginalDisconnect);
            var originalBounds = Decode(OriginalBounds);
            var guardedDisconnect = Decode(GuardedDisconnect);
            var guardedBounds = Decode(GuardedBounds);
            // Both sites must still hold the expected bytes; a site that differs, including one
            // already patched, is left alone, so a repeated Apply returns without writing.
            if (!Matches(disconnect, originalDisconnect) || !Matches(bounds, originalBounds)) return;
            if (!Write(disconnect, guardedDisconnect))
            {
                log.LogWarning("Unity accessibility shutdown guard could not be installed.");
                return;
            }
            if (!Write(bounds, guardedBounds))
            {
                // Rewrites the first site with its earlier bytes so the two sites are never left
                // half patched.
                Write(disconnect, originalDisconnect);
                log.LogWarning("Unity accessibility shutdown guard could not be installed.");
                return;
            }
            log.LogInfo("Applied Unity Windows accessibility shutdown guard.");
        }
        catch (Exception exception)
        {
            // Any exception, such as a missing file or a failed read, only logs.
            log.LogWarning($"Unity accessibility shutdown guard could not be installed: {exception.Message}");
        }
    }

    /// <summary>
    /// Strips spaces and parses each pair of hex digits, so "0A 1F" gives {0x0A, 0x1F}; a trailing
    /// odd digit is ignored, and a non-hex pair throws into Apply's catch.
    /// </summary>
    private static byte[] Decode(string hex)
    {
        hex = hex.Replace(" ", "");
        var result = new byte[hex.Length / 2];
        for (var index = 0; index < result.Length; index++)
            result[index] = byte.Parse(hex.AsSpan(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return result;
    }

    /// <summary>
    /// Copies expected.Length bytes from the address and compares them byte by byte.
    /// </summary>
    private static bool Matches(IntPtr address, byte[] expected)
    {
        var actual = new byte[expected.Length];
        Marshal.Copy(address, actual, 0, actual.Length);
        return actual.AsSpan().SequenceEqual(expected);
    }

    private static bool Write(IntPtr address, byte[] bytes)
    {
        var size = (UIntPtr)(ulong)bytes.Length;
        // Makes the range executable and writable first; returns false without writing if that
        // fails.
        if (!VirtualProtect(address, size, ExecuteReadWrite, out var oldProtection)) return false;
        try
        {
            Marshal.Copy(bytes, 0, address, bytes.Length);
            // Flushes so the processor runs the new bytes rather than cached ones.
            FlushInstructionCache(GetCurrentProcess(), address, size);
            return true;
        }
        finally { VirtualProtect(address, size, oldProtection, out _); }
    }
}
