// Stand-in for the game engine's collision geometry (UnityEngine): world shapes (oriented box, sphere, capsule, triangle mesh) with ray casts, overlaps and penetration; see README.
using System;

namespace UnityEngine
{
    internal struct PhysicsShape
    {
        public enum Kind { Box, Sphere, Capsule }
        public Kind kind;
        public Vector3 center;          // box centre / sphere centre
        public Quaternion rotation;     // box orientation
        public Vector3 half;            // box half extents
        public Vector3 p0, p1;          // capsule core segment (sphere: p0 == p1 == center)
        public float radius;
        // Optional exact surface for ray casts (mesh colliders): mesh-space triangles and the mesh's matrices.
        public Vector3[] verts;
        public int[] tris;
        public Matrix4x4 toWorld, toLocal;
        public bool convex;
        bool IsMesh => verts != null && tris != null;

        public static PhysicsShape Box(Vector3 c, Quaternion r, Vector3 h) => new() { kind = Kind.Box, center = c, rotation = r, half = Abs(h), p0 = c, p1 = c };
        public static PhysicsShape Sphere(Vector3 c, float r) => new() { kind = Kind.Sphere, center = c, rotation = Quaternion.identity, p0 = c, p1 = c, radius = Math.Abs(r) };
        public static PhysicsShape Capsule(Vector3 a, Vector3 b, float r) => new() { kind = Kind.Capsule, center = (a + b) * 0.5f, rotation = Quaternion.identity, p0 = a, p1 = b, radius = Math.Abs(r) };
        static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        public Bounds Aabb
        {
            get
            {
                if (kind == Kind.Box)
                {
                    Matrix4x4 m = Matrix4x4.Rotate(rotation);
                    Vector3 e = new(
                        Math.Abs(m.m00) * half.x + Math.Abs(m.m01) * half.y + Math.Abs(m.m02) * half.z,
                        Math.Abs(m.m10) * half.x + Math.Abs(m.m11) * half.y + Math.Abs(m.m12) * half.z,
                        Math.Abs(m.m20) * half.x + Math.Abs(m.m21) * half.y + Math.Abs(m.m22) * half.z);
                    return new Bounds(center, e * 2f);
                }
                var b = new Bounds(p0, Vector3.zero);
                b.Encapsulate(p1);
                b.Expand(radius * 2f);
                return b;
            }
        }

        // ---- points ------------------------------------------------------------------------------
        Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(rotation) * (p - center);
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (IsMesh) return MeshClosestPoint(p);
            if (kind == Kind.Box)
            {
                Vector3 l = ToLocal(p);
                Vector3 c = new(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
                return center + rotation * c;
            }
            Vector3 s = ClosestOnSegment(p0, p1, p);
            Vector3 d = p - s;
            float m = d.magnitude;
            return m <= radius ? p : s + d / m * radius;
        }
        // Distance from p to the solid (0 inside).
        public float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;
        public bool Contains(Vector3 p)
        {
            if (kind == Kind.Box)
            {
                Vector3 l = ToLocal(p);
                return Math.Abs(l.x) <= half.x && Math.Abs(l.y) <= half.y && Math.Abs(l.z) <= half.z;
            }
            return (ClosestOnSegment(p0, p1, p) - p).sqrMagnitude <= radius * radius;
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            if (l < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }
        // Point of segment a-b closest to a box (distance along a segment to a convex solid is convex).
        Vector3 SegmentPointNearestBox(Vector3 a, Vector3 b)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(Vector3.LerpUnclamped(a, b, m1)) <= Distance(Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
            }
            return Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f);
        }

        // ---- casts -----------------------------------------------------------------------------
        // Ray along unit direction d; shapes that already contain the origin are not hit (mesh surfaces are).
        public bool Cast(Vector3 o, Vector3 d, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (verts != null && tris != null) return CastMesh(o, d, maxDistance, out hit);
            float t; Vector3 n;
            if (Contains(o)) return false;
            if (kind == Kind.Box) { if (!RayBox(o, d, half, out t, out n)) return false; }
            else if (!RayCapsule(o, d, p0, p1, radius, out t, out n)) return false;
            if (t > maxDistance) return false;
            hit.m_Point = o + d * t;
            hit.m_Normal = n;
            hit.m_Distance = t;
            return true;
        }

        bool RayBox(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 normal)
        {
            Quaternion inv = Quaternion.Inverse(rotation);
            Vector3 lo = inv * (o - center), ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            t = 0f; normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ld[i]) < 1e-12f)
                {
                    if (lo[i] < -h[i] || lo[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmax < 0f || axis < 0 || tmin < 0f) return false;
            t = tmin;
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            normal = rotation * ln;
            return true;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            t = 0f;
            if (cc > 0f && b > 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) t = 0f;
            return true;
        }

        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = Vector3.zero;
            bool any = false;
            Vector3 ab = b - a;
            float abLen = ab.magnitude;
            if (abLen > 1e-6f)
            {
                // Infinite cylinder around the axis, clipped to the segment.
                Vector3 axis = ab / abLen;
                Vector3 ao = o - a;
                Vector3 dp = d - axis * Vector3.Dot(d, axis), op = ao - axis * Vector3.Dot(ao, axis);
                float A = Vector3.Dot(dp, dp), B = 2f * Vector3.Dot(dp, op), C = Vector3.Dot(op, op) - r * r;
                float disc = B * B - 4f * A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float tc = (-B - (float)Math.Sqrt(disc)) / (2f * A);
                    if (tc >= 0f)
                    {
                        float along = Vector3.Dot(ao + d * tc, axis);
                        if (along >= 0f && along <= abLen) { t = tc; any = true; }
                    }
                }
            }
            foreach (var c in new[] { a, b })
                if (RaySphere(o, d, c, r, out float ts) && ts < t) { t = ts; any = true; }
            if (!any) return false;
            Vector3 p = o + d * t;
            normal = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }

        bool CastMesh(Vector3 wo, Vector3 wd, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // Broad test against the mesh bounds box first.
            if (!Contains(wo) && (!RayBox(wo, wd, half, out float tb, out _) || tb > maxDistance)) return false;
            // In mesh space the ray keeps its world parameter: point = o + t * d.
            Vector3 o = toLocal.MultiplyPoint3x4(wo), d = toLocal.MultiplyVector(wd);
            Matrix4x4 normalMatrix = toLocal.transpose;
            float best = float.PositiveInfinity;
            bool backfaces = Physics.queriesHitBackfaces;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = verts[tris[i]], b = verts[tris[i + 1]], c = verts[tris[i + 2]];
                Vector3 e1 = b - a, e2 = c - a;
                // Clockwise winding faces the viewer (left-handed); the outward normal is e1 x e2.
                Vector3 n = normalMatrix.MultiplyVector(Vector3.Cross(e1, e2));
                float facing = Vector3.Dot(n, wd);
                if (facing >= 0f && !backfaces) continue;
                Vector3 pv = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, pv);
                if (Math.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 tv = o - a;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(tv, e1);
                float v = Vector3.Dot(d, qv) * inv;
                if (v < 0f || u + v > 1f) continue;
                float t = Vector3.Dot(e2, qv) * inv;
                if (t < 0f || t > maxDistance || t >= best) continue;
                best = t;
                hit.m_Distance = t;
                hit.m_Point = wo + wd * t;
                hit.m_Normal = (facing < 0f ? n : -n).normalized;
                hit.m_Barycentric = new Vector3(1f - u - v, u, v);
                // The triangle index is set only for mesh hits; primitive hits from Cast leave it
                // at 0. Unity reports -1 as the triangle index of a hit on a non-mesh collider.
                hit.m_TriangleIndex = i / 3;
            }
            return best < float.PositiveInfinity;
        }

        PhysicsShape Moved(Vector3 v) { var m = this; m.center += v; m.p0 += v; m.p1 += v; return m; }

        // Sweeps query along unit d: a target overlapping at the start is hit at distance 0 (point zero, normal -d);
        // otherwise the first touching distance is found by steps no longer than the query's thickness, then bisection.
        public static bool Sweep(PhysicsShape q, Vector3 d, float maxDistance, PhysicsShape s, out RaycastHit hit)
        {
            hit = default;
            if (Overlap(q, s)) { hit.m_Normal = -d; return true; }
            float thick = q.kind == Kind.Box
                ? 2f * (Math.Abs(Vector3.Dot(q.rotation * Vector3.right, d)) * q.half.x + Math.Abs(Vector3.Dot(q.rotation * Vector3.up, d)) * q.half.y + Math.Abs(Vector3.Dot(q.rotation * Vector3.forward, d)) * q.half.z)
                : 2f * q.radius + Math.Abs(Vector3.Dot(q.p1 - q.p0, d));
            float step = Math.Max(thick * 0.9f, 1e-3f);
            // No need to go past the far side of the target's bounds.
            Bounds tb = s.Aabb, qb = q.Aabb;
            float reach = 0f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new(i % 2 == 0 ? tb.min.x : tb.max.x, (i / 2) % 2 == 0 ? tb.min.y : tb.max.y, i / 4 == 0 ? tb.min.z : tb.max.z);
                reach = Math.Max(reach, Vector3.Dot(corner - qb.center, d));
            }
            float limit = Math.Min(maxDistance, reach + qb.extents.magnitude);
            if (limit <= 0f) return false;
            float prev = 0f, t = 0f;
            bool found = false;
            while (t < limit)
            {
                t = Math.Min(limit, t + step);
                if (Overlap(q.Moved(d * t), s)) { found = true; break; }
                prev = t;
            }
            if (!found) return false;
            float lo = prev, hi = t;
            for (int i = 0; i < 24; i++) { float mid = (lo + hi) * 0.5f; if (Overlap(q.Moved(d * mid), s)) hi = mid; else lo = mid; }
            var at = q.Moved(d * hi);
            Vector3 p = s.ClosestPoint(at.kind == Kind.Box ? at.center : ClosestOnSegment(at.p0, at.p1, s.center));
            Vector3 n = (at.kind == Kind.Box ? at.ClosestPoint(p) : ClosestOnSegment(at.p0, at.p1, p)) - p;
            hit.m_Distance = hi;
            hit.m_Point = p;
            hit.m_Normal = n.sqrMagnitude > 1e-12f ? n.normalized : -d;
            return true;
        }

        // ---- overlap and penetration -----------------------------------------------------------
        public static bool Overlap(PhysicsShape a, PhysicsShape b)
        {
            if (!a.Aabb.Intersects(b.Aabb)) return false;
            if (a.IsMesh != b.IsMesh) return a.IsMesh ? MeshContact(b, a, out _, out _, false) : MeshContact(a, b, out _, out _, false);
            if (a.IsMesh) return MeshMesh(a, b, 0f, out _, out _);
            if (a.kind == Kind.Box && b.kind == Kind.Box) return Sat(a, b, out _, out _);
            if (a.kind != Kind.Box && b.kind != Kind.Box)
            {
                ClosestSegmentSegment(a.p0, a.p1, b.p0, b.p1, out var c1, out var c2);
                return (c1 - c2).magnitude <= a.radius + b.radius;
            }
            PhysicsShape box = a.kind == Kind.Box ? a : b, round = a.kind == Kind.Box ? b : a;
            return box.Distance(box.SegmentPointNearestBox(round.p0, round.p1)) <= round.radius;
        }

        // Direction to move a out of b and the depth; false when they only touch or are apart.
        public static bool Penetration(PhysicsShape a, PhysicsShape b, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (!a.Aabb.Intersects(b.Aabb)) return false;
            if (a.IsMesh != b.IsMesh)
            {
                if (b.IsMesh) return MeshContact(a, b, out direction, out distance, true) && distance > 0f;
                if (!MeshContact(b, a, out direction, out distance, true) || distance <= 0f) return false;
                direction = -direction;
                return true;
            }
            if (a.IsMesh) return MeshMesh(a, b, 0f, out direction, out distance) && distance > 0f;
            if (a.kind == Kind.Box && b.kind == Kind.Box)
            {
                if (!Sat(a, b, out direction, out distance)) return false;
                return distance > 0f;
            }
            if (a.kind != Kind.Box && b.kind != Kind.Box)
            {
                ClosestSegmentSegment(a.p0, a.p1, b.p0, b.p1, out var c1, out var c2);
                Vector3 dv = c1 - c2;
                float m = dv.magnitude, depth = a.radius + b.radius - m;
                if (depth <= 0f) return false;
                direction = m > 1e-6f ? dv / m : Vector3.up;
                distance = depth;
                return true;
            }
            if (a.kind == Kind.Box)
            {
                if (!RoundVsBox(b, a, out direction, out distance)) return false;
                direction = -direction;
                return true;
            }
            return RoundVsBox(a, b, out direction, out distance);
        }

        // ---- triangle meshes ------------------------------------------------------------------------
        // A mesh collider is its triangle surface; a convex one is also solid (inside all its face planes).
        void Triangle(int i, out Vector3 a, out Vector3 b, out Vector3 c)
        {
            a = toWorld.MultiplyPoint3x4(verts[tris[i]]);
            b = toWorld.MultiplyPoint3x4(verts[tris[i + 1]]);
            c = toWorld.MultiplyPoint3x4(verts[tris[i + 2]]);
        }
        // Outward normal of a world triangle (mirrored meshes keep their outside).
        Vector3 Outward(Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 n = Vector3.Cross(b - a, c - a).normalized;
            return toWorld.determinant < 0f ? -n : n;
        }
        // Signed distance of p to the convex hull's nearest face plane (negative inside) and that face's normal.
        bool InsideConvex(Vector3 p, out float exitDistance, out Vector3 exitNormal)
        {
            exitDistance = float.NegativeInfinity; exitNormal = Vector3.up;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Triangle(i, out var a, out var b, out var c);
                Vector3 n = Outward(a, b, c);
                if (n.sqrMagnitude < 0.5f) continue;
                float s = Vector3.Dot(p - a, n);
                if (s > 0f) return false;
                if (s > exitDistance) { exitDistance = s; exitNormal = n; }
            }
            return exitDistance > float.NegativeInfinity;
        }
        Vector3 MeshClosestPoint(Vector3 p)
        {
            if (convex && InsideConvex(p, out _, out _)) return p;
            Vector3 best = p; float bestD = float.PositiveInfinity;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Triangle(i, out var a, out var b, out var c);
                Vector3 q = ClosestOnTriangle(p, a, b, c);
                float d = (q - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = q; }
            }
            return best;
        }

        // Query shape q against mesh m: overlap, and when wanted the direction moving q out and the depth (deepest triangle).
        static bool MeshContact(PhysicsShape q, PhysicsShape m, out Vector3 direction, out float depth, bool wantDepth)
        {
            direction = Vector3.zero; depth = 0f;
            if (!Sat(q.kind == Kind.Box ? q : Box(q.Aabb.center, Quaternion.identity, q.Aabb.extents), m, out _, out _)) return false;
            Bounds qb = q.Aabb;
            bool any = false;
            for (int i = 0; i + 2 < m.tris.Length; i += 3)
            {
                m.Triangle(i, out var a, out var b, out var c);
                var tb = new Bounds(a, Vector3.zero); tb.Encapsulate(b); tb.Encapsulate(c);
                if (!tb.Intersects(qb)) continue;
                Vector3 n = m.Outward(a, b, c);
                if (n.sqrMagnitude < 0.5f) continue;
                float d; Vector3 dir;
                if (q.kind == Kind.Box)
                {
                    if (!BoxTriangle(q, a, b, c, n, out dir, out d)) continue;
                }
                else
                {
                    SegmentTriangle(q.p0, q.p1, a, b, c, out var sp, out var tp);
                    Vector3 dv = sp - tp;
                    float dist = dv.magnitude;
                    if (dist > q.radius) continue;
                    if (dist > 1e-6f) { dir = dv / dist; d = q.radius - dist; }
                    else
                    {
                        // The core crosses the triangle: push out along its normal past the deeper end.
                        dir = n;
                        float behind = Math.Max(0f, -Math.Min(Vector3.Dot(q.p0 - a, n), Vector3.Dot(q.p1 - a, n)));
                        d = q.radius + behind;
                    }
                }
                if (!wantDepth) return true;
                if (!any || d > depth) { depth = d; direction = dir; }
                any = true;
            }
            if (m.convex)
            {
                Vector3 core = q.kind == Kind.Box ? q.center : ClosestOnSegment(q.p0, q.p1, m.center);
                if (m.InsideConvex(core, out float exit, out var exitNormal))
                {
                    if (!wantDepth) return true;
                    float reach = q.kind == Kind.Box
                        ? Math.Abs(Vector3.Dot(q.rotation * Vector3.right, exitNormal)) * q.half.x + Math.Abs(Vector3.Dot(q.rotation * Vector3.up, exitNormal)) * q.half.y + Math.Abs(Vector3.Dot(q.rotation * Vector3.forward, exitNormal)) * q.half.z
                        : q.radius;
                    float d = reach - exit;
                    if (!any || d > depth) { depth = d; direction = exitNormal; }
                    any = true;
                }
            }
            return any;
        }

        // Two meshes touch when an edge of one comes within tolerance of a triangle of the other, or a vertex lies inside
        // the other when that one is convex. Depth comes from vertices inside a convex mesh; crossing edges alone give a
        // shallow contact along the crossed face's normal. Direction moves a away from b.
        internal static bool MeshMesh(PhysicsShape a, PhysicsShape b, float tolerance, out Vector3 direction, out float depth)
        {
            direction = Vector3.zero; depth = 0f;
            var ga = Box(a.center, a.rotation, a.half + Vector3.one * tolerance);
            if (!Sat(ga, b, out _, out _)) return false;
            bool any = false;
            float bestDepth = 0f; Vector3 bestDir = Vector3.zero;
            void Deep(float d, Vector3 dir) { if (!any || d > bestDepth) { bestDepth = d; bestDir = dir; } any = true; }
            // Vertices inside the other (convex) mesh.
            foreach (var (x, y, sign) in new[] { (a, b, -1f), (b, a, 1f) })
            {
                if (!y.convex) continue;
                Bounds yb = y.Aabb;
                foreach (var v in x.verts)
                {
                    Vector3 w = x.toWorld.MultiplyPoint3x4(v);
                    if (!yb.Contains(w)) continue;
                    if (y.InsideConvex(w, out float exit, out var n)) Deep(-exit, n * sign);
                }
            }
            // Edges of one crossing (or within tolerance of) triangles of the other.
            Bounds ab = a.Aabb, bb = b.Aabb;
            ab.Expand(tolerance * 2f); bb.Expand(tolerance * 2f);
            foreach (var (x, y, xb, sign) in new[] { (a, b, bb, 1f), (b, a, ab, -1f) })
            {
                for (int i = 0; i + 2 < x.tris.Length && !any; i += 3)
                {
                    x.Triangle(i, out var p, out var q, out var r);
                    var tb = new Bounds(p, Vector3.zero); tb.Encapsulate(q); tb.Encapsulate(r);
                    if (!tb.Intersects(xb)) continue;
                    for (int j = 0; j + 2 < y.tris.Length && !any; j += 3)
                    {
                        y.Triangle(j, out var a2, out var b2, out var c2);
                        var yb2 = new Bounds(a2, Vector3.zero); yb2.Encapsulate(b2); yb2.Encapsulate(c2);
                        yb2.Expand(tolerance * 2f);
                        if (!yb2.Intersects(tb)) continue;
                        foreach (var (e0, e1) in new[] { (p, q), (q, r), (r, p) })
                        {
                            SegmentTriangle(e0, e1, a2, b2, c2, out var s, out var t);
                            if ((s - t).sqrMagnitude > tolerance * tolerance) continue;
                            Deep(0.001f, y.Outward(a2, b2, c2) * sign);
                            break;
                        }
                    }
                }
            }
            depth = bestDepth; direction = bestDir;
            return any;
        }

        // Oriented box against a triangle (13 separating axes); direction moves the box off the triangle.
        static bool BoxTriangle(PhysicsShape box, Vector3 a, Vector3 b, Vector3 c, Vector3 n, out Vector3 direction, out float depth)
        {
            direction = n; depth = float.PositiveInfinity;
            Vector3[] B = { box.rotation * Vector3.right, box.rotation * Vector3.up, box.rotation * Vector3.forward };
            Vector3[] E = { b - a, c - b, a - c };
            Vector3 triCenter = (a + b + c) / 3f;
            float bestOverlap = float.PositiveInfinity; Vector3 bestAxis = n;
            bool Test(Vector3 L)
            {
                float len = L.magnitude;
                if (len < 1e-6f) return true;
                L /= len;
                float pa = Vector3.Dot(a, L), pb = Vector3.Dot(b, L), pc = Vector3.Dot(c, L);
                float tmin = Math.Min(pa, Math.Min(pb, pc)), tmax = Math.Max(pa, Math.Max(pb, pc));
                float r = Math.Abs(Vector3.Dot(B[0], L)) * box.half.x + Math.Abs(Vector3.Dot(B[1], L)) * box.half.y + Math.Abs(Vector3.Dot(B[2], L)) * box.half.z;
                float cpos = Vector3.Dot(box.center, L);
                float bmin = cpos - r, bmax = cpos + r;
                if (bmax < tmin || bmin > tmax) return false;
                // Overlap measured towards the side the box centre lies on.
                float overlap = cpos >= Vector3.Dot(triCenter, L) ? tmax - bmin : bmax - tmin;
                Vector3 axis = cpos >= Vector3.Dot(triCenter, L) ? L : -L;
                if (overlap < bestOverlap) { bestOverlap = overlap; bestAxis = axis; }
                return true;
            }
            if (!Test(n)) return false;
            for (int i = 0; i < 3; i++) if (!Test(B[i])) return false;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) if (!Test(Vector3.Cross(B[i], E[j]))) return false;
            direction = bestAxis; depth = bestOverlap;
            return true;
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }

        // Closest points between segment p0-p1 and triangle abc.
        static void SegmentTriangle(Vector3 p0, Vector3 p1, Vector3 a, Vector3 b, Vector3 c, out Vector3 onSegment, out Vector3 onTriangle)
        {
            Vector3 d = p1 - p0, e1 = b - a, e2 = c - a;
            Vector3 pv = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, pv);
            if (Math.Abs(det) > 1e-12f)
            {
                float inv = 1f / det;
                Vector3 tv = p0 - a;
                float u = Vector3.Dot(tv, pv) * inv;
                Vector3 qv = Vector3.Cross(tv, e1);
                float v = Vector3.Dot(d, qv) * inv, t = Vector3.Dot(e2, qv) * inv;
                if (u >= 0f && v >= 0f && u + v <= 1f && t >= 0f && t <= 1f) { onSegment = onTriangle = p0 + d * t; return; }
            }
            Vector3 bs = p0, bq = ClosestOnTriangle(p0, a, b, c);
            float best = (bs - bq).sqrMagnitude;
            void Consider(Vector3 s, Vector3 q) { float dd = (s - q).sqrMagnitude; if (dd < best) { best = dd; bs = s; bq = q; } }
            Consider(p1, ClosestOnTriangle(p1, a, b, c));
            ClosestSegmentSegment(p0, p1, a, b, out var s1, out var q1); Consider(s1, q1);
            ClosestSegmentSegment(p0, p1, b, c, out var s2, out var q2); Consider(s2, q2);
            ClosestSegmentSegment(p0, p1, c, a, out var s3, out var q3); Consider(s3, q3);
            onSegment = bs; onTriangle = bq;
        }

        // Sphere/capsule `round` against `box`: direction moves round out of box.
        static bool RoundVsBox(PhysicsShape round, PhysicsShape box, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            Vector3 p = box.SegmentPointNearestBox(round.p0, round.p1);
            Vector3 q = box.ClosestPoint(p);
            Vector3 dv = p - q;
            float m = dv.magnitude;
            if (m > 1e-6f)
            {
                float depth = round.radius - m;
                if (depth <= 0f) return false;
                direction = dv / m; distance = depth;
                return true;
            }
            // Core point inside the box: leave through the nearest face.
            Vector3 l = box.ToLocal(p);
            float best = float.PositiveInfinity; int axis = 0; float sign = 1f;
            for (int i = 0; i < 3; i++)
            {
                float gap = box.half[i] - Math.Abs(l[i]);
                if (gap < best) { best = gap; axis = i; sign = l[i] >= 0f ? 1f : -1f; }
            }
            Vector3 ln = Vector3.zero; ln[axis] = sign;
            direction = box.rotation * ln;
            distance = best + round.radius;
            return true;
        }

        // Separating-axis test of two oriented boxes; returns the axis of least overlap (pointing from b to a).
        static bool Sat(PhysicsShape a, PhysicsShape b, out Vector3 axisOut, out float depthOut)
        {
            axisOut = Vector3.zero; depthOut = 0f;
            Vector3[] A = { a.rotation * Vector3.right, a.rotation * Vector3.up, a.rotation * Vector3.forward };
            Vector3[] B = { b.rotation * Vector3.right, b.rotation * Vector3.up, b.rotation * Vector3.forward };
            Vector3 T = a.center - b.center;
            float best = float.PositiveInfinity;
            Vector3 bestAxis = Vector3.up;
            bool Test(Vector3 L)
            {
                float len = L.magnitude;
                if (len < 1e-6f) return true;
                L /= len;
                float ra = Math.Abs(Vector3.Dot(A[0], L)) * a.half.x + Math.Abs(Vector3.Dot(A[1], L)) * a.half.y + Math.Abs(Vector3.Dot(A[2], L)) * a.half.z;
                float rb = Math.Abs(Vector3.Dot(B[0], L)) * b.half.x + Math.Abs(Vector3.Dot(B[1], L)) * b.half.y + Math.Abs(Vector3.Dot(B[2], L)) * b.half.z;
                float dist = Vector3.Dot(T, L);
                float overlap = ra + rb - Math.Abs(dist);
                if (overlap < 0f) return false;
                if (overlap < best) { best = overlap; bestAxis = dist < 0f ? -L : L; }
                return true;
            }
            for (int i = 0; i < 3; i++) if (!Test(A[i])) return false;
            for (int i = 0; i < 3; i++) if (!Test(B[i])) return false;
            for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) if (!Test(Vector3.Cross(A[i], B[j]))) return false;
            axisOut = bestAxis; depthOut = best;
            return true;
        }
    }
}
