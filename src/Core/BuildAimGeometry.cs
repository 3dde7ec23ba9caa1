/*
 * Casts a ray against one build piece and measures a point's distance to a piece's surface, for
 * walls, floors, ramps and four-faced cones. Both public entry points place the piece at its grid
 * cell and move the world query into the piece's unrotated local frame by undoing its quarter-turn
 * rotation. They then test fixed local shapes. Intersect checks a plane hit against bounds or
 * tries each cone face with TakeTriangle, while DistanceToSurface splits the surface into
 * triangles for TriangleDistance. The class holds no state, and invalid or non-finite input yields
 * false or positive infinity instead of an exception.
 */
using System;
using System.Numerics;

namespace PeakFortnite.Core
{
    /// <summary>
    /// Aim-ray intersections and surface distances for the surface geometry of every
    /// structure kind: the wall plane, the floor plane, the ramp slope and the four cone faces.
    /// </summary>
    public static class BuildAimGeometry
    {
        /// <summary>
        /// Absolute slack in world units, used by Inside so that a hit exactly on a wall or floor
        /// edge still counts after float rounding.
        /// </summary>
        private const float EdgeTolerance = 0.001f;
        /// <summary>
        /// Places the cone apex over the middle of the footprint at half the piece height.
        /// Intersect and DistanceToSurface both use it, so they agree on the cone shape.
        /// </summary>
        public const float RoofApexFraction = 0.5f;

        /// <summary>
        /// Intersects the aim ray (<paramref name="origin"/>, unit <paramref name="direction"/>)
        /// with one structure's geometry. <paramref name="gridOrigin"/> is the ground
        /// cell (0,0) corner and <paramref name="width"/>/<paramref name="height"/> are the
        /// grid dimensions. Returns the world hit point and distance along the ray.
        /// </summary>
        public static bool Intersect(
            PieceSpec spec,
            Vector3 gridOrigin,
            float width,
            float height,
            Vector3 origin,
            Vector3 direction,
            out Vector3 hit,
            out float distance) {
            hit = Vector3.Zero;
            distance = 0f;
            // Kinds are accepted only from Wall through Roof in enum order. The direction is
            // normalized here, so the returned distance is in world units whatever length the
            // caller passed.
            if (spec == null || spec.Kind < PieceKind.Wall || spec.Kind > PieceKind.Roof ||
                !IsFinite(width) || !IsFinite(height) || width <= 0f || height <= 0f ||
                !IsFinite(gridOrigin) || !IsFinite(origin) || !TryNormalize(direction, out direction)) {
                return false;
            }

            // This is the cell's minimum corner: X and Z scale by width and Y by height. For
            // example, cell (2,1,-1) with width 4 and height 3 sits at gridOrigin + (8,3,-4).
            Vector3 center =
                gridOrigin + new Vector3(spec.Cell.X * width, spec.Cell.Y * height, spec.Cell.Z * width);
            // Rotation pivots about the vertical axis through the middle of the cell's footprint,
            // not its corner, so a turned piece stays inside its own cell.
            Vector3 rotationCenter = new Vector3(width * 0.5f, 0f, width * 0.5f);
            if (!IsFinite(center)) {
                return false;
            }
            // Folds any int rotation into 0..3. For example, -1 gives ((-1 % 4) + 4) % 4 = 3,
            // because the C# remainder keeps the sign of the dividend.
            int turns = ((spec.Rotation % 4) + 4) % 4;
            // The ray start is turned by the inverse rotation about the pivot, so the shape tests
            // below can use unrotated coordinates.
            Vector3 localOrigin = Rotate(origin - center - rotationCenter, -turns) + rotationCenter;
            // The direction is only rotated, never translated. Rotate only permutes and negates
            // components, so lengths are preserved and the local ray parameter equals the world
            // distance.
            Vector3 localDirection = Rotate(direction, -turns);
            if (!IsFinite(localOrigin)) {
                return false;
            }
            // Stays positive infinity until a cone face is hit; the other branches overwrite it
            // through Plane.
            float local = float.PositiveInfinity;

            if (spec.Kind == PieceKind.Wall) {
                // The wall is the local plane z = 0, and the hit must land within 0..width along X
                // and 0..height along Y.
                if (!Plane(localOrigin, localDirection, Vector3.UnitZ, out local)) { return false; }
                Vector3 point = localOrigin + localDirection * local;
                if (!Inside(point.X, width) || !Inside(point.Y, height)) { return false; }
            } else if (spec.Kind == PieceKind.Floor) {
                // The floor is the local plane y = 0 and spans 0..width in both X and Z.
                if (!Plane(localOrigin, localDirection, Vector3.UnitY, out local)) { return false; }
                Vector3 point = localOrigin + localDirection * local;
                if (!Inside(point.X, width) || !Inside(point.Z, width)) { return false; }
            } else if (spec.Kind == PieceKind.Ramp) {
                Vector3 normal;
                // The normal (0, width, -height) gives the plane width*y = height*z, which rises
                // from y = 0 at z = 0 to y = height at z = width. For width 4 and height 3, the
                // point (x, 1.5, 2) lies on it. Only X and Z are bounds-checked.
                TryNormalize(new Vector3(0f, width, -height), out normal);
                if (!Plane(localOrigin, localDirection, normal, out local)) { return false; }
                Vector3 point = localOrigin + localDirection * local;
                if (!Inside(point.X, width) || !Inside(point.Z, width)) { return false; }
            } else {
                // Base corners a, b, c and d run around the square footprint at y = 0. Each
                // consecutive pair forms one side face with the apex; the base itself is not
                // tested.
                Vector3 a = Vector3.Zero;
                Vector3 b = new Vector3(width, 0f, 0f);
                Vector3 c = new Vector3(width, 0f, width);
                Vector3 d = new Vector3(0f, 0f, width);
                Vector3 apex = new Vector3(
                    width * RoofApexFraction,
                    height * RoofApexFraction,
                    width * RoofApexFraction);
                TakeTriangle(localOrigin, localDirection, a, b, apex, ref local);
                TakeTriangle(localOrigin, localDirection, b, c, apex, ref local);
                TakeTriangle(localOrigin, localDirection, c, d, apex, ref local);
                TakeTriangle(localOrigin, localDirection, d, a, apex, ref local);
                // Infinity here means no face was hit.
                if (!IsFinite(local)) { return false; }
            }

            // The world hit reuses the original origin and normalized direction with the local
            // distance. This holds because the change of frame is a rigid motion.
            Vector3 worldHit = origin + direction * local;
            // Rejects hits whose coordinates overflow float even though the distance itself fit.
            if (!IsFinite(worldHit) || !IsFinite(local)) { return false; }
            distance = local;
            hit = worldHit;
            return true;
        }

        public static bool ContainsSurface(
            PieceSpec spec, Vector3 gridOrigin, float width, float height,
            Vector3 point, float tolerance = 0.06f) {
            // A negative or non-finite tolerance is rejected before any distance work. With the
            // default of 0.06, a point 0.05 from the surface counts and one 0.07 away does not.
            return IsFinite(tolerance) && tolerance >= 0f &&
                DistanceToSurface(spec, gridOrigin, width, height, point) <= tolerance;
        }

        public static float DistanceToSurface(
            PieceSpec spec, Vector3 gridOrigin, float width, float height, Vector3 point) {
            // Same validation and frame change as Intersect, but every failure reports positive
            // infinity, so a tolerance comparison treats the point as off the surface.
            if (spec == null || spec.Kind < PieceKind.Wall || spec.Kind > PieceKind.Roof ||
                !IsFinite(gridOrigin) || !IsFinite(point) || !IsFinite(width) || !IsFinite(height) || width <= 0f || height <= 0f) {
                return float.PositiveInfinity;
            }
            Vector3 center =
                gridOrigin + new Vector3(spec.Cell.X * width, spec.Cell.Y * height, spec.Cell.Z * width);
            Vector3 rotationCenter = new Vector3(width * 0.5f, 0f, width * 0.5f);
            if (!IsFinite(center)) {
                return float.PositiveInfinity;
            }
            // Applies the same inverse quarter-turn about the footprint center as Intersect, here
            // to a single point.
            Vector3 query = Rotate(point - center - rotationCenter,
                -(((spec.Rotation % 4) + 4) % 4)) + rotationCenter;
            if (!IsFinite(query)) {
                return float.PositiveInfinity;
            }
            // Wall, floor and ramp are quads a-b-c-d split along the a–c diagonal into two
            // triangles. The cone returns early with its four side faces instead.
            Vector3 a = Vector3.Zero;
            Vector3 b = new Vector3(width, 0f, 0f);
            Vector3 c;
            Vector3 d;
            if (spec.Kind == PieceKind.Wall) {
                c = new Vector3(width, height, 0f);
                d = new Vector3(0f, height, 0f);
            } else if (spec.Kind == PieceKind.Floor) {
                c = new Vector3(width, 0f, width);
                d = new Vector3(0f, 0f, width);
            } else if (spec.Kind == PieceKind.Ramp) {
                // This quad matches the plane Intersect uses for ramps: its top edge at z = width
                // sits at y = height.
                c = new Vector3(width, height, width);
                d = new Vector3(0f, height, width);
            } else {
                c = new Vector3(width, 0f, width);
                d = new Vector3(0f, 0f, width);
                Vector3 apex = new Vector3(
                    width * RoofApexFraction,
                    height * RoofApexFraction,
                    width * RoofApexFraction);
                // Minimum over the four side faces; for width 4 and height 4 the apex is (2,2,2).
                return Math.Min(Math.Min(TriangleDistance(query, a, b, apex), TriangleDistance(query, b, c, apex)), Math.Min(TriangleDistance(query, c, d, apex), TriangleDistance(query, d, a, apex)));
            }
            // Example: for a floor cell at the grid origin with width 4, the query (1,3,1)
            // projects to (1,0,1) on the shared diagonal. Both triangles give 3, so the result is
            // 3.
            return Math.Min(TriangleDistance(query, a, b, c), TriangleDistance(query, a, c, d));
        }

        /// <summary>
        /// Returns the Euclidean distance from p to the closest point of triangle abc, testing
        /// vertex, edge and face regions in turn. Non-finite input, or a face case whose weights
        /// cannot be formed, gives positive infinity.
        /// </summary>
        public static float TriangleDistance(Vector3 p, Vector3 a, Vector3 b, Vector3 c) {
            if (!IsFinite(p) || !IsFinite(a) || !IsFinite(b) || !IsFinite(c)) {
                return float.PositiveInfinity;
            }

            Vector3 ab = b - a, ac = c - a, ap = p - a;
            if (!IsFinite(ab) || !IsFinite(ac) || !IsFinite(ap)) {
                return float.PositiveInfinity;
            }
            // Cross product in double; its squared length crossLengthSq is four times the squared
            // triangle area.
            double cx = ((double)ab.Y * ac.Z - (double)ab.Z * ac.Y);
            double cy = ((double)ab.Z * ac.X - (double)ab.X * ac.Z);
            double cz = ((double)ab.X * ac.Y - (double)ab.Y * ac.X);
            double crossLengthSq = cx * cx + cy * cy + cz * cz;

            // Degenerate (sliver) triangle: distance is min of three edge segments.
            double abDot = Dot(ab, ab), acDot = Dot(ac, ac);
            // Since |ab × ac|² = |ab|²|ac|²sin²θ, the triangle is treated as flat when the sine of
            // its angle at a is at most 1e-12. The floor of 1e-40 keeps the limit positive when an
            // edge has zero length.
            double sliverLimit = 1e-24 * Math.Max(abDot * acDot, 1e-40);
            if (crossLengthSq <= sliverLimit) {
                return Math.Min(SegmentDistance(p, a, b),
                         Math.Min(SegmentDistance(p, b, c), SegmentDistance(p, c, a)));
            }

            // abAp and acAp project p onto the two edges leaving a. If both are non-positive, p
            // lies behind a on both edges and a is nearest.
            double abAp = Dot(ab, ap), acAp = Dot(ac, ap);

            // Vertex and edge regions: the nearest point is a corner or lies on an edge.
            if (abAp <= 0d && acAp <= 0d) return Length(ap);

            Vector3 bp = p - b;
            double abBp = Dot(ab, bp), acBp = Dot(ac, bp);
            // Here p lies past b along ab and no further along ac than along ab, so b is nearest.
            if (abBp >= 0d && acBp <= abBp) return Length(bp);

            // vc is a scaled barycentric weight of c. When it is non-positive and p projects
            // between a and b, the nearest point is on edge ab at parameter t; for example, abAp =
            // 2 and abBp = -6 give t = 2 / 8 = 0.25.
            double vc = abAp * acBp - abBp * acAp;
            if (vc <= 0d && abAp >= 0d && abBp <= 0d) {
                float t = (float)(abAp / (abAp - abBp));
                return Length(p - (a + ab * t));
            }

            Vector3 cp = p - c;
            double abCp = Dot(ab, cp), acCp = Dot(ac, cp);
            // Mirror of the b test, for vertex c.
            if (acCp >= 0d && abCp <= acCp) return Length(cp);

            // vb plays the role of vc, for edge ac.
            double vb = abCp * acAp - abAp * acCp;
            if (vb <= 0d && acAp >= 0d && acCp <= 0d) {
                float t = (float)(acAp / (acAp - acCp));
                return Length(p - (a + ac * t));
            }

            double va = abBp * acCp - abCp * acBp;
            // The remaining edge is bc, with t running from b toward c.
            if (va <= 0d && (acBp - abBp) >= 0d && (abCp - acCp) >= 0d) {
                float t = (float)((acBp - abBp) / ((acBp - abBp) + (abCp - acCp)));
                return Length(p - (b + (c - b) * t));
            }

            // Face region: point projects inside the triangle.
            double denom = va + vb + vc;
            // A non-positive or NaN sum makes the barycentric division meaningless, so the face
            // case returns infinity.
            if (denom <= 0d || double.IsNaN(denom)) return float.PositiveInfinity;
            // vN and wN are the weights of b and c for the projection of p onto the triangle's
            // plane.
            float vN = (float)(vb / denom);
            float wN = (float)(vc / denom);
            Vector3 on = a + ab * vN + ac * wN;
            return Length(p - on);
        }

        private static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b) {
            Vector3 ab = b - a;
            // A zero-length segment collapses to its start point.
            double denom = Dot(ab, ab);
            if (denom <= 0d) {
                return Length(p - a);
            }
            // The projection parameter is clamped to 0..1 so the nearest point stays on the
            // segment.
            float t = (float)Math.Max(0d, Math.Min(1d, Dot(p - a, ab) / denom));
            return Length(p - (a + ab * t));
        }

        private static float Length(Vector3 v) {
            // The squares are summed in double, so large components do not overflow float before
            // the square root.
            return IsFinite(v) ? (float)Math.Sqrt(Dot(v, v)) : float.PositiveInfinity;
        }

        private static bool Plane(Vector3 origin, Vector3 direction, Vector3 normal, out float distance) {
            distance = 0f;
            // The plane passes through the local origin. Both vectors are unit length here, so
            // denom is the cosine of the angle between ray and normal, and rays more nearly
            // parallel than 1e-7 count as misses.
            double denom = Dot(direction, normal);
            if (Math.Abs(denom) < 1e-7) {
                return false;
            }
            // Solves dot(origin + t*direction, normal) = 0 for t. Hits behind the ray start, NaN
            // results and distances beyond float range are rejected.
            double t = -Dot(origin, normal) / denom;
            if (t < 0d || double.IsNaN(t) || t > float.MaxValue) {
                return false;
            }
            distance = (float)t;
            return true;
        }

        // Moller-Trumbore over one roof triangle, keeping the nearest non-negative hit.
        private static void TakeTriangle(
            Vector3 origin, Vector3 direction,
            Vector3 a, Vector3 b, Vector3 c, ref float nearest) {
            double ab1 = b.X - a.X, ab2 = b.Y - a.Y, ab3 = b.Z - a.Z;
            double ac1 = c.X - a.X, ac2 = c.Y - a.Y, ac3 = c.Z - a.Z;
            double p1 = direction.Y * ac3 - direction.Z * ac2;
            double p2 = direction.Z * ac1 - direction.X * ac3;
            double p3 = direction.X * ac2 - direction.Y * ac1;
            double det = ab1 * p1 + ab2 * p2 + ab3 * p3;
            double scale = Math.Sqrt((ab1 * ab1 + ab2 * ab2 + ab3 * ab3) *
                                     (ac1 * ac1 + ac2 * ac2 + ac3 * ac3));
            // The determinant is compared relative to |ab|·|ac|, so the parallel-ray cutoff does
            // not depend on the triangle's size. A zero-length edge returns without a hit.
            if (scale == 0d || Math.Abs(det) < 1e-7 * scale) { return; }
            double tx = origin.X - a.X, ty = origin.Y - a.Y, tz = origin.Z - a.Z;
            double u = (tx * p1 + ty * p2 + tz * p3) / det;
            // u and v are barycentric coordinates. The 1e-6 slack keeps hits on an edge shared by
            // two faces from slipping between them.
            if (u < -1e-6 || u > 1.000001) { return; }
            double qx = ty * ab3 - tz * ab2;
            double qy = tz * ab1 - tx * ab3;
            double qz = tx * ab2 - ty * ab1;
            double v = (direction.X * qx + direction.Y * qy + direction.Z * qz) / det;
            if (v < -1e-6 || u + v > 1.000001) { return; }
            double t = (ac1 * qx + ac2 * qy + ac3 * qz) / det;
            // Only a nearer, non-negative hit replaces nearest, so calling this for each face
            // leaves the closest one.
            if (t >= 0d && t < nearest && t <= float.MaxValue) { nearest = (float)t; }
        }

        private static bool Inside(float value, float extent) {
            return IsFinite(value) && value >= -EdgeTolerance && value <= extent + EdgeTolerance;
        }

        private static double Dot(Vector3 a, Vector3 b) {
            return (double)a.X * b.X + (double)a.Y * b.Y + (double)a.Z * b.Z;
        }

        private static Vector3 Rotate(Vector3 value, int turns) {
            // These are quarter turns about +Y. A value of 1 maps (x, y, z) to (z, y, -x), e.g.
            // (1,0,0) to (0,0,-1); 3 is its inverse, and Y never changes.
            switch (((turns % 4) + 4) % 4) {
                case 1: return new Vector3(value.Z, value.Y, -value.X);
                case 2: return new Vector3(-value.X, value.Y, -value.Z);
                case 3: return new Vector3(-value.Z, value.Y, value.X);
                default: return value;
            }
        }

        private static bool TryNormalize(Vector3 value, out Vector3 normal) {
            normal = Vector3.Zero;
            if (!IsFinite(value)) { return false; }
            // Dividing by the largest absolute component before Length keeps the squared sum from
            // overflowing or underflowing float. A vector whose largest component is below 1e-10
            // counts as zero.
            float scale = Math.Max(Math.Abs(value.X), Math.Max(Math.Abs(value.Y), Math.Abs(value.Z)));
            if (scale < 1e-10f) { return false; }
            value /= scale;
            normal = value / value.Length();
            return IsFinite(normal);
        }
        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool IsFinite(Vector3 value) { return IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z); }
    }
}
