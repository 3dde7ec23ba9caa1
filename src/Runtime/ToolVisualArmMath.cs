/*
 * Provides a two-bone arm solver and related vector helpers, and hooks three character animation
 * methods so a tool pose rig runs around them. The ragdoll rotation postfix and the IK weight
 * postfix call into the rig after the native code runs. The ConfigureIK prefix skips the native
 * method whenever the rig's Apply returns true. Each public math method first writes its inputs,
 * or identity rotations, to its outputs. It returns false instead of throwing when inputs are
 * non-finite, degenerate or unreachable, so callers must check the result before using the
 * outputs.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PeakFortnite.Runtime;

[HarmonyPatch(typeof(CharacterRagdoll), "RotateCharacter")]
internal static class SourceToolPoseBeforeEvaluation
{
    private static void Postfix(CharacterRagdoll __instance) => ToolPoseRig.Apply(__instance.GetComponentInParent<Character>());
}

[HarmonyPatch(typeof(CharacterAnimations), "ConfigureIK")]
internal static class SourceToolPoseConfigure
{
    /// <summary>
    /// Returning false from a Harmony prefix skips the original, so native IK configuration runs
    /// only when Apply returns false.
    /// </summary>
    private static bool Prefix(CharacterAnimations __instance) => !ToolPoseRig.Apply(__instance.GetComponent<Character>());
}

[HarmonyPatch(typeof(CharacterAnimations), "HandleIK")]
internal static class SourceToolPoseWeights
{
    private static void Postfix(CharacterAnimations __instance) => ToolPoseRig.AfterNativeWeights(__instance.GetComponent<Character>());
}

public static class ToolVisualArmMath
{
    /// <summary>
    /// Solves the chain analytically with bone lengths taken from the current pose. The elbow is
    /// placed on the circle of points that are a from root and b from target, and two rotations are
    /// returned that carry the current bones onto that solution.
    /// </summary>
    public static bool Solve(System.Numerics.Vector3 root, System.Numerics.Vector3 elbow, System.Numerics.Vector3 wrist, System.Numerics.Vector3 target, System.Numerics.Vector3 hint, out System.Numerics.Vector3 solvedElbow, out System.Numerics.Quaternion rootDelta, out System.Numerics.Quaternion elbowDelta)
    {
        solvedElbow = elbow; rootDelta = elbowDelta = System.Numerics.Quaternion.Identity;
        if (!Finite(root) || !Finite(elbow) || !Finite(wrist) || !Finite(target) || !Finite(hint)) return false;
        var a = System.Numerics.Vector3.Distance(root, elbow); var b = System.Numerics.Vector3.Distance(elbow, wrist); var c = System.Numerics.Vector3.Distance(root, target);
        // Rejects bones too short to orient and targets outside the reachable shell between |a-b|
        // and a+b; the chain is never stretched to reach.
        if (a < 0.001f || b < 0.001f || c < 0.00001f || c > a + b + 0.00001f || c < Math.Abs(a - b) - 0.00001f) return false;
        var axis = (target - root) / c;
        var pole = hint - root; pole -= axis * System.Numerics.Vector3.Dot(pole, axis);
        // When the hint lies on the root-target line, the current elbow's bend plane is used
        // instead. The next line then picks an arbitrary perpendicular so the pole is never zero.
        if (pole.LengthSquared() < 1e-10f) { pole = elbow - root; pole -= axis * System.Numerics.Vector3.Dot(pole, axis); }
        if (pole.LengthSquared() < 1e-10f) pole = System.Numerics.Vector3.Cross(axis, Math.Abs(axis.Y) < 0.9f ? System.Numerics.Vector3.UnitY : System.Numerics.Vector3.UnitX);
        pole = System.Numerics.Vector3.Normalize(pole);
        // Law of cosines: along is the elbow's projection on the root-target axis and radius is
        // its distance from that axis. For a=3, b=4, c=5, along=(9+25-16)/10=1.8 and
        // radius=sqrt(9-3.24)=2.4.
        var along = (a * a + c * c - b * b) / (2f * c); var radius = (float)Math.Sqrt(Math.Max(0, a * a - along * along));
        solvedElbow = root + axis * along + pole * radius;
        rootDelta = FromTo(elbow - root, solvedElbow - root);
        // The forearm is first carried by rootDelta, so elbowDelta is relative to where the parent
        // rotation leaves it and assumes rootDelta is applied first.
        elbowDelta = FromTo(System.Numerics.Vector3.Transform(wrist - elbow, rootDelta), target - solvedElbow);
        return Finite(solvedElbow) && Finite(rootDelta) && Finite(elbowDelta);
    }

    /// <summary>
    /// Keeps both segment directions but resets their lengths, rebuilding the wrist from the moved
    /// elbow. With root at the origin, elbow (0,2,0), wrist (0,2,3), upper 1 and lower 1, the
    /// results are (0,1,0) and (0,1,1).
    /// </summary>
    public static bool NormalizeSegments(System.Numerics.Vector3 root, System.Numerics.Vector3 elbow, System.Numerics.Vector3 wrist, float upper, float lower,
        out System.Numerics.Vector3 normalizedElbow, out System.Numerics.Vector3 normalizedWrist)
    {
        normalizedElbow = elbow;
        normalizedWrist = wrist;
        if (!Finite(root) || !Finite(elbow) || !Finite(wrist) || !Finite(upper) || !Finite(lower) || upper < 0.001f || lower < 0.001f) return false;

        var upperDirection = elbow - root;
        var lowerDirection = wrist - elbow;
        // A zero-length segment has no direction to keep.
        if (upperDirection.LengthSquared() < 1e-10f || lowerDirection.LengthSquared() < 1e-10f) return false;
        normalizedElbow = root + System.Numerics.Vector3.Normalize(upperDirection) * upper;
        normalizedWrist = normalizedElbow + System.Numerics.Vector3.Normalize(lowerDirection) * lower;
        return Finite(normalizedElbow) && Finite(normalizedWrist);
    }

    /// <summary>
    /// Finds a point near desired that lies in both spherical shells, between the minimum and
    /// maximum distance from each center. Candidates come only from shell boundaries, since a
    /// desired point already inside both shells returns early.
    /// </summary>
    public static bool ConstrainOrigin(System.Numerics.Vector3 desired, System.Numerics.Vector3 leftCenter, System.Numerics.Vector3 rightCenter,
        float leftMinimum, float rightMinimum, float leftMaximum, float rightMaximum, out System.Numerics.Vector3 origin)
    {
        origin = desired;
        if (!Finite(desired) || !Finite(leftCenter) || !Finite(rightCenter) || !Finite(leftMinimum) || !Finite(rightMinimum) || !Finite(leftMaximum) || !Finite(rightMaximum)
            || leftMinimum < 0f || rightMinimum < 0f || leftMaximum <= leftMinimum || rightMaximum <= rightMinimum) return false;

        // The 0.00001 tolerances let points computed exactly on a boundary sphere pass despite
        // rounding.
        bool Fits(System.Numerics.Vector3 p) =>
            System.Numerics.Vector3.Distance(p, leftCenter) >= leftMinimum - 0.00001f && System.Numerics.Vector3.Distance(p, leftCenter) <= leftMaximum + 0.00001f
            && System.Numerics.Vector3.Distance(p, rightCenter) >= rightMinimum - 0.00001f && System.Numerics.Vector3.Distance(p, rightCenter) <= rightMaximum + 0.00001f;
        if (Fits(desired)) return true;

        var best = float.PositiveInfinity; var chosen = desired; var found = false;
        void Candidate(System.Numerics.Vector3 center, float radius, System.Numerics.Vector3 other, float otherMinimum, float otherMaximum)
        {
            if (radius < 0.00001f) return;
            var delta = other - center; var distance = delta.Length(); System.Numerics.Vector3 candidate;
            if (distance < 0.00001f)
            {
                // With coincident centers, this sphere lies wholly inside or wholly outside the
                // other shell, so only the radius is tested.
                if (radius < otherMinimum || radius > otherMaximum) return;
                var direction = desired - center;
                if (direction.LengthSquared() < 1e-10f) direction = System.Numerics.Vector3.UnitZ;
                candidate = center + System.Numerics.Vector3.Normalize(direction) * radius;
            }
            else
            {
                delta /= distance;
                // By the law of cosines, a point at angle θ on this sphere is sqrt(r²+d²-2rd·cosθ)
                // from the other center. Staying within otherMaximum needs cosθ ≥ cosLow, and
                // staying beyond otherMinimum needs cosθ ≤ cosHigh. For r=1, d=2, maximum 1.5 and
                // minimum 0.5, cosLow=0.6875 and cosHigh clamps from 1.1875 to 1.
                var cosLow = Math.Max(-1f, (radius * radius + distance * distance - otherMaximum * otherMaximum) / (2f * radius * distance));
                var cosHigh = Math.Min(1f, (radius * radius + distance * distance - otherMinimum * otherMinimum) / (2f * radius * distance));
                // An empty band means this sphere never meets the other shell.
                if (cosLow > cosHigh) return;
                var direction = desired - center;
                if (direction.LengthSquared() < 1e-10f) direction = System.Numerics.Vector3.UnitZ;
                direction = System.Numerics.Vector3.Normalize(direction);
                // Only the cosine is clamped, so the candidate keeps desired's direction around
                // the center line while moving into the allowed band.
                var alongCosine = Math.Max(cosLow, Math.Min(cosHigh, System.Numerics.Vector3.Dot(direction, delta)));
                var pole = direction - delta * System.Numerics.Vector3.Dot(direction, delta);
                if (pole.LengthSquared() < 1e-10f) pole = System.Numerics.Vector3.Cross(delta, Math.Abs(delta.Y) < 0.9f ? System.Numerics.Vector3.UnitY : System.Numerics.Vector3.UnitX);
                candidate = center + delta * (alongCosine * radius)
                    + System.Numerics.Vector3.Normalize(pole) * (radius * (float)Math.Sqrt(Math.Max(0f, 1f - alongCosine * alongCosine)));
            }
            if (!Fits(candidate)) return;
            // Squared distance is enough for ranking; on a tie the earlier candidate stays.
            var cost = System.Numerics.Vector3.DistanceSquared(candidate, desired);
            if (cost < best) { best = cost; chosen = candidate; found = true; }
        }
        // The minimum- and maximum-radius spheres of both hands are tried. If none gives a point
        // that fits, the method returns false and origin falls back to desired.
        Candidate(leftCenter, leftMinimum, rightCenter, rightMinimum, rightMaximum);
        Candidate(rightCenter, rightMinimum, leftCenter, leftMinimum, leftMaximum);
        Candidate(leftCenter, leftMaximum, rightCenter, rightMinimum, rightMaximum);
        Candidate(rightCenter, rightMaximum, leftCenter, leftMinimum, leftMaximum);
        origin = chosen;
        return found;
    }

    /// <summary>
    /// Builds the shortest-arc rotation from the unnormalized quaternion (from×to, 1+dot), which
    /// normalizes to the rotation by the angle between the vectors; a zero-length input gives
    /// identity.
    /// </summary>
    private static System.Numerics.Quaternion FromTo(System.Numerics.Vector3 from, System.Numerics.Vector3 to)
    {
        if (from.LengthSquared() < 1e-12f || to.LengthSquared() < 1e-12f) return System.Numerics.Quaternion.Identity;
        from = System.Numerics.Vector3.Normalize(from); to = System.Numerics.Vector3.Normalize(to);
        var d = System.Numerics.Vector3.Dot(from, to);
        // Near-opposite vectors make the cross product vanish, so a half turn about an axis
        // perpendicular to from is used instead.
        if (d < -0.999999f) return System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(from, Math.Abs(from.X) < 0.9f ? System.Numerics.Vector3.UnitX : System.Numerics.Vector3.UnitY)), MathF.PI);
        return System.Numerics.Quaternion.Normalize(new System.Numerics.Quaternion(System.Numerics.Vector3.Cross(from, to), 1f + d));
    }
    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    private static bool Finite(System.Numerics.Vector3 v) => Finite(v.X) && Finite(v.Y) && Finite(v.Z);
    private static bool Finite(System.Numerics.Quaternion q) => Finite(q.X) && Finite(q.Y) && Finite(q.Z) && Finite(q.W);
}
