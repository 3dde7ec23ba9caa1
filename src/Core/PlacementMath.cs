using System;
using System.Numerics;

namespace PeakFortnite.Core {
    public static class PlacementMath {
        /// <summary>
        /// Grid cell width and depth, and the height of one level (one wall).
        /// </summary>
        public const float CellSize = 5.12f;
        public const float WallHeight = 3.84f;

        /// <summary>
        /// Moves the camera forward along the aim until it is level with the player on the
        /// horizontal aim axis; never moves it backward.
        /// </summary>
        public static bool TryForwardRayOrigin(Vector3 camera, Vector3 direction,
                                               Vector3 player, out Vector3 origin) {
            origin = default(Vector3);
            if (!Finite(camera) || !Finite(direction) || !Finite(player)) return false;
            float lengthSquared = direction.LengthSquared();
            if (!Finite(lengthSquared) || lengthSquared < 1e-10f) return false;
            // Near-vertical aim (within 15 degrees of the pole, sin^2(15 deg))
            // blends the vertical component into the projection axis.
            Vector3 horizontal = new Vector3(direction.X, 0, direction.Z);
            // 0.0669873 is sin squared of 15 degrees, compared against the squared lengths.
            float threshold = lengthSquared * 0.0669873f, l2 = horizontal.LengthSquared();
            if (l2 < threshold) {
                float t = 1f - MathF.Sqrt(l2 / threshold);
                // Smoothstep weight: zero at the 15-degree edge and full straight up, so the blend
                // has no jump.
                horizontal.Y = direction.Y * (t * t * (3f - 2f * t));
            }
            double dot = Vector3.Dot(direction, horizontal);
            // dot is never zero here: it is at least the horizontal length squared plus a
            // non-negative vertical part.
            double distance = Math.Max(0, Vector3.Dot(player - camera, horizontal) / dot);
            origin = camera + direction * (float)distance;
            return Finite(origin);
        }

        public static bool TryForwardWallCell(GridCell snapped, Vector3 player, Vector3 gridOrigin,
                                              float width, float height, int rotation, out GridCell cell) {
            cell = snapped;
            if (!TryWallCell(player, gridOrigin, width, height, rotation, out var playerCell,
                             player)) return false;
            Vector3 body = (player - gridOrigin) / new Vector3(width, height, width);
            // Rotation is normalised to 0..3, negatives included.
            int direction = ((rotation % 4) + 4) % 4;
            // When the snapped wall lies behind the player's body along the facing axis, the
            // player's own row is used instead.
            if (direction == 0 && snapped.Z < body.Z)
                cell = new GridCell(snapped.X, snapped.Y, playerCell.Z);
            else if (direction == 1 && snapped.X < body.X)
                cell = new GridCell(playerCell.X, snapped.Y, snapped.Z);
            else if (direction == 2 && snapped.Z + 1.0 > body.Z)
                cell = new GridCell(snapped.X, snapped.Y, playerCell.Z);
            else if (direction == 3 && snapped.X + 1.0 > body.X)
                cell = new GridCell(playerCell.X, snapped.Y, snapped.Z);
            return true;
        }

        /// <summary>
        /// Projects the aim ray to the point whose distance from the head is
        /// the lesser of the preferred distance and the reach limit.
        /// </summary>
        public static bool TryFreeAimPoint(Vector3 camera, Vector3 direction,
                                           Vector3 head, float preferredDistance,
                                           float reach, out Vector3 point) {
            point = default(Vector3);
            if (!Finite(camera) || !Finite(direction) || !Finite(head) ||
                !Finite(preferredDistance) || !Finite(reach) ||
                preferredDistance <= 0 || reach <= 0) return false;
            double length = Math.Sqrt((double)direction.X * direction.X +
                                      (double)direction.Y * direction.Y +
                                      (double)direction.Z * direction.Z);
            if (length < 1e-10) return false;
            double nx = direction.X / length, ny = direction.Y / length, nz = direction.Z / length;
            double ox = camera.X - head.X, oy = camera.Y - head.Y, oz = camera.Z - head.Z;
            double max = Math.Min(preferredDistance, reach);
            // Solves |camera + n*t - head| = max for the far root; e.g. camera at the head and max
            // 5 gives t = 5.
            double p = ox * nx + oy * ny + oz * nz;
            double qx = ox - p * nx, qy = oy - p * ny, qz = oz - p * nz;
            double discriminant = max * max - (qx * qx + qy * qy + qz * qz);
            // A negative discriminant means the ray never comes within the limit of the head.
            if (discriminant < 0) return false;
            double distance = -p + Math.Sqrt(discriminant);
            if (distance < 0) return false;
            point = new Vector3((float)(camera.X + nx * distance),
                                (float)(camera.Y + ny * distance),
                                (float)(camera.Z + nz * distance));
            return Finite(point);
        }

        /// <summary>
        /// Quantizes a point to a wall cell. When the point lies in the grounded
        /// player's own cell, the wall one step ahead in the facing direction is
        /// chosen; otherwise the nearest grid line along the facing axis is used.
        /// </summary>
        public static bool TryWallCell(Vector3 point, Vector3 gridOrigin, float width, float height,
                                       int rotation, out GridCell cell, Vector3? groundedPlayer = null) {
            cell = default(GridCell);
            if (!Finite(point) || !Finite(gridOrigin) || !Finite(width) || !Finite(height) ||
                width <= 0 || height <= 0) return false;
            Vector3 coordinate = (point - gridOrigin) / new Vector3(width, height, width);
            if (!Finite(coordinate)) return false;
            int direction = ((rotation % 4) + 4) % 4;
            double x = Math.Floor(coordinate.X);
            // Points just below a level boundary count as the level above.
            double y = Math.Floor(coordinate.Y + .04f);
            double z = Math.Floor(coordinate.Z);
            Vector3 body = groundedPlayer.HasValue
                ? (groundedPlayer.Value - gridOrigin) / new Vector3(width, height, width)
                : new Vector3(float.NaN);
            bool exactPlayerRow = Finite(body) && Math.Floor(body.X) == x &&
                                   Math.Floor(body.Z) == z && Math.Floor(body.Y + .04f) == y;
            if (exactPlayerRow) {
                if (direction == 0) z += 1; else if (direction == 1) x += 1;
                else if (direction == 2) z -= 1; else x -= 1;
            } else if (direction == 0 || direction == 2) {
                // Rounding to even makes an exact half pick the even line; facing 2 or 3 subtracts
                // one to index the wall from its other side.
                z = Math.Round(coordinate.Z, MidpointRounding.ToEven) - (direction == 2 ? 1 : 0);
            } else {
                x = Math.Round(coordinate.X, MidpointRounding.ToEven) - (direction == 3 ? 1 : 0);
            }
            // Cells outside the int range are refused instead of overflowing.
            if (x < int.MinValue || x > int.MaxValue || y < int.MinValue || y > int.MaxValue ||
                z < int.MinValue || z > int.MaxValue) return false;
            cell = new GridCell((int)x, (int)y, (int)z);
            return true;
        }

        /// <summary>
        /// Selects the wall in the player's own cell when the aim looks from the
        /// player's side toward the snapped wall and the ray reaches that wall
        /// before the aim point.
        /// </summary>
        public static bool TryNearWallCell(Vector3 camera, Vector3 aimPoint, Vector3 player,
                                           Vector3 gridOrigin, float width, float height,
                                           int rotation, GridCell snapped, out GridCell cell,
                                           bool allowAdjacentRow = false) {
            cell = default(GridCell);
            if (!Finite(camera) || !Finite(aimPoint) ||
                !TryWallCell(player, gridOrigin, width, height, rotation, out var playerCell,
                             player)) return false;
            int direction = ((rotation % 4) + 4) % 4;
            // The player's cell is lifted to the snapped level, so only the horizontal position is
            // compared.
            playerCell = new GridCell(playerCell.X, snapped.Y, playerCell.Z);
            Vector3 ray = aimPoint - camera;
            int permittedDistance = allowAdjacentRow ? 1 : 0;
            bool reciprocal = direction == 0
                ? Math.Abs((long)playerCell.X - snapped.X) <= permittedDistance &&
                  playerCell.Z < snapped.Z && ray.Z > 0
                : direction == 1
                    ? Math.Abs((long)playerCell.Z - snapped.Z) <= permittedDistance &&
                      playerCell.X < snapped.X && ray.X > 0
                    : direction == 2
                        ? Math.Abs((long)playerCell.X - snapped.X) <= permittedDistance &&
                          playerCell.Z > snapped.Z && ray.Z < 0
                        : Math.Abs((long)playerCell.Z - snapped.Z) <= permittedDistance &&
                          playerCell.X > snapped.X && ray.X < 0;
            if (!reciprocal) return false;
            if (!BuildAimGeometry.Intersect(new PieceSpec(playerCell, PieceKind.Wall,
                    direction, BuildMaterial.Wood, -1, false), gridOrigin, width, height, camera, ray,
                    out Vector3 ignored, out float distance) || distance > ray.Length()) return false;
            cell = playerCell;
            return true;
        }

        /// <summary>
        /// For a floor or roof aimed at an unedited full wall or ramp, picks
        /// the layer by which half of the blocking cell holds the contact.
        /// A contact at the exact middle of the cell is rejected.
        /// </summary>
        public static bool TryContactLayer(PieceKind requested, PieceSpec blocking,
                                           Vector3 contact, Vector3 gridOrigin,
                                           float height, out int layer) {
            layer = 0;
            if ((requested != PieceKind.Floor && requested != PieceKind.Roof) || blocking == null ||
                !Finite(contact) || !Finite(gridOrigin) || !Finite(height) || height <= 0) return false;
            // 511 sets all nine wall edit bits and 15 all four ramp bits, with no edit code.
            bool foundationTop = blocking.Kind == PieceKind.Wall && blocking.EditMask == 511 &&
                                 blocking.EditCode == 0;
            bool rampTop = blocking.Kind == PieceKind.Ramp && blocking.EditMask == 15 &&
                           blocking.EditCode == 0;
            if (!foundationTop && !rampTop) return false;
            double r = (contact.Y - gridOrigin.Y) / height - blocking.Cell.Y;
            if (Math.Abs(r - .5) < 1e-5 || r < 0 || r > 1.0) return false;
            // e.g. r = 0.7 picks the layer above the blocking cell, r = 0.3 its own layer.
            long adjacent = (long)blocking.Cell.Y + (r > .5 ? 1 : 0);
            if (adjacent < int.MinValue || adjacent > int.MaxValue) return false;
            layer = (int)adjacent;
            return true;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Finite(Vector3 value) { return Finite(value.X) && Finite(value.Y) && Finite(value.Z); }

        public static int ViewRotation(float yawDegrees, int manualTurns) {
            if (float.IsNaN(yawDegrees) || float.IsInfinity(yawDegrees))
                return ((manualTurns % 4) + 4) % 4;
            // Nearest quarter turn for the facing direction, plus manual turns.
            double yaw = ((yawDegrees % 360.0) + 360.0) % 360.0;
            // Adding 45 degrees before dividing rounds to the nearest quarter; e.g. yaw 50 gives
            // 95 / 90, which is turn 1.
            return (((int)Math.Floor(((yaw + 45.0) % 360.0) / 90.0) % 4) + manualTurns % 4 + 4) % 4;
        }
    }
}
