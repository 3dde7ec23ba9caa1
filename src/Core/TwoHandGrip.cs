/*
 * Finds an origin point, scaling down if needed, so that each grip offset, scaled and added to the
 * origin, lies within its arm's reach of its shoulder. Each hand therefore allows origins inside a
 * sphere of radius reach centred on shoulder - grip*scale. The solver tries the desired point
 * first, then its projection onto each sphere, and last the nearest point on the circle where the
 * two spheres meet.
 */
using System;
using System.Numerics;

namespace PeakFortnite.Core;

public static class TwoHandGrip
{
    public static bool Solve(Vector3 desired, Vector3 leftShoulder, Vector3 rightShoulder, Vector3 leftGrip,
        Vector3 rightGrip, float leftReach, float rightReach, float requestedScale, out Vector3 origin, out float scale)
    {
        Vector3 CenterLeft(float s) => leftShoulder - leftGrip * s;
        Vector3 CenterRight(float s) => rightShoulder - rightGrip * s;
        bool Inside(Vector3 q, Vector3 center, float r) => Vector3.DistanceSquared(q, center) <= r * r + 1e-6f;
        Vector3 Project(Vector3 t, Vector3 center, float r)
        {
            Vector3 d = t - center;
            float length = d.Length();
            return length <= r ? t : center + d * (r / length);
        }

        // Both outputs are set before validation, so on a false result they still hold the inputs.
        origin = desired;
        scale = requestedScale;
        if (!Finite(desired) || !Finite(leftShoulder) || !Finite(rightShoulder) || !Finite(leftGrip) ||
            !Finite(rightGrip) || !Finite(leftReach) || !Finite(rightReach) || !Finite(scale) ||
            leftReach <= 0f || rightReach <= 0f || scale <= 0f) return false;
        float separation = leftReach + rightReach;
        // At scale 0 the sphere centres are the shoulders themselves. This check ensures that
        // scale 0 is feasible, which the bisection below relies on as its lower bound.
        if (Vector3.Distance(leftShoulder, rightShoulder) > separation) return false;

        if (Vector3.Distance(CenterLeft(scale), CenterRight(scale)) > separation)
        {
            float low = 0f, high = scale;
            // 28 halvings narrow the scale to within requestedScale/2^28. The 0.9999 factor then
            // pulls it slightly inside the feasible range.
            for (int i = 0; i < 28; i++)
            {
                float candidate = (low + high) * .5f;
                if (Vector3.Distance(CenterLeft(candidate), CenterRight(candidate)) <= separation) low = candidate;
                else high = candidate;
            }
            scale = low * .9999f;
            if (scale < .0001f) return false;
        }

        Vector3 c0 = CenterLeft(scale), c1 = CenterRight(scale);
        if (Inside(desired, c0, leftReach) && Inside(desired, c1, rightReach)) return true;

        Vector3 first = Project(desired, c0, leftReach);
        Vector3 second = Project(desired, c1, rightReach);
        // A projection onto one sphere that also lies inside the other is the closest point
        // allowed by that hand, so it is taken.
        if (Inside(first, c1, rightReach)) { origin = first; return true; }
        if (Inside(second, c0, leftReach)) { origin = second; return true; }

        Vector3 axis = c1 - c0;
        float d0 = axis.Length();
        if (d0 < 1e-5f)
        {
            // Centres that almost coincide leave no usable axis, so the desired point is clamped
            // to the smaller sphere.
            origin = Project(desired, c0, MathF.Min(leftReach, rightReach));
            return true;
        }
        axis /= d0;
        // a is the distance from c0 to the plane of the intersection circle. For example, reaches
        // of 3 and 3 with d0 = 4 give a = 16/8 = 2, and the radius is sqrt(9-4) = sqrt(5).
        float a = (leftReach * leftReach - rightReach * rightReach + d0 * d0) / (2f * d0);
        Vector3 center = c0 + axis * a;
        float radius = MathF.Sqrt(MathF.Max(0f, leftReach * leftReach - a * a));
        Vector3 from = desired - center;
        from -= axis * Vector3.Dot(from, axis);
        // If the desired point is on the axis, any perpendicular direction will do. UnitX is used
        // when the axis is nearly vertical, so the cross product doesn't vanish.
        if (from.LengthSquared() < 1e-10f) from = Vector3.Cross(axis, MathF.Abs(axis.Y) < .9f ? Vector3.UnitY : Vector3.UnitX);
        origin = center + Vector3.Normalize(from) * radius;
        // When one sphere sits inside the other without touching, the radius clamps to 0, and this
        // final check can fail.
        return Inside(origin, c0, leftReach) && Inside(origin, c1, rightReach);
    }
    private static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);
    private static bool Finite(Vector3 v) => Finite(v.X) && Finite(v.Y) && Finite(v.Z);
}
