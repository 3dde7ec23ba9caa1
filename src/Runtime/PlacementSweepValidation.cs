using System;
using PeakFortnite.Core;
using Vector3 = System.Numerics.Vector3;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Sweeps the placement math across headings, aim directions and a lattice of points in a
    /// block of cells, checking each answer against the geometry it must describe.
    /// </summary>
    internal static class PlacementSweepValidation
    {
        internal static string Run()
        {
            int checks = 0;
            void Check(bool condition, string failure) { checks++; if (!condition) throw new Exception(failure); }
            const float width = PlacementMath.CellSize, height = PlacementMath.WallHeight;
            var origin = new Vector3(410, 2300, -310);
            // Every heading resolves to the quarter turn within 45 degrees of it, and manual turns
            // add on top.
            for (int yaw = -720; yaw <= 720; yaw++)
            {
                int turn = PlacementMath.ViewRotation(yaw, 0);
                double gap = Math.Abs(((yaw - turn * 90) % 360 + 540) % 360 - 180);
                Check(turn is >= 0 and < 4 && gap <= 45, "Heading " + yaw + " resolved to turn " + turn);
                for (int manual = -4; manual <= 4; manual++)
                    Check(PlacementMath.ViewRotation(yaw, manual) == ((turn + manual) % 4 + 4) % 4,
                        "Manual turn " + manual + " at heading " + yaw + " did not add to the view turn");
            }
            // A lattice of points through a block of cells: the chosen wall line is the nearest
            // grid line on the facing axis, and the other axes keep the point's own cell. From the
            // player's own cell the wall one step ahead is chosen instead.
            int points = 0;
            for (float x = .16f; x < 3 * width; x += .32f)
            for (float z = .16f; z < 3 * width; z += .32f)
            for (float y = .2f; y < 2 * height; y += .96f)
            {
                var point = origin + new Vector3(x, y, z);
                var c = new Vector3(x / width, y / height, z / width);
                points++;
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    bool alongZ = rotation % 2 == 0;
                    Check(PlacementMath.TryWallCell(point, origin, width, height, rotation, out GridCell cell),
                        "No wall cell at " + point);
                    float line = alongZ ? cell.Z + (rotation == 2 ? 1 : 0) : cell.X + (rotation == 3 ? 1 : 0);
                    Check(Math.Abs((alongZ ? c.Z : c.X) - line) <= .5f + 1e-4f &&
                        (alongZ ? cell.X : cell.Z) == (int)Math.Floor(alongZ ? c.X : c.Z) &&
                        cell.Y == (int)Math.Floor(c.Y + .04f),
                        "Rotation " + rotation + " chose " + cell.X + "," + cell.Y + "," + cell.Z + " for " + point);
                    Check(PlacementMath.TryWallCell(point, origin, width, height, rotation, out GridCell ahead, point),
                        "No wall cell ahead of " + point);
                    float aheadLine = alongZ ? ahead.Z + (rotation == 2 ? 1 : 0) : ahead.X + (rotation == 3 ? 1 : 0);
                    float expected = (float)Math.Floor(alongZ ? c.Z : c.X) + (rotation < 2 ? 1 : 0);
                    Check(aheadLine == expected, "Rotation " + rotation + " did not pick the wall ahead of the player at " + point);
                }
            }
            // Aim sweeps from a shoulder camera: the free-aim point sits on the ray at the lesser
            // of the preferred distance and the reach, and the forward origin only moves forward,
            // up to the player's plane across the aim.
            // Aim sweeps stay near the world origin, where float spacing is finer than the checks.
            var head = new Vector3(7.68f, 1.8f, 7.68f);
            int rays = 0;
            for (int yaw = 0; yaw < 360; yaw += 10)
            for (int pitch = -80; pitch <= 80; pitch += 10)
            {
                double yawRad = yaw * Math.PI / 180, pitchRad = pitch * Math.PI / 180;
                var direction = new Vector3((float)(Math.Sin(yawRad) * Math.Cos(pitchRad)), (float)Math.Sin(pitchRad),
                    (float)(Math.Cos(yawRad) * Math.Cos(pitchRad)));
                var right = new Vector3((float)Math.Cos(yawRad), 0, (float)-Math.Sin(yawRad));
                var camera = head + right * .6f + new Vector3(0, .25f, 0) - direction * 2.4f;
                rays++;
                foreach (float preferred in new[] { 3f, 8f, 20f })
                {
                    Check(PlacementMath.TryFreeAimPoint(camera, direction, head, preferred, 9f, out Vector3 aim),
                        "No free-aim point at heading " + yaw + ", pitch " + pitch);
                    Check(Math.Abs(Vector3.Distance(aim, head) - Math.Min(preferred, 9f)) < 1e-3f &&
                        Vector3.Dot(aim - camera, direction) >= 0 &&
                        Vector3.Cross(aim - camera, direction).Length() < 1e-3f * Math.Max(1f, Vector3.Distance(aim, camera)),
                        "The free-aim point left the ray or the reach at heading " + yaw + ", pitch " + pitch);
                }
                Check(PlacementMath.TryForwardRayOrigin(camera, direction, head, out Vector3 forward),
                    "No forward origin at heading " + yaw + ", pitch " + pitch);
                var moved = forward - camera;
                Check(Vector3.Dot(moved, direction) >= -1e-4f && Vector3.Cross(moved, direction).Length() < 1e-3f,
                    "The forward origin moved off or back along the ray at heading " + yaw + ", pitch " + pitch);
                // Outside the near-vertical blend the origin lands on the player's plane.
                if (Math.Abs(pitch) <= 60)
                {
                    var flat = Vector3.Normalize(new Vector3(direction.X, 0, direction.Z));
                    Check(Math.Abs(Vector3.Dot(forward - head, flat)) < 1e-3f,
                        "The forward origin missed the player's plane at heading " + yaw + ", pitch " + pitch);
                }
            }
            return "PASS placement sweep: " + checks + " checks; 1441 headings, " + points + " lattice points x 4 rotations, " +
                rays + " shoulder rays";
        }
    }
}
