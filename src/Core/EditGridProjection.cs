using System;
using System.Numerics;

namespace PeakFortnite.Core {
    /// <summary>
    /// Projects an aim ray onto a piece's local plane and splits the hit into edit cells: walls in
    /// a 3x3 grid, other kinds in 2x2.
    /// </summary>
    public static class EditGridProjection {
        public const float AboveDeck = .26f;
        public const float BelowDeck = -.20f;
        public const float WallSeparation = .15f;

        /// <summary>
        /// Walls are pushed along Z and other kinds along Y; the deck offsets are asymmetric, 0.26
        /// above and 0.20 below.
        /// </summary>
        public static Vector3 SurfaceOffset(PieceKind kind, bool positiveSide) {
            return kind == PieceKind.Wall
                ? new Vector3(0, 0, positiveSide ? WallSeparation : -WallSeparation)
                : new Vector3(0, positiveSide ? AboveDeck : BelowDeck, 0);
        }

        public static bool Intersect(PieceKind kind, float width, float height,
                                     Vector3 origin, Vector3 direction,
                                     out Vector3 point, out float distance, out int cell) {
            return Intersect(kind, width, height, origin, direction, Vector3.Zero,
                             out point, out distance, out cell);
        }

        public static bool Intersect(PieceKind kind, float width, float height,
                                     Vector3 origin, Vector3 direction, Vector3 surfaceOffset,
                                     out Vector3 point, out float distance, out int cell) {
            point = default; distance = 0; cell = -1;
            if ((int)kind < 0 || (int)kind > 3 || !Finite(origin) ||
                !Finite(direction) || !Finite(surfaceOffset) || !Finite(width) ||
                !Finite(height) || width <= 0 || height <= 0 ||
                direction.LengthSquared() < 1e-10f) return false;
            // Represent the snapped surface while retaining a ray parameter
            // comparable with the original target.
            origin -= surfaceOffset;
            direction = Vector3.Normalize(direction);
            float normal = kind == PieceKind.Wall ? direction.Z : direction.Y;
            // A ray parallel to the plane has no hit.
            if (Math.Abs(normal) < 1e-6f) return false;
            distance = -(kind == PieceKind.Wall ? origin.Z : origin.Y) / normal;
            if (distance < 0 || !Finite(distance)) return false;
            point = origin + direction * distance;
            float across = kind == PieceKind.Wall ? point.Y : point.Z;
            float span = kind == PieceKind.Wall ? height : width;
            // A tolerance of 0.001 keeps hits on the exact edge inside the piece.
            if (point.X < -.001f || point.X > width + .001f ||
                across < -.001f || across > span + .001f) return false;
            int columns = kind == PieceKind.Wall ? 3 : 2;
            // Clamping puts a hit at the far edge into the last cell; e.g. on a wall of width 2,
            // X = 2 gives floor(3) = 3, clamped to column 2.
            int column = Math.Max(0, Math.Min(columns - 1,
                (int)Math.Floor(point.X / width * columns)));
            int row = Math.Max(0, Math.Min(columns - 1,
                (int)Math.Floor(across / span * columns)));
            cell = column + row * columns;
            // The offset is restored so the returned point lies on the shifted surface while the
            // distance stays measured along the original ray.
            point += surfaceOffset;
            return true;
        }

        private static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
        private static bool Finite(Vector3 v) { return Finite(v.X) && Finite(v.Y) && Finite(v.Z); }
    }
}
