using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    public static partial class PlacementFootAssist
    {
        /// <summary>
        /// World box of a body shape at the pose physics holds (see PhysicsPose), which can differ
        /// from the transform before a sync. Boxes, spheres and capsules are bounded exactly; any
        /// other collider uses its own bounds.
        /// </summary>
        private static Bounds BodyBounds(in BodyShape shape)
        {
            switch (shape.Collider)
            {
                case BoxCollider box:
                    {
                        // Each world extent is the sum of the three rotated, scaled half axes.
                        var x = shape.Matrix.MultiplyVector(Vector3.right * box.size.x * .5f);
                        var y = shape.Matrix.MultiplyVector(Vector3.up * box.size.y * .5f);
                        var z = shape.Matrix.MultiplyVector(Vector3.forward * box.size.z * .5f);
                        return new Bounds(shape.Matrix.MultiplyPoint3x4(box.center),
                            2f * (Abs(x) + Abs(y) + Abs(z)));
                    }
                case SphereCollider sphere:
                    return new Bounds(shape.Matrix.MultiplyPoint3x4(sphere.center),
                        Vector3.one * (2f * SphereRadius(shape, sphere)));
                case CapsuleCollider capsule:
                    {
                        Capsule(shape, capsule, out var top, out var bottom, out var radius);
                        var bounds = new Bounds(top, Vector3.zero);
                        bounds.Encapsulate(bottom);
                        // Expand grows the size, so twice the radius pads each side by one radius.
                        bounds.Expand(2f * radius);
                        return bounds;
                    }
                default:
                    return shape.Collider.bounds;
            }
        }

        /// <summary>
        /// The same test as ValidPose(Transform), on the physics pose the shape was captured at.
        /// </summary>
        private static bool ValidPose(in BodyShape shape)
            => Finite(shape.Position)
                && Finite(shape.Scale)
                && shape.Scale.x > 0.0001f
                && shape.Scale.y > 0.0001f
                && shape.Scale.z > 0.0001f
                && Finite(shape.Rotation.x)
                && Finite(shape.Rotation.y)
                && Finite(shape.Rotation.z)
                && Finite(shape.Rotation.w);

        /// <summary>
        /// Broad test of the shape, moved by offset, against the source's world box. Bounds that
        /// only touch count, so face-to-face contact reaches the exact test.
        /// </summary>
        private static bool OverlapsBounds(in BodyShape shape, Vector3 offset, SourceShape source)
        {
            var bounds = shape.Bounds;
            bounds.center += offset;
            return bounds.Intersects(source.Bounds);
        }

        /// <summary>
        /// Casts the primitive straight up by distance from its physics pose, through every layer
        /// and without triggers. Colliders that already overlap the start come back with distance
        /// 0. Other shapes cast nothing.
        /// </summary>
        private static IEnumerable<RaycastHit> Sweep(in BodyShape shape, float distance)
        {
            switch (shape.Collider)
            {
                case BoxCollider box:
                    return Physics.BoxCastAll(shape.Matrix.MultiplyPoint3x4(box.center),
                        Vector3.Scale(box.size * .5f, Abs(shape.Scale)), Vector3.up, shape.Rotation,
                        distance, Physics.AllLayers, QueryTriggerInteraction.Ignore);
                case SphereCollider sphere:
                    return Physics.SphereCastAll(shape.Matrix.MultiplyPoint3x4(sphere.center),
                        SphereRadius(shape, sphere), Vector3.up, distance, Physics.AllLayers,
                        QueryTriggerInteraction.Ignore);
                case CapsuleCollider capsule:
                    Capsule(shape, capsule, out var top, out var bottom, out var radius);
                    return Physics.CapsuleCastAll(top, bottom, radius, Vector3.up, distance,
                        Physics.AllLayers, QueryTriggerInteraction.Ignore);
                default:
                    return Array.Empty<RaycastHit>();
            }
        }

        /// <summary>
        /// A pure cone rises from its cell edges to an apex at the cell centre, RoofApexFraction of
        /// a level up. A hip or torso lying between the cone's base and its slope after the lift is
        /// under the cone, where a foot lift cannot free it. The slope is taken at the trunk's
        /// footprint point nearest the apex, where it is highest.
        /// </summary>
        private static bool HasPlayerUnderSlope(
            List<BodyShape> body,
            Vector3 position,
            float lift)
        {
            var half = PeakFortnite.Core.PlacementMath.CellSize * .5f;
            var apex = PeakFortnite.Core.PlacementMath.WallHeight
                * PeakFortnite.Core.BuildAimGeometry.RoofApexFraction;
            var center = position + new Vector3(half, 0f, half);
            foreach (var shape in body)
            {
                if (!shape.Trunk) continue;
                var bounds = shape.Bounds;
                if (bounds.max.y + lift <= position.y) continue;
                var x = Mathf.Clamp(center.x, bounds.min.x, bounds.max.x) - center.x;
                var z = Mathf.Clamp(center.z, bounds.min.z, bounds.max.z) - center.z;
                // Distance from the apex in the square footprint; at half a cell the slope meets
                // the base.
                var reach = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
                if (reach >= half) continue;
                if (bounds.min.y + lift < position.y + apex * (1f - reach / half))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when the shape's centre, moved by offset, lies inside the closed source mesh: a
        /// ray from it crosses the mesh an odd number of times. The ray is tilted slightly off the
        /// axes so it does not run along the grid-aligned edges of the source models.
        /// </summary>
        private static bool EnclosedCenter(in BodyShape body, Vector3 offset, SourceShape source)
        {
            var point = body.Bounds.center + offset;
            if (!source.Bounds.Contains(point)) return false;
            var direction = new Vector3(0.0137f, 1f, 0.0291f).normalized;
            var vertices = source.WorldVertices;
            var triangles = source.Triangles;
            var crossings = 0;
            for (var i = 0; i + 2 < triangles.Length; i += 3)
                if (Crosses(point, direction, vertices[triangles[i]],
                    vertices[triangles[i + 1]], vertices[triangles[i + 2]]))
                    crossings++;
            return (crossings & 1) == 1;
        }

        /// <summary>
        /// True when point lies strictly inside the primitive moved by offset; points on its
        /// surface do not count. Other shapes contain nothing.
        /// </summary>
        private static bool StrictlyInside(in BodyShape body, Vector3 offset, Vector3 point)
        {
            point -= offset;
            switch (body.Collider)
            {
                case BoxCollider box:
                    {
                        var local = body.Matrix.inverse.MultiplyPoint3x4(point) - box.center;
                        var extents = box.size * .5f;
                        return Mathf.Abs(local.x) < extents.x
                            && Mathf.Abs(local.y) < extents.y
                            && Mathf.Abs(local.z) < extents.z;
                    }
                case SphereCollider sphere:
                    {
                        var radius = SphereRadius(body, sphere);
                        return (point - body.Matrix.MultiplyPoint3x4(sphere.center)).sqrMagnitude
                            < radius * radius;
                    }
                case CapsuleCollider capsule:
                    {
                        Capsule(body, capsule, out var top, out var bottom, out var radius);
                        var segment = top - bottom;
                        var length = segment.sqrMagnitude;
                        var t = length > 0f
                            ? Mathf.Clamp01(Vector3.Dot(point - bottom, segment) / length)
                            : 0f;
                        return (point - (bottom + segment * t)).sqrMagnitude < radius * radius;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// A sphere grows with the largest axis of its scale.
        /// </summary>
        private static float SphereRadius(in BodyShape shape, SphereCollider sphere)
        {
            var scale = Abs(shape.Scale);
            return sphere.radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
        }

        /// <summary>
        /// End points of a capsule's inner segment and its radius in world space: the radius grows
        /// with the larger of the two cross axes, the height with its own axis, and the segment
        /// never becomes negative.
        /// </summary>
        private static void Capsule(
            in BodyShape shape,
            CapsuleCollider capsule,
            out Vector3 top,
            out Vector3 bottom,
            out float radius)
        {
            var scale = Abs(shape.Scale);
            Vector3 axis;
            float along;
            if (capsule.direction == 0)
            {
                axis = Vector3.right; along = scale.x;
                radius = capsule.radius * Mathf.Max(scale.y, scale.z);
            }
            else if (capsule.direction == 2)
            {
                axis = Vector3.forward; along = scale.z;
                radius = capsule.radius * Mathf.Max(scale.x, scale.y);
            }
            else
            {
                axis = Vector3.up; along = scale.y;
                radius = capsule.radius * Mathf.Max(scale.x, scale.z);
            }
            var half = Mathf.Max(0f, capsule.height * along * .5f - radius);
            var center = shape.Matrix.MultiplyPoint3x4(capsule.center);
            var direction = shape.Rotation * axis;
            top = center + direction * half;
            bottom = center - direction * half;
        }

        /// <summary>
        /// Möller–Trumbore test of a ray against one triangle, counting only hits ahead of the
        /// origin; triangles edge-on to the ray are skipped.
        /// </summary>
        private static bool Crosses(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c)
        {
            var edge1 = b - a;
            var edge2 = c - a;
            var p = Vector3.Cross(direction, edge2);
            var determinant = Vector3.Dot(edge1, p);
            if (Mathf.Abs(determinant) < 1e-9f) return false;
            var inverse = 1f / determinant;
            var t = origin - a;
            var u = Vector3.Dot(t, p) * inverse;
            if (u < 0f || u > 1f) return false;
            var q = Vector3.Cross(t, edge1);
            var v = Vector3.Dot(direction, q) * inverse;
            if (v < 0f || u + v > 1f) return false;
            return Vector3.Dot(edge2, q) * inverse > 0f;
        }
    }
}
