/*
 * Estimates how far the pickaxe's shaft and blade stay from the character's body. The constructor
 * captures body landmarks once: head, hip, chest, collar and both knees, plus level Right and
 * Forward axes. Measure turns the local shaft and blade points into world segments. For each
 * segment, SegmentGap takes the smallest surface distance to a head sphere, a hip-to-chest
 * capsule, a collar sphere and two hip-to-knee leg capsules, then subtracts the tool's own radius.
 * A negative result means the tool and body overlap.
 */
using UnityEngine;

namespace PeakFortnite.Runtime;

/// <summary>
/// Conservative world-space clearance between the pickaxe hull and the scout's body.
/// Segment-capsule distances are computed without allocating queries.
/// </summary>
internal readonly struct PickaxeBodyClearance
{
    /// <summary>
    /// Shaft endpoints in mesh-local space; Measure treats them as one segment with radius 0.034
    /// times the mesh's x scale.
    /// </summary>
    private static readonly Vector3[] Shaft =
    {
        new(0.006f, -0.613f, -0.069f),
        new(0.006f, 0.348f, -0.069f)
    };
    /// <summary>
    /// Blade polyline in mesh-local space: four points make three consecutive segments, each with
    /// radius 0.079 times the x scale.
    /// </summary>
    private static readonly Vector3[] Blade =
    {
        new(0.006f, 0.342f, -0.439f),
        new(0.006f, 0.505f, -0.155f),
        new(0.006f, 0.558f, 0.080f),
        new(0.006f, 0.454f, 0.272f)
    };
    private readonly Vector3 _head;
    private readonly Vector3 _hip;
    private readonly Vector3 _chest;
    private readonly Vector3 _collar;
    private readonly Vector3 _leftKnee;
    private readonly Vector3 _rightKnee;
    private readonly float _headRadius;
    private readonly float _bodyRadius;
    internal readonly Vector3 Right;
    internal readonly Vector3 Forward;

    internal PickaxeBodyClearance(Character scout, Vector3 shoulders, ToolVisualGripRig? renderedGrip)
    {
        // Only the horizontal look angle is used, so Right and Forward stay level whatever the
        // pitch.
        var yaw = Quaternion.Euler(0f, scout.data.lookValues.x, 0f);
        Right = yaw * Vector3.right;
        Forward = yaw * Vector3.forward;
        _head = scout.Head + Vector3.up * 0.045f;
        _hip = scout.refs.hip.transform.position;
        // Places the chest point 72% of the way from Center toward the shoulders.
        _chest = Vector3.Lerp(scout.Center, shoulders, 0.72f);
        _headRadius = 0.33f;
        _bodyRadius = 0.24f;
        _collar = Vector3.Lerp(shoulders, _head, 0.28f);
        // When a rendered grip rig is given, chest, collar and head take the points it returns,
        // while hip and knees keep their ragdoll positions.
        if (renderedGrip != null)
        {
            _chest = renderedGrip.RenderedTorsoPoint(_chest);
            _collar = renderedGrip.RenderedCollarPoint(_collar);
            _head = renderedGrip.RenderedHeadPoint(_head);
        }
        // A missing or null knee part falls back to the hip, which shrinks that leg capsule to a
        // sphere around the hip.
        _leftKnee = scout.refs.ragdoll.partDict.TryGetValue(BodypartType.Knee_L, out var leftKnee) && leftKnee != null ? leftKnee.transform.position : _hip;
        _rightKnee = scout.refs.ragdoll.partDict.TryGetValue(BodypartType.Knee_R, out var rightKnee) && rightKnee != null ? rightKnee.transform.position : _hip;
    }

    internal float Measure(Transform mesh)
    {
        // Only the x component of the mesh's scale is applied to the tool radii.
        var scale = mesh.lossyScale.x;
        var smallest = SegmentGap(mesh.TransformPoint(Shaft[0]), mesh.TransformPoint(Shaft[1]), 0.034f * scale);
        for (var index = 1; index < Blade.Length; index++)
            smallest = Mathf.Min(smallest, SegmentGap(mesh.TransformPoint(Blade[index - 1]), mesh.TransformPoint(Blade[index]), 0.079f * scale));
        return smallest;
    }

    private float SegmentGap(Vector3 start, Vector3 end, float radius)
    {
        // Head and collar pass the same point twice, so DistanceSquared takes its degenerate
        // branch and treats them as spheres.
        var head = Mathf.Sqrt(DistanceSquared(start, end, _head, _head)) - _headRadius;
        var body = Mathf.Sqrt(DistanceSquared(start, end, _hip, _chest)) - _bodyRadius;
        var collar = Mathf.Sqrt(DistanceSquared(start, end, _collar, _collar)) - 0.275f;
        var leftLeg = Mathf.Sqrt(DistanceSquared(start, end, _hip, _leftKnee)) - 0.14f;
        var rightLeg = Mathf.Sqrt(DistanceSquared(start, end, _hip, _rightKnee)) - 0.14f;
        // Example: a segment 0.40 from the hip-chest axis with radius 0.079 gives 0.40 - 0.24 -
        // 0.079 = 0.081 of clearance.
        return Mathf.Min(Mathf.Min(head, body), Mathf.Min(collar, Mathf.Min(leftLeg, rightLeg))) - radius;
    }

    private static float DistanceSquared(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        // Ericson's exact segment-segment distance solver.
        var u = b - a;
        var v = d - c;
        var w = a - c;
        var aLength = u.sqrMagnitude;
        var bLength = v.sqrMagnitude;
        var directionProjection = Vector3.Dot(u, w);
        // When the second segment is a point, this returns the squared distance from c to its
        // closest point on the first segment, with the parameter clamped to 0..1.
        if (bLength < 0.00000001f)
            return (w + u * Mathf.Clamp01(-directionProjection / aLength)).sqrMagnitude;
        var crossProjection = Vector3.Dot(u, v);
        var otherProjection = Vector3.Dot(v, w);
        var denominator = aLength * bLength - crossProjection * crossProjection;
        // Near-parallel segments start from the first segment's start. bMu is then clamped and aMu
        // is solved again from it, so both closest points stay on their segments.
        var aMu = denominator > 0.00000001f ? Mathf.Clamp01((crossProjection * otherProjection - bLength * directionProjection) / denominator) : 0f;
        var bMu = Mathf.Clamp01((crossProjection * aMu + otherProjection) / bLength);
        aMu = Mathf.Clamp01((crossProjection * bMu - directionProjection) / aLength);
        return (w + u * aMu - v * bMu).sqrMagnitude;
    }
}
