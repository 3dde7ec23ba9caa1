/*
 * Registers, for each piece shape, whether it links through its upper and lower centres. Two
 * placed pieces count as linked only when they share an X,Z column, sit on adjacent Y levels, and
 * the lower one's upper flag and the upper one's lower flag are both set. Register and Clear
 * increment Generation in the same way as the support registry.
 */
using System;
using System.Collections.Generic;

namespace PeakFortnite.Core;

public static class SourceTopologyCentres
{
    private static readonly Dictionary<(PieceKind, BuildMaterial, int, int), Flags> Profiles = new();
    public static int Count => Profiles.Count;
    internal static long Generation { get; private set; }
    private static (PieceKind, BuildMaterial, int, int) Key(PieceSpec spec)
        => (spec.Kind, spec.Material, spec.EditMask, spec.EditCode);

    public static void Register(PieceKind kind, BuildMaterial material, int mask, int code, bool upper, bool lower)
    {
        if (!BuildRules.ValidMask(kind, mask) || !BuildRules.ValidMaterial(material) ||
            code < 0 || code > 4095 || (kind != PieceKind.Ramp && code != 0))
            throw new ArgumentException("Invalid native topology centre profile");
        Profiles[(kind, material, mask, code)] = new(upper, lower);
        Generation++;
    }
    public static bool Connected(PieceSpec a, PieceSpec b)
    {
        // Either spec being unregistered, or the two being in different columns, gives false.
        if (a == null || b == null || a.Cell.X != b.Cell.X || a.Cell.Z != b.Cell.Z ||
            !Profiles.TryGetValue(Key(a), out Flags fa) || !Profiles.TryGetValue(Key(b), out Flags fb)) return false;
        // The 1L widening keeps Y + 1 from overflowing at int.MaxValue. For example, with a.Y=4
        // and b.Y=5, the link needs a's Upper and b's Lower. The check is made in both directions,
        // so argument order doesn't matter.
        return (a.Cell.Y + 1L == b.Cell.Y && fa.Upper && fb.Lower) ||
               (b.Cell.Y + 1L == a.Cell.Y && fb.Upper && fa.Lower);
    }
    public static void Clear()
    {
        Profiles.Clear();
        Generation++;
    }
    private readonly struct Flags
    {
        public readonly bool Upper, Lower;
        public Flags(bool upper, bool lower) { Upper = upper; Lower = lower; }
    }
}
