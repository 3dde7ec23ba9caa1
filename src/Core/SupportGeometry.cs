/*
 * Produces a piece's support edges as integer segments in world units of 192 per cell, preferring
 * authored segments from SourceSupportProfiles. Otherwise it outlines each cell in the edit mask:
 * a 3x3 grid of 64-unit cells in a wall's vertical plane, or a 2x2 grid of 96-unit cells on the
 * surface of other kinds. Two pieces are connected when any pair of their segments is collinear
 * and overlaps for a positive length. SlotKey gives both sides of a shared wall edge the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeakFortnite.Core;

internal static class SupportGeometry
{
    private const int Scale = SourceSupportProfiles.Scale;
    internal struct Point
    {
        public int X, Y, Z;
        public Point(int x, int y, int z) { X = x; Y = y; Z = z; }
    }
    internal struct Segment
    {
        public Point A, B;
        public Segment(Point a, Point b) { A = a; B = b; }
    }
    internal static List<Segment> Edges(PieceSpec spec)
    {
        // The returned list comes straight from TryEdges, which builds a new one on each call.
        if (SourceSupportProfiles.TryEdges(spec, out List<Segment>? authored) && authored != null)
            return authored;
        var edges = new List<Segment>();
        // Mask bits follow row * n + column, so a wall uses bits 0 to 8 and other kinds use bits 0
        // to 3.
        int n = spec.Kind == PieceKind.Wall ? 3 : 2, cell = Scale / n;
        for (int row = 0; row < n; row++) for (int column = 0; column < n; column++)
        {
            if ((spec.EditMask & (1 << (row * n + column))) == 0) continue;
            int x0 = column * cell, x1 = x0 + cell, z0 = row * cell, z1 = z0 + cell;
            var local = spec.Kind == PieceKind.Wall
                ? new[] { new Point(x0, z0, 0), new Point(x1, z0, 0), new Point(x1, z1, 0), new Point(x0, z1, 0) }
                : new[] { Surface(spec.Kind, x0, z0), Surface(spec.Kind, x1, z0), Surface(spec.Kind, x1, z1), Surface(spec.Kind, x0, z1) };
            Point[] p = local.Select(l => Transform(l, spec)).ToArray();
            edges.Add(new(p[0], p[1])); edges.Add(new(p[1], p[2])); edges.Add(new(p[2], p[3])); edges.Add(new(p[3], p[0]));
        }
        return edges;
    }
    private static Point Surface(PieceKind kind, int x, int z)
    {
        // A roof's height is 96 minus the larger of the x and z distances from the centre, so it
        // is 0 on the border and 96 at (96,96). A ramp rises with z from 0 to 192. Everything else
        // lies flat at 0.
        int y = kind switch { PieceKind.Roof => Scale / 2 - Math.Max(Math.Abs(x - Scale / 2), Math.Abs(z - Scale / 2)),
            PieceKind.Ramp => z, _ => 0 };
        return new(x, y, z);
    }
    internal static Point Transform(Point p, PieceSpec spec)
    {
        // Each quarter turn maps (x,y,z) to (z, y, 192-x). For example, (0,0,0) becomes (0,0,192)
        // after one turn. The cell offset is added only after rotating, and a zero or negative
        // Rotation means no turn.
        for (int turns = 0; turns < spec.Rotation; turns++) { int x = p.X; p = new(p.Z, p.Y, Scale - x); }
        return new(p.X + spec.Cell.X * Scale, p.Y + spec.Cell.Y * Scale, p.Z + spec.Cell.Z * Scale);
    }
    internal static bool Connected(List<Segment> a, List<Segment> b)
    {
        foreach (Segment sa in a) foreach (Segment sb in b) if (Overlap(sa, sb)) return true;
        return false;
    }
    private static bool Overlap(Segment a, Segment b)
    {
        long dx = (long)a.B.X - a.A.X, dy = (long)a.B.Y - a.A.Y, dz = (long)a.B.Z - a.A.Z;
        long ox = (long)b.B.X - b.A.X, oy = (long)b.B.Y - b.A.Y, oz = (long)b.B.Z - b.A.Z;
        // All three cross-product components must be zero for the directions to be parallel. The
        // second test then requires b.A to lie on a's line, so together they require collinearity.
        if (dx * oy != dy * ox || dx * oz != dz * ox || dy * oz != dz * oy) return false;
        long ax = (long)b.A.X - a.A.X, ay = (long)b.A.Y - a.A.Y, az = (long)b.A.Z - a.A.Z;
        if (dx * ay != dy * ax || dx * az != dz * ax || dy * az != dz * ay) return false;
        // Overlap is compared on the first axis along which a changes. The strict > means segments
        // touching at a single point don't count. A zero-length a always ends up false.
        if (dx != 0) return Math.Min(Math.Max(a.A.X, a.B.X), Math.Max(b.A.X, b.B.X)) > Math.Max(Math.Min(a.A.X, a.B.X), Math.Min(b.A.X, b.B.X));
        if (dy != 0) return Math.Min(Math.Max(a.A.Y, a.B.Y), Math.Max(b.A.Y, b.B.Y)) > Math.Max(Math.Min(a.A.Y, a.B.Y), Math.Min(b.A.Y, b.B.Y));
        return dz != 0 && Math.Min(Math.Max(a.A.Z, a.B.Z), Math.Max(b.A.Z, b.B.Z)) > Math.Max(Math.Min(a.A.Z, a.B.Z), Math.Min(b.A.Z, b.B.Z));
    }
    internal static (PieceKind Kind, GridCell Cell, int Axis) SlotKey(PieceSpec spec)
    {
        GridCell cell = spec.Cell;
        if (spec.Kind == PieceKind.Wall)
        {
            // Walls at rotation 2 or 3 move to the neighbouring cell and share the axis Rotation %
            // 2. So a rotation-2 wall in (0,0,0) and a rotation-0 wall in (0,0,1) get equal keys.
            if (spec.Rotation == 2) cell.Z++;
            if (spec.Rotation == 3) cell.X++;
            return (PieceKind.Wall, cell, spec.Rotation % 2);
        }
        // Every kind other than wall and floor shares the Ramp slot of its cell.
        return (spec.Kind == PieceKind.Floor ? PieceKind.Floor : PieceKind.Ramp, cell, 0);
    }
    internal static string Slot(PieceSpec spec)
    {
        var key = SlotKey(spec);
        return key.Kind == PieceKind.Wall ? $"W:{key.Cell}:{key.Axis}" : $"{(key.Kind == PieceKind.Floor ? "F" : "V")}:{key.Cell}";
    }
}
